namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;

	using Renvolia.Serialization.Xml;

	/// <summary>Connector of Watchdoc to the Copicode devices RM300 and RM200</summary>
	public sealed class WesCopiCodeBuilder : WesInstanceOldBuilder<WesCopiCodeBuilder>
	{
		public override string Type => "WesCopicode";

		/// <summary>Type of device to be accessed</summary>
		public override string DeviceType { get; set; } = "COPICODE";

		/// <summary>Activate Copicode Firmware debug</summary>
		public bool FirmwareDebug { get; set; }

		/// <summary>Save path for Copicode firmware file</summary>
		public string FirmwarePath { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The base settings are written before the copicode element.
			base.AppendXmlCore(builder);

			builder.BeginElement("copicode");
			{
				builder.WriteField("firmware-debug", this.FirmwareDebug);
				// WithFirmware rejects a null or empty path, but setting FirmwarePath directly
				// bypasses that check and the value is written regardless.
				builder.WriteField("firmware-path", this.FirmwarePath);
			}
			builder.EndElement("copicode");
		}

		public WesCopiCodeBuilder WithFirmware(bool debug, string path)
		{
			Contract.NotNullOrEmpty(path);

			this.FirmwareDebug = debug;
			this.FirmwarePath = path;
			return this;
		}

	}

}
