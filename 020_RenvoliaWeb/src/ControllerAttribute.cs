/*
 * Marks a class, at most once, with an optional controller name, set by constructor or property,
 * and a virtual path.
 */
namespace Renvolia.Web
{
	using System;

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class ControllerAttribute : Attribute
	{

		public ControllerAttribute()
		{ }

		public ControllerAttribute(string controllerName)
		{
			this.ControllerName = controllerName;
		}

		public string ControllerName { get; set; }

		public string VirtualPath { get; set; }

	}

}
