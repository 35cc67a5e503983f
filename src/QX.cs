/*
 * Extends the math expression with a unit name and a token, so query paths and property accesses
 * can be written as expressions and turned into SQL by the query builder. Static helpers wrap
 * comparison functions around such operands.
 */
using ALBELOR;
using ALBELOR.Math;

namespace ALBELOR.Data
{
	/// <summary>
	/// An Expression supporting Unit/Field info for Query support.
	/// </summary>
	public class QX : Expression
	{
	    public string _Unit = null;
	    private string _unitfield = null;
	    public string _UnitField
	    {
	        get
	        {
	            // Computed on first read and cached, so later changes to _Unit or Token are not
	            // reflected.
	            if (_unitfield == null)
                    _unitfield = _Unit + "." + Token.ToString();
	            return _unitfield;
            }
	    }
		static Function _PropertyFunction = new Property();

		public QX()
		{
		}

		public static readonly QX Null  = new QX();
		public static Expression Equal(QX x, QX y)
		{
			return new Expression(new Equal(), x, y);
		}
		public static Expression EqualEnum(QX x, int y)
		{
			return new Expression(new EqualEnum(), x, y);
		}
		public static Expression NotEqual(QX x, QX y)
		{
			return new Expression(new NotEqual(), x, y);
		}
		public static Expression NotEqualEnum(QX x, int y)
		{
			return new Expression(new NotEqualEnum(), x, y);
		}
		public static Expression PropertyExpr(QX expr, string prop)
		{
			QX x = new QX();
			x.SetPropertyExpr(expr, prop);
			return x;
		}
		public void SetPropertyExpr(Expression expr, string prop)
		{
			this.Function = _PropertyFunction;
			this.Lhs = expr;
			this.Token = prop;
		}
    }
}
