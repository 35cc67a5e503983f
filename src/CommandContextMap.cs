/*
 * Groups data objects into command contexts, first by mapper and then by state, so each mapper and
 * state pair gets one context whose Items collect the objects. Objects that are null or have no
 * mapper are skipped. Enumeration yields every context across all mappers.
 */
using System.Collections;
using System.Collections.Generic;

namespace ALBELOR.Data
{
	public class CommandContextMap : System.Collections.Generic.IEnumerable<DbCommandContext>
	{
		Dictionary<DataMapper, List<DbCommandContext>> Map = new Dictionary<DataMapper, List<DbCommandContext>>();
		public void Add(IDataObject obj)
		{
			if(obj == null) return;
			DataMapper mapper = obj.ALBELORMapper;
			if(mapper == null) return; // only objects with db persistence should be using commandcontexts
			List<DbCommandContext> ctxlist;
			// A mapper gets its list the first time it is seen. For example, two Changed objects
			// and one Deleted object of one mapper produce a list of two contexts.
			if (!Map.TryGetValue(mapper, out ctxlist))
			{
				ctxlist = new List<DbCommandContext>();
				Map.Add(mapper, ctxlist);
			}
			DataObjectStates state = obj.ALBELORState;
			DbCommandContext ctx = null;
			foreach (DbCommandContext ctxi in ctxlist)
			{
				if (ctxi.State == state)
				{
					ctx = ctxi;
					break;
				}
			}
			if (ctx == null)
			{
				ctx = new DbCommandContext(mapper, state);
				ctxlist.Add(ctx);
			}
			ctx.Items.Add(obj);
		}

		#region IEnumerable<DbCommandContext> Members

		public IEnumerator<DbCommandContext> GetEnumerator()
		{
			foreach (List<DbCommandContext> ctxl in Map.Values)
			{
				foreach (DbCommandContext ctx in ctxl)
				{
					yield return ctx;
				}
			}
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
	}
}
