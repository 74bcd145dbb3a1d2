/*
 * Serves the administrative web calls that create a server domain, join a server to one, list its
 * members, and force or remove slaves, answering with XML built by the shared Crystal writer. Each
 * public method first checks that the session is an admin through CrystalAWD, then branches on the
 * concrete type of Context.Server (SingleServer, MemberServer or MasterServer), since only some
 * operations make sense for each role. The join and create methods report refusals and remote
 * failures inside the response as a result element with action, success and an optional error
 * (code, details, message). Exceptions that escape those inner handlers are passed to
 * CrystalAWD.ReportError and rethrown. The output helpers turn configuration nodes, member views
 * and certificates into elements within the same StringBuilder that the caller opened with
 * OpenResponse.
 */
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.HAL;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{

	public class CrystalDomain
	{
		/// <summary>
		/// Logger shared by every instance, under the "WEB" category; messages are guarded by
		/// IsInfo or IsWarning so they are only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalDomain");
		/// <summary>
		/// Shared writer from CrystalAWD; every method passes it its own per-call StringBuilder,
		/// which it opens with OpenResponse and ends with CloseResponse.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		public CrystalAWD Crystal { get; }
		public WatchdocContext Context { get; }

		public CrystalDomain(CrystalAWD crystal)
		{
			// Context is read from the crystal once, here, so later calls use the context it held
			// at construction.
			this.Crystal = crystal;
			this.Context = crystal.Context;
		}

		#region Web Views...

		/// <summary>
		/// Requires an admin session, then builds one response whose sections appear in this order:
		/// domain group metadata (empty when the server is not a MemberServer), roles, server,
		/// session, license, geo sites, and last the domain element from OutputDomainInfo.
		/// </summary>
		public string GetInfo(string session_id)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalDomain.GetInfo() by {token}");

				var sb = s_builder.OpenResponse();

				if (this.Context.Server is MemberServer member)
				{
					// Only a MemberServer has domain group metadata; any other server type writes
					// the empty form so the response keeps the same shape.
					member.GetDomainInfos().ExportToXml(s_builder, sb);
				}
				else
				{
					DomainGroupMetadata.ExportEmptyXml(s_builder, sb);
				}
				
				this.Crystal.OutputRolesInfo(sb, token);
				this.Crystal.OutputServerInfo(sb, false);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputLicenseInfo(sb, false);
				this.Crystal.GeoSites.OutputListGeoSitesInfo(sb, CrystalGeoSite.CrystalGeoSiteDetails.All);
				OutputDomainInfo(sb);

				// CloseResponse returns the finished document; sb is not written to after this.
				string result = s_builder.CloseResponse(sb);
				return result;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDomain.GetInfo", ex);
			}
		}

		#endregion Web Views...

		#region Admin methods...

		/// <summary>Creates a new domain on this single server, and lets it become the master.</summary>
		/// <remarks>The sever must be a "single"</remarks>
		public string AdminDomainCreateMaster(string session_id, string xml)
		{
			try
			{
				// The admin check runs before the XML is parsed, so a bad session fails with no
				// parsing done.
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalDomain.CreateDomainAsMaster() by {token}");

				var sb = s_builder.OpenResponse();

				// Parse params
				var doc = new XmlDocument();
				doc.LoadXml(xml);

				// Reads id as an attribute of domain-info and the name and description as child
				// tags; if id is null, the ToUpperInvariant call below throws and the outer catch
				// passes the error to ReportError.
				var root = KTL.SelectSingleNode(doc, "domain-info");
				string id = root.GetAttribute<string>("id", null);
				string name = root.GetTag<string>("group-name", null);
				string descr = root.GetTag<string>("group-description", null);

				// Current server MUST be a "Single"
				if (!(this.Context.Server is SingleServer current))
				{
					if (Sioux.IsWarning) Sioux.Warning("Cannot create domain as master, server is not single type is: " + this.Context.Server.Type);

					// Refusal is answered in the response with code not_single and the current
					// server type as details, rather than thrown.
					s_builder
						.Write(sb, "<result>").WriteTextNode(sb, "action", "createMaster").WriteTextNode(sb, "success", "false")
						.Write(sb, "<error>").WriteTextNode(sb, "code", "not_single").WriteTextNode(sb, "details", this.Context.Server.Type.ToString()).Write(sb, "</error>")
						.Write(sb, "</result>");

					string r = s_builder.CloseResponse(sb);
					return r;
				}

				// id must be uppercase invariant
				id = id.ToUpperInvariant();

				try
				{
					// The domain creation itself is done by the local server's proxy; any
					// exception it raises is turned into a server_error result holding the
					// exception type name and message.
					current.Proxy.CreateDomainAsMaster(id, name, descr);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Exception caught while calling 'single.Proxy.CreateDomainAsMaster' {e.Message}");

					s_builder
						.Write(sb, "<result>").WriteTextNode(sb, "action", "createMaster").WriteTextNode(sb, "success", "false")
						.Write(sb, "<error>").WriteTextNode(sb, "code", "server_error").WriteTextNode(sb, "details", e.GetType().Name).WriteTextNode(sb, "message", e.Message).Write(sb, "</error>")
						.Write(sb, "</result>");

					string r = s_builder.CloseResponse(sb);
					return r;
				}

				if (Sioux.IsInfo) Sioux.Info("Successfully created domain as master");

				// Success carries no error element, only action createMaster and success true.
				s_builder
					.Write(sb, "<result>").WriteTextNode(sb, "action", "createMaster").WriteTextNode(sb, "success", "true")
					.Write(sb, "</result>");

				string result = s_builder.CloseResponse(sb);
				return result;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDomain.CreateMaster", ex);
			}
		}

		/// <summary>Requests a remote 'single' server to join this domain as slave</summary>
		/// <remarks>
		/// <para>This is called BY the WA that will become master of the new domain!</para>
		/// </remarks>
		public string AdminDomainRequestSlaveToJoin(string session_id, string xml)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalDomain.CreateDomainAsMaster() by {token}");

				var sb = s_builder.OpenResponse();

				// Parse params
				var doc = new XmlDocument();
				doc.LoadXml(xml);

				// The slave address and port come from under /slave, while force is read from a
				// root-level /force tag; a missing port falls back to 5753 and a missing force to
				// false.
				string targetServer = doc.GetTag<string>("/slave/address");
				int targetPort = doc.GetTagInt("/slave/port", 5753);
				bool force = doc.GetTagBool("/force", false);

				// Current server must be a member of a domain
				if (!(this.Context.Server is MemberServer current) || string.IsNullOrEmpty(current.DomainId))
				{
					if (Sioux.IsWarning) Sioux.Warning("Cannot ask server to join current domain, current server is not a member of any domains...");
					s_builder
						.Write(sb, "<result>").WriteTextNode(sb, "action", "addSlave").WriteTextNode(sb, "success", "false")
						.Write(sb, "<error>").WriteTextNode(sb, "code", "current_not_member").WriteTextNode(sb, "details", this.Context.Server.Type.ToString()).Write(sb, "</error>")
						.Write(sb, "</result>");

					string r = s_builder.CloseResponse(sb);
					return r;
				}

				// Contact the target member and see if we actually need to do something...
				RemoteSingleView target = null;
				try
				{
					// GetServerUri turns a bare host name into a full server URI, or keeps an
					// absolute URI as given; see the worked examples there.
					string url = GetServerUri(targetServer, targetPort);

					// Builds a remote view of the target server; no join is attempted until its
					// descriptor has been checked.
					target = SingleServer.GetViewForRemoteServer(new Uri(url));

					// success with anonymous interface means that slave is a 'single' and does not know anything yet ?
					var remoteDescriptor = target.GetCachedServerDescriptor() ?? target.Proxy.GetServerDescriptor();
					// A cached descriptor is used when the view has one, which saves a remote
					// call; otherwise the descriptor is fetched from the target. A target listing
					// any domain is refused, with the first domain's id as details and its role as
					// message, under code not_single.
					if (remoteDescriptor.Domains?.Length > 0)
					{
						var role = remoteDescriptor.Domains[0].Role;
						var domainid = remoteDescriptor.Domains[0].Id;
						if (Sioux.IsWarning) Sioux.Warning("Cannot ask server: '" + remoteDescriptor.Id + "' to join as slave, server is already member of: '" + remoteDescriptor.Domains[0].Id + "'.");

						s_builder
							.Write(sb, "<result>").WriteTextNode(sb, "action", "addSlave").WriteTextNode(sb, "success", "false")
							.Write(sb, "<error>").WriteTextNode(sb, "code", "not_single").WriteTextNode(sb, "details", domainid).WriteTextNode(sb, "message", role.ToString()).Write(sb, "</error>")
							.Write(sb, "</result>");

						string r = s_builder.CloseResponse(sb);
						return r;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// Non-fatal errors while reaching or querying the target become
					// target_unreachable; fatal errors skip this handler and reach the outer
					// catch.
					if (Sioux.IsWarning) Sioux.Warning("Cannot ask server: '" + targetServer + "' to join as slave, unable to reach it " + e.Message + ".");

					s_builder
						.Write(sb, "<result>").WriteTextNode(sb, "action", "addSlave").WriteTextNode(sb, "success", "false")
						.Write(sb, "<error>").WriteTextNode(sb, "code", "target_unreachable").WriteTextNode(sb, "details", targetServer).WriteTextNode(sb, "message", e.Message).Write(sb, "</error>")
						.Write(sb, "</result>");

					string r = s_builder.CloseResponse(sb);
					return r;
				}

				// target responded, and respond well, trying to join the domain as slave...
				try
				{
					// The slave is given the URI of the domain's primary master, which may be a
					// server other than this one.
					var masterUri = current.DomainController.PrimaryMaster.Proxy.Uri;

					// The join is judged by the descriptor the target returns: at least one domain
					// in it counts as success, while a normal return with no domain becomes
					// unknown_error with the target id as details.
					var result = target.Proxy.JoinDomainAsSlave(current.DomainId, masterUri.AbsoluteUri, force);

					if (result.Domains?.Length > 0)
					{
						if (Sioux.IsInfo) Sioux.Info("Successfully added server: '" + targetServer + "' to domain: '" + result.Domains[0].Id + "'.");

						s_builder
							.Write(sb, "<result>").WriteTextNode(sb, "action", "addSlave").WriteTextNode(sb, "success", "true")
							.Write(sb, "</result>");

						string r = s_builder.CloseResponse(sb);
						return r;
					}
					else
					{
						if (Sioux.IsWarning) Sioux.Warning("[" + result.Id + "] has not thrown an error yet has not joined...");

						s_builder
							.Write(sb, "<result>").WriteTextNode(sb, "action", "addSlave").WriteTextNode(sb, "success", "false")
							.Write(sb, "<error>").WriteTextNode(sb, "code", "unknown_error").WriteTextNode(sb, "details", result.Id).Write(sb, "</error>")
							.Write(sb, "</result>");

						string r = s_builder.CloseResponse(sb);
						return r;
					}

				}
				catch (Exception e)
				{
					// Any exception from the join request, fatal or not, is answered as
					// server_error with the exception type name and message.
					if (Sioux.IsWarning) Sioux.Warning($"Exception caught while calling 'single.Proxy.JoinDomainAsSlave' {e.Message}");

					s_builder
						.Write(sb, "<result>").WriteTextNode(sb, "action", "addSlave").WriteTextNode(sb, "success", "false")
						.Write(sb, "<error>").WriteTextNode(sb, "code", "server_error").WriteTextNode(sb, "details", e.GetType().Name).WriteTextNode(sb, "message", e.Message).Write(sb, "</error>")
						.Write(sb, "</result>");

					string r = s_builder.CloseResponse(sb);
					return r;
				}
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDomain.CreateMaster", ex);
			}
		}

		/// <summary>Asks a "single" server to join an existing domain as slave</summary>
		public string AdminDomainJoinAsSlave(string session_id, string xml)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalDomain.JoinAsSlave() by {token}");

				var sb = s_builder.OpenResponse();

				// The current server must be a "Single"
				if (!(this.Context.Server is SingleServer current))
				{
					// This role check runs before the request XML is parsed, so a server that is
					// not single refuses even a malformed request.
					if (Sioux.IsWarning) Sioux.Warning("Cannot create domain as master, server is not single type is: " + this.Context.Server.Type);

					s_builder
						.Write(sb, "<result>").WriteTextNode(sb, "action", "joinAsSlave").WriteTextNode(sb, "success", "false")
						.Write(sb, "<error>").WriteTextNode(sb, "code", "not_single").WriteTextNode(sb, "details", this.Context.Server.Type.ToString()).Write(sb, "</error>")
						.Write(sb, "</result>");

					string r = s_builder.CloseResponse(sb);
					return r;
				}

				// parse params
				var doc = new XmlDocument();
				doc.LoadXml(xml);

				// The master address is trimmed when present, then its port defaults to 5753 and
				// force to false; for example address " srv01 " with no port gives host srv01 and
				// port 5753.
				string targetServer = doc.GetTag<string>("/master/address");
				if (!string.IsNullOrEmpty(targetServer)) targetServer = targetServer.Trim();
				int targetPort = doc.GetTagInt("/master/port", 5753);
				bool force = doc.GetTagBool("/force", false);

				// The same URI is used both to probe the master and, later, as the master address
				// handed to the local proxy.
				string masterUri = GetServerUri(targetServer, targetPort);
				// Test if we can reach the target server and that he is a master

				ServerDescriptor result;
				try
				{
					// The descriptor is always fetched from the master here, with no cached copy;
					// any exception, including a fatal one, becomes target_unreachable.
					var view = SingleServer.GetViewForRemoteServer(new Uri(masterUri));
					result = view.Proxy.GetServerDescriptor();
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning) Sioux.Warning("Cannot join domain as slave, unable to reach targetServer: " + masterUri);

					s_builder
						.Write(sb, "<result>").WriteTextNode(sb, "action", "joinAsSlave").WriteTextNode(sb, "success", "false")
						.Write(sb, "<error>").WriteTextNode(sb, "code", "target_unreachable").WriteTextNode(sb, "details", e.GetType().Name).WriteTextNode(sb, "message", e.Message).Write(sb, "</error>")
						.Write(sb, "</result>");

					string r = s_builder.CloseResponse(sb);
					return r;
				}

				// A null Domains list means the target belongs to no domain, and the call is
				// answered with target_not_member and the target name.
				if (result.Domains == null)
				{
					if (Sioux.IsWarning) Sioux.Warning("Cannot join domain as slave, target server is not member of a domain: " + result.Name);
					s_builder
						.Write(sb, "<result>").WriteTextNode(sb, "action", "joinAsSlave").WriteTextNode(sb, "success", "false")
						.Write(sb, "<error>").WriteTextNode(sb, "code", "target_not_member").WriteTextNode(sb, "details", result.Name).Write(sb, "</error>")
						.Write(sb, "</result>");

					string r = s_builder.CloseResponse(sb);
					return r;
				}

				// we only handle the first domain for now
				var domain = result.Domains[0];
				// Case order has no effect in C#. Only the Master role goes on to the join; every
				// other role, including unknown values, returns target_not_master.
				switch (domain.Role)
				{
					// Slave, BackupMaster and Retired are logged with their role name; the default
					// branch logs an unknown role but answers with the same target_not_master
					// result.
					case WatchdocServerType.Slave:
					case WatchdocServerType.BackupMaster:
					case WatchdocServerType.Retired:
						if (Sioux.IsWarning) Sioux.Warning($"Cannot join domain: '{domain.Id}' as slave, target server: '{result.Name}' is not the master of the domain (his role is: '{domain.Role}')");
						s_builder
							.Write(sb, "<result>").WriteTextNode(sb, "action", "joinAsSlave").WriteTextNode(sb, "success", "false")
							.Write(sb, "<error>").WriteTextNode(sb, "code", "target_not_master").WriteTextNode(sb, "details", result.Name).Write(sb, "</error>")
							.Write(sb, "</result>");

						string r0 = s_builder.CloseResponse(sb);
						return r0;

					default:
						if (Sioux.IsWarning) Sioux.Warning("Cannot join domain: '" + domain.Id + "' as slave, target server: '" + result.Name + "' is not the master of the domain (his role is of an unknown type)");
						s_builder
							.Write(sb, "<result>").WriteTextNode(sb, "action", "joinAsSlave").WriteTextNode(sb, "success", "false")
							.Write(sb, "<error>").WriteTextNode(sb, "code", "target_not_master").WriteTextNode(sb, "details", result.Name).Write(sb, "</error>")
							.Write(sb, "</result>");

						string r1 = s_builder.CloseResponse(sb);
						return r1;

					case WatchdocServerType.Master:
						// The domain id comes from the master's descriptor, not from the request,
						// so the caller cannot choose which domain is joined.
						var domainId = result.Domains[0].Id;

						// id must be uppercase invariant
						domainId = domainId.ToUpperInvariant();

						try
						{
							// The local server joins through its own proxy using the domain id
							// read from the master, the probed URI, and the force flag from the
							// request.
							current.Proxy.JoinDomainAsSlave(domainId, masterUri, force);
						}
						catch (Exception e)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Exception caught while calling 'single.Proxy.JoinDomainAsSlave' {e.Message}");

							s_builder
								.Write(sb, "<result>").WriteTextNode(sb, "action", "joinAsSlave").WriteTextNode(sb, "success", "false")
								.Write(sb, "<error>").WriteTextNode(sb, "code", "server_error").WriteTextNode(sb, "details", e.GetType().Name).WriteTextNode(sb, "message", e.Message).Write(sb, "</error>")
								.Write(sb, "</result>");

							string r = s_builder.CloseResponse(sb);
							return r;
						}

						if (Sioux.IsInfo) Sioux.Info("Successfully joined domain as slave");

						s_builder
							.Write(sb, "<result>").WriteTextNode(sb, "action", "joinAsSlave").WriteTextNode(sb, "success", "true")
							.Write(sb, "</result>");

						string ir = s_builder.CloseResponse(sb);
						return ir;
				}
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDomain.AdminDomainJoinAsSlave", ex);
			}
		}

		private string GetServerUri(string server, int? port)
		{
			string uriPath = null;
			if (Uri.TryCreate(server, UriKind.Absolute, out var uriTest))
			{ // granted, almost nothing is a valid 'absolute' uri!
				if (uriTest.LocalPath == @"/")
				{
					uriPath = uriTest.AbsoluteUri + Oem.Watchdoc.Name.ToLowerInvariant() + "/server";
				}
				else
				{
					uriPath = uriTest.AbsoluteUri;
				}
			}
			else
			{
				// Both callers pass a non-null int, so this default only applies to a caller that
				// passes null.
				port ??= 5753;
				uriPath = $"https://{server}:{port}/{Oem.Watchdoc.Name.ToLowerInvariant()}/server";
			}
			return uriPath;
		}

		#endregion Admin methods...

		#region Web Setters...

		/// <summary>
		/// Requires an admin session; on any server that is not a MasterServer it logs a warning
		/// and returns without error, so the caller cannot tell that nothing was changed.
		/// </summary>
		public void SetConfig(string session_id, string xml)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalDomain.SetConfig() by {token}");

				if (!(this.Context.Server is MasterServer master))
				{
					if (Sioux.IsWarning) Sioux.Warning("Attempt to update domain config while server is not the master, doing nothing...");
					return;
				}

				// The raw request XML is passed through unparsed; the master does the parsing and
				// applying.
				master.UpdateDomainConfig(xml, false);
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDomain.GetInfo", ex);
			}
		}
		#endregion Web Setters...

		#region Output Methods...

		/// <summary>
		/// Writes the awd:domain element: the domain-info from configuration when it exists, then a
		/// servers list. A domain master lists the members held by its live domain controller,
		/// while any other server lists the masters and then the slaves from the map stored in its
		/// configuration.
		/// </summary>
		private void OutputDomainInfo(StringBuilder sb)
		{
			s_builder.WriteLine(sb, "<awd:domain>");

			// All domain-info values come from configuration; the attributes id, guid and version
			// map to the config attributes @id, @item-guid and @item-version.
			var node = this.Context.ConfigDomain.GetConfigNode("domain/domain-info");
			if (node.Exists)
			{
				s_builder.Write(sb, "<domain-info");
				s_builder.WriteAttribute(sb, "id", node.GetString("@id"));
				s_builder.WriteAttribute(sb, "guid", node.GetString("@item-guid"));
				s_builder.WriteAttribute(sb, "version", node.GetString("@item-version"));
				s_builder.WriteLine(sb, ">");

				s_builder.WriteTextNode(sb, "group-name", node.GetString("group-name"));
				s_builder.WriteTextNode(sb, "group-description", node.GetString("group-description"));
				s_builder.WriteTextNode(sb, "primary-server", node.GetString("primary-server"));
				s_builder.WriteTextNode(sb, "admin-name", node.GetString("admin-name"));
				s_builder.WriteTextNode(sb, "admin-mail", node.GetString("admin-mail"));
				s_builder.WriteTextNode(sb, "admin-phone", node.GetString("admin-phone"));

				// The root and print API certificates are only available from a MemberServer; for
				// other server types, or when a certificate is null, its element is left out.
				var certificate = (this.Context.Server as MemberServer)?.GetRootCertificate();
				if (certificate != null) OutputCertificateInfo(sb, certificate, "domain");

				certificate = (this.Context.Server as MemberServer)?.GetPrintApiPublicCertificate();
				if (certificate != null) OutputCertificateInfo(sb, certificate, "printApi");

				s_builder.WriteLine(sb, "</domain-info>");
			}

			if (this.Context.Server.IsDomainMaster)
			{
				// This cast relies on IsDomainMaster being true only for a MasterServer; for any
				// other type it would throw InvalidCastException, which the caller's catch passes
				// to ReportError.
				var master = (MasterServer)this.Context.Server;

				// Without a domain controller no servers element is written at all, not even an
				// empty one.
				if (master.DomainController != null)
				{
					s_builder.WriteLine(sb, "<servers>");
					foreach (var member in master.DomainController.Members)
					{
						OutputMasterMembersInfo(sb, master, member);
					}
					s_builder.WriteLine(sb, "</servers>");
				}
			}
			else
			{
				// A server that is not master has only the map it stored, with its etag and
				// updated stamp, rather than live member views.
				var mapNode = this.Context.ConfigDomain.GetConfigNode("domain/slave/map");
				if (mapNode.Exists)
				{
					s_builder.Write(sb, "<servers");
					s_builder.WriteAttribute(sb, "etag", mapNode.GetString("@etag"));
					s_builder.WriteAttribute(sb, "updated", mapNode.GetString("@updated"));
					s_builder.Write(sb, ">");

					// Masters are written before slaves, and both use the same attribute layout
					// from OutputSlaveMembersInfo.
					var masters = mapNode.SelectNodes("masters/master");
					foreach (XmlNode member in masters)
					{
						OutputSlaveMembersInfo(sb, member);
					}

					var slaves = mapNode.SelectNodes("slaves/slave");
					foreach (XmlNode member in slaves)
					{
						OutputSlaveMembersInfo(sb, member);
					}

					s_builder.WriteLine(sb, "</servers>");
				}
			}

			s_builder.WriteLine(sb, "</awd:domain>");
		}

		/// <summary>
		/// Writes one server element for a live member. Common attributes come from the member
		/// view, and cached is the inverse of IsAuthoritative. The uri, dns and geosite attributes
		/// come from the master itself when the member is this master, from the slave view for
		/// slaves, and are left out for any other kind of member.
		/// </summary>
		private static void OutputMasterMembersInfo(StringBuilder sb, MasterServer master, IDomainMemberView member)
		{
			s_builder.Write(sb, "<server");
			s_builder.WriteAttribute(sb, "id", member.Id);
			s_builder.WriteAttribute(sb, "guid", member.Guid);
			s_builder.WriteAttribute(sb, "name", member.Name);
			s_builder.WriteAttribute(sb, "type", member.Type.ToString());
			s_builder.WriteAttribute(sb, "version", member.Version);
			s_builder.WriteAttribute(sb, "local", member.IsLocal);
			s_builder.WriteAttribute(sb, "cached", !member.IsAuthoritative);
			s_builder.WriteAttribute(sb, "state", member.MembershipState.ToString());
			s_builder.WriteAttribute(sb, "operation", member.MembershipOperation.ToString());
			s_builder.WriteAttribute(sb, "tags", string.Join(@" ", member.Tags));

			// The master's own entry is matched by id, so its address details come from the
			// running master and not from a member view.
			if (member.Id == master.Id)
			{//self
				s_builder.WriteAttribute(sb, "uri", master.Uri?.ToString());
				s_builder.WriteAttribute(sb, "dns", master.Dns);
				s_builder.WriteAttribute(sb, "dns-alias", master.DnsAlias);
				s_builder.WriteAttribute(sb, "public-address", master.PublicAddress);
				s_builder.WriteAttribute(sb, "geosite-id", master.GeoSite);
			}
			else
			if (member is IDomainSlaveView slave)
			{
				s_builder.WriteAttribute(sb, "uri", slave.Uri?.ToString());
				s_builder.WriteAttribute(sb, "dns", slave.Dns);
				s_builder.WriteAttribute(sb, "dns-alias", slave.DnsAlias);
				s_builder.WriteAttribute(sb, "public-address", slave.PublicAddress);
				s_builder.WriteAttribute(sb, "geosite-id", slave.GeoSite);
				s_builder.WriteAttribute(sb, "synch-mode", slave.SynchMode.ToString());
				// A default LastSeenUtc means the slave was never seen, so the attribute is
				// omitted; otherwise it is written in local time.
				if (slave.LastSeenUtc != default)
					s_builder.WriteAttribute(sb, "lastseen", slave.LastSeenUtc.ToLocalTime());
				s_builder.WriteAttribute(sb, "last-address", slave.LastAddress);
				s_builder.WriteAttribute(sb, "secure-proxy", slave.Proxy.IsSecure);
			}

			// lastsuccess is written for every member, this master included, using the id as the
			// key.
			s_builder.WriteAttribute(sb, "lastsuccess", master.GetLastSlaveSuccess(member.Id));

			s_builder.WriteLine(sb, ">");

			// The certificate child is named after the member id, which lets a client match it to
			// its server element.
			var cert = member.ServerCertificate;
			if (cert != null)
			{
				OutputCertificateInfo(sb, cert, member.Id);
			}

			s_builder.WriteLine(sb, "</server>");
		}

		/// <summary>
		/// Writes one server element from a stored map node, writing a missing attribute as an
		/// empty string and adding an ip attribute from a live DNS lookup of the node's dns value.
		/// </summary>
		private static void OutputSlaveMembersInfo(StringBuilder sb, XmlNode member)
		{
			var dns = member.SelectSingleNode("@dns")?.Value ?? "";
			var ips = Array.Empty<IPAddress>();
			try
			{
				if (!string.IsNullOrEmpty(dns))
				{
					// The lookup runs once per listed server while the response is built, so slow
					// DNS delays the whole GetInfo call; a failure is only logged and leaves the
					// ip list empty.
					ips = Dns.GetHostAddresses(dns);
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("Failed to retrieve IP Addresses for host '" + dns + "'...", e);
			}

			s_builder.Write(sb, "<server");
			s_builder.WriteAttribute(sb, "id", (member.SelectSingleNode("@id")?.Value) ?? "");
			s_builder.WriteAttribute(sb, "guid", member.SelectSingleNode("@guid")?.Value ?? "");
			s_builder.WriteAttribute(sb, "state", member.SelectSingleNode("@state")?.Value ?? "");
			s_builder.WriteAttribute(sb, "version", member.SelectSingleNode("@version")?.Value ?? "");
			s_builder.WriteAttribute(sb, "uri", member.SelectSingleNode("@uri")?.Value ?? "");
			s_builder.WriteAttribute(sb, "dns", dns);
			s_builder.WriteAttribute(sb, "dns-alias", member.SelectSingleNode("@dns-alias")?.Value ?? "");
			s_builder.WriteAttribute(sb, "tags", member.SelectSingleNode("@tags")?.Value ?? "");
			s_builder.WriteAttribute(sb, "cert-serial", member.SelectSingleNode("@cert-serial")?.Value ?? "");
			s_builder.WriteAttribute(sb, "geosite-id", (member.SelectSingleNode("@geosite-id")?.Value) ?? "");
			// Only IPv4 addresses are kept, joined with "; "; for example two IPv4 results and one
			// IPv6 result give "a; b".
			s_builder.WriteAttribute(sb, "ip", string.Join("; ", ips.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip.ToString())));

			s_builder.CloseTag(sb);
		}

		/// <summary>
		/// Writes an awd:certificate element named by certType. self-signed is derived by comparing
		/// the Subject and Issuer strings, so a certificate whose issuer name equals its subject is
		/// reported as self-signed.
		/// </summary>
		private static void OutputCertificateInfo(StringBuilder sb, X509Certificate2 cert, string certType)
		{
			s_builder.WriteLine(sb, "<awd:certificate name=\"" + certType + "\">")
				.WriteTextNode(sb, "self-signed", cert.Subject == cert.Issuer)
				.WriteTextNode(sb, "subject-name", cert.SubjectName.Name)
				.WriteTextNode(sb, "issuer-name", cert.IssuerName.Name)
				.WriteTextNode(sb, "not-before", cert.NotBefore)
				.WriteTextNode(sb, "not-after", cert.NotAfter)
				.WriteTextNode(sb, "friendly-name", cert.FriendlyName)
				.WriteTextNode(sb, "thumbprint", cert.Thumbprint)
				.WriteTextNode(sb, "serial-number", cert.SerialNumber)
				.WriteTextNode(sb, "sig-alg", cert.SignatureAlgorithm.FriendlyName)
				.WriteLine(sb, "</awd:certificate>");
		}

		#endregion Output Methods...

		#region Internal Slave Methods

		/// <summary>
		/// Returns "OK", "NOT_FOUND" or "FAILED" as a plain string. Calling it on a server that is
		/// not a MasterServer throws NotSupportedException, which the outer catch passes to
		/// ReportError.
		/// </summary>
		public string ForceSlaveSynchro(string sessionId, string serverId)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalDomain.ForceSlaveSynchro({serverId}) by {token}");

				var server = this.Context.Server as MasterServer;
				if (server == null) throw new NotSupportedException("This operation is only supported on Master servers.");

				// Passing the master's own id does not poke one slave: it marks the configuration
				// changed, then notifies a domain change and a config event, so every slave is
				// resynchronized.
				if (serverId == server.Id)
				{
					server.ConfigHasChanged(null, true);
					server.NotifyDomainChange(true);
					server.NotifyConfigEvent();
					Sioux.Info("Server will re-broadcast to all slaves to force a global resynchronization!");
					return "OK";
				}

				// Unknown ids are answered with NOT_FOUND rather than an exception.
				var slave = server.DomainController.GetSlaveById(serverId);
				if (slave == null)
				{
					Sioux.Error($"Cannot refresh slave '{serverId}' because it does not exist!");
					return "NOT_FOUND";
				}

				try
				{
					if (Sioux.IsInfo) Sioux.Info($"Poking server {slave.Id} at {slave.Uri} with a stick...");

					// In mailbox mode the two notifications are queued for the slave instead of
					// sent directly, so "OK" here only means they were enqueued, not that the
					// slave received them.
					if (this.Context.MailBoxService.IsModeMailbox)
					{
						// send a new ConfigSync weighing a bit less than in real life
						if (Sioux.IsInfo) Sioux.Info("Enqueueing ConfigSyncNotification and DomainMapChangedNotification for server " + slave.Id);
						this.Context.MailBoxService.Enqueue(null, slave.Id, Const.OP_CONFIG_SYNCH_NOTIFICATION, null, null, System.Threading.CancellationToken.None);

						// The queued map notification carries etag "FORCED", while the direct call
						// below passes "forced".
						var jsonBody = new JsonObject
						{
							{
								"etag", "FORCED"
							}
						};

						this.Context.MailBoxService.Enqueue(null, slave.Id, Const.OP_DOMAIN_MAP_CHANGED_NOTIFICATION, null, jsonBody, System.Threading.CancellationToken.None);
					}
					else
					{
						// send a new ConfigSync weighing a bit less than in real life
						slave.Proxy.ConfigSyncNotification(null);
						// The config sync is sent before the domain map notification, the same
						// order as the queued path.
						slave.Proxy.DomainMapChangedNotification("forced");

						if (Sioux.IsInfo) Sioux.Info($"Slave server {slave.Id} at {slave.Uri} has been notified and hopefully will manifest itself soon");
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsError) Sioux.Error($"Failed to poke slave {slave.Id} at {slave.Uri}: [{e.GetType().Name}] {e.Message}");
					return "FAILED";
				}
				return "OK";
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDomain.ForceSlaveSynchro," + serverId, ex);
			}
		}

		/// <summary>
		/// Asks a slave to leave this domain: the slave tells the master, which removes it
		/// (LeaveDomainAsSlave). Returns "OK", "NOT_FOUND" or "FAILED", as ForceSlaveSynchro.
		/// </summary>
		public string RemoveSlaveFromDomain(string sessionId, string serverId)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalDomain.RemoveSlaveFromDomain({serverId}) by {token}");

				var server = this.Context.Server as MasterServer;
				if (server == null) throw new NotSupportedException("This operation is only supported on Master servers.");

				var slave = server.DomainController.GetSlaveById(serverId);
				if (slave == null)
				{
					Sioux.Error($"Cannot remove slave '{serverId}' because it does not exist!");
					return "NOT_FOUND";
				}

				try
				{
					// The master's domain id and guid are both sent, so the slave receives the
					// exact domain it is asked to leave.
					slave.Proxy.LeaveDomain(server.DomainId, server.DomainGuid);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsError) Sioux.Error($"Slave {slave.Id} at {slave.Uri} failed to leave the domain: [{e.GetType().Name}] {e.Message}");
					return "FAILED";
				}
				// The audit entry is written only after LeaveDomain returns; a failed request
				// returns "FAILED" with nothing audited.
				this.Context.AuditConfigChanged($"Slave server '{serverId}' removed from domain '{server.DomainId}'", token);
				return "OK";
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDomain.RemoveSlaveFromDomain," + serverId, ex);
			}
		}

		#endregion Internal Slave Methods
	}

}
