using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Tools;
using Renvolia.Serialization;
using Renvolia.Time;
using Renvolia.Data.JsonDb;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Threading;
using Renvolia.Watchdoc.HAL;
using NodaTime;

namespace Renvolia.Authentication
{

	/// <summary>Entry point des servcies d'authentification</summary>
	public class AuthManager
	{
		internal JsonDatabase DbCache;

		public AuthManager(IServiceProvider provider, ITimeProvider clock = null, string xpath = null)
		{
			Contract.NotNull(provider, nameof(provider));
			this.Services = provider;
			// The clock comes from the argument, then the provider, then the global default.
			this.Clock = clock ?? provider.Resolve<ITimeProvider>() ?? GlobalTime.Default;
			this.ConfigProvider = provider.Resolve<IXmlConfigProvider>() ?? Config.Provider;
			this.SecureConfig = provider.Resolve<IXmlSecureConfigReader>();
			this.XPath = xpath ?? AuthManager.DefaultXPath;
			this.WatchdocContext = provider.Resolve<IWatchdocContext>();
		}

		/// <summary>Service Provider utilisé pour la résolution de composants internes</summary>
		public IServiceProvider Services { get; }

		/// <summary>Horloge</summary>
		[Obsolete("Should be injected via ctor")]
		public void SetTimeProvider(ITimeProvider provider)
		{
			this.Clock = provider;
		}

		public const string DefaultXPath = "";
		public string XPath { get; }
		public IXmlSecureConfigReader SecureConfig { get; }
		internal IXmlConfigProvider ConfigProvider { get; }
		internal ConfigNode ConfigDirectories;
		internal ConfigNode ConfigAuthentication;
		private Dictionary<string, Token> Tokens { get; } = new Dictionary<string, Token>();
		private Dictionary<string, IAuthority> Authorities { get; set; }
		private Dictionary<string, UserDirectory> Directories { get; set; }
		private Timer TokenTimer { get; set; }
		public ITimeProvider Clock { get; private set; }
		private Timer CacheTimer { get; set; }
		internal IWatchdocContext WatchdocContext { get; }

		public Dictionary<string, (int Count, int TotalTime, Instant Delay)> UserStates { get; set; }

		private void RegisterAuthority(IAuthority authority)
		{
			try
			{
				authority.Init(this);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Unable to activate the directory provider " + authority.Id, e);
			}
			// The authority is stored even when Init threw, so directories that reference it still
			// resolve it.
			this.Authorities[authority.Id] = authority;
		}

		/// <summary>
		/// Keeping the throw in a separate, non-inlined method keeps CheckIsInitialized small
		/// enough to inline.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailNotInitialized()
			=> ThrowHelper.InvalidOperationException("The Authentication Manager is not initialized or is not yet ready");

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void CheckIsInitialized()
		{
			if (!this.IsReady) throw FailNotInitialized();
		}

		public bool IsReady { get; private set; }

