using System;
using Renvolia.Web.Mvc.Security;

namespace Renvolia.Web.Mvc
{

	/// <summary>Marks a method as an operation of the print API, under its operation name and version</summary>
	/// <remarks>An operation open to anonymous callers is routed without authentication.</remarks>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class PrintApiAttribute : MvcSecurityAttribute
	{

		public PrintApiAttribute(string name, ApiVersion version)
			: base(MvcSecurityMode.Default)
		{
			this.Name = name;
			this.Version = version;
		}

		/// <summary>Name of the operation, such as "hello"</summary>
		public string Name { get; }

		public ApiVersion Version { get; }

		/// <summary>The operation can be called without authentication</summary>
		public bool AllowAnonymousAccess
		{
			get { return this.Mode == MvcSecurityMode.Anonymous; }
			set { this.Mode = value ? MvcSecurityMode.Anonymous : MvcSecurityMode.Default; }
		}

	}

}
