/*
 * Builds and holds the sending settings of one print queue: a default protocol, a printer address,
 * timeouts, and a dictionary with one settings object per enabled protocol. GetFromConfig reads
 * these from a queue XML node and an optional group node. The static Raw, LPR and IPP factories
 * build single-protocol configs directly, and JsonPack/JsonUnpack move part of the state to and
 * from JSON. Callers then use IsValid or IsProtocolEnabled and fetch typed per-protocol settings
 * through GetConfigForProtocol. Equality compares the queue fields, then each protocol entry
 * through that entry's own Equals, which for RawConfig, IppConfig and LprConfig checks only their
 * addressing fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Authentication;
using System.Xml;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Printing
{

	[DebuggerDisplay("Name={Name}, Brand={Brand}, Protocol={DefaultProtocol}, Address={PrinterAddress}")]
	public sealed class SpoolingQueueConfig : IEquatable<SpoolingQueueConfig>, IJsonBindable, IJsonPackable
	{
		/// <summary>
		/// Shared by all instances; every Warning call is guarded by IsWarning, so a message string
		/// is only built when that check is true.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "SpoolingQueueConfig");

		public string Id { get; set; }
		public string Name { get; set; }
		public string Location { get; set; }
		public string Description { get; set; }
		public string Brand { get; set; }
		/// <summary>
		/// Null means no timeout was configured; GetFromConfig turns an absent tag (-1) into null.
		/// </summary>
		public int? SendTimeoutMs { get; set; }
		public int? ConnectionTimeoutMs { get; set; }
		public SendSpoolProtocol DefaultProtocol { get; set; }
		public string PrinterAddress { get; set; }
		public SslProtocols SecureProtocols { get; set; }
		/// <summary>
		/// Only set when slow-device mode applies in GetFromConfig; null otherwise.
		/// </summary>
		public int? JobTempoMs { get; set; }
		/// <summary>
		/// A protocol counts as enabled exactly when it has a key here, and its value must be the
		/// settings class that matches that protocol.
		/// </summary>
		public Dictionary<SendSpoolProtocol, ISpoolingMethodConfig> SpecificConfigs { get; set; }

		public SpoolingQueueConfig()
		{
			// Starts empty so JsonUnpack, IsValid and IsProtocolEnabled can use the dictionary
			// without a null check; object initializers that assign SpecificConfigs replace this
			// instance.
			this.SpecificConfigs = new Dictionary<SendSpoolProtocol, ISpoolingMethodConfig>();
		}

		/// <summary>
		/// Returns default(T), which is null for class types, when the protocol has no entry. A
		/// stored entry of a type other than T throws InvalidCastException, e.g. asking for
		/// LprConfig under the Raw key.
		/// </summary>
		public T GetConfigForProtocol<T>(SendSpoolProtocol protocol) where T : ISpoolingMethodConfig
		{
			ISpoolingMethodConfig spc;
			if (this.SpecificConfigs.TryGetValue(protocol, out spc)) return (T)spc;

			return default(T);
		}

		/// <summary>
		/// True when the default protocol has a settings entry, so an empty dictionary is never
		/// valid.
		/// </summary>
		public bool IsValid()
		{
			return this.SpecificConfigs.Count > 0 && this.SpecificConfigs.ContainsKey(this.DefaultProtocol);
		}

		public bool IsProtocolEnabled(SendSpoolProtocol protocol)
		{
			return this.SpecificConfigs.ContainsKey(protocol);
		}

		/// <summary>
		/// Uses only Name, which Equals also compares, so equal configs always hash alike; a null
		/// Name hashes to 0.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Name?.GetHashCode() ?? 0;
		}

		/// <summary>
		/// Scalar fields are compared first. Equal counts, plus every key of this found in other
		/// with an equal value, prove that both dictionaries hold the same set of protocols.
		/// </summary>
		public bool Equals(SpoolingQueueConfig other)
		{
			if (other == null || 
				this.Id != other.Id ||
				this.Name != other.Name ||
				this.Location != other.Location ||
				this.Description != other.Description ||
				this.Brand != other.Brand ||
				this.SendTimeoutMs != other.SendTimeoutMs ||
				this.ConnectionTimeoutMs != other.ConnectionTimeoutMs ||
				this.SpecificConfigs.Count != other.SpecificConfigs.Count ||
				this.PrinterAddress != other.PrinterAddress ||
				this.SecureProtocols != other.SecureProtocols ||
				this.DefaultProtocol != other.DefaultProtocol ||
				this.JobTempoMs != other.JobTempoMs) return false;

			foreach (var kvp in this.SpecificConfigs)
			{
				ISpoolingMethodConfig methodConfig;
				// Relies on the entry's own Equals; for RawConfig that checks Port only, so a
				// differing BufferSize or BufferTempoMs still counts as equal.
				if (!other.SpecificConfigs.TryGetValue(kvp.Key, out methodConfig) || !kvp.Value.Equals(methodConfig)) return false;
			}

			return true;
		}

		///-------------------------------------------------------------------------------------------------
		///<summary>Récupère a partir d'une configuration de queue</summary>
		///-------------------------------------------------------------------------------------------------
		public static SpoolingQueueConfig GetFromConfig(string queueId, string ipAddress, string name, XmlNode queueConfig, XmlNode groupConfig, SslProtocols? sslProtocols = null)
		{
			//
			//	SPOOL DEVICE SERVING
			SendSpoolProtocol defaultProtocol;
			// The protocol name is parsed case-insensitively; a value that names no
			// SendSpoolProtocol falls back to Raw.
			string value = KTL.GetTag(queueConfig, "queue-config/spool-sending/default-protocol", "RAW");
			if (!Enum.TryParse(value, true, out defaultProtocol)) defaultProtocol = SendSpoolProtocol.Raw;

			string spoolSendingAddress = KTL.GetTag(queueConfig, "queue-config/spool-sending/printer-address", null);
			// Queue declarations without a spool address fall back to the monitoring address
			// passed in.
			if (string.IsNullOrEmpty(spoolSendingAddress))
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + queueId + "] no spool sending address provided, probably a queue declared with an old version. using monitoring address...");
				spoolSendingAddress = ipAddress;
			}

			// -1 marks an absent timeout and becomes null on the result.
			int queueSendConnectTimeout = KTL.GetTagInt(queueConfig, "queue-config/spool-sending/connect-timeout-ms", -1);
			int queueSendSendTimeout = KTL.GetTagInt(queueConfig, "queue-config/spool-sending/send-timeout-ms", -1);
			// USEGROUP takes slow-device settings from the group node and ENABLE from the queue
			// node; any other value leaves job tempo, buffer tempo and buffer size null. The
			// comparison is case-sensitive.
			string queueSendSlowDevice = KTL.GetTag(queueConfig, "queue-config/spool-sending/slow-device", "USEGROUP");

			int? jobTempo = null;
			int? queueSendBufferSize = null;
			int? queueSendNoWaitAcquittal = null;

			if (queueSendSlowDevice == "USEGROUP")
			{
				// Group settings apply only when a group node exists and its slow-device flag is
				// true.
				if (groupConfig != null && KTL.GetTagBool(groupConfig, "spool-sending/slow-device", false))
				{
					jobTempo = KTL.GetTagInt(groupConfig, "spool-sending/job-tempo-ms", 2000);
					queueSendNoWaitAcquittal = KTL.GetTagInt(groupConfig, "spool-sending/buffer-tempo-ms", 200);
					// The size is read in kilobytes and stored in bytes: the default 256 gives
					// 262144.
					queueSendBufferSize = KTL.GetTagInt(groupConfig, "spool-sending/buffer-size-ko", 256) * 1024;
				}
			}
			else if (queueSendSlowDevice == "ENABLE")
			{
				jobTempo = KTL.GetTagInt(queueConfig, "queue-config/spool-sending/job-tempo-ms", 2000);
				queueSendNoWaitAcquittal = KTL.GetTagInt(queueConfig, "queue-config/spool-sending/buffer-tempo-ms", 200);
				queueSendBufferSize = KTL.GetTagInt(queueConfig, "queue-config/spool-sending/buffer-size-ko", 256) * 1024;
			}
			
			var specificConfigs = new Dictionary<SendSpoolProtocol, ISpoolingMethodConfig>();

			// The name passed in stays as the queue name unless the block for the default protocol
			// below runs and replaces it with a URI-style label.
			string queueBrand = name;

			// Raw and IPPS count as enabled when their tag is absent, while IPP and LPR count as
			// disabled. Only the block matching defaultProtocol rewrites queueBrand, so the order
			// of these blocks does not change the label.
			if (KTL.GetTagBool(queueConfig, "queue-config/spool-sending/raw/enabled", true))
			{
				int rawPort = KTL.GetTagInt(queueConfig, "queue-config/spool-sending/raw/port", -1);
				// A port of zero or below is stored as null, which RawConfig.ToString shows as
				// 9100.
				specificConfigs.Add(SendSpoolProtocol.Raw, new RawConfig
				{
					Port = rawPort > 0 ? rawPort : null,
					BufferSize = queueSendBufferSize,
					BufferTempoMs = queueSendNoWaitAcquittal
				});

				if (defaultProtocol == SendSpoolProtocol.Raw)
				{
					queueBrand = $"raw://{spoolSendingAddress}:{(rawPort > 0 ? rawPort : RawConfig.DEFAULT_PORT)}";
				}
			}

			if (KTL.GetTagBool(queueConfig, "queue-config/spool-sending/ipps/enabled", true))
			{
				string ippPrinterUri = KTL.GetTag(queueConfig, "queue-config/spool-sending/ipps/printer-uri", null);
				specificConfigs.Add(SendSpoolProtocol.Ipps, new IppConfig
				{
					PrinterUri = ippPrinterUri,
					IsSecure = true
				});
				
				if (defaultProtocol == SendSpoolProtocol.Ipps)
				{
					// A configured printer URI is used as is; otherwise the label is built from
					// the spool address.
					queueBrand = ippPrinterUri ?? $"ipps://{spoolSendingAddress}";
				}
			}

			if (KTL.GetTagBool(queueConfig, "queue-config/spool-sending/ipp/enabled", false))
			{
				string ippPrinterUri = KTL.GetTag(queueConfig, "queue-config/spool-sending/ipp/printer-uri", null);
				specificConfigs.Add(SendSpoolProtocol.Ipp, new IppConfig
				{
					PrinterUri = ippPrinterUri,
					IsSecure = false
				});
				
				if (defaultProtocol == SendSpoolProtocol.Ipp)
				{
					queueBrand = ippPrinterUri ?? $"ipp://{spoolSendingAddress}";
				}
			}

			if (KTL.GetTagBool(queueConfig, "queue-config/spool-sending/lpr/enabled", false))
			{
				int lprPort = KTL.GetTagInt(queueConfig, "queue-config/spool-sending/lpr/port", -1);
				string lprQueueName = KTL.GetTag(queueConfig, "queue-config/spool-sending/lpr/queue-name", null);
				// The port is stored as read, so a missing tag leaves -1 here rather than null.
				// The label below still shows 515 for any port of zero or below.
				specificConfigs.Add(SendSpoolProtocol.Lpr, new LprConfig
				{
					Port = lprPort,
					QueueName = lprQueueName
				});
				
				if (defaultProtocol == SendSpoolProtocol.Lpr)
				{
					queueBrand = $"lpr://{spoolSendingAddress}:{(lprPort > 0 ? lprPort : LprConfig.DEFAULT_PORT)}";
				}
			}

			// When the requested default protocol was not enabled, the first protocol that the
			// dictionary enumerates becomes the default, and queueBrand keeps the name passed in.
			if (!specificConfigs.ContainsKey(defaultProtocol))
			{
				var fallbackProtocol = specificConfigs.First().Key;
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{queueId}] invalid spooler config, default protocol is {defaultProtocol} and raw is disabled, falling back on {fallbackProtocol} as default protocol");
				defaultProtocol = fallbackProtocol;
			}

			// Brand, Location and Description stay null; SecureProtocols is None when no value was
			// passed.
			var cfg = new SpoolingQueueConfig
			{
				Id = queueId,
				Name = queueBrand,
				DefaultProtocol = defaultProtocol,
				PrinterAddress = spoolSendingAddress,
				ConnectionTimeoutMs = queueSendConnectTimeout == -1? null : queueSendConnectTimeout,
				SendTimeoutMs = queueSendSendTimeout == -1? null : queueSendSendTimeout,
				SecureProtocols = sslProtocols ?? SslProtocols.None,
				JobTempoMs = jobTempo,
				SpecificConfigs = specificConfigs
			};

			return cfg;
		}

		///-------------------------------------------------------------------------------------------------
		///<summary>Créates a raw queue config</summary>
		///-------------------------------------------------------------------------------------------------
		public static SpoolingQueueConfig Raw(string id, string address)
		{
			// Raw-only config with port 9100 set explicitly, no timeouts and no slow-device
			// buffering.
			var queueConfig = new SpoolingQueueConfig
			{
				Id = id,
				PrinterAddress = address,
				DefaultProtocol = SendSpoolProtocol.Raw,
				SecureProtocols = SslProtocols.None,
				SpecificConfigs = new Dictionary<SendSpoolProtocol, ISpoolingMethodConfig>
				{
					{ SendSpoolProtocol.Raw, new RawConfig { Port = 9100, } }
				},
			};

			return queueConfig;
		}

		/// <summary>
		/// The address also serves as the LPR queue name, on port 515.
		/// </summary>
		public static SpoolingQueueConfig LPR(string id, string address)
		{
			var queueConfig = new SpoolingQueueConfig
			{
				Id = id,
				PrinterAddress = address,
				DefaultProtocol = SendSpoolProtocol.Lpr,
				SecureProtocols = SslProtocols.None,
				SpecificConfigs = new Dictionary<SendSpoolProtocol, ISpoolingMethodConfig>
				{
					{ SendSpoolProtocol.Lpr, new LprConfig { Port = 515, QueueName = address } }
				},
			};

			return queueConfig;
		}
		
		/// <summary>
		/// Same as the two-argument overload, but with a separate LPR queue name.
		/// </summary>
		public static SpoolingQueueConfig LPR(string id, string address, string queueName)
		{
			var queueConfig = new SpoolingQueueConfig
			{
				Id = id,
				PrinterAddress = address,
				DefaultProtocol = SendSpoolProtocol.Lpr,
				SecureProtocols = SslProtocols.None,
				SpecificConfigs = new Dictionary<SendSpoolProtocol, ISpoolingMethodConfig>
				{
					{ SendSpoolProtocol.Lpr, new LprConfig { Port = 515, QueueName = queueName } }
				},
			};

			return queueConfig;
		}

		/// <summary>
		/// The secure flag picks both DefaultProtocol and the single dictionary key, Ipps or Ipp,
		/// so the entry always matches the default and IsValid is true.
		/// </summary>
		public static SpoolingQueueConfig IPP(string id, string address, string printerUri, bool secure = false, SslProtocols secureProtocols = SslProtocols.None)
		{
			var defaultProtocol = secure ? SendSpoolProtocol.Ipps : SendSpoolProtocol.Ipp;
			var queueConfig = new SpoolingQueueConfig
			{
				Id = id,
				PrinterAddress = address,
				DefaultProtocol = defaultProtocol,
				SecureProtocols = secureProtocols,
				SpecificConfigs = new Dictionary<SendSpoolProtocol, ISpoolingMethodConfig>
				{
					[defaultProtocol] = new IppConfig
					{
						PrinterUri = printerUri,
						IsSecure = secure
					}
				},
			};

			return queueConfig;
		}

		/// <summary>
		/// Keys come from nameof, so renaming a property changes the JSON key that both JsonPack
		/// and JsonUnpack use. Id, SecureProtocols and JobTempoMs are not written, so they do not
		/// come back through JsonUnpack.
		/// </summary>
		public JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return new JsonObject
			{
				[nameof(this.Brand)] = this.Brand,
				[nameof(this.ConnectionTimeoutMs)] = this.ConnectionTimeoutMs,
				[nameof(this.DefaultProtocol)] = JsonValue.FromValue(this.DefaultProtocol),
				[nameof(this.Name)] = this.Name,
				[nameof(this.Location)] = this.Location,
				[nameof(this.Description)] = this.Description,
				[nameof(this.SendTimeoutMs)] = this.SendTimeoutMs,
				[nameof(this.PrinterAddress)] = this.PrinterAddress,
				[nameof(this.SpecificConfigs)] = JsonObject.FromObject(this.SpecificConfigs)
			};
		}

		public void JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var o = value.AsObject(true);
			this.Brand = o.Get<string>(nameof(this.Brand));
			this.ConnectionTimeoutMs = o.Get<int?>(nameof(this.ConnectionTimeoutMs));
			this.DefaultProtocol = o.Get<SendSpoolProtocol>(nameof(this.DefaultProtocol));
			this.Name = o.Get<string>(nameof(this.Name));
			this.Location = o.Get<string>(nameof(this.Location));
			this.Description = o.Get<string>(nameof(this.Description));
			this.SendTimeoutMs = o.Get<int?>(nameof(this.SendTimeoutMs));
			this.PrinterAddress = o.Get<string>(nameof(this.PrinterAddress));
			// Entries are added to the existing dictionary. Keys that do not parse as a
			// SendSpoolProtocol (matched case-sensitively) are skipped, and a key already present
			// makes Add throw.
			var specificConfigsObject = o.GetObject(nameof(this.SpecificConfigs));
			if (specificConfigsObject != null)
			{
				foreach (var kvp in specificConfigsObject)
				{
					SendSpoolProtocol protocol;
					if (!Enum.TryParse(kvp.Key, out protocol)) continue;
					switch (protocol)
					{
						// IPP and IPPS both deserialize to IppConfig; IsSecure comes from the JSON
						// value, not from the key.
						case SendSpoolProtocol.Ipp:
							this.SpecificConfigs.Add(protocol, kvp.Value.As<IppConfig>());
							break;
						case SendSpoolProtocol.Ipps:
							this.SpecificConfigs.Add(protocol, kvp.Value.As<IppConfig>());
							break;
						case SendSpoolProtocol.Lpr:
							this.SpecificConfigs.Add(protocol, kvp.Value.As<LprConfig>());
							break;
						case SendSpoolProtocol.Raw:
							this.SpecificConfigs.Add(protocol, kvp.Value.As<RawConfig>());
							break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Settings object with no fields; every NullConfig equals every other.
	/// </summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class NullConfig : ISpoolingMethodConfig, IEquatable<ISpoolingMethodConfig>
	{
		public static readonly NullConfig Instance = new NullConfig();

		public bool Equals(ISpoolingMethodConfig other)
		{
			return other is NullConfig;
		}

		public override string ToString()
		{
			return "NULL()";
		}
	}

	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class RawConfig : ISpoolingMethodConfig, IEquatable<ISpoolingMethodConfig>
	{
		/// <summary>
		/// Used by ToString and by GetFromConfig's raw label when no positive port is set.
		/// </summary>
		public const int DEFAULT_PORT = 9100;

		public int? Port { get; set; }

		/// <summary>
		/// In bytes, converted from the kilobyte setting in GetFromConfig; not part of Equals.
		/// </summary>
		public int? BufferSize { get; set; }

		public int? BufferTempoMs { get; set; }

		public bool Equals(ISpoolingMethodConfig other)
		{
			var raw = other as RawConfig;
			return raw != null && raw.Port == this.Port;
		}

		public override string ToString()
		{
			return $"RAW(port={this.Port ?? DEFAULT_PORT})";
		}
	}

	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class IppConfig : ISpoolingMethodConfig, IEquatable<ISpoolingMethodConfig>
	{

		public string PrinterUri { get; set; }

		public bool IsSecure { get; set; }

		public bool Equals(ISpoolingMethodConfig other)
		{
			var ipp = other as IppConfig;
			// Both URI and secure flag must match, so IPP and IPPS entries with the same URI are
			// unequal.
			return ipp != null && ipp.PrinterUri == this.PrinterUri && this.IsSecure == ipp.IsSecure;
		}

		public override string ToString()
		{
			return $"{(this.IsSecure ? "IPPS" : "IPP")}(uri={this.PrinterUri})";
		}
	}

	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class LprConfig : ISpoolingMethodConfig, IEquatable<ISpoolingMethodConfig>
	{
		public const int DEFAULT_PORT = 515;

		public string QueueName { get; set; }

		public int? Port { get; set; }

		public bool Equals(ISpoolingMethodConfig other)
		{
			var lpr = other as LprConfig;
			return lpr != null && lpr.Port == this.Port && lpr.QueueName == this.QueueName;
		}

		public override string ToString()
		{
			// A null Port prints as 515, but the -1 that GetFromConfig can store prints as -1.
			return $"LPR(port={this.Port ?? DEFAULT_PORT}, queue={this.QueueName})";
		}
	}

}
