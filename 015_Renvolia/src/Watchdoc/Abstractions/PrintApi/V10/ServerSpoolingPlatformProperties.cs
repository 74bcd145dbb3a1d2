namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	using Renvolia.Serialization.Json;

	/// <summary>Represents the spooling properties available on the platform</summary>
	public sealed record ServerSpoolingPlatformProperties
	{
		private PdfSupport? _pdfSupport;
		/// <summary>PDF rendering settings</summary>
		[JsonProperty("pdfSupport")]
		public PdfSupport? PdfSupport
		{
			get => _pdfSupport;
			set => _pdfSupport = value;
		}
	}

	/// <summary>Represents the level of support for PDF directive files</summary>
	public sealed record PdfSupport
	{
		/// <summary>
		/// Not nullable, so an instance where this was never set reports false.
		/// </summary>
		private bool _isSupported;
		/// <summary>Indicates the platform supports the print of PDF files using directives</summary>
		[JsonProperty("isSupported")]
		public bool IsSupported
		{
			get => this._isSupported;
			set => this._isSupported = value;
		}
		/// <summary>
		/// Versions are kept as text. Compare them by their numeric parts, since an ordinal string
		/// comparison places "1.10" before "1.7".
		/// </summary>
		private string? _minVersion;
		/// <summary>Minimum supported PDF version ("x.y")</summary>
		[JsonProperty("minVersion")]
		public string? MinVersion
		{
			get => this._minVersion;
			set => this._minVersion = value;
		}
		private string? _maxVersion;
		/// <summary>Maximum supported PDF version ("x.y")</summary>
		[JsonProperty("maxVersion")]
		public string? MaxVersion
		{
			get => this._maxVersion;
			set => this._maxVersion = value;
		}
	}
}
