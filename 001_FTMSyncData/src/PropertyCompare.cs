/*
 * Builds and caches, per type T, a compiled delegate that ANDs == comparisons of every public
 * property of two values. Unlike MemberCompare it ignores fields.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace FTM.Sync.Data
{
    internal static class PropertyCompare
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
                PropertyInfo[] pi = typeof(T).GetProperties();
                // Expression.Lambda needs a body, so a type without public properties gets a
                // delegate that reports every pair as equal.
                if (pi.Length == 0)
                {
                    Compare = (s, d) => { return true; };
                    return;
                }
                var xParam = Expression.Parameter(typeof(T), "x");
                var yParam = Expression.Parameter(typeof(T), "y");
                Expression expr = null;
                Expression x;
                Expression y;
                BinaryExpression compare;
                for (int i = 0; i < pi.Length; i++)
                {
                    x = Expression.Property(xParam, pi[i]);
                    y = Expression.Property(yParam, pi[i]);
                    // For properties P and Q the body becomes (x.P == y.P) && (x.Q == y.Q).
                    compare = Expression.Equal(x, y);
                    if (expr == null)
                    {
                        expr = compare;
                        continue;
                    }
                    expr = Expression.AndAlso(expr, compare);
                }
                Compare = Expression.Lambda<Func<T, T, bool>>(expr, xParam, yParam).Compile();
            }
        }
    }
}
