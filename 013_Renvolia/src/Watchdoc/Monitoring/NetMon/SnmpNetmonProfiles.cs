/*
 * Holds a writable netmon profiles XML document in memory, creates and saves an empty one when the
 * file is missing or has no root, and writes changes back to disk later. Call Load first. After
 * that, callers edit through CreateNode or RemoveNode, mark the edit with Save, and a later
 * SavePendingChanges writes it out through SaveNow. Load and the save methods share the static
 * state under Lock, while reads and edits do not take it.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;
using Renvolia.Threading;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Monitoring.NetMon
{
	public static class SnmpNetmonProfiles
	{
		private static readonly SiouxSink Sioux = new SiouxSink("NETMON", "SnmpNetmonProfiles");
		public static readonly object Lock = new object();
		/// <summary>
		/// Set by Save and cleared only when SaveNow completes its file moves.
		/// </summary>
		private static bool s_isDirty;
		private static bool s_loaded;
		private static XmlDocument s_profileXml;
		private static string s_profileFilePath;

		public static bool IsLoaded
		{
			get
			{
				lock (SnmpNetmonProfiles.Lock)
				{
					return SnmpNetmonProfiles.s_loaded;
				}
			}
		}

		public static bool Load()
		{
			lock (SnmpNetmonProfiles.Lock)
			{
				if (SnmpNetmonProfiles.s_loaded)
				{
					return true;
				}
				// The path comes from the plugin setting or the %data% default, expanded by
				// PathEnv.
				SnmpNetmonProfiles.s_profileFilePath = PathEnv.ExpandPath(Config.GetString("plugins/NETMON/netmon-profiles", "%data%/netmon-profiles.xml"));
				if (Sioux.IsDebug)
				{
					Sioux.Debug("Loading SnmpNetmonProfiles from " + SnmpNetmonProfiles.s_profileFilePath);
				}
				SnmpNetmonProfiles.s_profileXml = new XmlDocument();
				try
				{
					// A missing file leaves the new document empty, so the block below creates the
					// default structure.
					if (File.Exists(SnmpNetmonProfiles.s_profileFilePath))
					{
						SnmpNetmonProfiles.s_profileXml.Load(SnmpNetmonProfiles.s_profileFilePath);
					}
				}
				catch (Exception exception) when (!exception.IsFatalError())
				{
					Sioux.Error("Unable to load Device Profile file " + SnmpNetmonProfiles.s_profileFilePath + " : " + exception.Message, exception);
					// An unreadable file is left untouched on disk. s_loaded stays false, so the
					// next Load tries again.
					SnmpNetmonProfiles.s_profileXml = null;
					return false;
				}
				// Handles two cases: a missing file and a document with no root element.
				if (SnmpNetmonProfiles.s_profileXml == null || SnmpNetmonProfiles.s_profileXml.DocumentElement == null)
				{
					Sioux.Info("Creating new empty netmon-profile.xml file...");
					SnmpNetmonProfiles.s_profileXml = new XmlDocument();
					XmlElement rootElement = (XmlElement)SnmpNetmonProfiles.s_profileXml.AppendChild(SnmpNetmonProfiles.s_profileXml.CreateElement("netmon"));
					rootElement.SetAttribute("updated", DateTime.Now);
					rootElement.AppendChild(SnmpNetmonProfiles.s_profileXml.CreateElement("profiles"));
					// The new skeleton is written at once, unlike edits, which wait for
					// SavePendingChanges. If this write throws, the exception leaves Load and
					// s_loaded stays false.
					SnmpNetmonProfiles.s_profileXml.Save(SnmpNetmonProfiles.s_profileFilePath);
				}
				SnmpNetmonProfiles.s_loaded = true;
				return true;
			}
		}

		/// <summary>
		/// Writes nothing to disk. It stamps the root's "updated" attribute and marks the document
		/// dirty for SavePendingChanges.
		/// </summary>
		public static void Save()
		{
			lock (SnmpNetmonProfiles.Lock)
			{
				if (SnmpNetmonProfiles.s_profileXml != null && SnmpNetmonProfiles.s_profileXml.DocumentElement != null)
				{
					SnmpNetmonProfiles.s_profileXml.DocumentElement.SetAttribute("updated", DateTime.Now);
				}
				SnmpNetmonProfiles.s_isDirty = true;
			}
		}

		/// <summary>
		/// Writes only when a change is pending, loading succeeded and a document exists. The
		/// nested lock in SaveNow is reentrant on the same thread.
		/// </summary>
		public static void SavePendingChanges()
		{
			lock (SnmpNetmonProfiles.Lock)
			{
				if (SnmpNetmonProfiles.s_isDirty && SnmpNetmonProfiles.s_loaded && SnmpNetmonProfiles.s_profileXml != null)
				{
					if (Sioux.IsVerbose)
					{
						Sioux.Verbose("Saving pending changes to netmon-profiles.xml...");
					}
					SnmpNetmonProfiles.SaveNow();
				}
			}
		}

		/// <summary>
		/// Writes to "&lt;path&gt;.new", deletes any "&lt;path&gt;.old", moves the current file to
		/// "&lt;path&gt;.old", then moves ".new" into place. For "p.xml" this leaves the previous
		/// content in "p.xml.old". On a non-fatal failure the error is logged and s_isDirty stays
		/// true, so the next SavePendingChanges tries again.
		/// </summary>
		internal static void SaveNow()
		{
			lock (SnmpNetmonProfiles.Lock)
			{
				try
				{
					string newFilePath = SnmpNetmonProfiles.s_profileFilePath + ".new";
					string oldFilePath = SnmpNetmonProfiles.s_profileFilePath + ".old";
					SnmpNetmonProfiles.s_profileXml.Save(newFilePath);
					if (File.Exists(oldFilePath))
					{
						File.Delete(oldFilePath);
					}
					if (File.Exists(SnmpNetmonProfiles.s_profileFilePath))
					{
						File.Move(SnmpNetmonProfiles.s_profileFilePath, oldFilePath);
					}
					File.Move(newFilePath, SnmpNetmonProfiles.s_profileFilePath);
					SnmpNetmonProfiles.s_isDirty = false;
				}
				catch (Exception exception) when (!exception.IsFatalError())
				{
					Sioux.Error("Could not save NetMon profiles cache to " + SnmpNetmonProfiles.s_profileFilePath, exception);
				}
			}
		}

		/// <summary>
		/// Uses the same search as the configuration lookup, except that whitespace-only references
		/// are skipped and ThreadAbortException is rethrown while other errors give null. It checks
		/// for a missing document but not for a missing root.
		/// </summary>
		public static string PathOf(ref ConfigNode monitorConfig, string partialxpath)
		{
			if (SnmpNetmonProfiles.s_profileXml == null)
			{
				throw new ApplicationException("Could not load netmon profiles!");
			}
			try
			{
				XmlNode monitorProfilesNode = monitorConfig.SelectSingleNode("profiles");
				if (monitorProfilesNode == null)
				{
					return null;
				}
				XmlNode allProfilesNode = SnmpNetmonProfiles.s_profileXml.SelectSingleNode("/netmon/profiles");
				foreach (XmlNode profileRef in monitorProfilesNode.ChildNodes)
				{
					if (!(profileRef.Name != "profile"))
					{
						string innerText = profileRef.InnerText;
						if (!string.IsNullOrWhiteSpace(innerText))
						{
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
			catch (ThreadAbortException)
			{
				throw;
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
			if (SnmpNetmonProfiles.s_profileXml == null)
			{
				throw new InvalidOperationException("NetmonConfig could not be loaded! Please check the configuration");
			}
			return SnmpNetmonProfiles.s_profileXml.SelectNodes(xpath);
		}

		/// <summary>
		/// A null xpath returns null here rather than throwing, so GetInt and GetString fall back
		/// to their defaults and NodeExists returns false.
		/// </summary>
		public static XmlNode GetNode(string xpath)
		{
			if (xpath == null)
			{
				return null;
			}
			if (SnmpNetmonProfiles.s_profileXml == null)
			{
				throw new InvalidOperationException("NetmonProfile could not be loaded! Please check the configuration");
			}
			return SnmpNetmonProfiles.s_profileXml.SelectSingleNode(xpath);
		}

		public static int GetInt(XmlNode dataNode, int defaultValue)
		{
			if (dataNode != null)
			{
				return StringConverters.ToInt32(dataNode.InnerText, defaultValue);
			}
			return defaultValue;
		}

		public static int GetInt(string xpath, int defaultValue)
		{
			return SnmpNetmonProfiles.GetInt(SnmpNetmonProfiles.GetNode(xpath), defaultValue);
		}

		public static string GetString(XmlNode dataNode, string defaultValue)
		{
			if (dataNode == null)
			{
				return defaultValue;
			}
			string innerText = dataNode.InnerText;
			if (innerText != null)
			{
				return innerText;
			}
			return string.Empty;
		}

		public static string GetString(string xpath, string defaultValue)
		{
			return SnmpNetmonProfiles.GetString(SnmpNetmonProfiles.GetNode(xpath), defaultValue);
		}

		public static XmlNode CreateNode(string xpath, string nodeName)
		{
			if (SnmpNetmonProfiles.s_profileXml == null)
			{
				throw new InvalidOperationException("netmon-profiles.xml file not loaded!");
			}
			XmlNode node = SnmpNetmonProfiles.GetNode(xpath);
			if (node == null)
			{
				throw new ArgumentException("Parent node " + xpath + " not found", "xpath");
			}
			if (nodeName.StartsWith("@"))
			{
				return node.Attributes.Append(SnmpNetmonProfiles.s_profileXml.CreateAttribute(nodeName.Substring(1)));
			}
			return node.AppendChild(SnmpNetmonProfiles.s_profileXml.CreateElement(nodeName));
		}

		/// <summary>
		/// Removes only the first node the xpath selects. It does nothing when no document is
		/// loaded or nothing matches, and it locks the parent node instead of Lock.
		/// </summary>
		public static void RemoveNode(string xpath)
		{
			if (SnmpNetmonProfiles.s_profileXml == null)
			{
				return;
			}
			XmlNode node = SnmpNetmonProfiles.GetNode(xpath);
			XmlNode parentNode = ((node != null) ? node.ParentNode : null);
			if (parentNode != null)
			{
				lock (parentNode)
				{
					parentNode.RemoveChild(node);
				}
			}
		}

		/// <summary>
		/// False both when no document is loaded and when nothing matches.
		/// </summary>
		public static bool NodeExists(string xpath)
		{
			if (SnmpNetmonProfiles.s_profileXml == null)
			{
				return false;
			}
			return SnmpNetmonProfiles.GetNode(xpath) != null;
		}
	}
}
