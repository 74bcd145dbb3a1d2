namespace Renvolia.Web.Views
{
	using System.IO;

	/// <summary>View found by a view engine, that renders itself into a writer</summary>
	public interface IView<in TViewContext>
	{
		/// <summary>Name of the view (for error messages)</summary>
		string Name { get; }

		void Render(TViewContext context, TextWriter output);
	}

}
