namespace System.Web.Mvc.Html
{

	/// <summary>Dummy class used only at design time, to prevent adding a reference to System.Web.Mvc.Html anywhere</summary>
	internal sealed class Dummy
	{
		/// <summary>
		/// Its only role is to declare the namespace; the constructor does nothing.
		/// </summary>
		public Dummy()
		{ }
	}

}
