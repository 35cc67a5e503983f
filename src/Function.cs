namespace ALBELOR.Math;

/// <summary>
/// The kind of an expression node; QueryBuilder turns each kind into its SQL operator.
/// </summary>
public abstract class Function
{
}

public class Property : Function { }
public class Equal : Function { }
public class EqualEnum : Equal { }
public class NotEqual : Function { }
public class NotEqualEnum : NotEqual { }
public class Greater : Function { }
public class GreaterEqual : Function { }
public class Less : Function { }
public class LessEqual : Function { }
public class Not : Function { }
public class And : Function { }
public class Or : Function { }
public class Like : Function { }
public class Divide : Function { }
public class Multiply : Function { }
public class Plus : Function { }
public class Minus : Function { }
