using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Both arguments must be non-null, because the compiled comparers read members without null
    /// checks.
    /// </summary>
    public static class MyExtensions
    {
        public static bool AreEqual(this Project x, Project y)
        {
            // property comparer
            return PropertyCompare.Equal(x, y) && MemberCompare.Equal(x, y);
        }

        public static bool AreEqual(this ExtraData x, ExtraData y)
        {
            return PropertyCompare.Equal(x, y) && MemberCompare.Equal(x, y);
        }
    }

    internal static class PropertyCompare
    {
        /// <summary>
        /// The static constructor of Cache&lt;T&gt; builds and compiles the comparer once per T,
        /// and later calls reuse it.
        /// </summary>
        public static bool Equal<T>(T x, T y) { return Cache<T>.Compare(x, y); }

        static class Cache<T>
        {
            public static readonly Func<T, T, bool> Compare;

            static Cache()
            {
                // collect the target properties
                var props = typeof(T).GetProperties();

                // A type with no public properties always compares as equal.
                if (props.Length == 0)
                {
                    Compare = (x, y) => true;
                    return;
                }

                // define the parameters for the anonymous method ((T x, T y) => ...)
                ParameterExpression par0 = Expression.Parameter(typeof(T), "x"),
                                     par1 = Expression.Parameter(typeof(T), "y");
                Expression body = null;
                for (int i = 0; i < props.Length; i++)
                {
                    // test: ((x.Prop1 == y.Prop1) && (x.Prop2 == y.Prop2)) ...
                    var test = Expression.Equal(
                        Expression.Property(par0, props[i]),
                        Expression.Property(par1, props[i]));

                    // chain multiple tests with &&
                    body = body == null ? test : Expression.AndAlso(body, test);
                }
                // Expression.Equal uses the type's == operator, so reference types without one
                // compare by reference; two distinct List instances never match. A property type
                // with no == at all makes the static constructor throw, and the type initializer
                // then fails for that T.
                Compare = Expression.Lambda<Func<T, T, bool>>(
                    body, par0, par1).Compile();
            }
        }
    }

    internal static class MemberCompare
    {
        public static bool Equal<T>(T x, T y) { return Cache<T>.Compare(x, y); }

        static class Cache<T>
        {
            public static readonly Func<T, T, bool> Compare;

            static Cache()
            {
                // Public instance fields are added to the properties, and all tests are joined
                // with &&.
                var members = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>()
                    .Concat(typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>());

                // define the parameters for the anonymous method ((T x, T y) => ...)
                ParameterExpression par0 = Expression.Parameter(typeof(T), "x"),
                                    par1 = Expression.Parameter(typeof(T), "y");
                Expression body = null;
                foreach (MemberInfo member in members)
                {
                    Expression test;
                    switch (member.MemberType)
                    {
                        case MemberTypes.Field: // is a field
                            test = Expression.Equal(Expression.Field(par0, (FieldInfo)member),
                                Expression.Field(par1, (FieldInfo)member));
                            break;
                        case MemberTypes.Property: // is a property
                            test = Expression.Equal(Expression.Property(par0, (PropertyInfo)member),
                                Expression.Property(par1, (PropertyInfo)member));
                            break;
                        default:
                            throw new NotSupportedException(member.MemberType.ToString());
                    }
                    body = body == null ? test : Expression.AndAlso(body, test);
                }

                // No members at all means always equal.
                if (body == null)
                {
                    Compare = (x, y) => true;
                    return;
                }

                Compare = Expression.Lambda<Func<T, T, bool>>(
                    body, par0, par1).Compile();
            }
        }
    }
}
