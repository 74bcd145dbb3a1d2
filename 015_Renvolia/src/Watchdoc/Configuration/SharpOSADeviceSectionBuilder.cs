using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	/// <summary>
	/// Device section for SharpOSA configuration
	/// </summary>
	public sealed class SharpOSADeviceSectionBuilder : DeviceSectionBuilder<SharpOSADeviceSectionBuilder>
	{
		/// <summary>Device screen resolution</summary>
		public SharpOSADeviceScreenResolution ScreenResolution { get; set; } = SharpOSADeviceScreenResolution.AutoDetect;

		/// <summary>Secure section</summary>
		public SharpOSADeviceSecureSectionBuilder Secure { get; set; } = new SharpOSADeviceSecureSectionBuilder();

		/// <summary>Port on which send login on the device (MFP)</summary>
		public int MfpPort { get; set; }

		/// <summary>Administrator login</summary>
		public string Login { get; set; } = "admin";

		/// <summary>Administrator password</summary>
		public string Password { get; set; } = "admin";

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The implicit conversion turns a null ScreenResolution into the AutoDetect value.
			builder.WriteField("screen-resolution", (string)ScreenResolution);
			// A null Secure section leaves out the ssl element.
			Secure?.AppendXml(builder);
			// MfpPort defaults to 0 and is written as given, with no range check.
			builder.WriteField("mfpport", MfpPort);
			builder.WriteField("login", Login);
			// Only the password carries a type attribute. The login is written as a plain field.
			builder.WriteFieldWithAttribute("password", "type", "password", Password);
		}
	}

	/// <summary>
	/// Device Secure section
	/// </summary>
	public class SharpOSADeviceSecureSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "sharp-device-secure";

		/// <summary>If true, allow secure http connection to the device</summary>
		public bool DeviceWDSoap { get; set; }

		/// <summary>If true, use secure http connection to the device</summary>
		public bool UseSecureHttp { get; set; }

		/// <summary>If true, use https for device webpages</summary>
		public bool WebUI { get; set; }

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("ssl");
			builder.WriteField("device-wd-soap", DeviceWDSoap);
			// Property and XML names differ here: UseSecureHttp is written as use-ssl.
			builder.WriteField("use-ssl", UseSecureHttp);
			builder.WriteField("web-ui", WebUI);
			builder.EndElement("ssl");
		}
	}

	/// <summary>
	/// A closed set of resolutions. The private constructor means only these five instances exist.
	/// </summary>
	public sealed class SharpOSADeviceScreenResolution
	{
		private SharpOSADeviceScreenResolution(string value)
		{
			this.Value = value;
		}

		public string Value { get; }

		/// <summary>
		/// A null reference converts to the AutoDetect value, never to null.
		/// </summary>
		public static implicit operator string([CanBeNull] SharpOSADeviceScreenResolution res) => res?.Value ?? AutoDetect.Value;

		public static readonly SharpOSADeviceScreenResolution AutoDetect = new SharpOSADeviceScreenResolution(string.Empty);

		public static readonly SharpOSADeviceScreenResolution VGA = new SharpOSADeviceScreenResolution("VGA");

		public static readonly SharpOSADeviceScreenResolution HalfVGA = new SharpOSADeviceScreenResolution("Half-VGA");

		public static readonly SharpOSADeviceScreenResolution WideSVGA = new SharpOSADeviceScreenResolution("Wide-SVGA");

		public static readonly SharpOSADeviceScreenResolution WideVGA = new SharpOSADeviceScreenResolution("Wide-VGA");
	}
}
