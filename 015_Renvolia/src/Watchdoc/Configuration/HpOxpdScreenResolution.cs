/*
 * Closed set of screen resolution values, each wrapping a string, with an implicit conversion that
 * is used when the value is written to XML.
 */
namespace Renvolia.Watchdoc.Configuration
{
	public sealed class HpOXPDScreenResolution
	{
		public static readonly HpOXPDScreenResolution AutoDetect = new HpOXPDScreenResolution(string.Empty);
		// ReSharper disable InconsistentNaming
		public static readonly HpOXPDScreenResolution WVGA1 = new HpOXPDScreenResolution("WVGA1");
		public static readonly HpOXPDScreenResolution WVGA2 = new HpOXPDScreenResolution("WVGA2");
		// ReSharper restore InconsistentNaming

		private HpOXPDScreenResolution(string value)
		{
			this.Value = value;
		}

		public string Value { get; private set; }

		static public implicit operator string(HpOXPDScreenResolution res)
		{
			// A null reference converts to the same string as AutoDetect.
			return res?.Value ?? AutoDetect.Value;
		}

	}
}
