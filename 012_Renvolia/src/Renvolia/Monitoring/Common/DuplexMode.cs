namespace Renvolia.Monitoring.Common
{
	/// <summary>
	///	Specifies printing settings
	/// </summary>
	public enum DuplexMode
	{
		/// <summary> printing supports both Duplex and Simplex printing</summary>
		both,

		/// <summary> only duplex printing </summary>
		duplex,

		/// <summary> only simplex printing </summary>
		simplex,

		/// <summary>
		/// Implicit values: both 0, duplex 1, simplex 2, dimplex 3.
		/// </summary>
		dimplex
	};

}
