/*
 * Translates a where expression and an order expression into a SQL select over the Link join tree.
 * Build resets the tree and id counter, then translates where and order, which create join nodes
 * and mark the referenced ones. It then adds each top-level table's as-of condition and emits ID
 * columns or full columns. BuildCascadeSQLFrom reuses the stored where, order and tree, so it must
 * follow Build.
 */
using System;
using ALBELOR.Math;
using ALBELOR;
using System.Collections;

namespace ALBELOR.Data
{
	public class QueryBuilder	{	
		Workspace _Workspace = null;
		Database _Database = null;
		Model	_Model = null;
		string _Where = null;
		string _Order = null;
		int _NextId = 1;
		//
		// joins and aliases
		// JoinRoot Node
		internal Link LinkRoot;
		public ArrayList CascadeLinks = null;
		// cascading property query
		public void AddCascade(QX cascade)
		{
			if (CascadeLinks == null)
				CascadeLinks = new ArrayList();
			Link link = BuildLink(cascade);
			AddCascadeLink(link);
		}
		/// <summary>
		/// Adds ancestors before the link, skipping the root and links already present, so the list
		/// holds each path in root-to-leaf order.
		/// </summary>
		void AddCascadeLink(Link link)
		{
			if (link == null || link == LinkRoot)
				return;
			AddCascadeLink(link.Parent);
			if (!CascadeLinks.Contains(link))
				CascadeLinks.Add(link);
		}

