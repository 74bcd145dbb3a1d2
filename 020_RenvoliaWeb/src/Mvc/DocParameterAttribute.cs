using System;

namespace Renvolia.Web.Mvc
{

	/// <summary>Documents a parameter of an API action</summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class DocParameterAttribute : Attribute
	{

		public DocParameterAttribute(string description)
		{
			this.Description = description;
		}

		public string Description { get; }

	}

}
