namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	/// <summary>
	/// Adds the HID and card-fix flags to the shared card section.
	/// </summary>
	public sealed class SharpOSAAuthCardSectionBuilder : AuthCardV3SectionBuilder<SharpOSAAuthCardSectionBuilder>
	{
		/// <summary>Hid Mode</summary>
		public bool HidMode { get; set; }

		/// <summary> Try to fix the card number on sharp device</summary>
		public bool TryFixCard { get; set; }

		/// <summary>Second-Authentication</summary>
		public SharpOSAAuthCardSecondAuthSectionBuilder SecondAuth { get; set; } = new SharpOSAAuthCardSecondAuthSectionBuilder();

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The second-auth block comes first, before the flags. A null SecondAuth is left out.
			SecondAuth?.AppendXml(builder);
			builder.WriteField("hidmode", HidMode);
			builder.WriteField("tryfixcard", TryFixCard);
		}
	}
}
