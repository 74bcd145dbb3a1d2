/*
 * Serves admin-only requests to list, inspect, create, reconfigure and delete data source
 * definitions. Reads return XML strings built with the shared CrystalXmlWriter: OpenResponse, then
 * a body, then the roles, data source list, server, session and license blocks, then
 * CloseResponse. Writes edit the configuration tree, save it, and keep the live registry in
 * Context.DataSources in step with it. Before it is stored, posted XML goes through SecureConfig
 * so its password values are encrypted. Each method first resolves the session with
 * CheckSecurityIsAdmin, and every failure is rethrown through CrystalAWD.ReportError tagged with
 * the operation and identifier.
 */
using System;
using System.Text;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using Renvolia.Watchdoc.Crystal;

	[ PublicAPI ]
	public class CrystalDataSource
	{
		/// <summary>
		/// Level-gated log sink shared by all instances. Each call tests IsInfo or IsVerbose first,
		/// so the interpolated message is only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalDataSource");

		/// <summary>
		/// One static writer taken from CrystalAWD.Builder, so every response here uses the same
		/// envelope and indentation helpers.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		#region Public Properties...

		public CrystalAWD Crystal { get; }

		public WatchdocContext Context { get; }

		#endregion

		#region Constructor(s)...

		public CrystalDataSource(CrystalAWD crystal)
		{
			this.Crystal = crystal;
			// The context is captured once from the CrystalAWD, so a null crystal fails here and
			// not on a later request.
			this.Context = crystal.Context;
		}

		#endregion

		#region Public Methods...

		/// <summary>
		/// Builds the response a client needs before creating a data source. An empty datasource
		/// element takes the place of the stored configuration that GetInfo writes, and the same
		/// roles, list, server, session and license blocks follow.
		/// </summary>
		public string GetCreateInfo(string session_id)
		{
			try
			{
				// Throws for sessions without admin rights. The returned token supplies the
				// account, culture and identity used below for logging, output and auditing.
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"CrystalDataSource.GetCreateInfo() by {token}");

				StringBuilder sb = s_builder.OpenResponse(null);
				sb.Append("<datasource/>");
				Crystal.OutputRolesInfo(sb, token);

				OutputListDataSourcesInfo(sb, token.Culture);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputLicenseInfo(sb, false);

				string result = s_builder.CloseResponse(sb);
				return result;
			}
			catch (System.Exception e)
			{
				// Every exception leaves through ReportError with the operation name, including
				// the validation errors thrown inside the try.
				throw CrystalAWD.ReportError("CrystalDataSource.GetCreateInfo", e);
			}
		}

		/// <summary>Get info about an existing data source</summary>
		public string GetInfo(string session_id, string dataSourceId)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalDataSource.GetInfo({dataSourceId}) by {token}");

				var ds = this.Context.DataSources.GetDataSource(dataSourceId, false);
				// An unknown id is reported as an argument error, not as an empty response.
				if (ds == null) throw new ArgumentException("Data source '" + dataSourceId + "' not found", nameof(dataSourceId));

				var node = ds.ConfigNode.Node;
				if (node == null) throw new System.InvalidOperationException("Failed to read the configuration of data source '" + dataSourceId + "' !");

				StringBuilder sb = s_builder.OpenResponse(null);
				// Only the tool account receives the stored XML as it is. Every other admin gets a
				// copy in which SecureConfig has censored descendant password values.
				sb.Append(token.Account == SystemAuthority.ToolAccount ? node.OuterXml : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(node).OuterXml);

				// roles
				this.Crystal.OutputRolesInfo(sb, token);

				OutputListDataSourcesInfo(sb, token.Culture);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputLicenseInfo(sb, false);

				string result = s_builder.CloseResponse(sb);
				return result;
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDataSource.GetInfo," + dataSourceId, e);
			}
		}

		/// <summary>List data sources</summary>
		public string List(string session_id)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalDataSource.List() by {token}");

				StringBuilder sb = s_builder.OpenResponse(null);
				// Writes the same datasources block as OutputListDataSourcesInfo, inline. Here the
				// session block comes before the roles block.
				s_builder.WriteLine(sb, "<awd:datasources>", 1);
				foreach (var ds in this.Context.DataSources.EnumDataSources())
				{
					OutputDataSourceInfo(sb, ds, true, token.Culture);
				}
				s_builder.WriteLine(sb, "</awd:datasources>", 1);

				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputRolesInfo(sb, token);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputLicenseInfo(sb, false);

				string result = s_builder.CloseResponse(sb);
				return result;
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDataSource.List", e);
			}
		}

		/// <summary>
		/// The order of steps matters. The instance is created from the saved config path, so the
		/// node must be appended and saved before CreateDataSourceInstance runs.
		/// </summary>
		public void Create(string sessionId, string id, string xml)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"CrystalDataSource.Create({id}) by {token}");

				// The id is validated before it is placed in the XPath built further down.
				id.CheckIsValidXmlId();

				var node = this.Context.DataSources.GetDataSource(id, false);
				// A duplicate id is rejected before any XML is parsed.
				if (node != null) throw new ArgumentException("User DataSource '" + id + "' already exists!", nameof(id));

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(xml);
				}
				catch (XmlException e)
				{
					throw new ArgumentException("Invalid DataSource XML configuration: " + e.Message, e);
				}
				if (doc.DocumentElement == null) throw new ArgumentException("root XML node is missing", nameof(xml));
				if (doc.DocumentElement.Name != "datasource") throw new ArgumentException("root node 'datasource' expected", nameof(xml));
				// Ordinal comparison. For example, id 'ds_hr' with a root carrying id='ds_hr'
				// passes, while id='DS_HR' throws.
				if (doc.DocumentElement.GetAttribute("id") != id) throw new ArgumentException("parameter 'id' does not match with xml data", nameof(id));

				// XML -> uncrypted password
				this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);

				// A new item starts at version 1; UpdateInfo counts up from the instance's
				// ItemVersion.
				doc.DocumentElement.SetAttribute("item-version", 1L);
				doc.DocumentElement.SetAttribute("item-modified", System.DateTime.Now);
				doc.DocumentElement.SetAttribute("item-modified-utc", System.DateTime.UtcNow);
				doc.DocumentElement.SetAttribute("item-etag", Guid.NewGuid().ToString());

				XmlNode section;
				// Appending happens under a lock on the datasources section node, so concurrent
				// creations don't modify that node at the same time.
				lock (Config.GetOrCreateNode("datasources"))
				{
					// The type attribute used to create the instance below is read from the node
					// returned here.
					section = Config.AppendChild("datasources", doc.DocumentElement);
				}

				Config.Save();

				// create the data source instance
				var result = this.Context.DataSources.CreateDataSourceInstance("datasources/datasource[@id='" + id + "']", section.GetAttribute("type", ""));

				// Init runs before AddDataSource, so the registry only receives an instance whose
				// Init completed. If Init throws, the saved configuration already holds the node.
				result.Init();
				this.Context.DataSources.AddDataSource(result);
				this.Context.DataSources.NotifyConfigChange();
				this.Context.AuditConfigChanged("User DataSource '" + id + "' (" + result.Name + ") created", token);
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDataSource.Create," + id, e);
			}
		}

		public void UpdateInfo(string sessionId, string dataSource, string xml)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"CrystalDataSource.UpdateInfo({dataSource}) by {token}");

				var ds = this.Context.DataSources.GetDataSource(dataSource, false);
				// An unknown id is rejected before the posted XML is parsed.
				if (ds == null) throw new ArgumentException("DataSource '" + dataSource + "' is unknown", nameof(dataSource));

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(xml);
				}
				catch (XmlException e)
				{
					throw new ArgumentException("Invalid DataSource XML configuration: " + e.Message, e);
				}
				if (doc.DocumentElement == null) throw new ArgumentException("root XML node is missing", nameof(xml));
				if (doc.DocumentElement.Name != "datasource") throw new ArgumentException("root node 'datasource' expected", nameof(xml));

				// XML -> uncrypted password
				this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);

				((DataSourceBase) ds).SetConfig(doc.DocumentElement.OuterXml, ds.ItemVersion + 1, null, System.DateTime.Now, System.DateTime.UtcNow, Guid.NewGuid().ToString());
				// Shutdown followed by Init restarts the instance, so the configuration set just
				// above takes effect once Init returns.
				ds.Shutdown();
				ds.Init();
				this.Context.DataSources.NotifyConfigChange();
				this.Context.AuditConfigChanged("Configuration of DataSource '" + ds.Id + "' (" + ds.Name + ") changed", token);
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDataSource.UpdateInfo," + dataSource, e);
			}
		}

		public void Delete(string sessionId, string dataSource)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"CrystalDataSource.Delete({dataSource}) by {token}");

				// The ds_billingcodes source is protected. Because of ToLowerInvariant the check
				// ignores case, so 'DS_BillingCodes' is refused too.
				if (dataSource.ToLowerInvariant() == "ds_billingcodes") throw new ArgumentException("You cannot delete the default DataSource for analytical codes");

				// Validated before the id goes into the XPath on the next line.
				dataSource.CheckIsValidXmlId();
				var node = this.Context.ConfigRoot.SelectSingleNode("datasources/datasource[@id='" + dataSource + "']");
				if (node == null) throw new ArgumentException("DataSource '" + dataSource + "' does not exist.", nameof(dataSource));

				// The live instance leaves the registry before its config node is detached. The ?.
				// skips the detach when the node has no parent.
				this.Context.DataSources.RemoveDataSource(dataSource);
				node.ParentNode?.RemoveChild(node);

				// Save runs before listeners are notified, so they see the persisted state.
				Config.Save();

				this.Context.DataSources.NotifyConfigChange();

				this.Context.AuditConfigChanged("DataSource '" + dataSource + "' deleted", token);
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDataSource.Delete," + dataSource, e);
			}
		}

		#endregion

		#region Internal Methods...

		/// <summary>
		/// Writes one awd:datasource element at indent 2. Name and description are translated for
		/// the given culture. The optional item attributes go through WriteAttributeOptional, and
		/// global="true" appears only when the item's scope is not local. With closed true the
		/// element ends in "/&gt;"; otherwise it stays open with "&gt;" and the caller must close
		/// it.
		/// </summary>
		internal void OutputDataSourceInfo(StringBuilder sb, IDataSource dataSource, bool closed, string culture)
		{
			var pack = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);

			s_builder.Write(sb, "<awd:datasource", 2);
			s_builder.WriteAttribute(sb, "id", dataSource.Id);
			s_builder.WriteAttribute(sb, "name", pack.Translate(dataSource.Name));
			s_builder.WriteAttribute(sb, "description", pack.Translate(dataSource.Description));

			s_builder.WriteAttribute(sb, "type", dataSource.Type);
			s_builder.WriteAttribute(sb, "item-version", dataSource.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", dataSource.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", dataSource.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", dataSource.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", dataSource.ItemOwner);
			if (!dataSource.ItemScopeIsLocal) s_builder.WriteAttribute(sb, "global", true);

			s_builder.WriteLine(sb, closed ? "/>" : ">", 0);
		}

		/// <summary>
		/// Each enumerated data source is self-closed inside one awd:datasources wrapper; an empty
		/// registry gives an empty wrapper.
		/// </summary>
		internal void OutputListDataSourcesInfo(StringBuilder sb, string culture)
		{
			s_builder.WriteLine(sb, "<awd:datasources>", 1);
			foreach (var ds in this.Context.DataSources.EnumDataSources())
			{
				OutputDataSourceInfo(sb, ds, true, culture);
			}
			s_builder.WriteLine(sb, "</awd:datasources>", 1);
		}

		#endregion
	}
}
