/*
 * Walks an object's serialized fields recursively, passes each value of the leaf type to a
 * callback and writes back what it returns. Fields are public or SerializeField ones that are not
 * NonSerialized, readonly or const, read from the object's type up its base types but never from
 * MonoBehaviour or object. Lists are walked element by element, and other Serializable non-Unity
 * objects are descended into up to maxDepth levels. A reference-identity set stops cycles and
 * repeat visits, and Replace returns how many values the callback changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SeldaTra.Assets;

// See MockReferences for its use
internal static class ReferenceWalker
{
    private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    public static int Replace(object target, Type leafType, Func<object, object> replace, int maxDepth = 8)
    {
        if (target == null) return 0;

        var context = new Context { Leaf = leafType, Replace = replace };
        WalkFields(target, context, maxDepth);
        return context.Changed;
    }

    private static void WalkFields(object target, Context c, int depth)
    {
        // With maxDepth 8 the root and eight nested levels are walked, and a ninth level returns
        // here.
        if (depth < 0) return;
        // Value-type targets are boxed copies and are never recorded; a reference target seen
        // before is skipped, which also breaks cycles.
        if (!target.GetType().IsValueType && !c.Visited.Add(target)) return;

        for (var type = target.GetType(); type != null && type != typeof(object) && type != typeof(MonoBehaviour); type = type.BaseType)
        foreach (var field in type.GetFields(Fields))
        {
            if (!IsSerialized(field)) continue;

            object value = field.GetValue(target);
            if (value == null) continue;

            object swapped = Visit(value, c, depth);
            // value types come back by copy, so assign unconditionally; reference types were mutated in place already
            if (swapped != value || value.GetType().IsValueType) field.SetValue(target, swapped);
        }
    }

    private static object Visit(object value, Context c, int depth)
    {
        // Leaf values go to the callback and are not descended into, even when they are also lists
        // or data.
        if (c.Leaf.IsInstanceOfType(value))
        {
            var replaced = c.Replace(value);
            if (replaced == value) return value;

            c.Changed++;
            return replaced;
        }

        if (value is IList list && !(value is string))
        {
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (item == null) continue;

                var swapped = Visit(item, c, depth - 1);
                // Boxed value-type elements are written back every time, since changes inside them
                // were made on a copy.
                if (swapped != item || item.GetType().IsValueType) list[i] = swapped;
            }
            return value;
        }

        if (IsData(value.GetType())) WalkFields(value, c, depth - 1);
        return value;
    }

    private static bool IsSerialized(FieldInfo field)
    {
        if (field.IsNotSerialized || field.IsInitOnly || field.IsLiteral) return false;
        return field.IsPublic || Attribute.IsDefined(field, typeof(SerializeField));
    }

    // plain [Serializable] containers of references
    private static bool IsData(Type type)
    {
        return type.IsSerializable && !type.IsPrimitive && !type.IsEnum && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type) && !typeof(UnityEngine.Object).IsAssignableFrom(type);
    }

    private sealed class Context
    {
        public Type Leaf;
        public Func<object, object> Replace;
        public int Changed;
        public readonly HashSet<object> Visited = new HashSet<object>(ByReference.Instance);
    }

    private sealed class ByReference : IEqualityComparer<object>
    {
        public static readonly ByReference Instance = new ByReference();

        public bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }
}
