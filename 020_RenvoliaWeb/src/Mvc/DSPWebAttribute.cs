using System;

namespace Renvolia.Web.Mvc
{

	/// <summary>Tells how an action of the web server is exposed</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class DSPWebAttribute : Attribute
	{

		public DSPWebAttribute(DSPWebMode mode)
		{
			this.Mode = mode;
		}

		public DSPWebMode Mode { get; }

	}

}
