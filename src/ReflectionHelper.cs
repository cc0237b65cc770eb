/*
 * Reads a named member of an object through cached compiled delegates, choosing a property, then a
 * field, then a parameterless method whose type matches exactly. The compiled delegate takes the
 * target as object, so one cache entry serves all instances of a type, and CreateGetter closes it
 * over a single target.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace RealSmoke;

// Resolves each property/field/method once per concrete target type and caches
// a compiled delegate for it.
public static class ReflectionHelper
{
    private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly ConcurrentDictionary<(Type Type, string Name, Type ValueType), Delegate> OpenGettersByMember = new();

    public static Func<T> CreateGetter<T>(object target, string name)
    {
        if (target == null || string.IsNullOrEmpty(name))
        {
            // Callers treat null as the member being unavailable.
            return null;
        }
        // A null result for a missing member is cached as well, so the failed lookup is not
        // repeated; under contention the factory may run more than once.
        var openGetter = (Func<object, T>) OpenGettersByMember.GetOrAdd((target.GetType(), name, typeof(T)),
            static key => CompileOpenGetter<T>(key.Type, key.Name));
        return openGetter == null ? null : () => openGetter(target);
    }

    public static Func<float> CreateNumberGetter(object target, string name)
    {
        // Float is tried first and an int member is widened; a double or long member matches
        // neither and gives null.
        if (CreateGetter<float>(target, name) is Func<float> floatGetter)
        {
            return floatGetter;
        }
        if (CreateGetter<int>(target, name) is Func<int> intGetter)
        {
            return () => intGetter();
        }
        return null;
    }

    // The first non-null getter over the targets, in order; null when none has the member.
    public static TGetter? FirstGetter<TGetter>(IEnumerable<object> targets, Func<object, TGetter?> createGetter)
        where TGetter : class
    {
        foreach (var target in targets)
        {
            if (createGetter(target) is TGetter getter)
            {
                return getter;
            }
        }
        return null;
    }

    public static MethodInfo GetMethod(object target, string name, Type[] parameterTypes)
    {
        if (target == null)
        {
            return null;
        }
        // Not cached; gives null when no instance method has exactly these parameter types.
        return target.GetType().GetMethod(name, MemberFlags,
            null, parameterTypes, null);
    }

    private static Func<object, T> CompileOpenGetter<T>(Type type, string name)
    {
        var open = Expression.Parameter(typeof(object));
        // The cache key uses target.GetType(), so this cast matches every target reaching the
        // delegate.
        Expression typedTarget = Expression.Convert(open, type);
        Expression member = TypedMemberRead(type, name, typeof(T), typedTarget);
        return member == null ? null : Expression.Lambda<Func<object, T>>(member, open).Compile();
    }

    private static Expression TypedMemberRead(Type type, string name, Type valueType, Expression typedTarget)
    {
        // Requires an exact type match, which is why CreateNumberGetter asks for float and int
        // separately.
        if (type.GetProperty(name, MemberFlags)?.PropertyType == valueType)
        {
            return Expression.Property(typedTarget, type.GetProperty(name, MemberFlags)!);
        }
        if (type.GetField(name, MemberFlags)?.FieldType == valueType)
        {
            return Expression.Field(typedTarget, type.GetField(name, MemberFlags)!);
        }
        var method = type.GetMethod(name, MemberFlags, null, Type.EmptyTypes, null);
        return method?.ReturnType == valueType ? Expression.Call(typedTarget, method) : null;
    }
}
