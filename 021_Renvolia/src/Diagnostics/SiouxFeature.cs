namespace Renvolia.Diagnostics
{

	/// <summary>Prefixes of the Sioux sinks that a whole feature shares (first argument of <see cref="SiouxSink"/>)</summary>
	public static class SiouxFeature
	{
		public const string WESHP = "WESHP";
	}

}
