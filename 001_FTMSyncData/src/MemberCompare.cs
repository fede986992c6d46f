/*
 * Compares two values of the same type member by member. For each T, a compiled delegate tests
 * every public instance property and then every public instance field with ==, joined by
 * short-circuit AND. Equal only calls the delegate held by the nested generic Cache class, whose
 * static constructor does the reflection and compilation once per T, on first use.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FTM.Sync.Data
{
    internal static class MemberCompare
    {
        public static bool Equal<T>(T x, T y)
        {
            return Cache<T>.Compare(x, y);
        }

        private static class Cache<T>
        {
            public static readonly Func<T, T, bool> Compare;
            static Cache()
            {
                var members =
                    typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>().Concat(
                        typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>());

                var xParam = Expression.Parameter(typeof(T), "x");
                var yParam = Expression.Parameter(typeof(T), "y");
                Expression expr = null;
                Expression x;
                Expression y;
                BinaryExpression compare;
                foreach (MemberInfo member in members)
                {
                    switch (member.MemberType)
                    {
                        case MemberTypes.Field:
                            x = Expression.Field(xParam, (FieldInfo)member);
                            y = Expression.Field(yParam, (FieldInfo)member);
                            break;
                        case MemberTypes.Property:
                            x = Expression.Property(xParam, (PropertyInfo)member);
                            y = Expression.Property(yParam, (PropertyInfo)member);
                            break;
                        default:
                            throw new NotSupportedException(member.MemberType.ToString());
                    }
                    // Expression.Equal uses the member type's == operator; a reference type
                    // without one is compared by reference, so distinct objects with equal
                    // contents count as different.
                    compare = Expression.Equal(x, y);
                    if (expr == null)
                    {
                        expr = compare;
                        continue;
                    }
                    // For members A, B, C the body grows to ((x.A == y.A) && (x.B == y.B)) && (x.C
                    // == y.C), which stops at the first mismatch.
                    expr = Expression.AndAlso(expr, compare);
                }
                // With no public instance members there is no body to compile, so any two values
                // count as equal.
                if (expr == null)
                {
                    Compare = (s, d) => { return true; };
                    return;
                }
                Compare = Expression.Lambda<Func<T, T, bool>>(expr, xParam, yParam).Compile();
            }
        }
    }
}
