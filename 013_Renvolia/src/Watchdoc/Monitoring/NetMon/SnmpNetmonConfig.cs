/*
 * Loads the netmon configuration XML once per process and answers XPath queries against it,
 * including lookups that resolve through a monitor's list of profile references. Load must succeed
 * before the query methods are used, and they throw while no document is held. Load and IsLoaded
 * take Lock, but the query methods read the shared document without it.
 */
using System;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Monitoring.NetMon
{
	public static class SnmpNetmonConfig
	{
		private static readonly SiouxSink Sioux = new SiouxSink("NETMON", "SnmpNetmonConfig");
		/// <summary>
		/// Guards s_loaded and the loading steps in Load; it is public, so outside code can take it
		/// too.
		/// </summary>
		public static readonly object Lock = new object();
		private static bool s_loaded;
		private static XmlDocument s_profileXml;
		private static string s_profileFilePath;
		/// <summary>
		/// Taken from the root element's "build" attribute, 0 when it is absent; Build reads it
		/// without the lock.
		/// </summary>
		private static int s_build;

		public static int Build
		{
			get
			{
				return SnmpNetmonConfig.s_build;
			}
		}

		public static bool IsLoaded
		{
			get
			{
				lock (SnmpNetmonConfig.Lock)
				{
					return SnmpNetmonConfig.s_loaded;
				}
			}
		}

		/// <summary>
		/// Repeated calls after a success return true at once. On a failed read it logs, returns
		/// false and leaves s_loaded false, so a later call tries again; s_profileXml is not reset.
		/// </summary>
		public static bool Load()
		{
			lock (SnmpNetmonConfig.Lock)
			{
				if (SnmpNetmonConfig.s_loaded)
				{
					return true;
				}
				// The file path comes from the plugin setting, or the %data% default, expanded by
				// PathEnv.
				SnmpNetmonConfig.s_profileFilePath = PathEnv.ExpandPath(Config.GetString("plugins/NETMON/netmon-config", "%data%/netmon-config.xml"));
				if (Sioux.IsDebug)
				{
					Sioux.Debug("Loading SnmpNetmonConfig from " + SnmpNetmonConfig.s_profileFilePath);
				}
				try
				{
					SnmpNetmonConfig.s_profileXml = new XmlDocument();
					SnmpNetmonConfig.s_profileXml.Load(SnmpNetmonConfig.s_profileFilePath);
					SnmpNetmonConfig.s_build = SnmpNetmonConfig.s_profileXml.DocumentElement.GetAttributeInt("build", 0);
				}
				catch (Exception exception)
				{
					Sioux.Error("Unable to load *config* Profile file " + SnmpNetmonConfig.s_profileFilePath + " : " + exception.Message, exception);
					return false;
				}
				SnmpNetmonConfig.s_loaded = true;
				return true;
			}
		}

		public static string PathOf(ref ConfigNode monitorConfig, string partialxpath)
		{
			if (SnmpNetmonConfig.s_profileXml == null || SnmpNetmonConfig.s_profileXml.DocumentElement == null)
			{
				throw new ApplicationException("Could not load netmon config xml!");
			}
			try
			{
				XmlNode monitorProfilesNode = monitorConfig.SelectSingleNode("profiles");
				if (monitorProfilesNode == null)
				{
					return null;
				}
				XmlNode allProfilesNode = SnmpNetmonConfig.s_profileXml.SelectSingleNode("/netmon/profiles");
				foreach (XmlNode profileRef in monitorProfilesNode.ChildNodes)
				{
					if (!(profileRef.Name != "profile"))
					{
						string innerText = profileRef.InnerText;
						if (!string.IsNullOrEmpty(innerText))
						{
							// The reference text goes through XPathEncoder.EncodeLiteral to form
							// the literal inside the id predicate.
							string xpath = "profile[@id=" + XPathEncoder.EncodeLiteral(innerText) + "]/" + partialxpath;
							XmlNode matchingNode = allProfilesNode.SelectSingleNode(xpath);
							if (matchingNode != null)
							{
								xpath = "/netmon/profiles/" + xpath;
								return xpath;
							}
						}
					}
				}
			}
			catch
			{
			}
			return null;
		}

		public static XmlNodeList SelectNodes(string xpath)
		{
			if (xpath == null)
			{
				throw new ArgumentNullException("xpath");
			}
			if (SnmpNetmonConfig.s_profileXml == null)
			{
				throw new InvalidOperationException("NetmonConfig could not be loaded! Please check the configuration");
			}
			return SnmpNetmonConfig.s_profileXml.SelectNodes(xpath);
		}

		public static XmlNode GetNode(string xpath)
		{
			if (xpath == null)
			{
				throw new ArgumentNullException("xpath");
			}
			if (SnmpNetmonConfig.s_profileXml == null)
			{
				throw new InvalidOperationException("NetmonConfig could not be loaded! Please check the configuration");
			}
			return SnmpNetmonConfig.s_profileXml.SelectSingleNode(xpath);
		}

		/// <summary>
		/// Returns null when no referenced profile has the path. Otherwise the absolute path is
		/// selected a second time from the whole document.
		/// </summary>
		public static XmlNode GetNode(ref ConfigNode monitorConfig, string partialxpath)
		{
			string path = SnmpNetmonConfig.PathOf(ref monitorConfig, partialxpath);
			if (path == null)
			{
				return null;
			}
			return SnmpNetmonConfig.GetNode(path);
		}

		/// <summary>
		/// A missing node gives defaultValue, and any text that is present goes through
		/// StringConverters.ToInt32 with the same default.
		/// </summary>
		public static int GetInt(string xpath, int defaultValue)
		{
			XmlNode node = SnmpNetmonConfig.GetNode(xpath);
			if (node == null)
			{
				return defaultValue;
			}
			return StringConverters.ToInt32(node.InnerText, defaultValue);
		}

		/// <summary>
		/// Only a missing node yields defaultValue; a node that is present but empty yields its
		/// empty text, not the default.
		/// </summary>
		public static string GetString(XmlNode dataNode, string defaultValue)
		{
			if (dataNode == null)
			{
				return defaultValue;
			}
			string innerText = dataNode.InnerText;
			if (innerText == null)
			{
				return string.Empty;
			}
			return innerText;
		}

		public static string GetString(string xpath, string defaultValue)
		{
			return SnmpNetmonConfig.GetString(SnmpNetmonConfig.GetNode(xpath), defaultValue);
		}

		public static string GetString(ref ConfigNode monitorConfig, string partialxpath, string defaultValue)
		{
			return SnmpNetmonConfig.GetString(SnmpNetmonConfig.GetNode(ref monitorConfig, partialxpath), defaultValue);
		}
	}
}
