using System;

namespace Renvolia.Web.Mvc
{

	/// <summary>Tells what kind of API action a method is</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class ApiActionAttribute : Attribute
	{

		public ApiActionAttribute(ApiActionType type)
		{
			this.Type = type;
		}

		public ApiActionType Type { get; }

	}

}
