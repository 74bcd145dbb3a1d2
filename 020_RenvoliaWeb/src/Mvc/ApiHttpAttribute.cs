using System;

namespace Renvolia.Web.Mvc
{

	/// <summary>Maps an API method to one HTTP verb and an absolute route</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ApiHttpAttribute : MvcActionAttribute
	{

		public ApiHttpAttribute(HttpVerb verb, string template)
			: base((HttpVerbs) verb, template)
		{ }

	}

}
