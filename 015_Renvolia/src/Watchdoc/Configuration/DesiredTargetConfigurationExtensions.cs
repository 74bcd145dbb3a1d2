/*
 * Connects a DesiredTargetConfiguration to the Watchdoc configuration tree.
 * ScaffoldDefaultConfiguration creates empty top-level nodes. ApplyTo replaces each section in the
 * live tree with freshly serialized XML from its builder, then appends the custom XML fragments.
 * ConfigureModules derives the module enable flags from the same configuration. ToXml and
 * SerializeXml produce a single config document string instead. Both ApplyTo and ToXml first fill
 * in unset physical-queue CSR/EMF options from the spool settings, which changes the queue
 * builders in place.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Serialization.Xml;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Configuration
{
	
	public static class DesiredTargetConfigurationExtensions
	{

		public static void ScaffoldDefaultConfiguration(this WatchdocContext context)
		{

			// Fetches the root with createIfMissing, so this works on an empty context before any
			// section nodes exist.
			ConfigNode root = context.GetConfigNode("", createIfMissing: true);

			root.CreateNode("general");
			root.CreateNode("server");
			root.CreateNode("domains");
			root.CreateNode("security");

			root.CreateNode("spool");
			root.CreateNode("dsp");
			root.CreateNode("languages");
			root.CreateNode("plugins");
			root.CreateNode("stats");
			root.CreateNode("pmv");
			root.CreateNode("preview");
			root.CreateNode("backup");
			root.CreateNode("notifications");
			root.CreateNode("authentification");

			root.CreateNode("queues");
			root.CreateNode("queue-groups");
			root.CreateNode("directories");
			root.CreateNode("datasources");
			root.CreateNode("filters");
			root.CreateNode("profiles");

			root.CreateNode("checkout");
			root.CreateNode("instances");

			root.CreateNode("hosts");
			root.CreateNode("dns");
			root.CreateNode("netbios");

			root.CreateNode("wml");
		}

		public static void ApplyTo(this DesiredTargetConfiguration config, WatchdocContext context)
		{
			ApplyTo(config, context.ConfigRoot);
		}

		public static void ApplyTo(this DesiredTargetConfiguration config, ConfigNode root)
		{

			foreach (var queue in config.Queues)
			{
				// Only physical queues that leave AllowCsr or AllowEmf unset inherit the
				// spool-wide setting. "keep" leaves the value null, and any other value compares
				// case-insensitively with "true". For example, "TRUE" gives true and "yes" gives
				// false.
				if(queue is PhysicalQueueBuilder physical)
				{
					if(!physical.AllowCsr.HasValue)
					{
						physical.AllowCsr = config.Spool.Win32AllowCsr == "keep" ? default(bool?) : config.Spool.Win32AllowCsr.ToLowerInvariant() == "true";
					}
					if(!physical.AllowEmf.HasValue)
					{
						physical.AllowEmf = config.Spool.Win32AllowEmf == "keep" ? default(bool?) : config.Spool.Win32AllowEmf.ToLowerInvariant() == "true";
					}
				}
			}


            // Each section is removed before it is appended again, so applying the same
            // configuration twice does not duplicate nodes.
            RemoveNodes("general");
            AppendSection("", config.General);
            RemoveNodes("security");
            AppendSection("", config.Security);
            RemoveNodes("spool");
            AppendSection("", config.Spool);
            RemoveNodes("server");
            AppendSection("", config.Server);
            RemoveNodes("domains");
            // Only the domain section is appended under a path other than the root. AppendSection
            // first calls GetOrCreateNode for "domains", the path just cleared above. With no
            // domain, that node stays removed.
            if (config.Domain != null) AppendSection("domains", config.Domain);
            RemoveNodes("dsp");
            AppendSection("", config.Dsp);
            RemoveNodes("directories");
            AppendSection("", config.Directories);
            RemoveNodes("job-pools");
            AppendSection("", config.JobPools);
            RemoveNodes("queue-groups");
            AppendSection("", config.Groups);
            RemoveNodes("queues");
            AppendSection("", config.Queues);
            // RemoveNode drops only the first match, whereas RemoveNodes drops every match.
            RemoveNode("checkout");
            AppendSection("", config.Checkout);
            RemoveNodes("filters");
            AppendSection("", config.Filters);
            RemoveNodes("instances");
            AppendSection("", config.Instances);
            RemoveNodes("profiles");
            AppendSection("", config.Acl);
            // Without statistics or PMV settings, the existing node is kept and only its enabled
            // flag is set to false, rather than the node being replaced.
            if (config.Statistics != null)
            {
                RemoveNode("stats");
                AppendSection("", config.Statistics);
            }
            else
                root.SetBoolean("stats/stats-enabled", false);
            if (config.PmvDatabase != null)
            {
                RemoveNode("pmv");
                AppendSection("", config.PmvDatabase);
            }
            else
                root.SetBoolean("pmv/pmv-enabled", false);
            RemoveNodes("datasources");
            AppendSection("", config.DataSources);
            RemoveNodes("cluster");
            AppendSection("", config.Cluster);
            RemoveNodes("renvolia-spooler");
            AppendSection("", config.RenvoliaSpooler);
            RemoveNode("preview");
            AppendSection("", config.Preview);
            RemoveNode("notifications");
            AppendSection("", config.Notifications);
            RemoveNodes("languages");
            AppendSection("", config.Languages);
            RemoveNodes("backup");
            AppendSection("", config.Backup);
            RemoveNodes("authentification");
            AppendSection("", config.Authentication);
            RemoveNodes("wml");
            AppendSection("", config.Wml);
            RemoveNodes("netpod");
            AppendSection("", config.NetPod);
            RemoveNodes("plugins");
            AppendSection("", config.Plugins);
            RemoveNodes("telemetry");
            AppendSection("", config.Telemetry);
            RemoveNodes("hosts");
            AppendSection("", config.Hosts);
            RemoveNodes("dns");
            AppendSection("", config.Dns);
            RemoveNodes("netbios");
            AppendSection("", config.Netbios);
            // These optional sections are always removed but added back only when configured, so a
            // null builder leaves no node at all.
            RemoveNodes("paybox");
            if (config.Paybox != null)
                AppendSection("", config.Paybox);
            RemoveNodes("izly");
            if (config.Izly != null)
                AppendSection("", config.Izly);
            RemoveNodes("geosites");
            AppendSection("", config.GeoSites);
            RemoveNodes("scan-destinations");
            if (config.ScanDestinations != null)
                AppendSection("", config.ScanDestinations);
            RemoveNodes("clients-configuration");
            if (config.ClientsConfiguration != null)
                AppendSection("", config.ClientsConfiguration);

            //ajout des xml custom
            foreach (KeyValuePair<string, String> customXmlPair in config.CustomXml)
            {
                // Custom fragments are applied after all generated sections. Each value is parsed,
                // and a parse error is swallowed, which leaves DocumentElement null; that null is
                // then passed to AppendChild under the key's path.
                var doc = new XmlDocument();
                try
                {
                    doc.LoadXml(customXmlPair.Value);
                }
                catch (XmlException) { }

                var xmlNode = doc.DocumentElement;

                root.AppendChild(customXmlPair.Key, xmlNode);
            }

			// Serializes one builder into a string, parses it into a separate XmlDocument and
			// hands its root element to root.AppendChild at the given path. A parse failure is
			// swallowed, so DocumentElement, which is then null, is what gets passed on.
			void AppendSection(string xpath, IConfigurationBuilder template)
			{
				root.GetOrCreateNode(xpath);
				var xmlws = new CrystalXmlBuilder();
				template.AppendXml(xmlws);
				string xml = xmlws.ToString();
				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(xml);
				}
				catch (XmlException) { }
				var xmlNode = doc.DocumentElement;

				root.AppendChild(xpath, xmlNode);
			}

			void RemoveNode(string xpath)
			{
				XmlNode node = root.SelectSingleNode(xpath);
				if (node != null)
					node.ParentNode?.RemoveChild(node);
			}

			// With no predicate, every node the XPath selects is removed. Nodes without a parent
			// are skipped.
			void RemoveNodes(string xpath, Func<XmlNode, bool> match = null)
			{

				XmlNodeList nodes = root.SelectNodes(xpath);
				foreach (XmlNode node in nodes)
				{
					if (match == null || match(node))
						node.ParentNode?.RemoveChild(node);
				}
			}
        }

		/// <summary>
		/// ResetEnabledModules runs first, so every flag not assigned below keeps its reset value.
		/// Notifications, Preview, Telemetry and Dsp are read without null checks here (Dsp for
		/// Ldap), so they must be set.
		/// </summary>
		public static void ConfigureModules(this WatchdocContext context, DesiredTargetConfiguration config)
		{

			context.ResetEnabledModules();
			var flags = context.Modules;
			flags.TestMode = true;
			flags.AuthManagerEnabled = config.NeedsAuthManager;
			// A missing cluster, statistics or PMV section counts as disabled. Web and IPP count
			// as enabled only when explicitly true.
			flags.ClusterEnabled = config.Cluster?.Enabled ?? false;
			flags.ConfigUpdaterEnabled = config.NeedsConfigUpdaterThread;
			flags.DspWebServerEnabled = config.Dsp?.Web?.Enabled == true;
			flags.IppServerEnabled = config.Dsp?.Ipp?.Enabled == true;
			flags.RenvoliaSpoolerEnabled = config.NeedsRenvoliaSpooler;
			flags.EventsEnabled = config.Notifications.Enabled;
			flags.PreviewCacheEnabled = config.Preview.Enabled;
			flags.StatCollectorEnabled = config.Statistics?.Enabled ?? false;
			flags.BankEnabled = config.PmvDatabase?.Enabled ?? false;
			flags.PodServerEnabled = config.NeedsNetPodServer;
			flags.SchedulerEnabled = true;
			flags.SchedulerAlarmsEnabled = config.NeedsSchedulerAlarms;
			flags.LdapServerEnabled = config.Dsp.Ldap?.Enabled ?? false;
			flags.DataLoggerEnabled = false;
			flags.ArchiveEnabled = false;
			flags.TcpConvServerEnabled = false;
			flags.TelemetryEnabled = config.Telemetry.Enabled;
			// Paybox and Izly count as enabled whenever a section object exists, regardless of its
			// contents.
			flags.PayBoxEnabled = config.Paybox != null;
			flags.IzlyEnabled = config.Izly != null;
			flags.PrivilegedWorkerEnabled = false;
			flags.GeoSitesManagerEnabled = true;
			flags.MvcPerfomanceManagerEnabled = true;
			flags.DriverStoreEnabled = config.NeedsDriverStore;
		}

		/// <summary>
		/// Unlike ApplyTo, this does not catch parse errors, so malformed generated XML surfaces as
		/// an XmlException.
		/// </summary>
		public static XmlDocument ToXmlDocument(this DesiredTargetConfiguration config)
		{
			var doc = new XmlDocument();
			doc.LoadXml(config.ToXml());
			return doc;
		}

		public static string ToXml(this DesiredTargetConfiguration config)
		{
			var sb = new StringBuilder();
			
			// This is the same CSR/EMF inheritance as in ApplyTo. It changes the queue builders,
			// so later serialization sees the filled-in values.
			foreach (var queue in config.Queues)
			{
				if(queue is PhysicalQueueBuilder physical)
				{
					if (!physical.AllowCsr.HasValue)
					{
						physical.AllowCsr = config.Spool.Win32AllowCsr == "keep" ? default(bool?) : config.Spool.Win32AllowCsr.ToLowerInvariant() == "true";
					}
					if (!physical.AllowEmf.HasValue)
					{
						physical.AllowEmf = config.Spool.Win32AllowEmf == "keep" ? default(bool?) : config.Spool.Win32AllowEmf.ToLowerInvariant() == "true";
					}
				}
			}

			config.SerializeXml(sb);
			return sb.ToString();
		}

		/// <summary>
		/// Wraps every section returned by GetSections in a single "config" element, in the order
		/// GetSections yields them.
		/// </summary>
		public static void SerializeXml(this DesiredTargetConfiguration config, StringBuilder sb)
		{
			var builder = new CrystalXmlBuilder(default(CrystalXmlWriter), sb);
			builder.BeginElement("config");

			foreach (var section in config.GetSections())
			{
				section.AppendXml(builder);
			}

			builder.EndElement("config");
		}

	}
}
