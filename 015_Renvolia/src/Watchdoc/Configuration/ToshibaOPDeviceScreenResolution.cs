/*
 * Defines a closed set of screen-resolution values, each exposed as a static instance that
 * converts to its string. The private constructor stops callers from creating other values, and
 * converting null gives the same string as AutoDetect.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using JetBrains.Annotations;

	public sealed class ToshibaOPDeviceScreenResolution
	{
		private ToshibaOPDeviceScreenResolution(string value)
		{
			this.Value = value;
		}

		public string Value { get; private set; }

		public static implicit operator string([CanBeNull] ToshibaOPDeviceScreenResolution res) => res?.Value ?? AutoDetect.Value;

		public static readonly ToshibaOPDeviceScreenResolution AutoDetect = new ToshibaOPDeviceScreenResolution(string.Empty);

		public static readonly ToshibaOPDeviceScreenResolution WVGA1 = new ToshibaOPDeviceScreenResolution("WVGA1");

		public static readonly ToshibaOPDeviceScreenResolution WVGA2 = new ToshibaOPDeviceScreenResolution("WVGA2");
	}
}
