namespace System.Web.WebPages.Html
{

	/// <summary>Dummy class used only at design time, to prevent adding a reference to System.Web.WebPages.Html anywhere</summary>
	internal sealed class Dummy
	{
		/// <summary>
		/// A namespace exists only if it declares a type; this empty class is that type.
		/// </summary>
		public Dummy()
		{ }
	}

}
