using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Pod section for KM OpenAPI. Defaults: AUTOJOBS redirect, full screen on, custom logo off.
	/// </summary>
	public sealed class KmOpenAPIPodSectionBuilder : PodSectionBuilder<KmOpenAPIPodSectionBuilder>
	{

		#region Dial options

		/// <summary>Mode Panel </summary>
		public KmOpenApiPodRedirect Redirect { get; set; } = KmOpenApiPodRedirect.AUTOJOBS;

		#endregion Dial options

		/// <summary>Enable full screen mode ( no UI booked )</summary>
		public bool UseFullScreen { get; set; } = true;

		/// <summary>Custom UI mode (with full screen)</summary>
		public bool CustomLogo { get; set; } = false;

		/// <summary>Path to the folder containing Logo, Background, Welcome.</summary>
		public string? CustomImagesPath { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Redirect is written by its enum member name, so renaming a member changes the
			// configuration value.
			builder.WriteField("redirect", this.Redirect.ToString());
			builder.WriteField("use-full-screen", this.UseFullScreen);
			builder.WriteField("customlogo", this.CustomLogo);
			builder.WriteField("customimagespath", this.CustomImagesPath);
		}
	}
}
