namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	using System;
	using Renvolia.Serialization.Json;

	/// <summary>Describes the local files and properties of a device</summary>
	public sealed record DeviceResources
	{
		/// <summary>
		/// Every member is optional, and a null resource means that file was not described. The
		/// JSON names mix styles such as "driver_64" and "driverName", so copy them exactly when
		/// adding members.
		/// </summary>
		private DriverResource? _driver64;
		/// <summary>Directory of files describing the x64 print driver associated to the device.</summary>
		[JsonProperty("driver_64")]
		public DriverResource? Driver64
		{
			get => this._driver64;
			set => this._driver64 = value;
		}
		private DriverResource? _driver32;
		/// <summary>Directory of files describing the x86 print driver associated with the device.</summary>
		[JsonProperty("driver_32")]
		public DriverResource? Driver32
		{
			get => this._driver32;
			set => this._driver32 = value;
		}
		private ConfigResource? _configDat;
		/// <summary>data file describing a device</summary>
		[JsonProperty("config_dat")]
		public ConfigResource? ConfigDat
		{
			get => this._configDat;
			set => this._configDat = value;
		}
		private ConfigResource? _configXml;
		/// <summary>XML file describing a device</summary>
		[JsonProperty("config_xml")]
		public ConfigResource? ConfigXml
		{
			get => this._configXml;
			set => this._configXml = value;
		}
	}

	/// <summary>DI file and files describing a print driver</summary>
	public sealed record DriverResource
	{
		private string? _id;
		/// <summary>ID of the ConfigWebResource representing the .inf file</summary>
		[JsonProperty("id")]
		public string? Id
		{
			get => this._id;
			set => this._id = value;
		}
		/// <summary>
		/// Defaults to "driver", so an instance built in code carries its type without setting it.
		/// Assigning null replaces the default rather than restoring it.
		/// </summary>
		private string? _type = "driver";
		/// <summary>Type of the resource</summary>
		[JsonProperty("type")]
		public string? Type
		{
			get => this._type;
			set => this._type = value;
		}
		private string? _driverName;
		/// <summary>Name of the print driver</summary>
		[JsonProperty("driverName")]
		public string? DriverName
		{
			get => this._driverName;
			set => this._driverName = value;
		}
		private string? _driverVersion;
		/// <summary>Version of the print driver</summary>
		[JsonProperty("driverVersion")]
		public string? DriverVersion
		{
			get => this._driverVersion;
			set => this._driverVersion = value;
		}

		private string? _pathToInf;
		/// <summary>
		/// Path to the driver .inf file. When the paths in the catalog file match the files in the directory containing the .inf, this path is the path to that directory.
		/// Empty or unspecified if the print driver does not have a catalog file.
		/// </summary>
		[JsonProperty("pathToInf")]
		public string? PathToInf
		{
			get => this._pathToInf;
			set => this._pathToInf = value;
		}
		private string? _checksum;
		/// <summary>MD5 digest of the file</summary>
		[JsonProperty("checksum")]
		public string? Checksum
		{
			get => this._checksum;
			set => this._checksum = value;
		}
		/// <summary>
		/// Nullable so that an unknown size stays distinct from an empty file of 0 bytes.
		/// </summary>
		private long? _fileSize;
		/// <summary>Size of the file in bytes</summary>
		[JsonProperty("fileSize")]
		public long? FileSize
		{
			get => this._fileSize;
			set => this._fileSize = value;
		}
		/// <summary>
		/// Nested record, so the parent's equality compares this Signature by value.
		/// </summary>
		private Signature? _signature;
		/// <summary>Signature of the driver(.inf) file. Empty if the file is not signed.</summary>
		[JsonProperty("signature")]
		public Signature? Signature
		{
			get => this._signature;
			set => this._signature = value;
		}
		/// <summary>
		/// Record equality compares arrays by reference. Two resources holding identical URI lists
		/// in separate arrays are not equal, and the same holds for CatalogUris.
		/// </summary>
		private string[]? _uris;
		/// <summary>
		/// List of alternative URIs to a resource.<br/>
		/// When a direct wire download is made (by the printing®NET client), a connexion is established with the address(es) the device belongs to (in this case, the HTTP /print server).<br/>
		/// When a spooled download is made (by a third party DI software), a complete URL is provided. Third−party DI software sometimes cannot use these Uniform Resource Identifiers as is, you might provide a wide range of URIs to resolve this problem.
		/// </summary>
		[JsonProperty("uris")]
		public string[]? Uris
		{
			get => this._uris;
			set => this._uris = value;
		}
		private string[]? _catalogUris;
		/// <summary>
		/// List of alternative URIs to the catalog resource (.cat file).<br/>
		/// The Watchdoc server always provides unsigned clients with the .cat file from Web server. This become more and more flexible if the printing®NET client is not installed: with DI, could provide the correct .cat using the common workflow.
		/// </summary>
		[JsonProperty("catalogUris")]
		public string[]? CatalogUris
		{
			get => this._catalogUris;
			set => this._catalogUris = value;
		}
	}

	/// <summary>Local configuration file</summary>
	public sealed record ConfigResource
	{
		private string? _id;
		/// <summary>ID of the ConfigWebResource.</summary>
		[JsonProperty("id")]
		public string? Id
		{
			get => this._id;
			set => this._id = value;
		}
		/// <summary>
		/// Same rule as the driver type, with "config" as the default.
		/// </summary>
		private string? _type = "config";
		/// <summary>Type of the ConfigWebResource</summary>
		[JsonProperty("type")]
		public string? Type
		{
			get => this._type;
			set => this._type = value;
		}

		private string? _checksum;
		/// <summary>MD5 digest of the file</summary>
		[JsonProperty("checksum")]
		public string? Checksum
		{
			get => this._checksum;
			set => this._checksum = value;
		}
		private long? _fileSize;
		/// <summary>Size of the file in bytes</summary>
		[JsonProperty("fileSize")]
		public long? FileSize
		{
			get => this._fileSize;
			set => this._fileSize = value;
		}
		private Signature? _signature;
		/// <summary>Signature of the file. Empty if the file is not signed.</summary>
		[JsonProperty("signature")]
		public Signature? Signature
		{
			get => this._signature;
			set => this._signature = value;
		}
		private string[]? _uris;
		/// <summary>
		/// List of alternative URIs to a resource.<br/>
		/// When a direct wire download is made (by the printing®NET client), a connexion is established with the address(es) the device belongs to (in this case, the HTTP /print server).<br/>
		/// When a spooled download is made (by a third party DI software), the URI is the same as for a direct download, but there is no connexion to the device. Third−party DI software sometimes cannot use these Uniform Resource Identifiers as is, you might provide a wide range of URIs to resolve this problem.
		/// </summary>
		[JsonProperty("uris")]
		public string[]? Uris
		{
			get => this._uris;
			set => this._uris = value;
		}
	}

	/// <summary>describes a potential Authenticode signature.</summary>
	public sealed record Signature
	{
		/// <summary>
		/// The JSON name is "isSecured" while the property is IsSecure. The attribute string, not
		/// the property name, fixes the wire format, so changing it breaks existing clients.
		/// </summary>
		private bool _isSecure;
		/// <summary>true if a file is signed and if the certificate type is the one needed for the printing client to run.</summary>
		[JsonProperty("isSecured")]
		public bool IsSecure
		{
			get => this._isSecure;
			set => this._isSecure = value;
		}
		private bool _hasCatalog;
		/// <summary>true if the .inf file has catalog file.</summary>
		[JsonProperty("hasCatalog")]
		public bool HasCatalog
		{
			get => this._hasCatalog;
			set => this._hasCatalog = value;
		}
		/// <summary>
		/// Unlike the sizes above, this and IsSecure are not nullable. Values that were never set
		/// read 0 and false, and cannot be told apart from real ones.
		/// </summary>
		private long _size;
		/// <summary>File size including the signature data.</summary>
		[JsonProperty("size")]
		public long Size
		{
			get => this._size;
			set => this._size = value;
		}
		/// <summary>
		/// This excludes the signature data while Size includes it, so it can differ from the outer
		/// Checksum of the same file.
		/// </summary>
		private string? _checksum;
		/// <summary>Checksum without the signature data.</summary>
		[JsonProperty("checksum")]
		public string? Checksum
		{
			get => this._checksum;
			set => this._checksum = value;
		}
	}
}
