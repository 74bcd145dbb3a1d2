namespace System.Web.Helpers
{

	/// <summary>Dummy class used only at design time, to prevent adding a reference to System.Web.Helpers anywhere</summary>
	internal sealed class Dummy
	{
		/// <summary>
		/// Declaring one type is enough for this namespace to exist in the assembly.
		/// </summary>
		public Dummy()
		{ }
	}

}
