namespace System.Web.Mvc.Ajax
{

	/// <summary>Dummy class used only at design time, to prevent adding a reference to System.Web.Mvc.Ajax anywhere</summary>
	internal sealed class Dummy
	{
		/// <summary>
		/// An empty type, declared here so that the namespace exists.
		/// </summary>
		public Dummy()
		{ }
	}

}
