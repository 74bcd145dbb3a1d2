/*
 * Describes one action argument of a RouteDefinition: where its value comes from (a path slot, the
 * query string or custom binding), its type and default value, and the delegates that convert
 * request strings to it.
 */
namespace Renvolia.Web.Mvc
{
	using System;
	using System.Diagnostics;

	[DebuggerDisplay("Name={Name}, Type={Type.Name}, Index={Index}")]
	public class RouteValueDefinition
	{

		public int Index { get; internal set; }

		public string Name { get; internal set; }

		public Type Type { get; internal set; }

		public Type ElementType { get; internal set; }

		public int? MethodPosition { get; internal set; }

		public int? PathPosition { get; internal set; }

		public Func<MvcControllerContext, string, object> Binder { get; internal set; }

		public Func<MvcControllerContext, string[], object> ArrayBinder { get; internal set; }

		public bool CustomBinding { get; set; }

		public object DefaultValue { get; internal set; }

	}
}
