/*
 * Turns a protocol name and a key string into an ILicense. The protocol decides how the key is
 * read: no license, a demo date, an inline key, a file path, or a JSON list of keys per MAC
 * address. For that last form, the entries are matched against the machine's MAC addresses from
 * the license context before the chosen key is parsed as a server license.
 */
namespace Renvolia.Licensing.CBSLL
{
	using System;
	using System.Linq;
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.Memory;
	using Renvolia.Networking;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Security.Certificates;

	public static class ServerLicenseProvider
	{
		static readonly SiouxSink Sioux = new SiouxSink("WEB", "ServerLicenseProvider");

		public static string Id => "CBSLL";

		public static string Name => "Certificate Based Server License Library";

		/// <summary>Version of the library</summary>
		public static string Version => "1.0";

		/// <summary>Retrieves the license object from its key</summary>
		/// <param name="key">License</param>
		/// <returns>Instance of the license object</returns>
		/// <exception cref="LicenseException">License is invalid</exception>
		/// <exception cref="ArgumentException">Unsupported format or license</exception>
		public static ILicense GetLicense(string protocol, string key, ILicenseContext? licenseContext = null)
		{
			// A null protocol maps to the "null" case, so it yields a NullLicense instead of
			// reaching the default branch and throwing.
			switch (protocol ?? "null")
			{
				case "null":
					return new NullLicense();
				case "demo":
					if (DateTime.TryParse(key, out var date))
						return new DemoLicense(date, null);
					// An unparsable date breaks out of the switch and falls to the NullLicense
					// return at the end, so no exception is raised.
					break;
				case "p12":
				case "wlk":
					return new ServerLicense(key);
				case "file":
					return ServerLicense.ReadFromTextFile(PathEnv.MapPath(key));
				case "mwlk":
					if (Sioux.IsInfo) Sioux.Info("Retrieving the license key for the new mwlk file format ");
					// A missing context, a null MAC list and an empty one all give zero here, so
					// the mwlk path requires at least one local MAC address.
					if ((licenseContext?.MACAddresses?.Length ?? 0) == 0)
					{
						throw new InvalidOperationException("The server doesn't have any Mac Address");
					}
					// Local MACs are converted to byte arrays once, so every license entry is
					// compared by bytes rather than by text format.
					var macsComputer = licenseContext!.MACAddresses!.Select(mac => IPAddressHelpers.StringToMACAddress(mac)).ToList();// macAddressess from computer
					var isLicenseFound = false;
					var wlk = CrystalJson.ParseObject(key); //wlk.GenerationDate, wlk.Licenses    
					if (wlk == null || wlk.Count == 0)
					{
						throw new LicenseException(LicenseStatusCode.InvalidFormatForMwlk, $"Unknown format data is empty");
					}
					var wlkLicenses = wlk.GetArray("licenses");
					if (wlkLicenses == null || wlkLicenses.Count == 0)
					{
						throw new LicenseException(LicenseStatusCode.InvalidFormatForMwlk, $"Unknown format array Licenses is empty");
					}
					// Each entry must be a non-empty object with a non-empty macAddress array, and
					// a malformed entry throws even after an earlier match. The break only leaves
					// the inner loop, so a later matching entry overwrites key and the last match
					// wins.
					foreach (JsonValue licenses in wlkLicenses)
					{

						if (!licenses.IsMap)
						{
							throw new LicenseException(LicenseStatusCode.InvalidFormatForMwlk, $"Unknown format Value is empty '{licenses}'");
						}
						var license = licenses.AsObject();
						if (license == null || license.Count == 0)
						{
							throw new LicenseException(LicenseStatusCode.InvalidFormatForMwlk, $"Unknown format information is empty '{licenses}'");
						}
						var macAddresses = license.GetArray("macAddress");
						if (macAddresses == null || macAddresses.Count == 0)
						{
							throw new LicenseException(LicenseStatusCode.InvalidFormatForMwlk, $"Unknown format macAddress not found '{licenses}'");
						}
						foreach (string? macAddress in macAddresses)
						{
							byte[] macAddressLicenseByte = IPAddressHelpers.StringToMACAddress(macAddress);  //macAddressess from license
							var findResult = macsComputer.Any(macComputer => macComputer.SequenceEqual(macAddressLicenseByte));
							if (findResult)
							{
								var licenseKeyFromJson = license.Get<string>("license");
								if (string.IsNullOrEmpty(licenseKeyFromJson))//just in case ...
								{
									throw new LicenseException(LicenseStatusCode.InvalidFormatForMwlk, $"Unknown format license not found '{licenses}' ");
								}
								key = licenseKeyFromJson;
								isLicenseFound = true;
								break;
							}
						}
					}
					if (!isLicenseFound)
					{
						throw new LicenseException(LicenseStatusCode.InvalidServerForMwlk, $"No valid license for this server [{string.Join("; ", licenseContext?.MACAddresses)}].");
					}
					return new ServerLicense(key);
				default:
					throw new LicenseException(LicenseStatusCode.InvalidFormat, $"Unknown protocol '{protocol}'");
			}

			return new NullLicense();
		}
	}
}
