using System.Reflection;

namespace ALBELOR.Sys;

/// <summary>
/// Reflection lookups by name that ignore case: fields, properties and dotted paths of them.
/// </summary>
public static class Latebound
{
    private const BindingFlags Flags =
        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy;

    /// <summary>
    /// Follows a path such as "Constants.Customer" through fields and properties; a missing
    /// member or a null on the way gives null.
    /// </summary>
    public static object GetResolvedValue(object obj, string path)
    {
        foreach (var name in path.Split('.'))
        {
            if (obj == null)
                return null;
            var type = obj.GetType();
            var fi = GetFieldInfo(type, name);
            if (fi != null)
            {
                obj = fi.GetValue(obj);
                continue;
            }
            var pi = GetPropertyInfo(type, name);
            if (pi == null)
                return null;
            obj = pi.GetValue(obj, null);
        }
        return obj;
    }

    public static FieldInfo GetFieldInfo(Type type, string name)
    {
        return type.GetField(name, Flags);
    }

    public static PropertyInfo GetPropertyInfo(Type type, string name)
    {
        return type.GetProperty(name, Flags);
    }

    public static object GetFieldValue(object obj, string name)
    {
        if (obj == null)
            return null;
        return GetFieldInfo(obj.GetType(), name)?.GetValue(obj);
    }
}
