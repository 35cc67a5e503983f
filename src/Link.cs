/*
 * Builds SQL select lists, from clauses and as-of conditions from a tree of join nodes. The root
 * holds only the workspace, and each child joins one table to its parent through the parent's
 * RefField column and its own Field column. Callers grow the tree with Add and mark referenced
 * nodes with IncUsage. From then emits each top-level table followed by its used descendants as
 * nested inner joins.
 */
using System;
using System.Collections;
using System.Text;

namespace ALBELOR.Data
{
	/// <summary>
	/// Link is used for join generation.
	/// </summary>
	public class Link
	{		
		protected Workspace Workspace;
		internal Link Parent;
		private int ID;
		internal Field Field;
		internal Field RefField;
        /// <summary>
        /// Counts the column references that rely on this node. IncUsage and DecUsage also update
        /// every ancestor, so the path from the root stays joined while any descendant is used.
        /// Calls must be paired.
        /// </summary>
        private int _Used;
        public bool Used {get { return _Used > 0; }}

        public void IncUsage()
        {
            _Used++;
            if (Parent != null)
                Parent.IncUsage();
        }
        public void DecUsage()
        {
            _Used--;
            if (Parent != null)
                Parent.DecUsage();
        }

		internal ArrayList _Parts = new ArrayList();
		
		public Link(Workspace ws)
		{
			this.Workspace = ws;
		}
		private Link(Link parent, int id, Field field, Field reffield)
		{
			if (parent == null)
				throw new ArgumentNullException("parent cannot be null");
			this.ID = id;
			this.Field = field;
			this.RefField = reffield;
			this.Parent = parent;
			this.Workspace = this.Parent.Workspace;
		}
		/// <summary>
		/// Returns the existing child when one already joins through the same field pair, so a
		/// repeated path reuses its alias. The id counter advances only when a new child is made,
		/// so three distinct joins get ids 1, 2 and 3.
		/// </summary>
		public Link Add(Field field, Field reffield, ref int id)
		{
			foreach (Link p in _Parts)
				if (p.Field == field && p.RefField == reffield)
					return p;
			Link link = new Link(this, id++, field, reffield);
			_Parts.Add(link);
			return link;
		}
		public int Count { get { return _Parts.Count; } }
		/// <summary>
		/// The root has no Field, so its Unit is null and the table-based members below serve only
		/// child nodes.
		/// </summary>
		public Unit Unit { get { return this.Field == null ? null : this.Field.Unit; } }
		// SQL Strings
		public string Tab { get { return this.Unit.DbName; } }
		/// <summary>
		/// The node id is appended to the table name, so table Person with id 3 gets alias Person#3
		/// and two joins of one table stay distinct.
		/// </summary>
		public string TabAlias	{get { return Tab + "#" + ID.ToString(); }	}
		protected string TabAsAlias {get {return SQLName(Tab) + " as " + SQLName(TabAlias);}}
		public string TabCol	{get {return SQLName(TabAlias, this.Field.DbName);}}
		public string IdTabCol{get {return SQLName(TabAlias, this.Field.Unit.IDField.DbName);}}
		public string FieldTabCol(Field field){return SQLName(TabAlias, field.DbName);}
		public string RefTabCol{get {return SQLName(Parent.TabAlias, RefField.DbName);}}
		/// <summary>
		/// A name not found on the unit falls back to the ID field only when it equals "Id" in any
		/// letter case; any other unknown name throws.
		/// </summary>
		public string TabColForField(string fldname)
		{
			Field fld = Unit[fldname];
			if (fld == null)
			{
				if (string.Compare(fldname, "Id", true) != 0)
					throw new Exception("unknown field " + fldname + " in query expression for unit " + Unit.ToString());
				fld = this.Unit.IDField;
			}				
			return SQLName(TabAlias, fld.DbName);
		}
		public string SQLName(string tab, string col)
		{
			return SQLName(tab) + "." + SQLName(col);
		}
		public string SQLName(string name)
		{
			return Workspace.Database.SQLName(name);
		}

		//
		// SQLs
		//
		internal string SelectSQL
		{
			get
			{
				// Joins the ID columns of the top-level tables with " , ", or stays null when
				// there is no top-level table.
				string sql = null;
				foreach (object o in _Parts)
				{
					string tmpsql = ((Link)o).IdTabCol;
					if (sql       == null)
						sql       = tmpsql;
					else
						sql      += " , " + tmpsql;
				}
				return sql;
			}
		}
		internal string SelectFullSQL
		{
			get
			{
				string sql = null;
				// The full list comes from exactly one table, and fields that are not columns are
				// skipped.
				if (_Parts.Count != 1)
					throw new Exception("selectfull only allowed for one unit at a time");
				Link link = (Link)_Parts[0];
				foreach (Field field in link.Unit.Fields)
				{					
					if (!field.IsColumn)
						continue;
					string tmpsql = link.FieldTabCol(field);
					if (sql       == null)
						sql       = tmpsql;
					else
						sql      += " , " + tmpsql;
				}
				return sql;
			}
		}
		//
		// From/Where/OrderBy Building
		//

        internal string From()
        {
            string joinsql = null;
            foreach (Link link in this._Parts)
            {
                // Top-level nodes are always emitted whether used or not, and only their
                // descendants are filtered by usage inside Join.
                string linksql = link.Join(link.TabAsAlias);
                if (linksql != null)
                {
                    if (joinsql == null)
                        joinsql = linksql;
                    else
                        joinsql += " , " + linksql;
                }
            }
            return joinsql;
        }

		internal string AsOfWhere()
		{
			StringBuilder sb = new StringBuilder();
			BuildAsOfWhere(sb);
			return sb.ToString();
		}
		protected void BuildAsOfWhere(StringBuilder sb)
		{
			string s = Unit.AsOfWhere(Workspace, SQLName(TabAlias));
			// Appends this table's term, after " and " when terms precede it, and then recurses
			// into the used children.
			if (s != string.Empty)
			{
				if (sb.Length > 0)
					sb.Append(" and ");
				sb.Append(s);
			}
			foreach (Link link in _Parts)
				if (link.Used)
					link.BuildAsOfWhere(sb);
		}

		protected string Join(string joinsql)
		{
			foreach (Link link in _Parts)
				if (link.Used)
					joinsql = link.JoinLink(joinsql);
			return joinsql;
		}
		private string JoinLink(string joinsql)
		{
			StringBuilder sb = new StringBuilder();
            // For databases that need boxed joins, the join text so far is wrapped in parentheses
            // before each further inner join is appended.
            bool box = this.Workspace.Database.BoxedJoin; 
            if (box) sb.Append("( ");
			sb.Append(joinsql);
            if (box) sb.Append(" )");
			sb.Append(" inner join ");
			sb.Append(TabAsAlias);
			sb.Append(" on ");
			sb.Append(RefTabCol);
			sb.Append(" = ");
			sb.Append(TabCol);
			joinsql = sb.ToString();
			// After adding its own join, the node appends the joins of its used children onto the
			// grown text.
			joinsql = Join(joinsql);
			return joinsql;
		}
	}
}
