/*
 * Turns a lambda such as () => Name into the string "Name" for change notifications. Any lambda
 * whose body is not a direct property access is rejected with an ArgumentException that includes
 * the expression text.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Cyvovo.Beldalio.KuntaGml.MmlWfs
{
    #region Helper classes to support NotifyPropertyChanged via lambdas
    /// <summary>
    /// Helpers
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Support NotifyPropertyChanged via lambdas
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T>> Property, object sender)
        {
            if (sender == null)
            {
                throw new ArgumentNullException("sender");
            }
            // The expression is passed both as the value to check and as the text for the error
            // message; the cast to MemberExpression yields null for bodies such as method calls or
            // constants, which then throws.
            var lambda = ThrowOnNull(Property, Property);
            var member = ThrowOnNull(Property, lambda.Body as MemberExpression);
            CheckIsProperty(Property, member);
            return member.Member.Name;
        }

        /// <summary>
        /// Support NotifyPropertyChanged via lambdas
        /// </summary>
        public static void CheckIsProperty(Expression property, MemberExpression call)
        {
            // A field access is also a MemberExpression, so this check is what keeps () => _field
            // from being accepted.
            if (MemberTypes.Property != call.Member.MemberType)
            {
                ThrowNotValidLambda(property);
            }
        }

        /// <summary>
        /// Support NotifyPropertyChanged via lambdas
        /// </summary>
        public static T ThrowOnNull<T>(Expression property, T lambda) where T : class
        {
            if (lambda == null)
            {
                ThrowNotValidLambda(property);
            }
            return lambda;
        }

        /// <summary>
        /// Support NotifyPropertyChanged via lambdas
        /// </summary>
        public static void ThrowNotValidLambda(Expression property)
        {
            throw new ArgumentException("Require a property-access, but is :" + property);
        }
    }
    #endregion
}
