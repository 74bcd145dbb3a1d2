/*
 * Holds one Samsung toner supply entry and decodes SNMP values into its properties by name. Each
 * property has an OidIndex attribute with its own number, and these numbers are not consecutive.
 * GetPropertyFromPdu first requires a default encoding, then decodes according to the property's
 * name. It returns null for names it does not list.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Samsung.Supplies
{
	//
	//  iso.org.dod.internet.private.enterprises.clr.ptrDeviceRegister.printerRegister.instDevices.allDevices.toner.toner1   -> .1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.*
	//  iso.org.dod.internet.private.enterprises.clr.ptrDeviceRegister.printerRegister.instDevices.allDevices.toner.toner2   -> .1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.*
	//  iso.org.dod.internet.private.enterprises.clr.ptrDeviceRegister.printerRegister.instDevices.allDevices.toner.toner3   -> .1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.*
	//  iso.org.dod.internet.private.enterprises.clr.ptrDeviceRegister.printerRegister.instDevices.allDevices.toner.toner4   -> .1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.*
	//
	public class SamsungSupplies
	{
		/// <summary>
		/// The member values are the raw integers the Color case casts from, so they must match
		/// what the device reports. SamsungHelpers maps them onto MarkerColor.
		/// </summary>
		public enum SamsungColor
		{
			/// <summary>
			/// Unknow
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// Cyan
			/// </summary>
			Cyan = 15,

			/// <summary>
			/// Magenta
			/// </summary>
			Magenta = 16,

			/// <summary>
			/// Yellow
			/// </summary>
			Yellow = 17,

			/// <summary>
			/// Black
			/// </summary>
			Black = 18
		}

		[OidIndex(1, false)]
		public int? Index { get; set; }

		[OidIndex(2, false)]
		public SamsungColor? Color { get; set; }

		[OidIndex(5, false)]
		public string Vendor { get; set; }

		[OidIndex(6, false)]
		public string PartNumber { get; set; }

		[OidIndex(7, false)]
		public string Serial { get; set; }

		[OidIndex(19, false)]
		public string Model { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both the table and its Default encoding are checked before any case runs, even the
			// Index case, which uses no encoding.
			Contract.NotNull(encodings);
			var encoding = encodings.Default;
			Contract.NotNull(encoding);

			// compile using "switch(string)"
			switch (property)
			{
				case "Index":
					{
						int? value = pdu.GetValueAsInt32();

						// SNMP index is within the oid object
						if (!value.HasValue)
							return pdu.Oid.Last;

						return value;
					}

				case "Color": 
					{
						int? value = pdu.GetValueAsInt32();
						// works with 331, 840

						if (!value.HasValue)
							return null;

						// The cast does not check the value, so an integer outside 15–18 or 0
						// stays an unnamed SamsungColor. It is not turned into Unknown here.
						return (SamsungColor?)value;
					}

					
				case "Vendor":
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

				case "PartNumber":
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

				case "Serial":
					// Serial alone is trimmed with TrimSerialChars. The other string properties
					// use TrimChars.
					return pdu.GetStringValue(encoding, RulesHelpers.TrimSerialChars);

				case "Model":
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);
			}

			return null;
		}
	}
}
