namespace System.Web.Mvc
{

	/// <summary>Dummy class used only at design time, to prevent adding a reference to System.Web.Mvc anywhere</summary>
	internal sealed class Dummy
	{
		/// <summary>
		/// This empty type exists only so that the namespace is declared.
		/// </summary>
		public Dummy()
		{ }
	}

}
