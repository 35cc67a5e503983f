namespace ALBELOR.Math;

/// <summary>
/// A node of an expression tree: a function applied to a left and a right side, a named token
/// (set by QX), or a constant value.
/// </summary>
public class Expression
{
    public Function Function;
    public Expression Lhs;
    public Expression Rhs;
    public object Token;

    /// <summary>
    /// The value of a constant expression.
    /// </summary>
    public object VarVal;

    /// <summary>
    /// The empty string as a right side; QueryBuilder tests it by reference.
    /// </summary>
    public static readonly Expression Empty = new Expression(string.Empty);

    public Expression()
    {
    }

    public Expression(object value)
    {
        VarVal = value;
    }

    public Expression(Function function, Expression lhs, Expression rhs)
    {
        Function = function;
        Lhs = lhs;
        Rhs = rhs;
    }

    public bool HasLhs => Lhs is not null;
    public bool HasRhs => Rhs is not null;
    public bool ValBool => (bool)VarVal;

    public static implicit operator Expression(int value)
    {
        return new Expression(value);
    }
}
