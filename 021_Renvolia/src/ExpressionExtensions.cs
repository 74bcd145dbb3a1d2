namespace Renvolia
{
	using System.Linq.Expressions;

	/// <summary>Helpers that build expression trees</summary>
	public static class ExpressionExtensions
	{
		/// <summary>Returns an expression of type object for the value of <paramref name="expression"/> (boxed if it is a value type)</summary>
		public static Expression BoxToObject(this Expression expression)
		{
			return expression.Type == typeof(object) ? expression : Expression.Convert(expression, typeof(object));
		}
	}
}
