using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SharpOSAPodSectionBuilder : PodSectionBuilder<SharpOSAPodSectionBuilder>
	{
		/// <summary>Redirect on the release print webpage after print validation</summary>
		public SharpOSAPodRedirect Redirect { get; set; }

		/// <summary>If true, force to redirect after timeout on the virtual printer webpage</summary>
		public bool ForceRedirect { get; set; }

		/// <summary>If true, display the release print webpage into the device frame</summary>
		public bool OsaApplication { get; set; }

		/// <summary>Wait time in seconds before redirecting the user after confirming a printing job</summary>
		public int Amx2AppTimeout { get; set; } = 30;

		/// <summary>Wait time in seconds before cancel a job</summary>
		public int Timeout { get; set; } = 300;

		/// <summary>Used to override precision because of device driver bug</summary>
		public bool OverridePrecision { get; set; } = true;

		/// <summary>If true, use custom logo in virtual printer web page for this configuration</summary>
		public bool CustomLogo { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Redirect is written by its enum name.
			builder.WriteField("redirect", Redirect.ToString());
			builder.WriteField("force-redirect", ForceRedirect);
			builder.WriteField("osa-application", OsaApplication);
			builder.WriteField("amx2app-timeout", Amx2AppTimeout);
			// Timeout defaults to 300 seconds, which is five minutes, against 30 seconds for
			// Amx2AppTimeout. Neither value is range checked.
			builder.WriteField("timeout", Timeout);
			// Defaults to true, so it is written as true unless turned off explicitly.
			builder.WriteField("override-precision", OverridePrecision);
			builder.WriteField("customlogo", CustomLogo);
		}
	}
}
