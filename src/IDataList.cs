/*
 * Extends IList with bulk adding, an attached DataMapper and a string dump.
 */
using System.Collections;

namespace ALBELOR.Data
{
	public interface IDataList : IList
	{
		void AddRange( ICollection coll );
		DataMapper Mapper { get; set; }
		string dump();
	}
}
