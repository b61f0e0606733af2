/*
 * Gets the member name a lambda body refers to, e.g. () => x.Count gives "Count"; any other body
 * gives an empty string.
 */
using System.Linq.Expressions;

namespace DorteVel
{
  internal class ResourceUtils
  {
    public static string GetNameOf<T>(Expression<System.Func<T>> property)
    {
      var memberExpression = property.Body as MemberExpression;

      return memberExpression == null ? string.Empty : memberExpression.Member.Name;
    }
  }
}