		public QueryBuilder(Workspace workspace)
		{
			_Workspace = workspace;
			_Database = workspace.Database;
			_Model = workspace.Model;
		}
		public int TableCount {get { return LinkRoot.Count; }}
		public string FirstTableName 
		{
			get 
			{
				if (LinkRoot._Parts.Count < 1)
					return null;
				return ((Link)LinkRoot._Parts[0]).Tab;
			}
		}
		string FromWhereOrderBy()
		{
			string sql = " from " + LinkRoot.From();
			if (_Where != null)
				sql += " where " + _Where;
			if (_Order != null)
				sql += " order by " + _Order;
			return sql;
		}
		public string Build(ALBELOR.Math.Expression where, ALBELOR.Math.Expression order, bool lazy)		
		{
			if (_Database == null)
				return null;
			// Either expression may be null, but with both null no statement is built.
			if ((object)where == null && (object)order == null) // we need at least one
				return null;
			_NextId = 1; // reset
			LinkRoot = new Link(_Workspace);
			_Where = BuildWhere(where);
			_Order = BuildOrder(order);
			// Each source table and its used joins read the rows valid as of the workspace's date.
			foreach (Link link in LinkRoot._Parts)
			{
				string asof = link.AsOfWhere();
				// An existing condition is wrapped, so "x" with as-of term "y" becomes "( x ) and
				// y".
				if (asof != string.Empty)
					_Where = _Where == null ? asof : "( " + _Where + " ) and " + asof;
			}
			// Lazy mode selects the ID columns of every top-level table. Otherwise all column
			// fields of the single top-level table are selected, which throws unless there is
			// exactly one.
			string s = lazy? LinkRoot.SelectSQL : LinkRoot.SelectFullSQL;
			string sql = "select " + s  + FromWhereOrderBy();
			return sql;
		}
        public string BuildCascadeSQLFrom(Link link)
        {
            // The link counts as used only while this text is built, so its join appears here but
            // not in later statements.
            link.IncUsage();
            string sql = FromWhereOrderBy();
            link.DecUsage();
            return sql;
		}
		string BuildWhere(ALBELOR.Math.Expression expr)
		{	
			if ((object)expr == null)
				return null;
			// Binary nodes test three special right sides first: the QX.Null sentinel, the empty
			// expression and boolean constants.
			if (expr.HasRhs)
			{
				ALBELOR.Math.Expression rhs = expr.Rhs;
				if ((object)rhs == (object)QX.Null)
					return BuildNullWhere(expr);
				if ((object)rhs == (object)ALBELOR.Math.Expression.Empty)
					return BuildEmptyWhere(expr);
				if (rhs.VarVal is bool)
					return BuildBoolWhere(expr);
				string lhs = BuildWhere(expr.Lhs);
				string sqlrhs = BuildWhere(expr.Rhs);
				return "( " + lhs + " ) " + SQLOpName(expr) + " ( " + sqlrhs + " )";
			}
			// Unary operators such as not wrap their operand. Property accesses are excluded here
			// and resolved as paths below.
			if (expr.HasLhs && !IsProperty(expr))
			{
				string lhs = BuildWhere(expr.Lhs);
				return SQLOpName(expr) + "( " + lhs + " )";
			}
			IDataObject dao = expr.VarVal as IDataObject;
			if (dao != null)
				return (dao.Id).ToString();
			// now we are checking special cases
			if (expr is QX)
				return BuildPathWhere(expr);
			return SQLConst(expr);
		}
		string BuildPathWhere(ALBELOR.Math.Expression expr)
		{
			QX qx = expr as QX;
			if ((object)qx == null)
				throw new Exception("expr for buildorder has to be a qx-expression");
			Link link = BuildLink(qx);
			if (IsProperty(qx) && qx._Unit == null)
			{
				link.IncUsage();
				return link.TabColForField((string)qx.Token);
			}
			// When the path ends on the joined unit's ID field below the top level, the parent's
			// reference column holds the same value. The parent column is used instead, and the
			// child is not marked, avoiding its join.
			if (link.Unit.IDField == link.Field && link.Parent != LinkRoot)
			{
				link.Parent.IncUsage();
				return link.RefTabCol;
			}
			link.IncUsage();
			return link.TabCol;
		}
		string BuildNullWhere(ALBELOR.Math.Expression qx)
		{
			string res = BuildWhere(qx.Lhs);
			if (qx.Function is Equal)
				res = "( " + res + " ) is null";
			else if (qx.Function is NotEqual)
				res = "( " + res + " ) is not null";
			else
				throw new Exception("null as right side not allowed for operations other than == and !=");
			return res;
		}
		string BuildEmptyWhere(ALBELOR.Math.Expression qx)
		{
			string res = BuildWhere(qx.Lhs);
			if (qx.Function is Equal)
				res = "( ( " + res + " ) is null ) or ( ( " + res + " ) = '' )";
			else if (qx.Function is NotEqual)
				res = "( ( " + res + " ) is not null ) and ( ( " + res + " ) <> '' )";
			else
				throw new Exception("null as right side not allowed for operations other than == and !=");
			return res;
		}
		string BuildBoolWhere(ALBELOR.Math.Expression qx)
		{
			string res = BuildWhere(qx.Lhs);
			if (!(qx.Function is Equal) && !(qx.Function is NotEqual))
				throw new Exception("boolean as right side not allowed for operations other than == and !=");
			// Equal with true gives true ^ true, that is "<>", producing "( x <> 0 )". Equal with
			// false, or NotEqual with true, gives "= 0".
			string comp = (qx.Function is Equal) ^ qx.Rhs.ValBool ? "=" : "<>";
			res = "( ( " + res + " ) " + comp + " 0 )";
			return res;
		}
		bool IsProperty(ALBELOR.Math.Expression expr)
		{
			return (expr.Function is Property);
		}
		string BuildOrder(ALBELOR.Math.Expression expr)
		{
			if ((object)expr == null)
				return null;
			// Keys from an And are listed left operand first, joined by ", ". A Not appends "
			// desc" to its operand's key.
			if (expr.Function is And)
			{
				string rhs = BuildOrder(expr.Lhs);
				string lhs = BuildOrder(expr.Rhs);				
				return rhs + ", " + lhs;
			}
			if (expr.Function is Not)
			{
				return BuildOrder(expr.Lhs) + " desc";
			}
			QX qx = expr as QX;
			if ((object)qx == null)
				throw new Exception("expr for buildorder has to be a qx-expression");
			if (IsProperty(qx))
			{
				Link l = BuildLink(expr);
				l.IncUsage();
				return l.TabColForField((string)qx.Token);
			}
			// A QX that is not a property access contributes no key.
			return null;
		}
		Link BuildLink(ALBELOR.Math.Expression expr)
		{
			if ((object)expr == null)
				return LinkRoot;
			QX qx = expr as QX;
			if ((object)qx == null)
				throw new Exception("expr for buildpath has to be a qx-expression");
			Link l = BuildLink(qx.Lhs);
			// A unit name unknown to the model adds no node and returns the link built so far.
			Unit u = _Model[qx._Unit];
			if (u == null)
				return l;
			Field f = u.IDField;
			if (f == null)
				f = u.PseudoIDField;

			Unit u1 = l.Unit;
			// The token names the referencing field on the parent's unit. It is kept only when it
			// is a reference; otherwise the child gets a null RefField.
			Field field = u1 != null? u1[(string)qx.Token] : null;
			if (field != null && !field.IsReference)
				field = null;
			return l.Add(f, field, ref _NextId);
		}
		// operator name util methods
		static string SQLOpName(ALBELOR.Math.Expression expr)
		{
		    ALBELOR.Math.Function fnc = expr.Function;
			if (fnc is Equal)
		 		return "=";
			if (fnc is NotEqual)
				return "<>";
			if (fnc is Greater)
				return ">";
			if (fnc is GreaterEqual)
				return ">=";
			if (fnc is Less)
				return "<";
			if (fnc is LessEqual)
				return "<=";
			if (fnc is Not)
				return "not";
			if (fnc is And)
				return "and";
			if (fnc is Or)
				return "or";
			if (fnc is Like)
				return "like";
			if (fnc is Divide)
				return "/";
			if (fnc is Multiply)
				return "*";
			if (fnc is Plus)
				return "+";
			if (fnc is Minus)
				return "-";
			return null;
		}
		string SQLConst(ALBELOR.Math.Expression expr)
		{
			object val = expr.VarVal;
			// Decimals use invariant formatting, so the separator is always a point. Dates and
			// strings are formatted by the database, and other value types give null.
			if (val is int || val is bool)
				return val.ToString();
			if (val is decimal)
				return ((decimal)val).ToString(
					System.Globalization.NumberFormatInfo.InvariantInfo);
			if (val is DateTime)
				return _Database.SQLDate((DateTime)val);
			if (val is string)
				return _Database.SQLString((string)val);
			return null;
		}
	}
}
