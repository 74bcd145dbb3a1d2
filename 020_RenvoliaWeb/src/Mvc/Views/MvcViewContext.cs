namespace Renvolia.Web.Mvc.Views
{
	using System.IO;
	using Renvolia.Web.Mvc.Razor;
	using Renvolia.Web.Templating;
	using Renvolia.Web.Views;
	using JetBrains.Annotations;

	/// <summary>
	/// A controller context extended with what a view needs. Setters are internal, so only this
	/// assembly assigns the view, model, data and writer.
	/// </summary>
	[PublicAPI]
	public class MvcViewContext : MvcControllerContext
	{

		public MvcViewContext()
		{ }

		public MvcViewContext(MvcControllerContext context)
			: base(context)
		{ }

		/// <summary>View found by the view engine</summary>
		public IView<MvcViewContext> View { get; internal set; }

		/// <summary>View Engine that produced this view</summary>
		public RazorMvcViewEngine Engine { get; internal set; }

		/// <summary>View Engine Provider that resolve this view</summary>
		public RazorMvcViewEngineProvider Provider { get; internal set; }

		/// <summary>Current Model for this view (can be null)</summary>
		public object Model { get; internal set; }

		/// <summary>Associate data that will be available in the view</summary>
		public ViewDataDictionary ViewData { get; internal set; }

		/// <summary>Output writer for this view</summary>
		public TextWriter Writer { get; internal set; }

	}

}
