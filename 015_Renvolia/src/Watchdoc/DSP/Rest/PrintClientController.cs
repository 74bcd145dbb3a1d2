/*
 * Serves the print client's configuration as JSON over REST. GetConfiguration reads the
 * "print-clients/print-client" config node and shapes the follow-me queues according to the
 * client's version header. It resolves the server name through GetServerAddress using the injected
 * context, then nests server, follow-me, SSO, delay and notification settings into one frame.
 * Hello returns a fixed string.
 */
using System;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public sealed class PrintClientController : ApiController
	{

		private readonly WatchdocContext Watchdoc;

		public PrintClientController(WatchdocContext watchdoc)
		{
			// GetServerAddress reads properties of this context, so a null one is rejected here.
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		[HttpGet("~/PrintClient/Hello")]
		public DspResult Hello()
		{
			return new DspStringResult("Hello World!");
		}

		[HttpGet("~/PrintClient/Configuration")]
		public DspResult GetConfiguration()
		{
			var printClientNode = GetPrintClientConfiguration();
			var ver = this.Request.Headers.Get("X-Watchdoc-Client-Version");
			// A missing or empty version header is treated as version 1.0.
			if (string.IsNullOrEmpty(ver))
			{
				ver = "1.0";
			}

			var followMeData = new JsonObject()
			{
				{ "Enabled", printClientNode.GetBoolean("follow-me/@enabled", false) },
				{ "SetAsDefault", printClientNode.GetBoolean("follow-me/set-as-default", false) },
			};

			// Only the exact string "1.0" gets a single Queue string. Any other value, such as
			// "1.1" or "2", gets a Queues array instead.
			if (ver == "1.0")
			{
				followMeData.Add("Queue", printClientNode.GetString("follow-me/queues/queue"));
			}
			else
			{
				var queues = new JsonArray();
				var queuesNode = printClientNode.SelectSingleNode("follow-me/queues");
				// If there is no queues node, the client still receives an empty Queues array.
				if (queuesNode != null)
				{
					foreach (System.Xml.XmlElement node in queuesNode.ChildNodes)
					{
						queues.Add(node.InnerText);
					}
				}

				followMeData.Add("Queues", queues);
			}

			// Settings missing from the config fall back to the defaults written inline:
			// ChoiceMode NONE, IgnoreDomain true, Download 3600 and Enforce 60.
			var frame = new JsonObject()
			{
				{ "Id", printClientNode.GetString("@id") },
				{
					"Server", new JsonObject
					{
						{ "Name", GetServerAddress(printClientNode) },
						{ "Uri", printClientNode.GetString("server/uri") },
						{
							"ChoiceMode",
							printClientNode.GetEnum<PrintClientServerChoiceMode>("server/choice-mode", PrintClientServerChoiceMode.NONE).ToString()
						},
						{ "Backup", printClientNode.GetString("server/backup") }
					}
				},
				{
					"FollowMe", followMeData
				},
				{
					"SSO", new JsonObject()
					{
						{ "Enabled", printClientNode.GetBoolean("sso/@enabled", false) },
						{ "IgnoreDomain", printClientNode.GetBoolean("sso/ignore-domain", true) }
					}
				},
				{
					"Delays", new JsonObject()
					{
						{ "Download", printClientNode.GetInt("delays/download", 3600) },
						{ "Enforce", printClientNode.GetInt("delays/enforce", 60) }
					}
				},
				{
					"Notifications", new JsonObject
					{
						{ "Enabled", printClientNode.GetBoolean("notifications/@enabled", false) }
					}
				}
			};

			return new DspJsonResult(frame);
		}

		private ConfigNode GetPrintClientConfiguration()
		{
			return Config.GetConfigNode("print-clients/print-client");
		}

		public enum PrintClientServerChoiceMode
		{

			NONE = 0,

			FASTEST,

			PROXIMITY,

			CUSTOM
		}

		private string GetServerAddress(ConfigNode printClientNode)
		{
			var addressType = printClientNode.GetString("server/address-type", "server-ip");

			// An absent address type and any unrecognised value both resolve to the public IP.
			switch (addressType)
			{
				case "server-ip":
					return this.Watchdoc.ServerPublicIp;
				case "server-dns":
					// The HTTP server's name is preferred. ServerDns is used when there is no
					// server or its name is null.
					return this.Watchdoc.HttpServer?.ServerName ?? this.Watchdoc.ServerDns;
				case "server-dns-alias":
					return this.Watchdoc.ServerAliasDns;
				case "static-address":
					return printClientNode.GetString("server/static-address", String.Empty);
				default:
					return this.Watchdoc.ServerPublicIp;
			}
		}

	}
}
