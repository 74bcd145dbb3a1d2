/*
 * Turns a semicolon-style CSV of network-monitored printer queues into one XML queue definition
 * per row. ParseLazy reads only the header row and maps each recognised column name to a field id
 * through FieldsDico; the address and queue name columns are required. The GetNetMonQueues
 * overloads then read the remaining rows from the same CsvReader and pass each one to FormatQueue.
 * The lazy overload stops at the first failing row, while the reporting overloads record a null
 * entry and an error message for each failing row. Rows are read once, in order, so ParseLazy must
 * run first and the rows can be enumerated only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Csv;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Queues
{
	public class CsvNetMonQueueImporter : IDisposable
	{
		public static readonly char[] FIELD_SEPARATOR = new char[] { ';' };
		public static readonly char[] LINE_SEPARATOR = new char[] { '\n', '\r' };

		/// <summary>
		/// Keys are lower-case because FindColumns lowercases each header cell before the lookup.
		/// Several keys map to the same field, so "Name" or "QueueName" both give QueueName, and
		/// "IpAdress" or "IPAddress" both give IPAddress. If a header holds both spellings, the
		/// later column wins.
		/// </summary>
		public static readonly Dictionary<string, NetMonField> FieldsDico = new Dictionary<string, NetMonField>
		{
			{ "queuename", NetMonField.QueueName },
			{ "queuegroup", NetMonField.QueueGroup },
			{ "queuetags", NetMonField.QueueTags },
			{ "queuelocation", NetMonField.QueueLocation },
			{ "queuegeocode", NetMonField.QueueGeoCode },
			{ "queuecomment", NetMonField.QueueComment },
			{ "queuecolor", NetMonField.QueueColor },
			{ "queueduplex", NetMonField.QueueDuplex },
			{ "queuelargeformat", NetMonField.QueueLargeFormat },
			{ "queuebrand", NetMonField.QueueBrand },
			{ "queuemodel", NetMonField.QueueModel },
			{ "managername", NetMonField.ManagerName },
			{ "manageremail", NetMonField.ManagerEmail },
			{ "managerphone", NetMonField.ManagerPhone },
			{ "supportmessage", NetMonField.SupportMessage },
			{ "enablenetmon", NetMonField.EnableNetMon },
			{ "ipaddress", NetMonField.IPAddress },
			{ "readcommunity", NetMonField.ReadCommunity },
			{ "monitorstatus", NetMonField.MonitorStatus },
			{ "monitorsupplies", NetMonField.MonitorSupplies },
			{ "monitortrays", NetMonField.MonitorTrays },
			{ "pollingsec", NetMonField.PollingSec },
			{ "timeoutms", NetMonField.TimeoutMs },
			{ "supportemail", NetMonField.SupportEmail },
			{ "suppliesemail", NetMonField.SuppliesEmail },
			{ "enablemailnotifs", NetMonField.EnableMailNotifs },
			{ "a4monospeed", NetMonField.A4MonoSpeed },
			{ "a4colorspeed", NetMonField.A4ColorSpeed },
			{ "a3monospeed", NetMonField.A3MonoSpeed },
			{ "a3colorspeed", NetMonField.A3ColorSpeed },
			{ "a4duplexmonospeed", NetMonField.A4DuplexMonoSpeed },
			{ "a4duplexcolorspeed", NetMonField.A4DuplexColorSpeed },
			{ "a3duplexmonospeed", NetMonField.A3DuplexMonoSpeed },
			{ "a3duplexcolorspeed", NetMonField.A3DuplexColorSpeed },
			{ "standbypwr", NetMonField.StandbyPwr },
			{ "powersavepwr", NetMonField.PowersavePwr },
			{ "printingpwr", NetMonField.PrintingPwr },

			// other attrib
			{ "name", NetMonField.QueueName },
			{ "color", NetMonField.QueueColor },
			{ "duplex", NetMonField.QueueDuplex },
			{ "large", NetMonField.QueueLargeFormat },
			{ "ipadress", NetMonField.IPAddress },
			{ "location", NetMonField.QueueLocation },
			{ "description", NetMonField.QueueComment },
			{ "vendor", NetMonField.QueueBrand },
			{ "model", NetMonField.QueueModel },
		};

		/// <summary>
		/// Instances normally come from ParseLazy, which also sets the column map. One built
		/// directly has no map, and both GetNetMonQueues overloads throw until the map is set.
		/// </summary>
		internal CsvNetMonQueueImporter(WatchdocContext context, CsvReader reader)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(reader, nameof(reader));
			this.Context = context;
			this.CsvReader = reader;
		}

		/// <summary>
		/// When this returns, only the header row has been consumed; data rows are read later by
		/// GetNetMonQueues. It throws InvalidOperationException if there is no first row, if no
		/// header cell matches a known field, or if the IPAddress or QueueName column is missing.
		/// </summary>
		public static CsvNetMonQueueImporter ParseLazy(WatchdocContext context, string csvContent, CsvTarget target = CsvTarget.Basic)
		{
			Contract.NotNullOrEmpty(csvContent, nameof(csvContent));

			var reader = new CsvReader(target, new StringReader(csvContent));
			var instance = new CsvNetMonQueueImporter(context, reader);

			// GÉT HEÅDËR
			if (!reader.ReadNext()) throw new InvalidOperationException("Syntax error: csv file is empty");
			// Header cells are cast to string inside FindColumns, so the first row is expected to
			// hold text only.
			var headers = FindColumns(reader.GetFields());
			if (headers.Count == 0) throw new InvalidOperationException("Invalid header format: Could not find fields headers on the first line...");
			if (!headers.ContainsKey(NetMonField.IPAddress)) throw new InvalidOperationException("Invalid header format: no address specified...");
			if (!headers.ContainsKey(NetMonField.QueueName)) throw new InvalidOperationException("Invalid header format: no queue name specified...");

			instance.m_columnIndexes = headers;

			return instance;
		}

		/// <summary>
		/// Returns a map from field id to zero-based column index. Empty and unknown header cells
		/// are skipped, and a field named twice keeps the last index. For example,
		/// "Name;Foo;IpAdress" gives {QueueName: 0, IPAddress: 2}.
		/// </summary>
		private static Dictionary<NetMonField, int> FindColumns(object[] columns)
		{
			var result = new Dictionary<NetMonField, int>(columns.Length);

			for (int i = 0; i < columns.Length; i++)
			{
				string column = (string)columns[i];
				if (!String.IsNullOrEmpty(column))
				{
					NetMonField id;
					if (FieldsDico.TryGetValue(column.ToLowerInvariant(), out id))
					{
						result[id] = i;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Stays null until ParseLazy assigns it; the GetNetMonQueues overloads use that null as
		/// the "not parsed yet" check.
		/// </summary>
		private Dictionary<NetMonField, int> m_columnIndexes;

		public WatchdocContext Context { get; }

		public CsvReader CsvReader { get; }

		/// <summary>
		/// When set, this turns a queue name into an id. When null, FormatQueue falls back to the
		/// context's Crystal.Queues.ExtractId.
		/// </summary>
		public Func<string, string> ExtractId { get; set; }

		/// <summary>
		/// This is an iterator, so the null check runs only on the first MoveNext, not when the
		/// method is called. Any exception from FormatQueue ends the enumeration, unlike the
		/// StringBuilder overload.
		/// </summary>
		public IEnumerable<XmlDocument> GetNetMonQueues()
		{
			if (m_columnIndexes == null) throw new InvalidOperationException("perform ParseLazy first!");
			while (CsvReader.ReadNext())
			{
				yield return FormatQueue(CsvReader.GetFields());
			}
		}

		public SiouxSink Sioux = new SiouxSink("SPL", "CsvNetMonQueueImporter");

		/// <summary>
		/// Wrapper over the StringBuilder overload that returns the collected error messages as one
		/// string, which is empty when every row converts.
		/// </summary>
		public List<XmlDocument> GetNetMonQueues(out string report)
		{
			var sb = new StringBuilder();
			var res = this.GetNetMonQueues(sb);
			report = sb.ToString();
			return res;
		}

		/// <summary>
		/// Reads all remaining rows eagerly. A row that throws a non-fatal exception adds null at
		/// its place, so result index i still matches data row i. Its message goes to the info log
		/// when that log is enabled, and to report when report is not null.
		/// </summary>
		public List<XmlDocument> GetNetMonQueues(StringBuilder report)
		{
			if (m_columnIndexes == null) throw new InvalidOperationException("perform ParseLazy first!");

			if (this.Sioux.IsInfo)
			{
				this.Sioux.Info("Importing queues from csv file.");
			}

			var res = new List<XmlDocument>();

			int l = 2;
			while (this.CsvReader.ReadNext())
			{
				try
				{
					res.Add(this.FormatQueue(this.CsvReader.GetFields()));
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					var msg = String.Format("ERROR at line {0}: failed to parse csv row into FIM. [{1}] {2}.\r\n> Source Line: `", l, ex.GetType().Name, ex.Message) + this.CsvReader.CurrentLine + "`";
					if (this.Sioux.IsInfo) this.Sioux.Info(msg);
					if (report != null) report.AppendLine(msg);
					res.Add(null);
				}
				++l;
			}

			return res;
		}

		/// <summary>
		/// Name and address are required and throw InvalidOperationException when their cell is
		/// missing or empty. Other fields are optional: a missing column, or a row shorter than
		/// that column's index, leaves the element out. Cells are cast to the type each field
		/// expects, so an unexpected type raises InvalidCastException, which the reporting overload
		/// turns into a null entry.
		/// </summary>
		private XmlDocument FormatQueue(object[] values)
		{
			// An empty field array, such as a row with no cells, yields an XmlDocument with no
			// root element rather than an error.
			if (m_columnIndexes.Count == 0) return new XmlDocument();
			if (values.Length == 0) return new XmlDocument();

			int pos = m_columnIndexes[NetMonField.QueueName];
			if (values.Length <= pos) throw new InvalidOperationException("Invalid format: could not find name...");
			string name = (string)values[pos];
			if (String.IsNullOrEmpty(name)) throw new InvalidOperationException("Invalid format: name is empty...");

			// The id is derived from the queue name, either by the ExtractId override or by the
			// context's queue registry; an empty result rejects the row.
			string id = this.ExtractId == null ? this.Context.Crystal.Queues.ExtractId(name) : this.ExtractId(name);
			if (String.IsNullOrEmpty(id)) throw new InvalidOperationException("Invalid format: could not extract id from name...");

			pos = m_columnIndexes[NetMonField.IPAddress];
			if (values.Length <= pos) throw new InvalidOperationException("Invalid format: could not find address...");
			string address = (string)values[pos];
			if (String.IsNullOrEmpty(address)) throw new InvalidOperationException("Invalid format: address is empty...");

			var builder = new CrystalXmlBuilder();

			// <queue>
			builder.OpenElement("queue");
			// Every imported queue starts enabled and not paused, whatever the row holds.
			builder.WriteAttribute("id", id);
			builder.WriteAttribute("enabled", true);
			builder.WriteAttribute("paused", false);
			builder.EndAttributes();

			builder.WriteField("queue-name", name);
			builder.WriteField("queue-type", "NETMON");

			// The group falls back to "default" only when the column is absent or the row is too
			// short. A present but empty cell is written as is.
			if (m_columnIndexes.TryGetValue(NetMonField.QueueGroup, out pos) && pos < values.Length)
			{
				builder.WriteField("queue-group", (string)values[pos]);
			}
			else
			{
				builder.WriteField("queue-group", "default");
			}

			if (m_columnIndexes.TryGetValue(NetMonField.QueueComment, out pos) && pos < values.Length)
			{
				builder.WriteField("queue-description", (string)values[pos]);
			}
			if (m_columnIndexes.TryGetValue(NetMonField.QueueLocation, out pos) && pos < values.Length)
			{
				builder.WriteField("queue-location", (string)values[pos]);
			}
			if (m_columnIndexes.TryGetValue(NetMonField.QueueGeoCode, out pos) && pos < values.Length)
			{
				builder.WriteField("geosite-id", (string)values[pos]);
			}

			// The whole cell becomes a single tag element; the text is not split into several
			// tags.
			if (m_columnIndexes.TryGetValue(NetMonField.QueueTags, out pos) && pos < values.Length)
			{
				builder.BeginElement("tags");
				builder.WriteField("tag", (string)values[pos]);
				builder.EndElement("tags");
			}

			if (m_columnIndexes.TryGetValue(NetMonField.ManagerName, out pos) && pos < values.Length)
			{
				builder.WriteField("queue-admin", (string)values[pos]);
			}
			if (m_columnIndexes.TryGetValue(NetMonField.ManagerEmail, out pos) && pos < values.Length)
			{
				builder.WriteField("queue-admin-email", (string)values[pos]);
			}
			// A phone cell may arrive as text or as an int, depending on how the reader typed it.
			// Any other type, including null, writes nothing.
			if (m_columnIndexes.TryGetValue(NetMonField.ManagerPhone, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val is string)
				{
					builder.WriteField("queue-admin-phone", (string)val);
				}
				else if (val is int)
				{
					builder.WriteField("queue-admin-phone", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.SupportMessage, out pos) && pos < values.Length)
			{
				builder.WriteField("queue-admin-message", (string)values[pos]);
			}

			// assets
			builder.BeginElement("assets");
			// Boolean columns accept a bool, or 0 and 1, which are converted to false and true.
			// For color only, any other value is skipped silently.
			if (m_columnIndexes.TryGetValue(NetMonField.QueueColor, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					if (val.Equals(0)) val = false;
					else if (val.Equals(1)) val = true;

					if (val is bool)
					{
						bool queuecolor = (bool)val;
						builder.WriteField("color", queuecolor);
					}
				}
			}
			// Unlike color, duplex and the later boolean columns cast directly, so a value such as
			// 2 or "yes" throws InvalidCastException and fails the row.
			if (m_columnIndexes.TryGetValue(NetMonField.QueueDuplex, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					if (val.Equals(0)) val = false;
					else if (val.Equals(1)) val = true;

					builder.WriteField("duplex", (bool)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.QueueLargeFormat, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					if (val.Equals(0)) val = false;
					else if (val.Equals(1)) val = true;

					builder.WriteField("large", (bool)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.QueueBrand, out pos) && pos < values.Length)
			{
				object val = values[pos];
				var str = val as string;
				if (str != null) builder.WriteField("brand", str);
			}
			if (m_columnIndexes.TryGetValue(NetMonField.QueueModel, out pos) && pos < values.Length)
			{
				object val = values[pos];
				var str = val as string;
				if (str != null) builder.WriteField("model", str);
			}
			builder.EndElement("assets");

			// The checkout block is fixed for every imported queue and ignores the row.
			builder.BeginElement("checkout");
			builder.WriteField("pay-for-printing", true);
			builder.WriteField("use-group", false);
			builder.EndElement("checkout");

			builder.BeginElement("notifications");
			builder.BeginElement("config");
			if (m_columnIndexes.TryGetValue(NetMonField.EnableMailNotifs, out pos) && pos < values.Length)
			{
				object mailenabled = values[pos];
				if (mailenabled != null)
				{
					if (mailenabled.Equals(0)) mailenabled = false;
					else if (mailenabled.Equals(1)) mailenabled = true;

					builder.WriteField("mail-enabled", (bool)mailenabled);

				}
			}
			// popup-enabled is always false; only mail notifications come from the CSV.
			builder.WriteField("popup-enabled", false);
			if (m_columnIndexes.TryGetValue(NetMonField.SupportEmail, out pos) && pos < values.Length)
			{
				builder.WriteField("mail-support", (string)values[pos]);
			}
			if (m_columnIndexes.TryGetValue(NetMonField.SuppliesEmail, out pos) && pos < values.Length)
			{
				builder.WriteField("mail-supply-buyer", (string)values[pos]);
			}
			builder.EndElement("config");
			builder.EndElement("notifications");

			builder.BeginElement("device-infos");
			builder.WriteField("device-ip", address);
			// The SNMP read community falls back to "public" when the column is absent, the row is
			// too short, or the cell is null.
			if (m_columnIndexes.TryGetValue(NetMonField.ReadCommunity, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteField("device-snmp-read-community", (string)val);
				}
				else
				{
					builder.WriteField("device-snmp-read-community", "public");
				}
			}
			else
			{
				builder.WriteField("device-snmp-read-community", "public");
			}
			builder.EndElement("device-infos");

			builder.BeginElement("monitors");
			// Attributes must be written between OpenElement and EndAttributes, as for the queue
			// element above. Monitoring stays enabled unless the cell says false or 0.
			builder.OpenElement("NETMON");
			if (m_columnIndexes.TryGetValue(NetMonField.EnableNetMon, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					if (val.Equals(0)) val = false;
					else if (val.Equals(1)) val = true;

					builder.WriteAttribute("enabled", (bool)val);
				}
				else
				{
					builder.WriteAttribute("enabled", true);
				}
			}
			else
			{
				builder.WriteAttribute("enabled", true);
			}
			builder.EndAttributes();
			if (m_columnIndexes.TryGetValue(NetMonField.MonitorStatus, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					if (val.Equals(0)) val = false;
					else if (val.Equals(1)) val = true;

					builder.WriteField("monitor-status", (bool)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.MonitorSupplies, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					if (val.Equals(0)) val = false;
					else if (val.Equals(1)) val = true;

					builder.WriteField("override-ink", (bool)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.MonitorTrays, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					if (val.Equals(0)) val = false;
					else if (val.Equals(1)) val = true;

					builder.WriteField("override-paper", (bool)val);
				}
			}
			// Polling and timeout cells must already be ints, since they are unboxed with a direct
			// cast.
			if (m_columnIndexes.TryGetValue(NetMonField.PollingSec, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteField("refresh-time", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.TimeoutMs, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteField("ping-timeout-ms", (int)val);
				}
			}
			builder.EndElement("NETMON");

			builder.EndElement("monitors");

			builder.BeginElement("profile");
			// Speed and power carry only attributes. Each is opened with OpenElement and closed
			// with the parameterless EndElement, and no EndAttributes call is made before that
			// close.
			builder.OpenElement("speed");
			if (m_columnIndexes.TryGetValue(NetMonField.A4MonoSpeed, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("ppm-mono", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.A4ColorSpeed, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("ppm-color", (int)val);
				}
			}

			if (m_columnIndexes.TryGetValue(NetMonField.A3MonoSpeed, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("ppm-a3-mono", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.A3ColorSpeed, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("ppm-a3-color", (int)val);
				}
			}

			if (m_columnIndexes.TryGetValue(NetMonField.A4DuplexMonoSpeed, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("ppm-duplex-mono", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.A4DuplexColorSpeed, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("ppm-duplex-color", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.A3DuplexMonoSpeed, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("ppm-duplex-a3-mono", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.A3DuplexColorSpeed, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("ppm-duplex-a3-color", (int)val);
				}
			}
			builder.EndElement();

			builder.OpenElement("power");
			// Column names do not match attribute names here: PowersavePwr becomes sleeping,
			// StandbyPwr becomes idle, and PrintingPwr becomes processing.
			if (m_columnIndexes.TryGetValue(NetMonField.PowersavePwr, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("sleeping", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.StandbyPwr, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("idle", (int)val);
				}
			}
			if (m_columnIndexes.TryGetValue(NetMonField.PrintingPwr, out pos) && pos < values.Length)
			{
				object val = values[pos];
				if (val != null)
				{
					builder.WriteAttribute("processing", (int)val);
				}
			}
			builder.EndElement();
			builder.EndElement("profile");

			// </queue>
			builder.EndElement("queue");

			// The builder text is parsed back into a DOM, so malformed output surfaces here as an
			// XmlException.
			var xml = new XmlDocument();
			xml.LoadXml(builder.ToString());
			return xml;
		}

		/// <summary>
		/// Releases the CsvReader. After this call, GetNetMonQueues cannot read further rows.
		/// </summary>
		public void Dispose()
		{
			var cr = this.CsvReader;
			if (cr != null) cr.Dispose();
		}

	}

}