		public void Init()
		{
			// A second call is ignored while the manager is running.
			if (this.IsReady) return;

			if (Sioux.IsDebug) Sioux.Debug("Starting Auth Manager...");

			this.ConfigDirectories = Config.GetConfigNode(Config.CombinePath(this.XPath, "directories"));
			if (!this.ConfigDirectories.Exists) throw new InvalidOperationException("Invalid configuration file: subtree '/config/directories' is missing!");

			this.ConfigAuthentication = Config.GetConfigNode(Config.CombinePath(this.XPath, "authentification"));

			this.UserStates = new Dictionary<string, (int, int, Instant)>();
			this.Authorities = new Dictionary<string, IAuthority>(StringComparer.OrdinalIgnoreCase);

			// load all known services
			RegisterAuthority(new Authentication.Null.NullAuthority());
			RegisterAuthority(new Authentication.SystemAuthority());
			RegisterAuthority(new Authentication.WinNT.WinNTAuthority());
			RegisterAuthority(new Authentication.LDAP.MicrosoftLDAPAuthority());
			RegisterAuthority(new Authentication.LDAP.NovellLDAPAuthority());
			RegisterAuthority(new Authentication.LDAP.GenericLDAPAuthority());
			RegisterAuthority(new Authentication.XML.XMLAuthority());
			RegisterAuthority(new Authentication.SQL.SQLGenericAuthority());
			RegisterAuthority(new Authentication.SQL.SQLGuestAuthority());
			RegisterAuthority(new Authentication.Alias.AliasAuthority());
			RegisterAuthority(new Authentication.MetaAuthority());
			RegisterAuthority(new Card.SqlCardAuthority());
			RegisterAuthority(new SQL.SqlPukAuthority());
			RegisterAuthority(new SQL.SqlProxyAuthority());
			RegisterAuthority(new LDAP.MicrosoftAzureDirectoryAuthority());
			RegisterAuthority(new LDAP.OidcDirectoryAuthority());

			string p = PathEnv.MapPath("%data%");
			var dbConfig = JsonDbDiskConfiguration.FromPath(PathEnv.MapPath(p)).WithJsonSettings(CrystalJsonSettings.JsonCompact.WithIso8601Dates());
			var db = new JsonDatabase("Directories", dbConfig);
			try
			{
				db.Open();
				this.DbCache = db;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Fatal("Failed to initialize the Directory Cache database! Cache will not be persisted to disk", e);
				// A null DbCache means nothing is persisted. RemoveDirectory and the cache dump
				// must accept null.
				this.DbCache = null;
			}

			this.Directories = new Dictionary<string, UserDirectory>(StringComparer.OrdinalIgnoreCase);

			lock (this.Directories)
			{
				foreach (XmlNode xn in this.ConfigDirectories.SelectNodes("directory"))
				{
					var d = new UserDirectory(this, xn);
					try
					{
						d.Init();
						// A duplicate id keeps the first entry and only logs the error, whereas
						// AddDirectory throws.
						if (this.Directories.ContainsKey(d.Id))
						{
							Sioux.Fatal("Duplicate directory id '" + d.Id + "' (" + d.Description + "|" + d.AuthorityId + ") found in config! Please edit data/config.xml and remove/rename the offending entry !");
						}
						else
						{
							this.Directories[d.Id] = d;
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// A directory that fails to initialize is left out, and loading continues
						// with the next one.
						Sioux.Fatal("Failed to load directory '" + d.Id + "'", e);
					}
				}
			}

			// The first dump runs after 5 minutes, then every 2 minutes.
			this.CacheTimer = Threading.ThreadMaster.CreateSafeTimer(
				// callback
				() => DumpAllCachesToDisk(CancellationToken.None),
				// initial delay
				TimeSpan.FromMinutes(5),
			    // interval
				TimeSpan.FromMinutes(2),
				// name
				@"AuthManager_DumpCacheToDisk"
			);

			this.TokenTimer = Threading.ThreadMaster.CreateSafeTimer(
				// callback
				DiscardOutDatedTokens,
				// initial delay
				TimeSpan.FromMinutes(2),
				// interval
				TimeSpan.FromMinutes(2),
				// name
				@"AuthManager_DiscardOutDatedTokens"
			);

			this.IsReady = true;
			if (Sioux.IsVerbose) Sioux.Verbose("Auth Manager is ready.");
		}

		public void Shutdown()
		{
			if (!this.IsReady) return;

			// Clearing IsReady first makes new calls fail before the state below is torn down.
			this.IsReady = false;

			if (Sioux.IsDebug) Sioux.Debug("Stopping Auth Manager...");

			lock (this.Tokens)
			{
				if (this.TokenTimer != null)
				{
					// The timers are stopped before the tokens and directories they touch are
					// cleared.
					this.TokenTimer.Change(Timeout.Infinite, Timeout.Infinite);
					this.TokenTimer.Dispose();
					this.TokenTimer = null;
				}
				this.Tokens.Clear();
			}

			if (this.Directories != null)
			{
				// stop the cache dumper
				if (this.CacheTimer != null)
				{
					this.CacheTimer.Change(Timeout.Infinite, Timeout.Infinite);
					this.CacheTimer.Dispose();
					this.CacheTimer = null;
				}

				lock (this.Directories)
				{
					foreach (var d in this.Directories.Values)
					{
						d.Shutdown();
					}
					this.Directories.Clear();
					// Once this is null, EnumDirectories returns null and GetAuthority throws.
					this.Directories = null;
				}
			}

			if (this.Authorities != null)
			{
				lock (this.Authorities)
				{
					foreach (var a in this.Authorities.Values)
					{
						a.Shutdown(this);
					}
					this.Authorities.Clear();
					this.Authorities = null;
				}
			}

			this.ConfigDirectories = ConfigNode.Empty;
			this.ConfigAuthentication = ConfigNode.Empty;

			if (Sioux.IsVerbose) Sioux.Verbose("Auth Manager stopped.");
		}

		public List<UserDirectory> EnumDirectories()
		{
			if (this.Directories == null) return null;

			lock (this.Directories)
			{
				return this.Directories.Values.ToList();
			}
		}

		public IAuthority GetAuthority(string id)
		{
			if (this.Directories == null) throw FailNotInitialized();
			if (id == null) return null;

			return this.Authorities.TryGetValue(id, out var auth) ? auth : null;
		}

		public UserDirectory GetDirectory(string id, bool required = false)
		{
			CheckIsInitialized();
			Contract.NotNullOrEmpty(id, nameof(id));

			//HACKHACK: on utilise un préfixe '$' lorsqu'on veux gérer des informations sur le directory et non sur des objets
			if (id[0] == '$')
			{ // Hack pas beau pour les fonctions qui utilisent la notation {user@domain}
				// A '$' id returns a new, unregistered UserDirectory on every call.
				return new UserDirectory(this, id);
			}

			lock (this.Directories)
			{
				if (this.Directories.TryGetValue(id, out var ud))
				{
					return ud;
				}

				//Hidden Feature - allow to specify the domain using an FQDNS for our local AD
				if (id.IndexOf('.') > 0)
				{
					// Only ids with a dot after the first character are tried as DNS aliases, once
					// no directory id matched.
					ud = FindDirectoryByDnsAlias(id);
					if (ud != null)
					{
						return ud;
					}
				}

				if (required)
				{
					throw ThrowHelper.ArgumentException(nameof(id), $"The required User Directory '{id}' was not found.");
				}

				return null;
			}
		}

		public UserDirectory this[string id] => GetDirectory(id);

		public string DefaultDirectory => this.ConfigDirectories.GetString("default-directory", string.Empty);

		public void AddDirectory(UserDirectory directory)
		{
			CheckIsInitialized();
			Contract.NotNull(directory, nameof(directory));
			lock (this.Directories)
			{
				if (this.Directories.ContainsKey(directory.Id))
					throw new ArgumentException("Directory " + directory.Id + " already exists", nameof(directory));
				this.Directories[directory.Id] = directory;
			}
		}

		public void RemoveDirectory(string id)
		{
			Contract.NotNull(id, nameof(id));
			CheckIsInitialized();
			lock (this.Directories)
			{
				if (!this.Directories.TryGetValue(id, out var directory))
					return;

				// nuke le cache de cette directory (s'il en a un...)
				try
				{
					if (this.DbCache != null)
					{
						// Cache deletion failures are only logged, and the directory is still
						// removed.
						this.DbCache.Delete(directory.GetCacheDumpMetaKey());
						this.DbCache.Delete(directory.GetCacheDumpDataKey());
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning("Failed to remove cached data for directory " + directory.Id + ", you may need to cleanup the files yourself!", e);
				}

				directory.Shutdown();
				this.Directories.Remove(id);
			}
		}

		/// <summary>Convertit un numéro de carte en son numéro de badge</summary>
		/// <param name="cardNumber">Numéro de la carte (tel qu'imprimé dessus)</param>
		/// <param name="format">Format de conversion</param>
		/// <returns></returns>
		public static (string CardId, string Attribute1, string Attribute2) ConvertCardNumberToCardId(string cardNumber, string format)
		{
			// With no card number or no format, the input is returned as is.
			if (string.IsNullOrEmpty(cardNumber) || string.IsNullOrEmpty(format))
			{
				return (cardNumber, null, null);
			}

			// Without a ';' the format is a single operator, e.g. "hid(1,24,d)". With one it is a
			// chain, e.g. "hid(1,24,d);cut(-1)".
			int p = format.IndexOf(';');
			if (p < 0)
			{ // single format
				return DecodeCardNumber(cardNumber, format);
			}

			// applies all rules in sequence
			var operators = format.Split(';');
			string attr1 = null;
			string attr2 = null;
			// Operators are applied left to right, each on the previous output. The attributes
			// from one step are overwritten by the next, so only the last operator's attributes
			// are returned. Example: "izly;upper" returns null attributes.
			foreach (var op in operators)
			{
				(cardNumber, attr1, attr2) = DecodeCardNumber(cardNumber, op);
			}
			return (cardNumber, attr1, attr2);
		}

		/// <summary>Extrait la valeur d'un argument encadré par ' ou "</summary>
		/// <param name="value">Chaine d'entrée</param>
		/// <returns>Valeur décodée sans les quotes englobantes</returns>
		private static string DecodeStringArgument(string value)
		{
			// Only a matching pair of ' or " quotes is removed, which lets an argument keep
			// leading or trailing spaces, e.g. "' - '".
			var s = value.Trim();
			if (!string.IsNullOrWhiteSpace(s) && s.Length >= 2)
			{
				char marker = s[0];
				char last = s[s.Length - 1];
				if (marker == last)
				{
					if (marker == '\'' || marker == '\"')
					{
						return s.Substring(1, s.Length - 2);
					}
				}
			}

			// An unquoted argument is returned untrimmed, spaces included.
			return value;
		}

		private static (string CardId, string Attribute1, string Attribute2) DecodeCardNumber(string cardNumber, string cmd)
		{
			if (string.IsNullOrEmpty(cardNumber) || string.IsNullOrEmpty(cmd))
			{
				return (cardNumber, null, null);
			}

			try
			{
				string[] args = null;
				int p = cmd.IndexOf('(');
				if (p > 0)
				{
					// The argument text runs from after '(' to the character before the last, so
					// the ')' must be the final character. Arguments split on every comma, so a
					// quoted argument cannot contain one. "cut(2,4)" gives cmd "cut" and args
					// ["2","4"].
					args = cmd.Substring(p + 1, cmd.Length - p - 2).Split(',');
					cmd = cmd.Substring(0, p);
				}

				// Operator names are matched case-insensitively and ignore surrounding spaces.
				cmd = cmd.Trim().ToLowerInvariant();
				switch (cmd)
				{
					case "nop":
					{ // ne fait rien
						break;
					}
					case "hid":
					{ // HID xx yy z : convertit un format HID vers le numéro de badge
						// HID <firstbit> <nbits> <fmt>
						// firstbit = position of first bit (default = 0)
						// nbits = number of bit to keep (0 or omitted = all)
						// fmt = HEX or DEC
						int start = 0;
						int bits = 0;
						string fmt = "x";

						if (args != null)
						{
							start = StringConverters.ToInt32(args[0], 0);
							if (args.Length >= 2) bits = StringConverters.ToInt32(args[1], 0);
							if (args.Length >= 3) fmt = args[2].ToLowerInvariant();
						}

						var value = cardNumber.HexDecode();

						// The shift is applied before the mask. Example: 0x12345 with hid(4,8,d)
						// becomes 0x1234, then 0x34, then "52".
						if (start > 0) value = value >> start;
						if (bits > 0) value = value & ((1L << bits) - 1L);

						// A digit count after the letter pads the result, e.g. "d10" or "x8".
						if (fmt.StartsWith("d", StringComparison.Ordinal))
						{
							cardNumber = value.ToString();
							if (fmt.Length > 1) cardNumber = cardNumber.Pad(StringConverters.ToInt32(fmt.Substring(1), 0));
						}
						else if (fmt.StartsWith("x", StringComparison.Ordinal))
						{
							cardNumber = value.ToString("X");
							if (fmt.Length > 1) cardNumber = cardNumber.Pad(StringConverters.ToInt32(fmt.Substring(1), 0));
						}
						else
						{
							// A format letter other than d or x falls back to hex with no padding.
							cardNumber = value.ToString("X");
						}
						break;
					}

					case "cut":
					{ // CUT start len : supprime start caractères du début et/ou ne garde que len caractères
						int start = 0;
						int len = 0;
						if (args != null)
						{
							if (args.Length >= 1) start = StringConverters.ToInt32(args[0], 0);
							if (args.Length > 1) len = StringConverters.ToInt32(args[1], 0);
						}
						if (start < 0)
						{
							// A negative start removes that many characters from the end, then len
							// keeps the last len characters. Example: "123456789" with cut(-2,3)
							// becomes "1234567", then "567".
							cardNumber = -start < cardNumber.Length ? cardNumber.Substring(0, cardNumber.Length + start) : string.Empty;
							if (len > 0)
							{
								cardNumber = len < cardNumber.Length ? cardNumber.Substring(cardNumber.Length - len) : cardNumber;
							}
						}
						else
						{
							// A positive start drops leading characters, then len keeps the first
							// len. Example: "123456789" with cut(2,3) gives "345".
							if (start > 0)
							{
								cardNumber = start < cardNumber.Length ? cardNumber.Substring(start) : string.Empty;
							}
							if (len > 0)
							{
								cardNumber = len < cardNumber.Length ? cardNumber.Substring(0, len) : cardNumber;
							}
						}
						break;
					}

					case "dec":
					{ // DECODE ended : interprête le numéro comme un nombre hexadecimal, qu'on converti en decimal.
						// DEC nn : converti la chaine en decimal, et la complete avec des zero pour faire nn caractères.
						if (args == null || args.Length <= 1)
						{
							// With no argument or one argument, the whole string is read as hex
							// and written in decimal. The single argument is a pad width.
							var value = cardNumber.HexDecode();
							cardNumber = value.ToString();
							if (args != null && args.Length == 1)
							{
								int n = StringConverters.ToInt32(args[0], 0);
								cardNumber = cardNumber.Pad(n);
							}
						}
						else
						{
							// dec (start, endn, len)
							// start = position dans la chaine (si negatif, compte depuis la fin)
							// endn = nombre de caractère a conserver dans la seconde partie ("fin")
							// len = nombre de caractère a remplir (zero padding) sur le premier nombre (apres conversion)
							int start = StringConverters.ToInt32(args[0], 0);
							// With two or more arguments, the string is split at start and each
							// half is hex-decoded separately. Example: "12AB34" with dec(-2,3,5)
							// gives start 4, a = 0x12AB = 4779 padded to 5, and b = 0x34 = 52
							// padded to 3.
							if (start < 0) start = cardNumber.Length + start;
							int endn = StringConverters.ToInt32(args[1], 0);
							int len = (args.Length >= 3) ? StringConverters.ToInt32(args[2], 0) : 0;

							long a = cardNumber.Substring(0, start).HexDecode();
							long b = cardNumber.Substring(start).HexDecode();
							cardNumber = a.Pad(len) + b.Pad(endn);
						}
						break;
					}

					case "hex":
					{ // HEX : encode en HexaDecimal (base 16)
						// HEX nn : complete ce nombre avec des '0' pour faire nn caractères.
						long value = StringConverters.ToInt64(cardNumber, 0L);
						// The input is read as a decimal number with 0 as the fallback value, then
						// written in uppercase hex.
						cardNumber = value.ToString("X");
						if (args != null && args.Length >= 1)
						{
							int len = StringConverters.ToInt32(args[0], 0);
							cardNumber = cardNumber.Pad(len);
						}
						break;
					}

					case "ascii":
					{ // ASCII : decode une chaine HEX et la remplace par les caractères représentés (ASCII ONLY, no UTF-8)
						// ASCII nn : complete ce chaine avec des ' ' pour faire nn caractères.
						cardNumber = Encoding.ASCII.GetString(cardNumber.HexDecodeArray());
						int len = 0;
						if (args != null && args.Length >= 1)
						{
							len = StringConverters.ToInt32(args[0], 0);
						}
						// Padding with spaces on the right only happens when the decoded text is
						// shorter than len.
						if (len > 0 && len > cardNumber.Length) cardNumber = cardNumber + new string(' ', len - cardNumber.Length);
						break;
					}

					case "raw":
					{ // RAW : traite la chaine comme une chaine BINAIRE littérale, et converti en HEX
						byte[] raw = EncodingHelper.StringToRaw(cardNumber);
						cardNumber = raw.HexEncode();
						int len = 0;
						if (args != null && args.Length >= 1)
						{
							len = StringConverters.ToInt32(args[0], 0);
						}
						if (len > 0 && len > cardNumber.Length)
						{
							// The hex text is padded on the right with '0', never truncated.
							cardNumber = cardNumber + new string('0', len - cardNumber.Length);
						}
						break;
					}

					case "swap":
					{
						// swap all character pairs
						if (cardNumber.Length % 2 == 1) cardNumber = "0" + cardNumber;

						// This reverses the order of the 2-character pairs. "1A2B3C" becomes
						// "3C2B1A". An odd length first gets a leading '0', so "ABC" becomes
						// "BC0A".
						char[] res = new char[cardNumber.Length];
						int hi = 0;
						for (int i = cardNumber.Length - 2; i >= 0; i -= 2)
						{
							res[hi++] = cardNumber[i];
							res[hi++] = cardNumber[i + 1];
						}
						cardNumber = new string(res);
						break;
					}

					case "prepend":
					case "prefix":
					{ // prepend(xxx) ou prefix(xxx) : rajoute la chaine 'xxx' au début de la chaine courrante
						if (args == null || args.Length < 1) break;
						var prefix = DecodeStringArgument(args[0]);
						cardNumber = prefix + cardNumber;
						break;
					}

					case "append":
					case "suffix":
					{ // append(xxx) ou suffix(xxx) : rajoute la chaine 'xxx' à la fin de la chaine courrante
						if (args == null || args.Length < 1) break;
						var suffix = DecodeStringArgument(args[0]);
						cardNumber = cardNumber + suffix;
						break;
					}

					case "trim":
					{ // trim(" \r\n")
						// Without an argument, the trim set is the NUL character and the space.
						var toTrim = (args != null && args.Length >= 1) ? DecodeStringArgument(args[0]) : "\x0000 ";
						cardNumber = cardNumber.Trim(toTrim.ToCharArray());
						break;
					}

					case "trimleft":
					{ // trim(" \r\n")
						var toTrim = (args != null && args.Length >= 1) ? DecodeStringArgument(args[0]) : "\x0000 ";
						cardNumber = cardNumber.TrimStart(toTrim.ToCharArray());
						break;
					}

					case "trimright":
					{ // trimright(" \r\n")
						var toTrim = (args != null && args.Length >= 1) ? DecodeStringArgument(args[0]) : "\x0000 ";
						cardNumber = cardNumber.TrimEnd(toTrim.ToCharArray());
						break;
					}

					case "remove":
					{
						if (args == null || args.Length < 1) break;
						var what = DecodeStringArgument(args[0]);
						cardNumber = cardNumber.Replace(what, string.Empty);
						break;
					}

					case "removeleft":
					{
						if (args == null || args.Length < 1) break;
						var what = DecodeStringArgument(args[0]);
						// The prefix is removed repeatedly. Example: removeleft('0') turns
						// "000123" into "123".
						while (what.Length > 0 && cardNumber.StartsWith(what, StringComparison.Ordinal))
						{
							cardNumber = cardNumber.Substring(what.Length);
						}
						break;
					}

					case "removeright":
					{
						if (args == null || args.Length < 1) break;
						var what = DecodeStringArgument(args[0]);
						while (what.Length > 0 && cardNumber.EndsWith(what, StringComparison.Ordinal))
						{
							cardNumber = cardNumber.Substring(0, cardNumber.Length - what.Length);
						}
						break;
					}

					case "upper":
					{ // transforme la chaine en majuscules
						cardNumber = cardNumber.ToUpperInvariant();
						break;
					}

					case "lower":
					{ // transforme la chaine en minuscules
						cardNumber = cardNumber.ToLowerInvariant();
						break;
					}

					//CUSTOM

					case "custom38":
					{ // algorithme spécifique sur les badges ID-1 MIFARE
						if (cardNumber.Length < 7) throw new FormatException("ID is too small");
						// Only the first 7 characters are used. They are reordered as
						// 1,2,0,3,4,5,6, and each one is rotated by its own shift. The result
						// always starts with "U" and has 8 characters.
						char ch1 = RotateLeft(cardNumber[1], 1);
						char ch2 = RotateLeft(cardNumber[2], 0);
						char ch3 = RotateLeft(cardNumber[0], 2);
						char ch4 = RotateLeft(cardNumber[3], 9);
						char ch5 = RotateLeft(cardNumber[4], 8);
						char ch6 = RotateLeft(cardNumber[5], 7);
						char ch7 = RotateLeft(cardNumber[6], 6);
						string result = "U" + ch1 + ch2 + ch3 + ch4 + ch5 + ch6 + ch7;

						cardNumber = result;
						break;
					}

					case "izly":
					{ // Code badge Izly
						if (cardNumber.Length != 32)
						{
							// Any length other than 32 leaves the value unchanged and returns no
							// attributes.
							return (cardNumber, null, null);
						}

						// The serial is characters 0-5, then 10-11, then 22-31, which makes 18
						// characters. The attributes are characters 6-9 and 12-21.
						string serial = cardNumber.Substring(0, 6) + cardNumber.Substring(10, 2) + cardNumber.Substring(22);

						string izly = cardNumber.Substring(6, 4);
						string idup = cardNumber.Substring(12, 10);

						return (serial, izly, idup);
					}

					default:
					{
						// This exception is caught below, so an unknown operator only logs a
						// warning and leaves the value for the next step.
						throw new ArgumentException("Unrecognized format operator: " + cmd, nameof(cmd));
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// ne pas planter l'application si le format est incorrect ?
				Sioux.Warning("Failed to convert card Id '" + cardNumber + "' with format '" + cmd + "': " + e.Message);
			}
			// Any failing step is logged and returns the current value with no attributes, so one
			// bad operator never aborts the chain.
			return (cardNumber, null, null);
		}

		private static char RotateLeft(char c, int shift)
		{
			if (char.IsDigit(c))
			{
				// A digit rotates modulo 10 and a letter modulo 26, and letters always come out
				// uppercase. Example: '8' with shift 6 gives '4', and 'y' with shift 3 gives 'B'.
				int offset = c - '0';
				offset = (offset + shift) % 10;
				return (char)('0' + offset);
			}
			if (char.IsLetter(c))
			{
				int offset = char.ToUpperInvariant(c) - 'A';
				offset = (offset + shift) % 26;
				return (char)('A' + offset);
			}
			throw new FormatException("ID contains an invalid character");
		}

		public string GetWaitingNewTryLogin(string key)
		{
			if (this.UserStates.TryGetValue(key, out (int, int, Instant) userState))
			{
				var action = userState.Item3 - SystemClock.Instance.GetCurrentInstant();

				// This returns remaining seconds as "~N", e.g. "~12". It is negative once the
				// delay has passed and empty when no entry exists.
				return $"~{(int)action.TotalSeconds}";
			}
			return "";
		}

		public TimeSpan GetWaitingNewTryLoginTimeSpan(string key)
		{
			if (this.UserStates.TryGetValue(key, out (int, int, Instant) userState))
			{
				var action = userState.Item3 - SystemClock.Instance.GetCurrentInstant();
				return action.ToTimeSpan();
			}
			return TimeSpan.Zero;
		}

		public string AddOrUpdateUserState(string key)
		{
			// Un utilisateur devra attendre avant de refaire une tentative de login
			// Le délai double à chaque échec (avec un peu d'aléa), plafonné à 30 minutes
			// --> Temps entre le blocage (total time)
			// --> Le temps de blocage en court (increment)

			var now = SystemClock.Instance.GetCurrentInstant();

			lock (this.UserStates)
			{
				if (!this.UserStates.TryGetValue(key, out var userState))
				{
					// The first failure stores a count of 1 and blocks further attempts for only
					// 100 ms.
					this.UserStates.Add(key, (1, 100, now.Plus(Duration.FromMilliseconds(100))));
				}
				else
				{
					var random = new Random();
					// Each further failure doubles the previous delay and adds 0 to 99 ms of
					// jitter, capped at 1,800,000 ms (30 minutes). Example: 100 ms, then 200 to
					// 299 ms, then roughly 400 to 700 ms. The cap is reached after about 15
					// consecutive failures.
					var newTTL = (userState.Item2 * 2) + random.Next(0, 100);
					var maxTTL = 30 * 60 * 1000;
					newTTL = newTTL > maxTTL ? maxTTL : newTTL;
					this.UserStates[key] = (userState.Item1 + 1, newTTL, now.Plus(Duration.FromMilliseconds(newTTL)));
				}
			}
			// This gives the seconds of the new delay, e.g. "~0" after the first failure of 100
			// ms.
			var action = this.UserStates[key].Item3 - now;

			return $"~{(int)action.TotalSeconds}";
		}

		public bool CanUserTryLogon(string key)
		{
			lock (this.UserStates)
			{
				if (this.UserStates.TryGetValue(key, out var userState))
				{
					var now = SystemClock.Instance.GetCurrentInstant();

					return now >= userState.Item3;
				}

				return true;
			}
		}

		public void RemoveUserState(string key)
		{
			lock (this.UserStates)
			{
				this.UserStates.Remove(key);
			}
		}

		public void CleanUserStates()
		{
			lock (this.UserStates)
			{
				// This walks by index instead of foreach, because entries are removed during the
				// loop.
				for (int i = this.UserStates.Count - 1; i >= 0; i--)
				{
					var key = this.UserStates.Keys.ElementAt(i);

					var now = SystemClock.Instance.GetCurrentInstant();
					var current = this.UserStates[key];

					// An entry is kept until 30 minutes after its delay ended, so the backoff
					// resumes from its last value if failures continue in that window.
					if (now > current.Item3.Plus(Duration.FromMinutes(30)))
					{
						this.UserStates.Remove(key);
					}
				}
			}
		}

		private volatile bool m_discardingTokens;

		/// <summary>Remove token keys that are invalid or have expired</summary>
		private void DiscardOutDatedTokens()
		{
			// This flag, checked again under the lock, keeps a slow purge from overlapping the
			// next timer tick.
			if (m_discardingTokens)
				return;
			if (this.Tokens == null)
				return;

			lock (this.Tokens)
			{
				if (m_discardingTokens)
					return;
				if (this.Tokens.Count == 0)
					return;

				m_discardingTokens = true;
				try
				{
					// build a list of all tokens to discard
					List<string> todel = null;
					// Keys are collected first and removed afterwards, because a Dictionary cannot
					// be modified while it is being enumerated.
					var now = this.Clock.Now;
					foreach (var kvp in this.Tokens)
					{
						if (kvp.Value != null)
						{
							// The invalid and unauthorized placeholder keys are purged whatever
							// their expiry.
							if (kvp.Key == Token.KEY_INVALID || kvp.Key == Token.KEY_UNAUTHORIZED
							    || kvp.Value.Expires <= now)
							{
								if (Sioux.IsDebug) Sioux.Debug($"Session expired for {kvp.Value}");

								if (todel == null) todel = new List<string>();
								todel.Add(kvp.Key);
							}
						}
					}

					// remove
					if (todel != null)
					{
						foreach (var key in todel)
						{
							this.Tokens.Remove(key);
						}
						if (Sioux.IsInfo) Sioux.Debug($"Purged {todel.Count:N0} expired tokens");
					}
				}
				finally
				{
					m_discardingTokens = false;
				}
			}
		}

		private volatile bool m_dumpingCacheToDisk;

		/// <summary>Vide le cache de tous les directory qui ont l'option 'cache-persisted-on-disk' à true</summary>
		private void DumpAllCachesToDisk(CancellationToken ct)
		{
			// Overlapping runs are skipped. The flag is reset in finally, even on the early
			// returns.
			if (m_dumpingCacheToDisk) return;

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			try
			{
				m_dumpingCacheToDisk = true;

				// get all the directories
				if (this.Directories == null) return;

				List<UserDirectory> list;
				lock (this.Directories)
				{
					// The directories are copied under the lock so slow disk writes do not block
					// lookups.
					list = this.Directories.Values.ToList();
				}

				if (list.Count == 0) return;

				foreach (var d in list)
				{
					if (ct.IsCancellationRequested)
					{
						ct.ThrowIfCancellationRequested();
					}
					try
					{
						// ask the directory if it needs to be flushed on disk
						if (d.CacheRequestEnabled && d.CachePersistedToDisk)
						{
							// A failure in one directory is logged and the loop moves on to the
							// others.
							d.SaveCacheDumpToDiskAsync(this.DbCache, ct, true).GetAwaiter().GetResult();
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						var x = e.Unwrap();
						Sioux.Error($"Failed to dump the cache of directory {d.Id} ({d.AuthorityId}) to disk: [{x.GetType().Name}] {x.Message}");
					}
				}
			}
			finally
			{
				m_dumpingCacheToDisk = false;
			}
		}

		static bool IsTrustedMode(string loginMode)
		{
			switch (loginMode)
			{
				case LoginModes.Spool:
				case LoginModes.Anonymous:
				case LoginModes.NTLM:
				case LoginModes.IP:
				case LoginModes.Secret:
				case LoginModes.PopUp:
				case LoginModes.SmartCard:
				case LoginModes.SSO:
				case LoginModes.Pnp:
					return true;
			}
			return false;
		}

		[Obsolete("Utiliser AuthManager.Login(Token, LoginOptions, string, string, string)")]
		public bool Login(Token token, string loginmode, string name, string domain, string password)
		{
			// Trusted modes skip password validation and therefore skip throttling.
			var options = IsTrustedMode(loginmode) ? LoginOptions.UnknwonPassword : LoginOptions.MustValidatePassword;
			return Login(token, options, name, domain, password);
		}

		private UserDirectory FindDirectoryByDnsAlias(string value)
		{
			lock (this.Directories)
			{
				foreach (var ud in this.Directories.Values)
				{
					var domain = ud.DnsAlias;
					if (!string.IsNullOrWhiteSpace(domain))
					{
						var p = domain.IndexOf(';');
						if (p < 0 && string.Equals(value, domain, StringComparison.OrdinalIgnoreCase))
						{ // single entry
							return ud;
						}
						// DnsAlias may be a ';'-separated list. Wrapping both sides in ';' matches
						// whole entries only, so "corp.local" does not match the entry
						// "x.corp.local".
						if ((";" + domain + ";").IndexOf(";" + value + ";", StringComparison.OrdinalIgnoreCase) >= 0)
						{ // list of aliases
							return ud;
						}
					}
				}

				return null;
			}
		}

		/// <summary>Tente de se logger dans le service d'authentification correspondant à un domaine spécifique</summary>
		/// <param name="token">Contient le jeton qui sera alimenté en cas de Login réussi</param>
		/// <param name="options">Modes d'authentification</param>
		/// <param name="name">Nom du user dans le directory (format humain: '{courrier}@domain', format SAM '{domain}\{nom}')</param>
		/// <param name="domain">Nom du domain ('MYDOMAIN') (optionnel si le nom est dans le format « domain/nom »)</param>
		/// <param name="password">Mot de passe du compte</param>
		/// <returns></returns>
		public bool Login(Token token, LoginOptions options, string name, string domain, string password = null)
		{
			CheckIsInitialized();
			Contract.NotNull(token, nameof(token));

			token.ClearError();
			if (string.IsNullOrEmpty(domain) || domain == ".")
			{ // on doit trouver le répertoire
				// An empty or "." domain means the default directory.
				domain = this.DefaultDirectory;
			}

			if (string.IsNullOrWhiteSpace(domain))
			{
				token.Failed(new SecurityException("Does not have any default or local directory defined."));
				throw token.Error;
			}

			var directory = GetDirectory(domain);

			if (directory == null)
			{
				token.Failed(new SecurityException("Directory '" + domain + "' is unknown"));
				throw token.Error;
			}

			IAuthority authority = GetAuthority(directory.AuthorityId);

			if (authority == null)
			{
				token.Failed(new InvalidOperationException("Directory " + directory.Id + " has unknown Authentication Authority '" + directory.AuthorityId + "'"));
				throw token.Error;
			}

			// Only password-validated logins are throttled. The key is the lowercased user name
			// without the directory, so the same name in different directories shares one delay.
			if (options == LoginOptions.MustValidatePassword && !CanUserTryLogon(name.ToLower()))
			{
				if (Sioux.IsDebug) Sioux.Debug("User: '" + domain + "/" + name + "' is locked.");
				// A locked user gets this exception directly. It is not recorded on the token, and
				// the delay is not extended.
				throw new SecurityException("Login locked");
			}

			try
			{
				if (!authority.Logon(directory, token, options, name, password))
				{
					return false;
				}
			}
			catch (SecurityException)
			{
				// Only a SecurityException from the authority counts as a failed attempt. A plain
				// false return neither extends nor clears the delay.
				if (options == LoginOptions.MustValidatePassword)
				{
					AddOrUpdateUserState(name.ToLower());
				}

				throw;
			}

			// A successful logon clears any accumulated delay for this name.
			RemoveUserState(name.ToLower());

			LookupAnyLinkedBadges(directory, token);

			return true;
		}

		public void LookupAnyLinkedBadges(UserDirectory directory, Token token)
		{
			// Lookup card if needed
			string cardDirectory = directory.LinkedCardDirectory;
			if (string.IsNullOrWhiteSpace(cardDirectory))
			{
				return;
			}

			var ud = GetDirectory(cardDirectory);
			if (ud == null)
			{
				return;
			}

			if (!(ud.Authority is ISelfRegistrableAuthority sra))
			{ // that directory does not support self-registration
				return;
			}

			try
			{
				bool hasEnrollEntry = sra.HasSelfRegistrationEntry(ud, token.Name, token.Domain);
				// The token gets exactly one of the two groups, unless the lookup throws.
				token.AddGroup(hasEnrollEntry ? "$HAS_CARD" : "$HAS_NO_CARD");
			}
			catch (Exception e)
			{
				// A failing card lookup is only logged. The logon still succeeds, and the token
				// gets neither group.
				if (Sioux.IsWarning) Sioux.Warning($"Failed to check if user '{token.Account}' has a card in linked directory {cardDirectory}: [{e.GetType().Name}] {e.Message}");
			}
		}

		public bool Logoff(string sessionId)
		{
			if (string.IsNullOrEmpty(sessionId))
			{
				if (Sioux.IsWarning) Sioux.Warning("Logoff called with an empty or null sessionId.");
				return false;
			}

			lock (this.Tokens)
			{
				return this.Tokens.Remove(sessionId);
			}
		}

		public bool IsMemberOf(Token token, string group, LoginOptions options)
		{
			CheckIsInitialized();
			Contract.NotNull(token, nameof(token));
			Contract.NotNullOrEmpty(group, nameof(group));

			string groupName = group;
			string groupDomain = null;
			// The text before '\' is the directory and the text after it is the group. In
			// "*\Group" the '*' accepts any directory.
			int p = group.IndexOf('\\');
			if (p >= 0)
			{ // remove the domain part
				groupDomain = groupName.Substring(0, p);
				groupName = groupName.Substring(p + 1);
			}

			if (!string.IsNullOrEmpty(groupDomain) && groupDomain != "*")
			{ // group sp√©cifique dans un domaine !

				// on est logg√© dans un autre DOMAINE.
				// il faut prendre en compte les alias
				// Optimisation ? On part du principe qu'un utilisateur ne peux pas √™tre loggu√© dans
				// son domaine de connection (DOMAINE\UTILISATEUR) ET dans son alias (ALIAS\UTILISATEUR)
				// par cons√©quent, inutile de v√©rifier si le token est un alias ou pas

				if (!string.Equals(groupDomain, token.Domain, StringComparison.OrdinalIgnoreCase))
				{ // pas le m√™me domaine !

					// A token from another directory can only match through its aliased directory.
					if (string.IsNullOrEmpty(token.AliasedDomain))
					{ // pas un alias ! on ne peux donc pas √™tre dans le droupe
						return false;
					}
					else if (!string.Equals(groupDomain, token.AliasedDomain, StringComparison.OrdinalIgnoreCase))
					{ // on est bien un alias, mais pas sur le bon domaine, donc impossible d'√™tre membre de ce groupe
						return false;
					}
				}
			}

			// on v√©rifie que le groupe appartient bien √† ce service auth
			var directory = GetDirectory(token.Domain);
			if (directory == null)
			{
				return false;
			}

			// A leading '!' or '-' inverts the test, so "!Admins" is true when the token is not a
			// member.
			if (groupName.StartsWith("!", StringComparison.Ordinal) || groupName.StartsWith("-", StringComparison.Ordinal))
			{
				return !directory.IsMemberOf(token, groupName.Substring(1), options);
			}
			return directory.IsMemberOf(token, groupName, options);
		}

		public bool IsSameAccount(Token token, string account)
		{
			Contract.NotNull(token, nameof(token));
			if (string.IsNullOrWhiteSpace(account))
			{
				return false;
			}

			if (!account.Contains('\\'))
			{
				// A bare account is qualified with the default directory before comparing.
				account = this.DefaultDirectory + "\\" + account;
			}

			if (string.Equals(token.Account, account, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			// "*\name" matches the token's name in any directory.
			if (account.StartsWith("*\\", StringComparison.Ordinal))
			{
				return string.Equals(account.Substring(2), token.Name, StringComparison.OrdinalIgnoreCase);
			}

			if (token.IsAliased)
			{
				// An aliased token also matches its account in the aliased directory.
				if (string.Equals(token.AliasedDomain + "\\" + token.AliasedAccount, account, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		public (List<string> Match, List<string> NotMatch) GetTokensThatMatch(Func<Token, bool> match)
		{
			List<string> matched = new List<string>(), notMatched = new List<string>();
			lock (this.Tokens)
			{
				foreach (var kvp in this.Tokens)
				{
					if (match(kvp.Value)) matched.Add(kvp.Key);
					else notMatched.Add(kvp.Key);
				}
			}
			return (matched, notMatched);
		}

		public bool VerifyToken(string sessionId)
		{
			if (!Token.IsValidKey(sessionId))
			{
				return false;
			}
			lock (this.Tokens)
			{
				return this.Tokens.TryGetValue(sessionId, out var token) && token != null && GlobalTime.InTheFuture(this.Clock, token.Expires);
			}
		}

		public Token GetToken(string sessionId)
		{
			CheckIsInitialized();
			if (!Token.IsValidKey(sessionId))
			{
				throw new SecurityException("The session token is invalid or has expired.");
			}

			Token token;
			lock (this.Tokens)
			{
				if (!this.Tokens.TryGetValue(sessionId, out token) || token == null)
				{
					// token inconnu
					throw new SecurityException("The session token is invalid or has expired.");
				}
			}

			if (!GlobalTime.InTheFuture(this.Clock, token.Expires))
			{ // expired key
				throw new SecurityException("The session token is invalid or has expired.");
			}

			// Every successful lookup pushes the expiry forward by LeaseExtension.
			token.Expires = this.Clock.Delay(token.LeaseExtension);

			return token;
		}

		public bool TryGetToken(string sessionId, out Token token)
		{
			CheckIsInitialized();
			if (!Token.IsValidKey(sessionId))
			{
				token = null;
				return false;
			}

			lock (this.Tokens)
			{
				if (!this.Tokens.TryGetValue(sessionId, out token) || token == null)
				{ // invalid key
					return false;
				}
			}

			// An expired token is rejected here but stays in the table until the next purge.
			if (!GlobalTime.InTheFuture(this.Clock, token.Expires))
			{ // expired key
				return false;
			}

			token.Expires = this.Clock.Delay(token.LeaseExtension);

			return true;
		}

		/// <summary>Enregistre un token de session</summary>
		/// <param name="token">Token (doit √™tre valide et utilisable(stateless))</param>
		public void RegisterToken(Token token)
		{
			Contract.NotNull(token, nameof(token));

			CheckIsInitialized();
			lock (this.Tokens)
			{
				// g√©n√®re un ID unique
				for (int i = 0; i < 1000 /* limite arbitraire */; i++)
				{
					// A new GUID is drawn until an unused key is found. After 1000 collisions this
					// gives up.
					string key = Guid.NewGuid().ToString();
					if (!this.Tokens.ContainsKey(key))
					{
						// ok, cet id n'est pas d√©j√† pris
						token.Key = key;
						this.Tokens[token.Key] = token;
						return;
					}
				}
				throw new InvalidOperationException("Too many attempts needed to protect the current token!");
			}
		}

		public long TokenCount => this.Tokens.Count;

		/// <summary>Cr√©√© un token sans passer par un mot de passe</summary>
		/// <param name="domain">Domaine du user</param>
		/// <param name="user">Nom du user dans le directory</param>
		/// <param name="fullname">Nom complet du user</param>
		/// <param name="station">Station du user (si null, sera le nom du poste local)</param>
		/// <param name="email">Email du user</param>
		/// <param name="culture">Culture voulue (null pour utiliser la culture par d√©faut)</param>
		/// <returns></returns>
		public Token CreateFakeToken(string domain, string user, string fullname = null, string station = null, string email = null, string culture = null)
		{
			Token token = Token.Create(culture);
			// A given domain is uppercased, while the default directory name is used as
			// configured.
			token.Domain = String.IsNullOrEmpty(domain) ? this.DefaultDirectory : domain.ToUpperInvariant();
			token.Name = user;
			token.FullName = String.IsNullOrEmpty(fullname) ? KTL.FullNamize(user) : fullname;
			token.Account = token.Domain + "\\" + token.Name;
			token.Station = String.IsNullOrEmpty(station) ? HardwareInfo.MachineName : station;
			token.EMail = String.IsNullOrEmpty(email) ? null : email;
			token.IsAnonymous = false;

			return token;
		}

		public TimeSpan DefaultLeaseTime => this.ConfigAuthentication.GetDuration("lease-time", Token.DefaultLeaseTime);
		/// <summary>
		/// Admin sessions default to a 1 hour lease when the setting is absent.
		/// </summary>
		public TimeSpan DefaultAdminLeaseTime => this.ConfigAuthentication.GetDuration("lease-admin-time", TimeSpan.FromHours(1));

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", nameof(AuthManager));
	}
}
