/*
 * Maps a network-discovered host to a printer model record using the SNMP data already gathered
 * for it. LookupModelAsync picks a per-vendor method from the SNMP vendor string. Each vendor
 * method first matches the exact SysOid, and for some vendors also Host.ProductId, against a
 * hard-coded table, returning an authoritative record built by Result. If the table has no match,
 * most vendor methods fall back to parsing a vendor-prefixed description and return a
 * non-authoritative record built by Guess; otherwise they return null. The HP method can hand off
 * to the Brother method, and the Samsung method to the Dell method, when the descriptions point
 * that way.
 */
namespace Renvolia.Watchdoc.Monitoring
{
	using System;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.Watchdoc.Monitoring;

	/// <summary>Maps a device to a model</summary>
	public class DeviceModelFinder : IDisposable
	{

		/// <summary>
		/// Device classification stored in LookupResult.CategoryId; Unknown is 0, so it is also the
		/// value of a LookupResult whose CategoryId was never assigned.
		/// </summary>
		public enum Category
		{
			Unknown = 0,
			Printer = 1,
			Mfp = 2,
			Plotter = 3
		}

		/// <summary>
		/// The finder keeps no fields, so one instance can serve any number of lookups and the
		/// calls do not depend on each other's order.
		/// </summary>
		public DeviceModelFinder()
		{
		}

		/// <summary>
		/// Returns an already-completed task, because all work is in-memory string matching. A null
		/// host throws ArgumentNullException directly to the caller rather than inside the task,
		/// since the method is not async. The result is null when the host lacks SNMP data, has an
		/// empty vendor, has an unrecognised vendor, or when the chosen vendor method finds
		/// nothing.
		/// </summary>
		public Task<LookupResult> LookupModelAsync(NetworkDetectedHost host)
		{
			if (host == null) throw new ArgumentNullException(nameof(host));

			// Stays null unless a vendor case below assigns it, so falling through every check
			// yields a completed task with a null result.
			LookupResult? result = null;

			// we might have multiple ways to ID a device. 
			// We will start with the most likely based on available features
			if (host.Has(NetworkHostFeature.Snmp) && host.Snmp != null && !string.IsNullOrEmpty(host.Snmp.Vendor))
			{

				// Vendor matching is exact and case-sensitive: "HP" or "Brother" match no case and
				// leave result null. The guard above, which checks that Snmp is non-null, is what
				// lets every vendor method dereference host.Snmp with the null-forgiving operator.
				switch (host.Snmp.Vendor)
				{
					case "brother":
					{
						result = TryLookupBrotherDevice(host);
						break;
					}
					case "dell":
					{
						result = TryLookupDellDevice(host);
						break;
					}
					case "hp":
					{
						result = TryLookupHPDevice(host);
						break;
					}
					case "km":
					{
						result = TryLookupKonicaMinoltaDevice(host);
						break;
					}
					case "kyocera":
					{
						result = TryLookupKyoceraDevice(host);
						break;
					}
					case "xerox":
					{
						result = TryLookupXeroxDevice(host);
						break;
					}
					case "ricoh":
					{
						result = TryLookupRicohDevice(host);
						break;
					}
					case "samsung":
					{
						result = TryLookupSamsungDevice(host);
						break;
					}
				}
			}

			// A null result here covers both an unsupported vendor and a supported vendor whose
			// method found no model.
			return Task.FromResult(result);
		}

		/// <summary>
		/// Builds a record marked Authoritative, used for table hits and for Dell's SysDesc
		/// parsing. For the three capability flags, null means unknown, true means supported, and
		/// false means known to be absent. ModelId is never set here, so it stays null.
		/// </summary>
		private static LookupResult Result(Vendor vendor, string name, Category category, bool? color, bool? large, bool? duplex)
		{
			var model = new LookupResult()
			{
				Authoritative = true,
				Vendor = vendor,
				ModelName = name,
				CategoryId = category,
				ColorCapable = color,
				LargeFormatCapable = large,
				DuplexCapable = duplex
			};
			return model;
		}

