using System;

namespace Renvolia.Web.Mvc
{

	/// <summary>Documents a parameter that the action reads from its request body, under the request's name, with the fields it uses</summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class ImpliedParameterSetAttribute : Attribute
	{

		public ImpliedParameterSetAttribute(string name)
		{
			this.Name = name;
		}

		public string Name { get; }

		/// <summary>Fields read from the request, such as "source, token, user{account,password}"</summary>
		public string Include { get; set; }

	}

}
