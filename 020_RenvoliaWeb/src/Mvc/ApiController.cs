/*
 * Base for API controllers that parses the request body only when asked and keeps the result for
 * later reads in the same controller.
 */
namespace Renvolia.Web.Mvc
{
	using System;
	using Renvolia.Text;

	public abstract class ApiController : MvcController
	{

		private Lazy<object> m_dynamicRequestBody;

		[Obsolete("Use BodyAsJson() or BodyAsXml() instead!")]
		protected dynamic RequestData => (m_dynamicRequestBody ?? (m_dynamicRequestBody = new Lazy<object>(this.BodyAsDynamic))).Value;

		private object m_typedRequestBody;

		protected T RequestAs<T>()
		{
			if (m_typedRequestBody is T bodyAsT)
			{
				return bodyAsT;
			}
			// A cached body of another type, or a null body, is parsed again and replaces the
			// cache.
			return (T)(m_typedRequestBody = this.BodyAs<T>());
		}

	}
}
