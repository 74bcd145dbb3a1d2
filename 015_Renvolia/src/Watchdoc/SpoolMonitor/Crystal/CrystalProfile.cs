/*
 * Answers administrative requests about profiles, profile templates and per-item ACL nodes; each
 * public entry point first checks that the session is an administrator, then either builds an XML
 * response string or changes the shared configuration. Read requests open a response through
 * s_builder, add session, server and roles sections, then profile, template or ACL elements
 * through the Output helpers, then the filter list, and close the response. Write requests change
 * Context.Profiles or an item's ACL, mostly save Config, audit the change against the caller's
 * token and notify listeners. Every entry point passes any exception to CrystalAWD.ReportError,
 * labelled with the method name and its key arguments.
 */
using System;
using Renvolia;
using System.Text;
using System.Xml;
using System.IO;

using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Printing;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;


// ReSharper disable once CheckNamespace
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{

	/// <summary>
	/// Holds only the CrystalAWD it was built with and that object's context, so every request
	/// works on the shared Context.Profiles and Config rather than on state of its own.
	/// </summary>
	public class CrystalProfile
	{
		/// <summary>
		/// Shared by all instances; the IsInfo checks before each message mean the log strings are
		/// only built when info logging is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PRFL", "CrystalProfile");
		/// <summary>
		/// Taken from CrystalAWD.Builder once, at type initialization; every response and Output
		/// helper in this class writes through this one builder.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		public CrystalAWD Crystal { get; }
		public WatchdocContext Context { get; }

		/// <summary>
		/// Context is read from the given object here, and both properties are get-only, so they
		/// stay paired for the life of the instance.
		/// </summary>
		public CrystalProfile(CrystalAWD crystal)
		{
			this.Crystal = crystal;
            this.Context = crystal.Context;
		}

		/// <summary>List all profiles of the server</summary>
		/// <param name="sessionId">Session Id</param>
		/// <param name="templateId">Filter to apply (if not null)</param>
		public string List(string sessionId, string templateId)
		{
			try
			{
				// The admin check runs before logging or any other work; the returned token
				// supplies the caller's culture and the identity logged for this request.
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

                if (Sioux.IsInfo) Sioux.Info(String.Format("CrystalProfile.List({0}) by {1}", templateId, token));

				// "*" means no filter; turning it into null makes the check in the loop pass every
				// profile, and an empty string has the same effect because that check uses
				// IsNullOrEmpty.
				if (templateId == "*") templateId = null;

				// The language pack follows the caller's culture and is only used by the filter
				// list written at the end.
				var language = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				var sb = s_builder.OpenResponse();

				// Sections appear in the response in call order; only List adds the license
				// section.
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputLicenseInfo(sb, false);
				Crystal.OutputRolesInfo(sb, token);

				// Templates are written before the profiles, so a client reads every template
				// before the profiles that refer to them.
				OutputListProfileTemplates(sb);
				s_builder.WriteLine(sb, "<awd:profiles>", 1);
				foreach (var profile in Context.Profiles.EnumProfiles())
				{
                    // Example: with templateId "T1", a profile whose TemplateId is "T2" is
                    // skipped, while with null every profile is written with its config.
                    if (!String.IsNullOrEmpty(templateId) && profile.TemplateId != templateId) continue;
					OutputProfileInfo(sb, profile, true);
				}
				s_builder.WriteLine(sb, "</awd:profiles>", 1);

				// List passes true as the fourth flag, whereas GetInfo, GetCreateInfo and
				// GetAclInfo pass false there; the other flags are the same in all four calls.
				Crystal.Filters.OutputListFiltersInfo(sb, true, true, true, true, true, language, false);

				// CloseResponse turns the accumulated builder into the string returned to the
				// caller.
				string s = s_builder.CloseResponse(sb);
				return s;
			}
			catch (Exception e)
			{
				// Contract failures, failed security checks and lookup errors all leave through
				// here, rethrown as whatever ReportError returns, labelled with the method name.
				throw CrystalAWD.ReportError("CrystalProfile.List", e);
			}
		}

		/// <summary>Get information about a specific Profile</summary>
		/// <param name="sessionId">Session Id</param>
		/// <param name="profileId">Profile Id</param>
		public string GetInfo(string sessionId, string profileId)
		{
			try
			{
				// The id is checked before the session, so an empty id fails without any security
				// lookup.
				Contract.NotNullOrEmpty(profileId, "profileId");

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);            

                if (Sioux.IsInfo) Sioux.Info("CrystalProfile.GetInfo(" + profileId + ") by " + token);

				var language = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				var sb = s_builder.OpenResponse();

				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputRolesInfo(sb, token);

				// Get the Profile
				var profile = Context.Profiles.GetProfile(profileId, false);
				// An unknown id is reported as a bad argument, naming profileId.
				if (profile == null) throw new ArgumentException("Profile '" + profileId + "' not found", "profileId");

				var template = profile.Template;
                // A profile that exists but whose template cannot be resolved is a server state
                // problem rather than a bad argument, hence InvalidOperationException.
                if (template == null) throw new InvalidOperationException("Profile Template '" + profile.TemplateId + "' referenced by Profile '" + profileId + "' is missing!");

				// The template section is written first, then the single profile with its config.
				OutputProfileTemplateInfo(sb, template, true);
				OutputProfileInfo(sb, profile, true);

				Crystal.Filters.OutputListFiltersInfo(sb, true, true, true, false, true, language, false);

				string s = s_builder.CloseResponse(sb);
				return s;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalProfile.GetInfo," + profileId, e);
			}
		}

        /// <summary>Get information before creating a new profile</summary>
        /// <param name="sessionId">Session Id</param>
        /// <param name="templateId">Id of the Template</param>
        public string GetCreateInfo(string sessionId, string templateId)
        {
            try
            {
                // Only the template id is needed, since the profile does not exist yet.
                Contract.NotNullOrEmpty(templateId, "templateId");

                var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

                if (Sioux.IsInfo) Sioux.Info("CrystalProfile.GetCreateInfo(" + templateId + ") by " + token);

                var language = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
                var sb = s_builder.OpenResponse();

                Crystal.OutputSessionInfo(sb, token);
                Crystal.OutputServerInfo(sb, false);
                Crystal.OutputRolesInfo(sb, token);

                // Get the Template
                var template = Context.Profiles.GetTemplate(templateId, false);
                // Unlike GetInfo, a missing template here comes straight from the caller's
                // argument, so it is reported as an ArgumentException.
                if (template == null) throw new ArgumentException("Profile Template '" + templateId + "' not found", "templateId");

                OutputProfileTemplateInfo(sb, template, true);

				// No Profile object exists yet, so a bare profile element holding only the
				// template id is written by hand, giving the client the shape of a new profile to
				// fill in.
				s_builder.WriteLine(sb, "<awd:profile>", 1);
                s_builder.WriteLine(sb, "<profile>", 2);
				s_builder.WriteTextNode(sb, "template-id", templateId, 3);
                s_builder.WriteLine(sb, "</profile>", 2);
				s_builder.WriteLine(sb, "</awd:profile>", 1);

                // Same filter list as GetInfo, so the creation form offers the same choices as the
                // edit form.
                Crystal.Filters.OutputListFiltersInfo(sb, true, true, true, false, true, language, false);

                string s = s_builder.CloseResponse(sb);
                return s;
            }
            catch (Exception e)
            {
                throw CrystalAWD.ReportError("CrystalProfile.GetCreateInfo," + templateId, e);
            }
        }

		/// <summary>Update the information of a profile</summary>
		/// <param name="sessionId">Session Id</param>
		/// <param name="profileId">Profile Id</param>
		/// <param name="xml">XML containing the new properties</param>
		public void UpdateInfo(string sessionId, string profileId, string xml)
		{
			try
			{
				// The id must be non-empty, while xml only has to be non-null.
				Contract.NotNullOrEmpty(profileId, "profileId");
				Contract.NotNull(xml, "xml");

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

                if (Sioux.IsInfo) Sioux.Info("CrystalProfile.UpdateInfo(" + profileId + ",...) by " + token);

				if (Sioux.IsInfo) Sioux.Info("Updating profile " + profileId);
				var profile = Context.Profiles.GetProfile(profileId, false);
				if (profile == null) throw new ArgumentException("The profile '" + profileId + "' does not exist!", "profileId");

				// Each update passes the current local and UTC times and a fresh GUID string, so
				// no two updates pass the same GUID.
				profile.SetConfig(xml, null, 0L, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());
                // The audit entry names the profile and its name as read after SetConfig has
                // applied the new XML.
                Context.AuditConfigChanged("Update of profile '" + profile.Id + "' ('" + profile.Name + "') configuration", token);
                // Listeners are told of the change only after the new config is in place and
                // audited.
                Context.Profiles.NotifyConfigChange();
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalProfile.UpdateInfo," + profileId + ",...", e);
			}
		}

		/// <summary>Create a new Profile</summary>
		/// <param name="sessionId">Session Id</param>
		/// <param name="xml">Xml of the new Profile</param>
        public string Create(string sessionId, string xml)
		{
			try
			{
				// Unlike UpdateInfo, creation refuses an empty XML string as well as null.
				Contract.NotNullOrEmpty(xml, "xml");

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

                if (Sioux.IsInfo) Sioux.Info("CrystalProfile.Create(...) by " + token);
                
                // The id is built from a new GUID; for a GUID "3f2a…" the id becomes "PR_3F2A…",
                // and the lowercase GUID itself is passed as the second argument.
                var guid = Guid.NewGuid().ToString();
                var id = "PR_" + guid.ToUpper();
                var profile = Context.Profiles.CreateProfile(id, guid, 1, xml);

                if (Sioux.IsInfo) Sioux.Info("The new Profile " + profile.Id + " has been created");

				// The configuration is saved before auditing and notifying, and the new id is
				// returned so the client can address the profile.
				Config.Save();
				Context.AuditConfigChanged("Creation of new Profile '" + profile.Id + "' ('" + profile.Name + "')", token);
                Context.Profiles.NotifyConfigChange();

                return profile.Id;
			}
			catch (Exception e)
			{
                throw CrystalAWD.ReportError("CrystalProfile.Create,...", e);
			}
		}

		/// <summary>Delete a profile</summary>
		/// <param name="sessionId">Session Id</param>
		/// <param name="profileId">Profile Id</param>
		/// <param name="force">If true forced to delete item even if it is used</param>
		public void Delete(string sessionId, string profileId, bool force)
		{
			try
			{
				Contract.NotNullOrEmpty(profileId, "profileId");

				// Ids starting with "$" are system profiles and are refused before any lookup or
				// security check; the ordinal comparison ignores culture.
				if (profileId.StartsWith("$", StringComparison.Ordinal))
					throw new ArgumentException("Cannot delete system profiles!", "profileId");

                // The id is checked as a valid XML id before it is placed inside the XPath query
                // used for the ACL lookup below.
                KTL.CheckIsValidXmlId(profileId);

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalProfile.Delete({0},{1}) by {2}", profileId, force, token));

				var profile = Context.Profiles.GetProfile(profileId, false);
				if (profile == null) throw new ArgumentException("The profile '" + profileId + "' is unknown.", "profileId");

                // Dynamic profiles are refused outright.
                if (profile.IsDynamic)
                    throw new InvalidOperationException("Cannot delete dynamic profile '" + profileId + "'");

                // For any non-local profile, the two tests below between them cover every owner
                // value, so such a profile always ends in an exception and only locally scoped
                // profiles go on.
                if (!profile.ItemScopeIsLocal)
                {
                    // Example: a profile owned by another server is that server's replica here,
                    // and this server refuses to delete its local copy.
                    if (profile.ItemOwner != null && profile.ItemOwner != Context.Server.Id)
                        throw new InvalidOperationException("Cannot delete local copy of replicated profile '" + profileId + "' owned by '" + profile.ItemOwner + "'");

                    // A null owner or this server's own id means this is the master copy, which is
                    // refused because replicas elsewhere may still rely on it.
                    if (profile.ItemOwner == null || profile.ItemOwner == Context.Server.Id)
                        throw new NotSupportedException("Cannot delete master copy of replicated profile '" + profileId + "' because a slave could be using it");
                }

				// Finds every acl element, under any child of acls, whose profile attribute equals
				// this id; with force set, deletion continues and those acl nodes are left as they
				// are.
				var xNodes = Config.SelectNodes("//acls/*/acl[@profile=\"" + profileId + "\"]");
				if (force == false && xNodes.Count > 0)
					throw new ArgumentException("Failed to delete profile '" + profileId + "' because it is being used for access control rights!", "profileId");

				// The profile is removed from the in-memory list before its XML node is detached
				// from the configuration document.
				Context.Profiles.RemoveProfile(profileId);

                var xProfile = profile.GetConfig();
                if (xProfile == null) throw new InvalidOperationException("Failed to get profile '" + profileId + " xml config node! Profile was not deleted");
                // Detaching the node from its parent, when it has one, is what lets the
                // Config.Save that follows persist the deletion.
                xProfile.ParentNode?.RemoveChild(xProfile);

				// Save, audit and notify follow the same order as in Create.
				Config.Save();
				Context.AuditConfigChanged("Profile '" + profileId + "' deleted", token);
                Context.Profiles.NotifyConfigChange();
			}
			catch (Exception e)
			{
                throw CrystalAWD.ReportError("CrystalProfile.Delete," + profileId + "," + force, e);
			}
		}

		/// <summary>Logs the rights that a profile (then its parent) gives to an account, with the profile and filter that decided each</summary>
		/// <param name="sessionId">Session Id</param>
		/// <param name="profileId">Profile to evaluate</param>
		/// <param name="parentId">Parent profile consulted when the profile does not decide (optional)</param>
		/// <param name="domain">Domain of the account</param>
		/// <param name="account">Account to debug</param>
		public void DebugUserProfile(string sessionId, string profileId, string parentId, string domain, string account)
		{
			try
			{
				Contract.NotNullOrEmpty(profileId, "profileId");
				Contract.NotNullOrEmpty(account, "account");

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info("CrystalProfile.DebugUserProfile(" + profileId + "," + parentId + "," + domain + "," + account + ") by " + token);

				var profile = Context.Profiles.GetProfile(profileId, false);
				if (profile == null) throw new ArgumentException("The profile '" + profileId + "' does not exist!", "profileId");
				// The parent is optional; a null or empty parentId means only the profile itself
				// is evaluated.
				var parent = string.IsNullOrEmpty(parentId) ? null : Context.Profiles.GetProfile(parentId, true);

				// A fresh token is logged in for the named account with default options, so rights
				// are computed for that account and not for the administrator calling.
				var user = Token.Create();
				if (!Context.Authentication.Login(user, LoginOptions.Default, account, domain))
				{
					throw new ArgumentException("The account '" + domain + "\\" + account + "' could not be found", "account");
				}
				// The parent, when present, is passed as a one-element array; otherwise null is
				// passed.
				var persona = profile.ComputeUserRights(user, null, null, parent == null ? null : new[] { parent });
				// This log line is written without an IsInfo check, and the method returns
				// nothing, so the log is the only place the computed rights appear.
				Sioux.Info("Computed rights of profile " + profileId + " for " + user + " : " + persona);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalProfile.DebugUserProfile," + profileId + "," + account, e);
			}
		}

        /// <summary>Get the Acl Info</summary>
        /// <param name="sessionId">Session Id</param>
		/// <param name="scope">What is the context? ('Group', 'Queue', or 'Server')</param>
        /// <param name="itemId">Id of the Queue, Group, or Server  containing the profile</param>
        /// <param name="templateId">Id of the Profile Template to return</param>
        /// <param name="includeParents">Also include all Acl 'above' in tree (can be heavy)</param>
        public string GetAclInfo(string sessionId, string scope, string itemId, string templateId, bool includeParents)
        {
			try
            {
				Contract.NotNullOrEmpty(scope, "scope");
                Contract.NotNullOrEmpty(itemId, "itemId");
                Contract.NotNullOrEmpty(templateId, "templateId");

				// Unlike the profile methods, which accept any product, ACL access requires the
				// TAKEAWAY product.
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);

                if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalProfile.GetAclInfo({0}, {1}, {2}) by {3}", scope, itemId, includeParents, token));

				// get the Profile Template
                var template = Context.Profiles.GetTemplate(templateId, false);
				// The template is checked before the scope, so a bad template id is reported even
				// when the scope is also wrong.
				if (template == null) throw new InvalidOperationException("Profile Template '" + templateId + "' is missing!");

                // Get the Items Acl
				ProfileAclNode acl;
                // Scope matching ignores case: "queue", "Queue" and "QUEUE" all select the queue
                // branch.
                switch (scope.ToUpperInvariant())
                {
					case "QUEUE":
                        var queue = Context.GetQueue(itemId, false);
						// An unknown queue or group leaves acl null here rather than throwing, so
						// it is reported by the check after the switch.
						acl = queue == null ? null : queue.GetAclNode(templateId);
                        break;
					case "GROUP":
                        var group = Context.GetGroup(itemId, false);
						acl = group == null ? null : group.GetAclNode(templateId);
						break;
					case "SERVER":
						var server = Context.Server;
						acl = server == null ? null : server.GetAclNode(templateId);
						break;
					default:
						throw new ArgumentException("Invalid context", "scope");
				}
                // Both an unknown item and an item with no ACL node for this template end in the
                // same error.
                if (acl == null) throw new ArgumentException("No dynamic profile was found for the specified item in this context", "itemId");

                var language = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
                var sb = s_builder.OpenResponse();
                Crystal.OutputSessionInfo(sb, token);
            	Crystal.OutputServerInfo(sb, false);
                Crystal.OutputRolesInfo(sb, token);

                // output the Acl Node (and it's config)
                OutputAclNodeInfo(sb, acl);

                // output the Profile Template (with the config)
                OutputProfileTemplateInfo(sb, template, true);

                // output the list of Profiles associated with the Template (with the config)
                OutputListProfiles(sb, templateId, true);

                // output useful data
                Crystal.Filters.OutputListFiltersInfo(sb, true, true, true, false, true, language, false);

                // The response holds the ACL node, its template and every profile of that
                // template, each with its config.
                string s = s_builder.CloseResponse(sb);
                return s;
            }
            catch (Exception e)
            {
				throw CrystalAWD.ReportError(string.Format("CrystalProfile.GetAclInfo,{0},{1},{2},{3}", scope, itemId, templateId, includeParents), e);
			}
		}

        /// <summary>Update the Acl of a Queue, Group or Server</summary>
		/// <param name="sessionId">Session Id</param>
		/// <param name="scope">What is the context? ('Group', 'Queue', or 'Server')</param>
        /// <param name="itemId">Id of the Queue, Group Server to wich this Acl is attached</param>
        /// <param name="templateId">Id of the Profile Template</param>
        /// <param name="xml">XML containing the new properties</param>
		public void UpdateAclInfo(string sessionId, string scope, string itemId, string templateId, string xml)
		{
			try
			{
				Contract.NotNullOrEmpty(scope, "scope");
                Contract.NotNullOrEmpty(itemId, "itemId");
                Contract.NotNullOrEmpty(templateId, "templateId");
				Contract.NotNull(xml, "xml");

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);

                if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalProfile.UpdateAclInfo({0}, {1},{2},...) by {3}", scope, itemId, templateId, token));

				// The incoming string is parsed into its own document, and only its root element
				// is handed to the update.
				var doc = new XmlDocument();
				// With no resolver set, the parser does not fetch external DTDs or entities named
				// in the incoming XML.
				doc.XmlResolver = null;
                doc.LoadXml(xml);
                // An empty or wrongly rooted document is refused; a null DocumentElement gives a
                // null name and is refused too.
                if (doc.DocumentElement?.Name != "acl") throw new ArgumentException("Invalid XML data received: expected 'acl' root node is missing", "xml");

                // As in GetAclInfo, scope is matched without regard to case, but here an unknown
                // queue or group is reported by name.
                switch (scope.ToUpperInvariant())
                {
					case "QUEUE":
						var queue = Context.GetQueue(itemId, false);
						if (queue == null) throw new ArgumentException("Queue '" + itemId + "' not found", "itemId");
						queue.UpdateAclNode(templateId, doc.DocumentElement, true);
						// Queues report their change through the server under "queues", groups
						// through PrinterQueueGroup, and the server branch signals nothing beyond
						// the update itself.
						Context.Server.ConfigHasChanged("queues");
						break;
					case "GROUP":
						var group = Context.GetGroup(itemId, false);
						if (group == null) throw new ArgumentException("Queue group '" + itemId + "' not found", "itemId");
						group.UpdateAclNode(templateId, doc.DocumentElement, true);
						PrinterQueueGroup.NotifyConfigChange(Context);
						break;
					case "SERVER":
						var server = Context.Server;
						if (server == null) throw new ArgumentException("Server '" + itemId + "' not found", "itemId");
						server.UpdateAclNode(templateId, doc.DocumentElement, true);
						break;
					default:
						throw new ArgumentException("Invalid context", "scope");
					}
					// Saving and auditing happen once, after whichever branch ran.
					Config.Save();
					Context.AuditConfigChanged("Update of " + templateId + " ACL info for " + scope + ": " + itemId, token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalProfile.UpdateInfo," + scope + "," + itemId + "," + templateId + ",...", e);
			}
		}

        /// <summary>Output information about a Profile to an Xml format</summary>
        /// <param name="sb">Xml stream</param>
        /// <param name="profile">Profile to output information about</param>
        /// <param name="config">Also include the config?</param>
        public void OutputProfileInfo(StringBuilder sb, Profile profile, bool config)
        {
            // The start tag is left open so that attributes can follow; it is closed below, either
            // with the embedded config or as an empty element.
            s_builder.Write(sb, "<awd:profile", 2);
            s_builder.WriteAttribute(sb, "id", profile.Id);
            s_builder.WriteAttribute(sb, "name", profile.Name);
            s_builder.WriteAttribute(sb, "desc", profile.Description);
            s_builder.WriteAttribute(sb, "template", profile.TemplateId);
			s_builder.WriteAttribute(sb, "item-guid", profile.ItemGUID);
			s_builder.WriteAttribute(sb, "item-version", profile.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", profile.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", profile.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", profile.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", profile.ItemOwner);
			// The global flag is written only for profiles not scoped to this server.
			if (!profile.ItemScopeIsLocal) s_builder.WriteAttribute(sb, "global", true);

            // With config, the profile's whole configuration XML is embedded one level deeper;
            // without it the element closes itself.
            if (config)
			{
				s_builder.WriteLine(sb, ">", 0);
				s_builder.WriteLine(sb, profile.ConfigNode.OuterXml, 3);
				s_builder.Write(sb, "</awd:profile>", 2);
			}
			else s_builder.WriteLine(sb, "/>", 0);
		}

        /// <summary>Output information about a Profile Template to an Xml format</summary>
        /// <param name="sb">Xml stream</param>
        /// <param name="template">Profile Template to output information about</param>
        public void OutputProfileTemplateInfo(StringBuilder sb, ProfileTemplate template, bool config)
        {
            // Uses the same layout as the profile element: identity and item-tracking attributes
            // first, then either the embedded config or a self-closing tag.
            s_builder.Write(sb, "<awd:profile-template", 2);
            s_builder.WriteAttribute(sb, "id", template.Id);
            s_builder.WriteAttribute(sb, "item-guid", template.ItemGUID);
            s_builder.WriteAttribute(sb, "item-version", template.ItemVersion);
            s_builder.WriteAttributeOptional(sb, "item-modified", template.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", template.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", template.ItemEtag);
            s_builder.WriteAttributeOptional(sb, "item-owner", template.ItemOwner);
            if (!template.ItemScopeIsLocal) s_builder.WriteAttribute(sb, "global", true);

            if (config)
            {
				s_builder.WriteLine(sb, ">", 0);
				s_builder.WriteLine(sb, template.ConfigNode.OuterXml, 3);
                s_builder.Write(sb, "</awd:profile-template>", 2);
            }
            else s_builder.WriteLine(sb, "/>", 0);
        }

        /// <summary>Ouput information about a Profile Acl Node</summary>
        /// <param name="sb">Xml stream</param>
        /// <param name="acl">Profile Acl Node</param>
        public void OutputAclNodeInfo(StringBuilder sb, ProfileAclNode acl)
        {
			// Scope and item id are always written; an empty ACL ends as a self-closing element
			// and returns early without reading ConfigNode.
			s_builder.Write(sb, "<awd:acl-node", 2);
			s_builder.WriteAttribute(sb, "scope", acl.Scope.ToString());
			s_builder.WriteAttribute(sb, "item", acl.ItemId);
			if (acl.IsEmpty)
			{
				s_builder.WriteLine(sb, "/>", 0);
				return;
			}
			s_builder.WriteLine(sb, ">", 0);
			s_builder.WriteLine(sb, acl.ConfigNode.OuterXml, 3);
			s_builder.WriteLine(sb, "</awd:acl-node>", 2);
        }

        /// <summary>Output all Profile Templates</summary>
        /// <param name="sb">Xml stream</param>
        public void OutputListProfileTemplates(StringBuilder sb)
        {
            // queue-usage is always written as true, while web-admin appears only when the profile
            // store uses web-admin security.
            s_builder.Write(sb, "<awd:profile-templates", 1);
            s_builder.WriteAttribute(sb, "queue-usage", true);
            if (Context.Profiles.UseWebAdminSecurity) s_builder.WriteAttribute(sb, "web-admin", true);
            s_builder.WriteLine(sb, ">", 0);
			foreach (var template in Context.Profiles.EnumTemplates())
			{
				OutputProfileTemplateInfo(sb, template, true);
            }
            s_builder.WriteLine(sb, "</awd:profile-templates>", 1);
        }

        /// <summary>Output all/selected Profiles</summary>
        /// <param name="sb">Xml stream</param>
        /// <param name="filterByTemplateId">Template to output, or null to output all</param>
		/// <param name="config">Also include the config?</param>
        public void OutputListProfiles(StringBuilder sb, string filterByTemplateId, bool config)
        {
            // Written at indent level 2, one deeper than the profile list in List, since this list
            // sits in the ACL response.
            s_builder.WriteLine(sb, "<awd:profiles>", 2);
            foreach (Profile profile in Context.Profiles.EnumProfiles())
            {
                if (profile == null) continue;
                // Only null means no filter here: unlike List, "*" and "" are compared literally,
                // so "" matches only profiles whose TemplateId is empty.
                if (filterByTemplateId == null || profile.TemplateId == filterByTemplateId)
					OutputProfileInfo(sb, profile, config);
            }
            s_builder.WriteLine(sb, "</awd:profiles>", 2);
        }
    }
}
