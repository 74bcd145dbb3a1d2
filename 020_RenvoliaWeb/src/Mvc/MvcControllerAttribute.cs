/*
 * Marks a controller class and can name a factory type, which is built through Activator with the
 * controller type, name and virtual path as constructor arguments.
 */
using System;

namespace Renvolia.Web.Mvc
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class MvcControllerAttribute : ControllerAttribute
	{

		public MvcControllerAttribute()
		{ }

		public MvcControllerAttribute(string controllerName)
			: base(controllerName)
		{ }

		public Type ControllerFactoryType { get; set; }

		internal IMvcControllerFactory TryCreateFactoryInstance(Type controllerType, string controllerName, string virtualPath)
		{
			if (this.ControllerFactoryType == null) return null;
			return (IMvcControllerFactory)Activator.CreateInstance(this.ControllerFactoryType, controllerType, controllerName, virtualPath);
		}
	}
}
