/*
 * Reads a Java device instance's settings from its configuration node and turns them into runtime
 * data, fetching passwords through the context's secure configuration. GetServers is a lazy
 * iterator. It first yields the local server, or for spool queues the member server hosting the
 * spooler, with ports taken from the HTTP server according to the connection mode. It then yields
 * one endpoint per usable failover entry, with rising priority. A static builder writes the
 * default instance XML definition, covering authentication, device, failover and misc sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.WES.Java
{
	public abstract class WesJavaInstance : WesInstance
	{
		protected WesJavaInstance(WatchdocContext context, string id) : base(context, id) { }

		/// <summary>Soft/Printer authentication</summary>
		public string DeviceLogin
		{
			get { return ConfigNode.GetString("device/login", string.Empty); }
		}

		/// <summary>Soft/Printer authentication</summary>
		public string DevicePassword
		{
			get { return ConfigNode.GetEncryptedString(Context.SecureConfig, "device/password", string.Empty); }
		}
		
		public string ServletLogin
		{
			get { return ConfigNode.GetString("device/servlet/login", "admin"); }
		}

		public string ServletPassword
		{
			get { return ConfigNode.GetEncryptedString(Context.SecureConfig, "device/servlet/password", "renvolia"); }
		}

		/// <summary>New admin password (will replace it at init).</summary>
		public string ServletNewPassword
		{
			get { return ConfigNode.GetEncryptedString(Context.SecureConfig, "device/servlet/newpassword", "renvolia"); }
		}

		/// <summary>Detection of the multi-server flag.</summary>
		public bool IsMultiServerEnabled
		{
			get { return ConfigNode.GetBoolean("failover/multi-server-enabled", false); }
		}

		/// <summary>
		/// Builds one entry per WesRights member, keyed by the member's name and compared
		/// ordinally. Each value comes from failover/emergency-acl/&lt;name&gt; and is false when
		/// that setting is absent.
		/// </summary>
		public Dictionary<string, bool> ComputeEmergencyAcl()
		{
			var emergencyAcl = new Dictionary<string, bool>(StringComparer.Ordinal);
			foreach (var right in Enum.GetValues(typeof(WesHelper.WesRights)))
			{
				string keyName = right.ToString();
				emergencyAcl.Add(keyName,
					ConfigNode.GetBoolean("failover/emergency-acl/" + keyName, false));
			}
			return emergencyAcl;
		}

		public IEnumerable<WesServerEndPoint> GetServers(PrinterQueue queue)
		{
			// SSLONLY keeps only secure HTTP endpoints and NOSSL keeps only non-secure ones. Any
			// other value, including the SSLAUTO default, keeps all of them. If there is no HTTP
			// server, ports stays null.
			var ports = ConfigNode.GetString("device/connectionmode", "SSLAUTO") switch
			{
				"SSLONLY" => Context.HttpServer?.EndPoints.Where((ep) => ep.Secure).Select((ep) => new WesServerPort(ep.PublicPort, ep.Secure)).ToArray(),
				"NOSSL" => Context.HttpServer?.EndPoints.Where((ep) => ep.Secure == false).Select((ep) => new WesServerPort(ep.PublicPort, ep.Secure)).ToArray(),
				_ => Context.HttpServer?.EndPoints.Select((ep) => new WesServerPort(ep.PublicPort, ep.Secure)).ToArray()
			};
			string serverAddress = this.ServerAddress;

			// For spoolers, in a multi-server context, the address is the one of the server hosting the spooler.
			if (queue.Type == QueueType.Spool)
			{
				// The address is replaced only when the context server is a MemberServer and its
				// domain controller knows the queue's server id. Otherwise the instance's own
				// ServerAddress is kept.
				var server = Context.Server as MemberServer;
				if (server != null)
				{
					var domainMember = server.DomainController.GetById(queue.ServerId);
					if (domainMember != null)
						serverAddress = domainMember.PublicAddress;
				}
			}
			// The primary endpoint always comes first with priority 0, even when ports is null.
			yield return new WesServerEndPoint
			{
				Address = serverAddress,
				Ports = ports,
				Priority = 0
			};

			// Priority is incremented only after an endpoint is yielded, so skipped entries use no
			// number. For entries without a host, then B, then C, B gets 1 and C gets 2.
			int priority = 1;
			foreach (var node0 in this.ConfigNode.SelectNodes("failover/config"))
			{
				var node = (XmlNode)node0;
				string address = KTL.GetAttribute(node, "host", null);
				// The comparison uses the instance's own ServerAddress, not the spooler address
				// that may have been chosen above.
				if (string.IsNullOrWhiteSpace(address) || address == this.ServerAddress) continue;
				int port = KTL.GetAttributeInt(node, "port", -1);
				int portSecure = KTL.GetAttributeInt(node, "portSecure", -1);
				// A value of -1 means the attribute is missing. If both are missing the entry is
				// skipped. With one port, only that port is used. With both, the plain port is
				// listed before the secure one. Each branch replaces ports, so entries never share
				// the primary endpoint's list.
				if (port == -1)
				{
					if (portSecure == -1) continue;
					ports = [ new WesServerPort(portSecure, true) ];
				}
				else if (portSecure == -1)
				{
					ports = [ new WesServerPort(port, false) ];
				}
				else
				{
					ports = [ new WesServerPort(port, false), new WesServerPort(portSecure, true) ];
				}
				yield return new WesServerEndPoint
				{
					Address = address,
					Priority = priority,
					Ports = ports
				};
				++priority;
			}
		}

		public bool FSSelfRegEnabled
		{
			// The setting defaults to true, so self-registration stays off unless no-selfreg is
			// explicitly set to false.
			get { return !ConfigNode.GetBoolean("failover/config-backup/no-selfreg", true); }
		}

		/// <summary>
		/// The numeric arguments are indentation levels for the written XML. When version is above
		/// 3, keyb and card get per-method flags, with login PIN enabled only for UI V3. With the
		/// default version 3, keyb gets mode PUK and card gets selfreg PUK instead.
		/// </summary>
		public static string GetInstanceDefinition(string wesType, string id, string name, bool isUiV3, string keybDomain, string oem, int version = 3)
		{
			var xml = new CrystalXmlBuilder();
			xml.BeginElementWithAttributes("instance", new { id = id, type = wesType, multiserverEnabled = true, authmVersion = version }, null);
			xml.WriteField("instance-name", name, 2);
			xml.WriteField("lang-code", "AUTO", 2);
			xml.WriteField("instance-ui-version", isUiV3 ? "V3" : "V2", 2);
			xml.WriteField("from-wizard", true, 2);
			if (isUiV3)
			{
				xml.WriteField("button-color", "#FF9015", 2);
				xml.WriteField("customimagespath", string.Empty, 2);
			}
			xml.BeginElement("auth", 2);
			xml.BeginElementWithAttribute("keyb", "enabled", "true", 4);
			xml.WriteField("domain", keybDomain, 6);
			if (version > 3)
			{
				xml.WriteField("puk_enabled", true, 6);
				xml.WriteField("loginpin_enabled", isUiV3, 6);
				xml.WriteField("loginpwd_enabled", false, 6);
			}
			else
			{ // Auth Manager v3
				xml.WriteField("mode", "PUK", 6);
			}
			xml.EndElement("keyb", 4);
			xml.BeginElementWithAttribute("card", "enabled", "true", 4);
			xml.WriteField("domain", "CARDS", 6);
			if (version > 3)
			{
				xml.BeginElement("selfreg", 6);
				xml.WriteField("puk_enabled", true, 8);
				xml.WriteField("loginpin_enabled", isUiV3, 8);
				xml.WriteField("loginpwd_enabled", false, 8);
				xml.EndElement("selfreg", 6);
			}
			else
			{ // Auth Manager v3
				xml.WriteField("selfreg", "PUK", 6);
			}
			xml.EndElement("card", 4);
			xml.EndElement("auth", 2);
			xml.WriteElementWithFields("pod", new { type = "date", mode = "AUTOJOBS", enabled = false }, 2);
			xml.WriteElementWithAttribute("billingcode", "enabled", false, 2);
			xml.WriteElementWithAttribute("quota", "enabled", false, 2); // Do not listen to this store
			xml.BeginElement("device", 2).WriteField("address-type", "server-ip", 4).EndElement("device", 2);
			xml.BeginElement("failover", 2);
			// By default the emergency permissions allow only send and fax while failover is
			// active.
			xml.WriteElementWithFields(
				"emergency-acl",
				new
				{
					print = false,
					copy = false,
					send = true,
					fax = true,
					wsprint = false,
					wsscan = false
				},
				4
			);
			xml.WriteField("server-type", "Primary", 4);
			xml.EndElement("failover", 2);
			xml.BeginElement("misc", 2);
			xml.WriteFields(new { Oem = "NONE", CenterID = 6 }, 4);
			xml.EndElement("misc", 2);
			xml.EndElement("instance", null);
			return xml.ToString();
		}
	}

}
