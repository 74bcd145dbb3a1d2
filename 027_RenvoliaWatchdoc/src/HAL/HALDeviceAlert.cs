/*
 * Turns device alerts to XML and back. HALDeviceAlert is a plain data object whose XmlType
 * attribute names it "DeviceAlert" in the XML. HALDeviceAlertSerializer keeps one XmlSerializer
 * for a single alert and one for an array. Each is built on first use, then reused by both the
 * writing and the reading methods. Every public method rejects a null argument through
 * Contract.NotNull before touching a serializer.
 */
using Renvolia.Diagnostics.Contracts;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Renvolia.Watchdoc.HAL
{
	[XmlType(TypeName = "DeviceAlert")]
	public sealed class HALDeviceAlert
	{
		public string Id { get; set; }
		public string Queue { get; set; }
		public string QueueGroup { get; set; }
		public DateTime Date { get; set; }
		public string DeviceName { get; set; }
		public string DeviceUid { get; set; }
		public FailureType Type { get; set; }
		public HALDeviceStatus DeviceStatus { get; set; }
		public string Label { get; set; }
		public string Details { get; set; }
		public bool Important { get; set; }
		public string DeviceBrand { get; set; }
		public string DeviceModel { get; set; }
		public string DeviceSerial { get; set; }
		public int PageCounter { get; set; }
	}

	public sealed class HALDeviceAlertSerializer
	{
		/// <summary>
		/// One lock guards the creation of both cached serializers, so building either one blocks a
		/// first use of the other.
		/// </summary>
		private static readonly object s_lock = new object();

		private static XmlSerializer s_one;

		private static XmlSerializer InstanceOne
		{
			get
			{
				// The first check skips the lock once the serializer exists. The second check,
				// inside the lock, stops two threads that both saw null from each building one.
				if (s_one == null)
				{
					lock (s_lock)
					{
						if (s_one == null) s_one = new XmlSerializer(typeof(HALDeviceAlert));
					}
				}
				return s_one;
			}
		}

		private static XmlSerializer s_several;

		private static XmlSerializer InstanceSeveral
		{
			get
			{
				if (s_several == null)
				{
					lock (s_lock)
					{
						if (s_several == null) s_several = new XmlSerializer(typeof(HALDeviceAlert[]));
					}
				}
				return s_several;
			}
		}

		public static string Serialize(HALDeviceAlert entry)
		{
			Contract.NotNull(entry, "entry");
			using (var sw = new StringWriter())
			{
				InstanceOne.Serialize(sw, entry);
				return sw.ToString();
			}
		}

		public static string SerializeArray(HALDeviceAlert[] alerts)
		{
			Contract.NotNull(alerts, "alerts");
			using (var sw = new StringWriter())
			{
				InstanceSeveral.Serialize(sw, alerts);
				return sw.ToString();
			}
		}

		public static HALDeviceAlert Deserialize(string xml)
		{
			Contract.NotNull(xml, "xml");
			using (var sr = new StringReader(xml))
			{
				// The as cast yields null rather than throwing when the deserialized object is not
				// a HALDeviceAlert.
				return InstanceOne.Deserialize(sr) as HALDeviceAlert;
			}
		}

		public static HALDeviceAlert[] DeserializeArray(string xml)
		{
			Contract.NotNull(xml, "xml");
			using (var sr = new StringReader(xml))
			{
				return InstanceSeveral.Deserialize(sr) as HALDeviceAlert[];
			}
		}
	}

}
