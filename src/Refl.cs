/*
 * Reflection helpers shared by the host: a type cache that keeps hits only (a type missing now may
 * appear after a shield unlock), method lookup by exact signature or by name, and lenient member
 * reads that turn a missing or throwing member into null.
 */
using System.Collections.Concurrent;
using System.Reflection;

internal static class Refl
{
    private const BindingFlags PublicAll = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    private static readonly ConcurrentDictionary<string, Type> TypeCache = new(StringComparer.Ordinal);

    /// <summary>Resolves once and caches; a miss is not cached, so a later call tries again.</summary>
    public static Type? ResolveTypeCached(string asm, string fullName, Func<string, string, Type?> resolver)
    {
        var key = asm + "|" + fullName;
        if (TypeCache.TryGetValue(key, out var hit)) return hit;
        var t = resolver(asm, fullName);
        if (t != null) TypeCache[key] = t;
        return t;
    }

    /// <summary>Public method with exactly these parameter types, instance or static; null when absent.</summary>
    public static MethodInfo? Method(Type? t, string name, params Type[] types)
        => t?.GetMethod(name, PublicAll, null, types, null);

    /// <summary>First public method of that name, whatever its parameters.</summary>
    public static MethodInfo? Method(Type? t, string name)
        => t?.GetMethods(PublicAll).FirstOrDefault(m => m.Name == name);

    /// <summary>Public instance property, else field, of exactly that name; null when missing or throwing.</summary>
    public static object? GetMemberValue(object? target, string name)
    {
        if (target == null) return null;
        try
        {
            var p = Property(target.GetType(), name);
            if (p != null) return p.GetValue(target);
            return target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Public instance, non-indexed property of exactly that name.</summary>
    public static PropertyInfo? Property(Type t, string name)
        => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);

    public static MethodInfo? ZeroArgMethodIgnoreCase(Type t, string name)
        => t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.GetParameters().Length == 0 && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
}