		/// <summary>
		/// Identical to Result except that Authoritative is false, marking the record as derived
		/// from free-text description parsing rather than an exact identifier match. ModelId is
		/// left null as well.
		/// </summary>
		private static LookupResult Guess(Vendor vendor, string name, Category category, bool? color, bool? large, bool? duplex)
		{
			var model = new LookupResult()
			{
				Authoritative = false,
				Vendor = vendor,
				ModelName = name,
				CategoryId = category,
				ColorCapable = color,
				LargeFormatCapable = large,
				DuplexCapable = duplex
			};
			return model;
		}

		/// <summary>
		/// Looks up Dell devices by exact SysOid string. A null SysOid matches no case and returns
		/// null. Two different OIDs map to "2330dn Laser Printer", so duplicate entries for one
		/// model are expected. The method has no Host.Description fallback; only the shared OID
		/// case below can parse free text.
		/// </summary>
		private LookupResult? TryLookupDellDevice(NetworkDetectedHost host)
		{
			switch (host.Snmp!.SysOid!)
			{
				case "1.3.6.1.4.1.674.100.1.1094472232":
				{
					return Result(Vendors.Dell, "Laser Printer 1720dn", Category.Printer, color: false, large: false, duplex: true);
				}
				case "1.3.6.1.4.1.674.10898.1.1.1094472241":
				{
					return Result(Vendors.Dell, "2330dn Laser Printer", Category.Printer, color: true, null, null);
				}
				case "1.3.6.1.4.1.674.10898.1.1.1094472485":
				{
					return Result(Vendors.Dell, "2350dn Laser Printer", Category.Printer, color: true, null, null);
				}
				case "1.3.6.1.4.1.674.10898.2.100.10.51.1094473219":
				{
					return Result(Vendors.Dell, "3130cn Color Laser", Category.Printer, color: true, null, null);
				}
				case "1.3.6.1.4.1.674.10898.2.100.300.52.1094472483":
				{
					return Result(Vendors.Dell, "2355dn Laser MFP", Category.Mfp, color: true, null, null);
				}
				case "1.3.6.1.4.1.674.10898.10.1":
				{
					return Result(Vendors.Dell, "Laser Printer 3100cn", Category.Printer, color: true, large: false, null);
				}
				case "1.3.6.1.4.1.674.10898.10.51.1094473221":
				{
					return Result(Vendors.Dell, "Color Laser 3110cn", Category.Printer, color: true, large: false, null);
				}
				case "1.3.6.1.4.1.674.10898.10.52.1094473223":
				{
					return Result(Vendors.Dell, "MFP Laser 3115cn", Category.Printer, color: true, null, null);
				}
				case "1.3.6.1.4.1.674.10898.100.1.1094472241":
				{
					return Result(Vendors.Dell, "2330dn Laser Printer", Category.Printer, color: true, null, null);
				}
				// This OID is also handled by the Samsung method, which forwards here when SysDesc
				// starts with "Dell ". The prefix check is therefore what separates the two
				// vendors for this identifier.
				case "1.3.6.1.4.1.236.11.5.1":
				{
					if (host.Snmp.SysDesc != null && host.Snmp.SysDesc.StartsWith("Dell ", StringComparison.OrdinalIgnoreCase))
					{
						// 5 is the length of "Dell ". For example, "Dell 2335dn MFP" becomes
						// "2335dn MFP".
						var name = host.Snmp.SysDesc.Substring(5);
						const string COLOR = "Color";
						// Color is only ever true or null, never false, because a name without
						// "Color" is not taken as proof of a mono device. For "2335dn MFP", color
						// stays null.
						bool? color = name.IndexOf(COLOR, StringComparison.OrdinalIgnoreCase) >= 0 ? true : null;
						const string MFP = "MFP";
						// "MFP" is tested before "Printer", so a name containing both is classed
						// as Mfp. A name with neither word becomes Unknown.
						Category category = name.IndexOf(MFP, StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Mfp : name.IndexOf("Printer", StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Printer : Category.Unknown;
						// Unlike the other description-based paths, this uses Result, so the
						// parsed name is reported as Authoritative.
						return Result(Vendors.Dell, name, category, color: color, large: null, null);
					}
					// A shared OID whose SysDesc does not start with "Dell " falls out of the
					// switch and the method returns null.
					break;
				}
			}
			return null;
		}

		/// <summary>
		/// Works in two stages. First, for one specific SysOid with Host data present, it switches
		/// on Host.ProductId. If that yields nothing, it parses Host.Description. The second stage
		/// also runs for any other SysOid, so non-table HP devices can still get a guessed record.
		/// </summary>
		private LookupResult? TryLookupHPDevice(NetworkDetectedHost host)
		{
			if (host.Snmp!.SysOid == "1.3.6.1.4.1.11.2.3.9.1" && host.Snmp.Host != null)
			{
				// ProductId, not SysOid, tells these models apart, because they all report the
				// same SysOid checked above.
				switch (host.Snmp.Host.ProductId!)
				{
					case "1.3.6.1.4.1.11.2.3.9.1.2.53":
					{
						return Result(Vendors.HP, "Color LaserJet 5550", Category.Printer, color: true, large: true, null);
					}
					case "1.3.6.1.4.1.11.2.3.9.1.2.39":
					{
						return Result(Vendors.HP, "LaserJet 2300", Category.Printer, color: false, large: null, null);
					}
					case "1.3.6.1.4.1.11.2.3.9.1.2.59":
					{
						return Result(Vendors.HP, "LaserJet 2420", Category.Printer, color: false, large: null, null);
					}
					// Brother devices can report this same SysOid. When SysDesc starts with
					// "Brother ", the lookup is forwarded, and its result is returned even if it
					// is null, which skips the HP description fallback below.
					default:
					{
						if (host.Snmp.SysDesc != null && host.Snmp.SysDesc.StartsWith("Brother ", StringComparison.OrdinalIgnoreCase))
						{
							return TryLookupBrotherDevice(host);
						}
						// An unmatched ProductId that is not a Brother device drops out of the
						// switch into the description parsing below.
						break;
					}
				}
			}
			// Requires Host.Description to start with "HP " (case-insensitive). Substring(3)
			// strips exactly those three characters.
			if (host.Snmp.Host != null && !string.IsNullOrEmpty(host.Snmp.Host.Description) && host.Snmp.Host.Description.StartsWith("HP ", StringComparison.OrdinalIgnoreCase))
			{
				var name = host.Snmp.Host.Description.Substring(3);
				const string COLOR = "Color";
				// Unlike the Dell and Konica Minolta parsers, color here is a plain bool, so a
				// description without "Color" reports ColorCapable = false rather than unknown.
				bool color = name.IndexOf(COLOR, StringComparison.OrdinalIgnoreCase) >= 0;
				const string MFP = "MFP";
				// Keywords are tested in order: MFP, then LaserJet, then DesignJet, which maps to
				// Plotter. For example, "HP Color LaserJet MFP M476" gives the name "Color
				// LaserJet MFP M476", color true, category Mfp.
				Category category = name.IndexOf(MFP, StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Mfp : name.IndexOf("LaserJet", StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Printer : name.IndexOf("DesignJet", StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Plotter : Category.Unknown; //HACKHACK!
				return Guess(Vendors.HP, name, category, color: color, large: null, null);
			}
			return null;
		}

		/// <summary>
		/// Reached either by vendor dispatch or by delegation from the HP method. Table entries
		/// require the full Host.Description string to match exactly. Anything else falls to a
		/// prefix-based guess.
		/// </summary>
		private LookupResult? TryLookupBrotherDevice(NetworkDetectedHost host)
		{
			switch (host.Snmp!.SysOid!)
			{
				// This is the same SysOid the HP method switches on. The exact description
				// comparison uses ==, so a null Description simply fails the comparison.
				case "1.3.6.1.4.1.11.2.3.9.1":
				{
					if (host.Snmp.Host != null)
					{
						string description = host.Snmp.Host.Description!;
						if (description == "Brother HL-5270DN series")
						{
							return Result(Vendors.Brother, "HL-5270DN series", Category.Printer, color: false, large: false, duplex: true);
						}
					}
					// A mismatched description breaks out to the generic prefix check below
					// instead of returning null.
					break;
				}
				case "1.3.6.1.4.1.2435.2.3.9.1":
				{
					if (host.Snmp.Host != null)
					{
						string description = host.Snmp.Host.Description!;
						if (description == "Brother HL-4150CDN series")
						{
							return Result(Vendors.Brother, "HL-4150CDN series", Category.Printer, color: true, large: false, duplex: true);
						}
					}
					break;
				}
			}
			// This checks Host.Description, not SysDesc. A host forwarded from the HP method
			// because its SysDesc starts with "Brother " can therefore still end up with null
			// here. Substring(8) removes "Brother ".
			if (host.Snmp.Host != null && !string.IsNullOrEmpty(host.Snmp.Host.Description) && host.Snmp.Host.Description.StartsWith("Brother ", StringComparison.OrdinalIgnoreCase))
			{
				var name = host.Snmp.Host.Description.Substring(8);
				// Category and all capabilities are left unknown, because nothing in the remaining
				// description is parsed.
				return Guess(Vendors.Brother, name, Category.Unknown, color: null, large: null, null);
			}
			return null;
		}

		/// <summary>
		/// Konica Minolta table keyed on the full SysOid alone. The description fallback sits in
		/// the default case, so it only runs when no table OID matched. Every table entry is
		/// classed as Mfp.
		/// </summary>
		private LookupResult? TryLookupKonicaMinoltaDevice(NetworkDetectedHost host)
		{
			switch (host.Snmp!.SysOid!)
			{
				case "1.3.6.1.4.1.2590.1.1.1.2.1.95":
				{
					return Result(Vendors.KonicaMinolta, "bizhub C350", Category.Mfp, color: true, large: true, null);
				}
				case "1.3.6.1.4.1.18334.1.1.1.2.1.6.1.2":
				{
					return Result(Vendors.KonicaMinolta, "bizhub 350", Category.Mfp, null, large: true, null);
				}
				case "1.3.6.1.4.1.18334.1.1.1.2.1.17.2":
				{
					return Result(Vendors.KonicaMinolta, "bizhub C351", Category.Mfp, color: true, large: true, null);
				}
				case "1.3.6.1.4.1.18334.1.1.1.2.1.39.2.2":
				{
					return Result(Vendors.KonicaMinolta, "bizhub 501", Category.Mfp, color: false, large: true, null);
				}
				case "1.3.6.1.4.1.18334.1.1.1.2.1.49.3.1":
				{
					return Result(Vendors.KonicaMinolta, "bizhub C360", Category.Mfp, color: true, large: true, null);
				}
				case "1.3.6.1.4.1.18334.1.2.1.2.1.50.3.1":
				{
					return Result(Vendors.KonicaMinolta, "bizhub C280", Category.Mfp, color: true, large: true, null);
				}
				case "1.3.6.1.4.1.18334.1.1.1.2.1.55.1.1":
				{
					return Result(Vendors.KonicaMinolta, "bizhub 282", Category.Mfp, null, large: true, null);
				}
				case "1.3.6.1.4.1.18334.1.1.1.2.1.64.2.1":
				{
					return Result(Vendors.KonicaMinolta, "bizhub 363", Category.Mfp, color: false, large: true, null);
				}
				case "1.3.6.1.4.1.18334.1.1.1.2.1.66.2.1":
				{
					return Result(Vendors.KonicaMinolta, "bizhub 223", Category.Mfp, color: false, large: true, null);
				}
				default:
				{
					// Matches the uppercase prefix case-insensitively and strips it by its own
					// length, 15 characters, so the prefix literal and the substring length stay
					// in step.
					if (host.Snmp.Host != null && !string.IsNullOrEmpty(host.Snmp.Host.Description) && host.Snmp.Host.Description.StartsWith("KONICA MINOLTA ", StringComparison.OrdinalIgnoreCase))
					{
						var name = host.Snmp.Host.Description.Substring("KONICA MINOLTA ".Length);
						// The color check looks for "bizhub c" anywhere in the name. "bizhub
						// C454e" yields true, while "bizhub 454e" yields null rather than false.
						const string COLOR = "bizhub c";
						bool? color = name.IndexOf(COLOR, StringComparison.OrdinalIgnoreCase) >= 0 ? true : null;
						const string BIZHUB = "bizhub";
						// Any name containing "bizhub" is classed as Mfp; all other names are
						// Unknown.
						Category category = name.IndexOf(BIZHUB, StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Mfp : Category.Unknown; //HACKHACK!
						return Guess(Vendors.KonicaMinolta, name, category, color: color, large: null, null);
					}
					break;
				}
			}
			return null;
		}

		/// <summary>
		/// Only one Kyocera model is in the table, identified by the SysOid followed by
		/// Host.ProductId. Every other case, including an unmatched ProductId, reaches the "Kyocera
		/// " description guess below.
		/// </summary>
		private LookupResult? TryLookupKyoceraDevice(NetworkDetectedHost host)
		{
			string sysOidPrefix = host.Snmp!.SysOid!;
			switch (sysOidPrefix)
			{
				// The whole SysOid string must be equal to this value; no prefix matching happens
				// despite the variable holding it.
				case "1.3.6.1.4.1.1347.41":
				{
					if (host.Snmp.Host != null)
					{
						switch (host.Snmp.Host.ProductId!)
						{
							case "1.3.6.1.4.1.1347.43.1.2.1":
							{
								return Result(Vendors.Kyocera, "FS-C8500DN", Category.Printer, color: true, large: true, null);
							}
						}
					}
					break;
				}
			}
			// The guess strips the 8-character "Kyocera " prefix and leaves category and all
			// capabilities unknown.
			if (host.Snmp.Host != null && !string.IsNullOrEmpty(host.Snmp.Host.Description) && host.Snmp.Host.Description.StartsWith("Kyocera ", StringComparison.OrdinalIgnoreCase))
			{
				return Guess(Vendors.Kyocera, host.Snmp.Host.Description.Substring("Kyocera ".Length), Category.Unknown, null, null, null);
			}

			return null;
		}

		/// <summary>
		/// The Ricoh table requires this exact SysOid plus a known Host.ProductId. Anything else,
		/// including the right SysOid with a missing Host or an unknown ProductId, falls through to
		/// the "Ricoh " description guess.
		/// </summary>
		private LookupResult? TryLookupRicohDevice(NetworkDetectedHost host)
		{
			switch (host.Snmp!.SysOid!)
			{
				case "1.3.6.1.4.1.367.1.1":
				{
					if (host.Snmp.Host != null)
					{
						// Several entries leave capabilities null, so only some models report
						// color, large-format and duplex support.
						switch (host.Snmp.Host.ProductId!)
						{
							case "1.3.6.1.4.1.367.1.2.1.1.6.20.2":
							{
								return Result(Vendors.Ricoh, "Aficio 1027", Category.Mfp, null, null, null);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.40.2":
							{
								return Result(Vendors.Ricoh, "Aficio 1075", Category.Mfp, null, null, null);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.47.2":
							{
								return Result(Vendors.Ricoh, "Aficio 2035", Category.Mfp, null, null, null);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.90.2":
							{
								return Result(Vendors.Ricoh, "Aficio 2035e", Category.Mfp, null, null, null);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.208.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 161", Category.Mfp, color: false, large: false, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.302.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 171", Category.Mfp, color: false, large: false, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.366.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 201", Category.Mfp, color: false, large: false, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.368.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 2352", Category.Mfp, color: false, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.207.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 2000", Category.Mfp, color: false, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.239.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 2550", Category.Mfp, color: false, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.323.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 2851", Category.Mfp, color: false, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.325.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 4000/4001", Category.Mfp, color: false, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.326.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 5001", Category.Mfp, color: false, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.296.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP 6001", Category.Mfp, color: false, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.255.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP C2800", Category.Mfp, color: true, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.385.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP C3002", Category.Mfp, color: true, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.401.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP C305", Category.Mfp, color: true, large: true, duplex: true);
							}
							case "1.3.6.1.4.1.367.1.2.1.1.6.261.2":
							{
								return Result(Vendors.Ricoh, "Aficio MP C5000", Category.Mfp, color: true, large: true, duplex: true);
							}
						}
					}				
					// This break also covers a null Host, which cannot be switched on and is
					// skipped by the check above.
					break;
				}
			}

			// Strips the 6-character "Ricoh " prefix from Host.Description.
			if (host.Snmp.Host != null && !string.IsNullOrEmpty(host.Snmp.Host.Description) && host.Snmp.Host.Description.StartsWith("Ricoh ", StringComparison.OrdinalIgnoreCase))
			{
				var name = host.Snmp.Host.Description.Substring("Ricoh ".Length);
				// Any name containing "Aficio" (case-insensitive) is guessed as Mfp, matching
				// every Aficio table entry above; other names become Unknown.
				if (name.IndexOf("Aficio", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return Guess(Vendors.Ricoh , name, Category.Mfp, null, null, null);
				}
				return Guess(Vendors.Ricoh , name, Category.Unknown, null, null, null);
			}
			return null;
		}

		private LookupResult? TryLookupCanonDevice(NetworkDetectedHost host)
		{
			switch (host.Snmp!.SysOid!)
			{
				case "1.3.6.1.4.1.1602.4.7":
				{
					if (host.Snmp.Host != null)
					{
						switch (host.Snmp.Host.ProductId!)
						{
							case "1.3.6.1.4.1.1602.4.7.84":
							{
								return Result(Vendors.Canon, "MF8400 Series", Category.Printer, null, null, null);
							}
							case "1.3.6.1.4.1.1602.4.7.39":
							{
								return Result(Vendors.Canon, "iR C4080", Category.Mfp, null, null, null);
							}
							case "1.3.6.1.4.1.1602.4.7.103":
							{
								return Result(Vendors.Canon, "iR-ADV C2020i", Category.Mfp, null, null, null);
							}
						}
					}
					break;
				}
			}

			if (host.Snmp.Print != null && !string.IsNullOrEmpty(host.Snmp.Print.PrinterName) && host.Snmp.SysDesc != null && host.Snmp.SysDesc.StartsWith("Canon ", StringComparison.OrdinalIgnoreCase))
			{
				string name = host.Snmp.Print.PrinterName.Trim();
				bool? color = null;
				if (name.IndexOf("iR C", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("iR-ADV C", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					color = true;
				}
				Category category = name.IndexOf("iR-ADV", StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Mfp : name.IndexOf("iR", StringComparison.Ordinal) >= 0 ? Category.Mfp : Category.Unknown;
				return Guess(Vendors.Canon, name, category, color: color, large: null, null);
			}

			if (host.Snmp.Host != null && !string.IsNullOrEmpty(host.Snmp.Host.Description) && host.Snmp.Host.Description.StartsWith("Canon ", StringComparison.OrdinalIgnoreCase))
			{
				var name = host.Snmp.Host.Description.Substring("Canon ".Length);
				return Guess(Vendors.Canon, name, Category.Unknown, null, null, null);
			}
			return null;
		}

		/// <summary>
		/// Xerox table keyed on the full SysOid; every entry leaves color, large-format and duplex
		/// unknown. Some models appear under two OIDs, sometimes with slightly different names, for
		/// example "WorkCentre 5638 v1" and "WorkCentre 5638 v1 Multifunction System". The
		/// description fallback is only reached in the default case.
		/// </summary>
		private LookupResult? TryLookupXeroxDevice(NetworkDetectedHost host)
		{
			switch (host.Snmp!.SysOid!)
			{
				case "1.3.6.1.4.1.253.8.62.1.19.1.24.1.1":
				{
					return Result(Vendors.Xerox, "Phaser 4600", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.1.25.1.1":
				{
					return Result(Vendors.Xerox, "Phaser 4620", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.1.4.1":
				{
					return Result(Vendors.Xerox, "Phaser 3428", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.1.9.1":
				{
					return Result(Vendors.Xerox, "Phaser 3600", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.2.1.3":
				{
					return Result(Vendors.Xerox, "Phaser 4400DT", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.2.1.2":
				{
					return Result(Vendors.Xerox, "Phaser 4400N", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.2.2.1":
				{
					return Result(Vendors.Xerox, "Phaser 4500N", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.2.3.2":
				{
					return Result(Vendors.Xerox, "Phaser 4510N", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.2.3.3":
				{
					return Result(Vendors.Xerox, "Phaser 4510DT", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.3.2.3":
				{
					return Result(Vendors.Xerox, "Phaser 5550DN", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.3.2.4":
				{
					return Result(Vendors.Xerox, "Phaser 5550DT", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.1.3":
				{
					return Result(Vendors.Xerox, "Phaser 6200 DP", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.1.4":
				{
					return Result(Vendors.Xerox, "Phaser 6200 DX", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.20.1":
				{
					return Result(Vendors.Xerox, "Phaser 6110MFP", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.23.1":
				{
					return Result(Vendors.Xerox, "Phaser 6130N", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.33.2.1":
				{
					return Result(Vendors.Xerox, "Phaser 6500DN", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.4.3":
				{
					return Result(Vendors.Xerox, "Phaser 6300DN", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.8.1":
				{
					return Result(Vendors.Xerox, "Phaser 6360N", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.8.2":
				{
					return Result(Vendors.Xerox, "Phaser 6360DN", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.4.8.3":
				{
					return Result(Vendors.Xerox, "Phaser 6360DT", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.5.1.1":
				{
					return Result(Vendors.Xerox, "Phaser 7300 DN", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.5.1.3":
				{
					return Result(Vendors.Xerox, "Phaser 7300 DT", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.5.3.2":
				{
					return Result(Vendors.Xerox, "Phaser 7750DN", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.5.5.3":
				{
					return Result(Vendors.Xerox, "Phaser 7500DT", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.6.17.1":
				{
					return Result(Vendors.Xerox, "Phaser 8860", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.6.18.1":
				{
					return Result(Vendors.Xerox, "Phaser 8860 MFP", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.6.3.2":
				{
					return Result(Vendors.Xerox, "Phaser 8850DT", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.6.9.2":
				{
					return Result(Vendors.Xerox, "Phaser 8560DN", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.19.6.9.3":
				{
					return Result(Vendors.Xerox, "Phaser 8560DT", Category.Printer, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.23.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 3220", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.1.31.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 4118", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.2.32.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5150", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.2.41.1.2":
				{
					return Result(Vendors.Xerox, "WorkCentre 5150", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.4.6.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5225", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.6.3.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5325", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.6.4.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5330", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.35.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5632 v1", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.35.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5632 v1", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.37.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5638 v1", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.37.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5638 v1 Multifunction System", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.38.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5645 v1 Multifunction System", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.38.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5645 v1 Multifunction System", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.39.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5655", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.39.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5655 v1", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.40.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5665 v1", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.4.9.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5687 v1", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.29.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5735", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.31.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5745", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.33.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5765", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.34.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 5775", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.5.2.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 6400X", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.36.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7120", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.8.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7132", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.9.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7228", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.4.22.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7232", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.3.17.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7235", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.4.19.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7328", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.2.40.1.2":
				{
					return Result(Vendors.Xerox, "WorkCentre 7335", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.4.20.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7335", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.4.21.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7345", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7346", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.3.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7428", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.4.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7435", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.5.39.1.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7535 v1", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.1.29.1":
				{
					return Result(Vendors.Xerox, "WorkCentre 7665 v1", Category.Mfp, null, null, null);
				}
				case "1.3.6.1.4.1.253.8.62.1.20.2.7.1":
				{
					return Result(Vendors.Xerox, "WorkCentre M20i", Category.Mfp, null, null, null);
				}
				default:
				{
					if (host.Snmp.Host != null && !string.IsNullOrEmpty(host.Snmp.Host.Description) && host.Snmp.Host.Description.StartsWith("Xerox ", StringComparison.OrdinalIgnoreCase))
					{
						// 6 is the length of "Xerox ". For example, "Xerox WorkCentre 7845"
						// becomes "WorkCentre 7845".
						var name = host.Snmp.Host.Description.Substring(6);
						const string WORKCENTRE = "WorkCentre";
						// "WorkCentre" is tested before "Phaser", so it maps to Mfp; "Phaser" maps
						// to Printer, and any other name maps to Unknown.
						Category category = name.IndexOf(WORKCENTRE, StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Mfp : name.IndexOf("Phaser", StringComparison.OrdinalIgnoreCase) >= 0 ? Category.Printer : Category.Unknown; //HACKHACK!
						return Guess(Vendors.Xerox, name, category, null, null, null);
					}
					break;
				}
			}
			return null;
		}

		/// <summary>
		/// The Samsung method has no model table of its own. For the OID it shares with Dell, it
		/// forwards to the Dell method when SysDesc names Dell. Otherwise it guesses from a
		/// "Samsung " prefix on Host.Description.
		/// </summary>
		private LookupResult? TryLookupSamsungDevice(NetworkDetectedHost host)
		{
			switch (host.Snmp!.SysOid!)
			{
				case "1.3.6.1.4.1.236.11.5.1":
				{
					// Forwarding also requires a non-null Host, although the Dell branch for this
					// OID reads only SysDesc. A Dell-branded host with no Host data therefore
					// skips forwarding and goes to the Samsung description check.
					if (host.Snmp.Host != null && host.Snmp.SysDesc != null && host.Snmp.SysDesc.StartsWith("Dell ", StringComparison.OrdinalIgnoreCase))
					{
						// The Dell method matches the same OID, checks the "Dell " prefix again,
						// and returns an authoritative record parsed from SysDesc.
						return TryLookupDellDevice(host);
					}
					break;
				}
			}

			// Strips the 8-character "Samsung " prefix; category and capabilities stay unknown.
			if (host.Snmp.Host != null && !string.IsNullOrEmpty(host.Snmp.Host.Description) && host.Snmp.Host.Description.StartsWith("Samsung ", StringComparison.OrdinalIgnoreCase))
			{
				var name = host.Snmp.Host.Description.Substring("Samsung ".Length);
				return Guess(Vendors.Samsung, name, Category.Unknown, null, null, null);
			}
			return null;
		}

		/// <summary>
		/// Uses the standard dispose pattern: public Dispose calls the virtual Dispose(bool) with
		/// true, then suppresses finalization, so a derived class with resources to release
		/// overrides Dispose(bool).
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Dispose the instance</summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
		}

		/// <summary>Lookup result</summary>
		public class LookupResult
		{

			/// <summary>If this result is official (level 1), or speculative (level 2)</summary>
			public bool Authoritative { get; set; }

			/// <summary>Vendor of the device</summary>
			public Vendor Vendor { get; set; }

			/// <summary>Category of the device</summary>
			public Category CategoryId { get; set; }

			/// <summary>Model ID (for use in remote API calls?)</summary>
			public string? ModelId { get; set; }

			/// <summary>Friendly Name of the device</summary>
			public string? ModelName { get; set; }


			/// <summary>If True, the device is known to support color</summary>
			public bool? ColorCapable { get; set; }

			/// <summary>If True, the device is known to support large format</summary>
			public bool? LargeFormatCapable { get; set; }

			/// <summary>If True, the device is known to support duplex</summary>
			public bool? DuplexCapable { get; set; }

		}
	}
}
