using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;
using Renvolia.Monitoring.Reporting;
using Renvolia.Spooling;
using Renvolia.SpoolEditing;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	#region CrystalAWD (partial)

	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		#region Web Service methods...

		#region Administration...

		/// <summary>
		/// Management console, allows operator to delete a pricing scheme from an existing account
		/// </summary>
		/// <param name="pricing_id">Unique pricing identifier to delete</param>
		/// <param name="force">If true, will remove the pricing from the config even it is used by a queue</param>
		public void AdminPricingDelete(string session_id, string pricing_id, bool force)
		{
			try
			{
				Token admin_token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"AdminPricingDelete({pricing_id},{force}) by {admin_token}");

				// The id is validated before it is concatenated, inside single quotes, into the
				// XPath queries below.
				Renvolia.Tools.KTL.CheckIsValidXmlId(pricing_id, null);

				// check that the pricing exists, but retrieve it from the config, and not from the Context.Pricings memory cache.
				// => it may exist in the config, but NOT have been loaded in our context, which may cause havoc if we allow creation of an id already existing in the config but not in the context ! ;)
				var pricing = this.Context.ConfigCheckout.SelectSingleNode("pricings/pricing[@id='" + pricing_id + "']");
				if (pricing == null) throw new ArgumentException("The pricing '" + pricing_id + "' is unknown", nameof(pricing_id));

				// check if the pricing is used by any queue as the default pricing
				var conditionsRoot = this.Context.ConfigQueues.SelectNodes("queue/conditions[@default='" + pricing_id + "']");
				// check if the pricing is used by any of the queue conditions and check which config elements to delete.
				var conditions = this.Context.ConfigQueues.SelectNodes("queue/conditions/condition[@pricing='" + pricing_id + "']");

				// Without force, a pricing that is a queue default or is referenced by any
				// condition is refused. With force, those references are stripped first: the
				// default attribute is removed, and each referencing condition element is deleted.
				if (!force)
				{ // we check !
					if (conditionsRoot.Count > 0 || conditions.Count > 0) throw new ArgumentException("Cannot delete pricing '" + pricing_id + "' because it is in use", nameof(pricing_id));
				}
				// Only the default attribute is removed; the conditions element itself stays in
				// the queue.
				foreach (XmlElement xe in conditionsRoot)
				{
					xe.RemoveAttribute("default");
				}
				foreach (XmlNode condition in conditions)
				{
					// Each removal locks the parent node, as the pricing removal below does.
					lock (condition.ParentNode)
					{
						condition.ParentNode.RemoveChild(condition);
					}
				}

				// delete the pricing from the config
				lock (pricing.ParentNode)
				{
					// The steps run in this order: edit the XML, save it, remove the in-memory
					// scheme, audit, then notify queues. If Save throws, the catch reports the
					// error and Context.Pricings still holds the scheme.
					pricing.ParentNode.RemoveChild(pricing);
				}

				// save the new config !
				Config.Save();

				// remove the memory entry
				this.Context.Pricings.RemoveScheme(pricing_id);

				// audit changes
				this.Context.AuditConfigChanged($"Pricing '{pricing_id}' deleted", admin_token);

				// notify queues that config has changed.
				this.Context.Pricings.NotifyConfigChange();
			}
			catch (Exception e)
			{
				// ReportError returns the exception to throw. The context string carries the
				// pricing id and the force flag.
				throw ReportError("AdminPricingDelete," + pricing_id + "," + force, e);
			}
		}

		public string AdminPricingGetInfo(string session_id, string pricing_id)
		{
			try
			{
				Token admin_token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsVerbose)
				{
					Sioux.Verbose($"AdminPricingGetInfo({pricing_id}) by {admin_token}");
				}

				WmlLanguagePack wml = WmlMessages.CurrentApplication.GetLanguagePack(admin_token.Culture, false);
				var sbTemp = CrystalAWD.s_builder.OpenResponse(null);
				// An empty or null id yields an empty <pricing/> element with no dependencies
				// block. Cost, role, session and server info are appended in both cases.
				if (string.IsNullOrEmpty(pricing_id))
				{
					sbTemp.Append("<pricing/>");
				}
				else
				{
					// Unlike AdminPricingDelete, this reads the in-memory Context.Pricings cache.
					// A pricing present only in the config is therefore reported as unknown here.
					var pricingScheme = this.Context.Pricings[pricing_id];
					if (pricingScheme == null) throw new ArgumentException("The pricing '" + pricing_id + "' is unknown", nameof(pricing_id));

					XmlNode config = pricingScheme.GetConfig();
					sbTemp.Append(config.OuterXml);
					// The dependencies block follows the pricing XML inside the same response, and
					// its labels use the admin's culture.
					CrystalAWD.s_builder.WriteLine(sbTemp, "<awd:dependencies>", 1);
					this.OutputPricingDependenciesInfo(sbTemp, pricingScheme, wml);
					CrystalAWD.s_builder.WriteLine(sbTemp, "</awd:dependencies>", 1);
				}
				this.OutputCostInfo(sbTemp, admin_token.Instance);
				this.OutputRolesInfo(sbTemp, admin_token);
				this.OutputSessionInfo(sbTemp, admin_token);
				this.OutputServerInfo(sbTemp, false);
				string response = CrystalAWD.s_builder.CloseResponse(sbTemp);
				return response;
			}
			catch (Exception e)
			{
				throw ReportError("AdminPricingGetInfo," + pricing_id, e);
			}
		}

		public string AdminPricingUpdateInfo(string session_id, string pricing_id, string xml)
		{

			try
			{
				var admin_token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminPricingUpdateInfo({pricing_id},...) by {admin_token}");
				}

				string author_guid;
				PricingScheme pricing;
				// An empty string is rejected as well as null, both with ArgumentNullException.
				if (string.IsNullOrEmpty(xml)) throw new ArgumentNullException(nameof(xml));

				// An empty or null pricing_id means creation. The caller learns the new id only
				// from the return value.
				if (string.IsNullOrEmpty(pricing_id)) //create pricing
				{
					author_guid = PricingManager.GetNewPricingId();
					// The new id is "TARIF_" plus the upper-cased generated id; for example, a
					// generated "a1b2" gives "TARIF_A1B2". The generated value, not upper-cased,
					// is passed to CreateScheme as author_guid.
					pricing_id = "TARIF_" + author_guid.ToUpperInvariant();
					Sioux.Info("Creating new pricing " + pricing_id);

					pricing = this.Context.Pricings.CreateScheme(pricing_id, author_guid, 1, xml);

					this.Context.AuditConfigChanged($"New {(pricing.IsComplex ? "complex" : "simple")} pricing '{pricing.Id}' ('{pricing.Name}') created", admin_token);
					// notify queues that config has changed.
					this.Context.Pricings.NotifyConfigChange();
					return pricing.Id;
				}
				else // update pricing
				{
					Sioux.Info("Updating pricing " + pricing_id);

					pricing = this.Context.Pricings[pricing_id];
					// Updating an unknown id throws; this path never creates a pricing.
					if (pricing == null) throw new ArgumentException("The pricing '" + pricing_id + "' does not exist!", nameof(pricing_id));

					// Each update stamps the local time, the UTC time and a fresh Guid string.
					pricing.SetConfig(xml, null, 0, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());

					this.Context.AuditConfigChanged($"Configuration of {(pricing.IsComplex ? "complex" : "simple")} pricing '{pricing.Id}' ('{pricing.Name}') updated", admin_token);
					// notify queues that config has changed.
					this.Context.Pricings.NotifyConfigChange();
				}
				// The update path returns the caller's id unchanged.
				return pricing_id;
			}
			catch (Exception e)
			{
				throw ReportError("AdminPricingUpdateInfo," + pricing_id, e);
			}
		}

		internal void OutputListPricingsInfo(StringBuilder sb, bool segments, bool dependencies, WmlLanguagePack wmlPack)
		{
			// The awd:pricings element is written even when no pricing exists, so an empty list
			// gives an empty element.
			CrystalAWD.s_builder.WriteLine(sb, "<awd:pricings>", 1);
			foreach (var pricing in this.Context.Pricings.EnumPricings())
			{
				this.OutputPricingInfo(sb, pricing, segments, dependencies, wmlPack);
			}
			CrystalAWD.s_builder.WriteLine(sb, "</awd:pricings>", 1);
		}

		#endregion

		#region Filters

		/// <summary>
		/// Manage user's filters
		/// </summary>
		/// <returns>Xml result string</returns>
		public string AdminFilterList(string session_id)
		{
			// No session check or ReportError wrapping is done here; the session id goes straight
			// to this.Filters. The profile, directory, data source, schedule, certificate, domain
			// and print client methods follow the same pattern with their own handlers.
			return this.Filters.List(session_id);
		}

		/// <summary>
		/// Get the information about a filter
		/// </summary>
		/// <returns>Xml result string</returns>
		public string AdminFilterGetInfo(string session_id, string filter_id)
		{
			return this.Filters.GetInfo(session_id, filter_id);
		}

		/// <summary>
		/// Update a filter
		/// </summary>
		/// <returns>Xml result string</returns>
		/// <remark>If filter_id == '' or null, creates a new one</remark>
		public string AdminFilterUpdateInfo(string session_id, string filter_id, string xml, bool role)
		{
			return this.Filters.UpdateInfo(session_id, filter_id, xml, role);
		}

		/// <summary>
		/// Delete a specific filter
		/// </summary>
		public void AdminFilterDelete(string session_id, string filter_id, bool force)
		{
			this.Filters.Delete(session_id, filter_id, force);
		}

		#endregion


		#region Profiles

		/// <summary>
		/// Manage back-end side of "Gérer les utilisateurs / Modèles de profils"
		/// </summary>
		/// <param name="filter_template">filtre de contexte de la liste</param>
		/// <returns>Xml result string</returns>
		public string AdminProfileList(string session_id, string filter_template)
		{
			return this.Profiles.List(session_id, filter_template);
		}

		/// <summary>
		/// Management of the queue profiles, called from application level.
		/// </summary>
		/// <returns>Xml result string</returns>
		public string AdminProfileGetInfo(string session_id, string profile_id)
		{
			return this.Profiles.GetInfo(session_id, profile_id);
		}

		/// <summary>
		/// Get all needed info for creation of a new profil item
		/// </summary>
		/// <returns>Xml result string</returns>
		public string AdminProfileGetCreateInfo(string session_id, string template_id)
		{
			return this.Profiles.GetCreateInfo(session_id, template_id);
		}

		/// <summary>
		/// Update a profil
		/// </summary>
		public void AdminProfileUpdateInfo(string session_id, string profile_id, string xml)
		{
			this.Profiles.UpdateInfo(session_id, profile_id, xml);
		}

		/// <summary>
		/// Create a new profile
		/// </summary>
		/// <returns>id du nouveau profil</returns>
		public string AdminProfileCreate(string session_id, string xml)
		{
			return this.Profiles.Create(session_id, xml);
		}

		/// <summary>
		/// Delete a previously created profil. The operation is done that way client side for a wanted of genericity.
		/// </summary>
		public void AdminProfileDelete(string session_id, string profile_id, bool force)
		{
			this.Profiles.Delete(session_id, profile_id, force);
		}

		/// <summary>
		/// Acl du profil
		/// </summary>
		/// <param name="session_id">Session demandeur</param>
		/// <param name="context">contexte concerné</param>
		/// <param name="item_id">item concerné</param>
		/// <param name="template_id">Template dont dépend l'item</param>
		/// <param name="includeParents">si true, liste aussi les parents de l'item, sinon, ne liste que l'item</param>
		public string AdminProfileGetAclInfo(string session_id, string context, string item_id, string template_id, bool includeParents)
		{
			return this.Profiles.GetAclInfo(session_id, context, item_id, template_id, includeParents);
		}

		/// <summary>
		/// Met à jour l'ACL d'un item dans un context donné.
		/// </summary>
		/// <param name="sessionId">Session demandeur</param>
		/// <param name="context">contexte concerné</param>
		/// <param name="itemId">item concerné</param>
		/// <param name="templateId">Template dont dépend l'item</param>
		/// <param name="xml">Xml décrivant les container, ainsi que les rights associés</param>
		public void AdminProfileUpdateAclInfo(string sessionId, string context, string itemId, string templateId, string xml)
		{
			this.Profiles.UpdateAclInfo(sessionId, context, itemId, templateId, xml);
		}

		/// <summary>
		/// Affiche les roles et le CR des filtres pour un account donné.
		/// </summary>
		/// <param name="session_id">Session demandeur</param>
		/// <param name="domain">Domain de l'account a debugger</param>
		/// <param name="account">Account à debugger</param>
		public void AdminProfileDebugUserProfile(string session_id, string profile_id, string parent_id, string domain, string account)
		{
			this.Profiles.DebugUserProfile(session_id, profile_id, parent_id, domain, account);
		}

		#endregion



		#region Directories

		public string AdminDirectoryGetCreateInfo(string session_id)
		{
			return this.Directories.GetCreateInfo(session_id);
		}


		public void AdminDirectoryCreate(string session_id, string id, string xml)
		{
			this.Directories.Create(session_id, id, xml);
		}

		public string AdminDirectoryGetInfo(string session_id, string directory)
		{
			return this.Directories.GetInfo(session_id, directory);
		}

		public void AdminDirectoryUpdateInfo(string session_id, string directory, string xml)
		{
			this.Directories.UpdateInfo(session_id, directory, xml);
		}

		public void AdminDirectoryReset(string session_id, string directory)
		{
			this.Directories.Reset(session_id, directory);
		}

		public void AdminDirectoryResetUser(string session_id, string directory, string user)
		{
			this.Directories.ResetUserCache(session_id, directory, user);
		}

		public string AdminDirectoryGetDefault(string session_id)
		{
			return this.Directories.GetDefault(session_id);
		}

		public void AdminDirectorySetDefault(string session_id, string directory)
		{
			this.Directories.SetDefault(session_id, directory);
		}

		public void AdminDirectoryDelete(string session_id, string directory)
		{
			this.Directories.Delete(session_id, directory);
		}

		public string AdminDirectoryListGroups(string session_id, string directory, string login)
		{
			return this.Directories.ListGroups(session_id, directory, login);
		}

		public string AdminDirectoryUserExist(string session_id, string directory, string login, string culture)
		{
			return this.Directories.UserExist(session_id, directory, login, culture);
		}

		public string AdminDirectoryList(string session_id)
		{
			return this.Directories.List(session_id);
		}

		public void AdminDirectoryBreakerKill(string session_id, string directory)
		{
			this.Directories.BreakerKill(session_id, directory);
		}

		public void AdminDirectoryBreakerReconnect(string session_id, string directory)
		{
			this.Directories.BreakerReconnect(session_id, directory);
		}

		public string ScreenMyAccountCards(string session_id)
		{
			return this.Directories.ListCards(session_id);
		}

		/// <summary>
		/// Mark a card as lost or found
		/// </summary>
		/// <param name="action">la carte est perdue ?</param>
		/// <param name="card_id">id complet de la carte</param>
		public void CardAction(string session_id, string action, string card_id)
		{
			try
			{
				// Matching is exact and case-sensitive. A null or unlisted action reaches the
				// default, which throws NotImplementedException, and the catch wraps it with
				// ReportError.
				switch (action)
				{
				case "lost":
					// Each lost/found or lock/unlock action sets one of the two flags and passes
					// null for the other.
					this.Directories.UpdateCard(session_id, card_id, lost: true, locked: null);
					break;
				case "found":
					this.Directories.UpdateCard(session_id, card_id, lost: false, locked: null);
					break;
				case "lock":
					this.Directories.UpdateCard(session_id, card_id, lost: null, locked: true);
					break;
				case "unlock":
					this.Directories.UpdateCard(session_id, card_id, lost: null, locked: false);
					break;
				case "delete":
					this.Directories.DeleteCard(session_id, card_id);
					break;
				default:
					throw new NotImplementedException($"the card action '{action}' is not implemented");
				}
			}
			catch (Exception e)
			{
				throw ReportError($"CrystalDirectory.CardAction,{action},{card_id}", e);
			}
		}

		/// <summary>
		/// Update (change or reset) code of a user
		/// </summary>
		/// <param name="session_id">id sessoin</param>
		/// <param name="codeType">type of code to change</param>
		/// <param name="action">'change' or 'reset'</param>
		/// <param name="user_account">account of user to update</param>
		/// <param name="pin_code">if the code type is 'quickprint', this is the new pin code and must be not null,  otherIf the code type is 'webauth', this is  newPassword and must be null</param>
		/// <param name="previous_code">must be null if we reset, and must be filled otherwise.</param>
		public void CodeAction(string session_id, string codeType, string action, string user_account, string pin_code, string previous_code)
		{
			this.Directories.ChangeOrResetCode(session_id, codeType, action, user_account, pin_code, previous_code);
		}

		#endregion

		#region DataSources

		/// <summary>
		/// Data source management.
		/// </summary>
		/// <param name="session_id">session_id</param>
		/// <returns>xml</returns>
		public string AdminDataSourceList(string session_id)
		{
			return this.DataSources.List(session_id);
		}

		/// <summary>
		/// Data source management
		/// </summary>
		/// <param name="session_id">session_id</param>
		/// <param name="dataSourceId">data source id</param>
		/// <returns>xml</returns>
		public string AdminDataSourceGetInfo(string session_id, string dataSourceId)
		{
			return this.DataSources.GetInfo(session_id, dataSourceId);
		}

		/// <summary>
		/// Get creation parameters for new datasource from web services
		/// </summary>
		/// <param name="session_id">session_id</param>
		/// <returns>xml</returns>
		public string AdminDataSourceGetCreateInfo(string session_id)
		{
			return this.DataSources.GetCreateInfo(session_id);
		}

		/// <summary>
		/// Data source management
		/// </summary>
		/// <param name="session_id">session_id</param>
		/// <param name="id">id of data source to treat corresponding of xml</param>
		/// <param name="xml">xml</param>
		public void AdminDataSourceCreate(string session_id, string id, string xml)
		{
			this.DataSources.Create(session_id, id, xml);
		}

		/// <summary>
		/// Update configuration for a data source
		/// </summary>
		/// <param name="session_id">session_id</param>
		/// <param name="dataSource">data source id</param>
		/// <param name="xml">xml</param>
		public void AdminDataSourceUpdateInfo(string session_id, string dataSource, string xml)
		{
			this.DataSources.UpdateInfo(session_id, dataSource, xml);
		}

		/// <summary>
		/// Data source management
		/// </summary>
		/// <param name="session_id">session_id</param>
		/// <param name="dataSource">data source id</param>
		public void AdminDataSourceDelete(string session_id, string dataSource)
		{
			this.DataSources.Delete(session_id, dataSource);
		}

		#endregion

		#region Schedule

		public string AdminNotificationsScheduleList(string session_id)
		{
			return this.NotificationsSchedules.List(session_id);
		}

		public string AdminNotificationsScheduleGetInfo(string session_id, string scheduleId)
		{
			return this.NotificationsSchedules.GetInfo(session_id, scheduleId);
		}

		public string AdminNotificationsScheduleUpdateInfo(string session_id, string scheduleId, string xml)
		{
			return this.NotificationsSchedules.UpdateInfo(session_id, scheduleId, xml);
		}

		public void AdminNotificationsScheduleDelete(string session_id, string scheduleId)
		{
			this.NotificationsSchedules.Delete(session_id, scheduleId);
		}

		public string AdminNotificationsScheduleExecute(string session_id, string scheduleId, string xml)
		{
			return this.NotificationsSchedules.Execute(session_id, scheduleId, xml);
		}

		#endregion

		#region Administration globale...

		/// <summary>
		/// Return generic admin info
		/// </summary>
		/// <returns>Xml result string</returns>
		public string AdminGeneric(string session_id)
		{
			// This uses GetToken, not CheckSecurityIsAdmin, so no admin check is made before the
			// admin info is built.
			var token = this.GetToken(session_id);

			var sbTemp = s_builder.OpenResponse(null);
			this.OutputSessionInfo(sbTemp, token);
			this.OutputServerInfo(sbTemp, false);
			this.OutputInstanceInfo(sbTemp, token.Instance, token.Culture);
			this.OutputRolesInfo(sbTemp, token);
			this.OutputCostInfo(sbTemp, token.Instance);
			this.Queues.OutputPrintSystemInfo(sbTemp, this.Context.PrintSystem);
			string response = s_builder.CloseResponse(sbTemp);
			return response;
		}


		/// <summary>
		/// Every role check in this class passes true as the third argument.
		/// </summary>
		private bool RolesCheck(Token token, string role)
		{
			return this.Context.Filters.RolesCheck(token, role, true);
		}

		/// <summary>
		/// Token possède-t-il le droit de voir les writers ? 
		/// </summary>
		private bool RolesCanPreview(Token token)
		{
			// Unlike the other role checks, there is no $MAINTENANCE bypass here. Preview needs an
			// admin token, the admin-allow-preview security setting (false when absent) and
			// $ROLE_PREVIEW.
			if (!token.IsAdmin) return false;
			if (!this.Context.ConfigSecurity.GetBoolean("admin-allow-preview", false)) return false;
			return this.RolesCheck(token, "$ROLE_PREVIEW");
		}

		private bool RolesIsAdminSystem(Token token)
		{
			// Non-admin tokens are always refused. A token from the $MAINTENANCE domain is
			// accepted without a role lookup, and other admins need the named role.
			if (!token.IsAdmin) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_ADMINSYSTEM");
		}

		private bool RolesIsAdminCost(Token token)
		{
			if (!token.IsAdmin) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_ADMINCOST");
		}

		private bool RolesIsAdminUsers(Token token)
		{
			if (!token.IsAdmin) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_ADMINUSERS");
		}

		private bool RolesIsManagePMV(Token token)
		{
			if (!token.IsAdmin) return false;
			// The Bank readiness check runs before the $MAINTENANCE bypass, so even a maintenance
			// session gets false while the bank is not ready.
			if (!this.Context.Bank.IsReady) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_MANAGEPMV");
		}

		private bool RolesIsAdminPMV(Token token)
		{
			if (!token.IsAdmin) return false;
			if (!this.Context.Bank.IsReady) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_ADMINPMV");
		}

		private bool RolesIsAdminQueues(Token token)
		{
			if (!token.IsAdmin) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_ADMINQUEUES");
		}

		private bool RolesIsManageQueues(Token token)
		{
			if (!token.IsAdmin) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_MANAGEQUEUES");
		}

		private bool RolesIsAdminStats(Token token)
		{
			if (!token.IsAdmin) return false;
			// The order is the same as in the PMV checks. While Statistics is not ready this
			// returns false for every token, including $MAINTENANCE ones.
			if (!this.Context.Statistics.IsReady) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_STATS");
		}

		private bool RolesIsAdminArchives(Token token)
		{
			if (!token.IsAdmin) return false;
			if (!this.Context.Statistics.IsReady) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;

			return this.RolesCheck(token, "$ROLE_ARCHIVES");
		}

		public bool RolesIsAdminVisualisationUserPrivacy(Token token)
		{
			if (!token.IsAdmin) return false;
			if (!this.Context.Statistics.IsReady) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "$ROLE_VIEW_USERPRIVACY");
		}

		public bool RolesIsAdminSkyprint(Token token)
		{
			if (!token.IsAdmin) return false;
			if (!this.Context.Statistics.IsReady) return false;
			if ("$MAINTENANCE".Equals(token.Domain)) return true;
			return this.RolesCheck(token, "ROLE_SKYPRINT");
		}

		#endregion

		#region WWW Markup Language messages (labels)...

		/// <summary>
		/// Query for a specific language pack
		/// </summary>
		/// <returns>XML representation of the specific language pack</returns>
		public string WMLLoad(string session_id, string appli_code, string lang_code)
		{
			try
			{
				// Null and empty both throw ArgumentNullException. session_id is not used by this
				// method.
				if (string.IsNullOrEmpty(lang_code)) throw new ArgumentNullException(nameof(lang_code));
				if (string.IsNullOrEmpty(appli_code)) throw new ArgumentNullException(nameof(appli_code));
				// "keys" is refused whatever its case, because the comparison is made on the
				// upper-cased code.
				if (lang_code.ToUpper() == "KEYS") throw new ArgumentException("Invalid lang_code 'keys'!", nameof(lang_code));

				var wml = WmlMessages.GetResolver(appli_code).GetLanguagePack(lang_code, false);
				if (wml == null) throw new ArgumentException("Invalid application or language code: " + appli_code + "/" + lang_code, nameof(appli_code));

				// Refresh is called on every load, before the pack is serialized.
				wml.Refresh();
				return wml.GetXmlAsString('/', false);
			}
			catch (Exception e)
			{
				throw ReportError("WMLLoad," + appli_code + "," + lang_code, e);
			}
		}

		/// <summary>
		/// Query for all possible languages codes for a specific application
		/// </summary>
		public string WMLLoadKeys(string session_id, string appli_code)
		{
			try
			{
				if (string.IsNullOrEmpty(appli_code)) throw new ArgumentNullException(nameof(appli_code));
				var resolver = WmlMessages.GetResolver(appli_code);
				// An application code with no resolver throws ArgumentException.
				if (resolver == null) throw new ArgumentException("The application code '" + appli_code + "' is invalid", nameof(appli_code));

				return resolver.GetLanguagesCodesAsXml();
			}
			catch (Exception e)
			{
				throw ReportError("WMLLoadKeys," + appli_code, e);
			}
		}

		public void WMLRefresh(string session_id)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				// This calls Filters.CheckRole directly rather than RolesIsAdminSystem, so a
				// $MAINTENANCE token gets no bypass. Only $ROLE_ADMINSYSTEM or the SYSTEMAUTH
				// authority gets past this check.
				if (!this.Context.Filters.CheckRole(token, "$ROLE_ADMINSYSTEM") && token.AuthorityId != "SYSTEMAUTH")
				{
					var package = WmlMessages.CurrentApplication.GetLanguagePack(token?.Culture, false);
					if (Sioux.IsInfo) Sioux.Info($"User: '{token.FullName}' does not have the role: '$ROLE_ADMINSYSTEM' or '$ROLE_ADMINSYSTEM' in order to access: '$WMLRefresh'.");
					// The refusal text is taken from the caller's own language pack.
					throw new InvalidOperationException(package.GetMessage("security/access/denied"));
				}

				this.Context.WmlInit();
			}
			catch (Exception e)
			{
				throw ReportError("WMLRefresh", e);
			}
		}

		#endregion

		#region SIOUX...

		public void SiouxDebug(string msg, string remoteHost)
		{
			// These relay methods take no session id. The message and the caller-supplied host are
			// logged as given, and only when that log level is enabled.
			if (Sioux.IsDebug) Sioux.Debug($"[LOG] Received from '{remoteHost}' : {msg}");
		}

		public void SiouxVerbose(string msg, string remoteHost)
		{
			if (Sioux.IsVerbose) Sioux.Verbose($"[LOG] Received from '{remoteHost}' : {msg}");
		}

		public void SiouxInfo(string msg, string remoteHost)
		{
			if (Sioux.IsInfo) Sioux.Info($"[LOG] Received from '{remoteHost}' : {msg}");
		}

		public void SiouxWarning(string msg, string remoteHost)
		{
			if (Sioux.IsWarning) Sioux.Warning($"[LOG] Received from '{remoteHost}' : {msg}");
		}

		public void SiouxError(string msg, string remoteHost)
		{
			if (Sioux.IsError) Sioux.Error($"[LOG] Received from '{remoteHost}' : {msg}");
		}

		public void SiouxFatal(string msg, string remoteHost)
		{
			if (Sioux.IsFatal) Sioux.Fatal($"[LOG] Received from '{remoteHost}' : {msg}");
		}

		public void SiouxAudit(string msg, bool error, string remoteHost)
		{
			// The error flag is passed through to the audit entry unchanged.
			if (Sioux.IsAudit) Sioux.Audit($"[LOG] Audit received from '{remoteHost}' : {msg}", error);
		}

		#endregion

		#region MRTG...

		public long MRTGGetValue(string name)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));

			// Names match case-insensitively. An unknown name returns 0, which a poller cannot
			// tell apart from a counter that really is zero. A counter that is null also reports
			// 0.
			switch (name.ToUpper())
			{
			case "JOBS":
				return this.Context.JobCount;
			case "STATIONS":
				return this.Context.StationCount;
			case "DOCSSPOOLED":
				return this.Context.PerfCounters.StatsDocsSpooled?.Level ?? 0;
			case "DOCSPRINTED":
				return this.Context.PerfCounters.StatsDocsPrinted?.Level ?? 0;
			case "DOCSDELETED":
				return this.Context.PerfCounters.StatsDocsDeleted?.Level ?? 0;
			case "PAGESSPOOLED":
				return this.Context.PerfCounters.StatsPagesSpooled?.Level ?? 0;
			case "PAGESPRINTED":
				return this.Context.PerfCounters.StatsPagesPrinted?.Level ?? 0;
			case "PAGESDELETED":
				return this.Context.PerfCounters.StatsPagesDeleted?.Level ?? 0;
			case "TOKENS":
				return this.Context.Authentication.TokenCount;
			case "MEMORY":
				return AWDSpoolMonitor.ServiceUsedMemory;
			case "UPTIME":
				// The cast truncates uptime to whole seconds, so 59.9 seconds reports 59.
				return (long)this.Context.ServiceUptime.TotalSeconds;
			case "SQLQUERIES":
				return this.Context.PerfCounters.StatsServerSQLQueries?.Level ?? 0;
			case "FREEMEMORY":
				return this.Context.PerfCounters.StatsFreeMemory?.Level ?? 0;
			case "LOADAVERAGE":
				// The level is divided by 100 with integer division, so a stored level of 257
				// reports 2 and any level below 100 reports 0.
				return (this.Context.PerfCounters.StatsLoadAverage?.Level ?? 0) / 100;
			// Any other name, including a misspelt one, returns 0 instead of throwing.
			default:
				return 0;
			}
		}

		public string MRTGGetUptime()
		{
			return this.Context.ServiceUptime.FormatDuration();
		}

		#endregion

		#region PayBox...
		/// <summary>
		/// The session, server, instance, account and cost blocks are written first. BeginTrans
		/// then appends to the same open builder, so it has to run before CloseResponse.
		/// </summary>
		public string PayBoxStartTrans(string session_id, int amount, string email, string httpServerName, string account, string webInstance, string serverId, string firstName, string lastName, string address, string city, string postalCode, string countryCode)
		{
			try
			{
				var token = this.GetToken(session_id);

				var package = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				StringBuilder sbTemp = s_builder.OpenResponse(null);
				this.OutputSessionInfo(sbTemp, token);
				this.OutputServerInfo(sbTemp, false);
				this.OutputInstanceInfo(sbTemp, token.Instance, token.Culture);
				this.OutputUserAccounts(sbTemp, token, true, package);
				this.OutputCostInfo(sbTemp, token.Instance);

				this.Context.PayBox.BeginTrans(sbTemp, token, amount, email, httpServerName, account, webInstance, serverId, firstName, lastName, address, city, postalCode, countryCode);

				string response = s_builder.CloseResponse(sbTemp);
				return response;
			}
			catch (Exception e)
			{
				// The error context includes the session id, amount, e-mail, server name, account,
				// web instance and server id.
				throw ReportError($"PayBoxStartTrans,{session_id},{amount},{email},{httpServerName},{account},{webInstance},{serverId}", e);
			}
		}

		/// <summary>
		/// args appears only in the error context; the response holds no PayBox-specific content.
		/// PayBoxAcceptedTrans follows the same pattern.
		/// </summary>
		public string PayBoxQueuedTrans(string session_id, string args)
		{
			try
			{
				var token = this.GetToken(session_id);

				var package = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sbTemp = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sbTemp, token);
				this.OutputServerInfo(sbTemp, false);
				this.OutputInstanceInfo(sbTemp, token.Instance, token.Culture);
				this.OutputUserAccounts(sbTemp, token, true, package);
				string response = s_builder.CloseResponse(sbTemp);
				return response;
			}
			catch (Exception e)
			{
				throw ReportError("PayBoxQueuedTrans," + session_id + "," + args, e);
			}
		}

		public string PayBoxCanceledTrans(string session_id, string args)
		{
			try
			{
				var token = this.GetToken(session_id);

				var package = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sbTemp = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sbTemp, token);
				this.OutputServerInfo(sbTemp, false);
				this.OutputInstanceInfo(sbTemp, token.Instance, token.Culture);
				this.OutputUserAccounts(sbTemp, token, true, package);
				// The PayBox output is appended after the account block, inside the still-open
				// response.
				this.Context.PayBox.PayBoxCanceledTrans(args, sbTemp);
				string response = s_builder.CloseResponse(sbTemp);
				return response;
			}
			catch (Exception e)
			{
				throw ReportError("PayBoxCanceledTrans," + session_id + "," + args, e);
			}
		}

		public string PayBoxRefusedTrans(string session_id, string args)
		{
			try
			{
				var token = this.GetToken(session_id);

				WmlLanguagePack package = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sbTemp = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sbTemp, token);
				this.OutputServerInfo(sbTemp, false);
				this.OutputInstanceInfo(sbTemp, token.Instance, token.Culture);
				this.OutputUserAccounts(sbTemp, token, true, package);
				this.Context.PayBox.PayBoxRefusedTrans(args, sbTemp);
				string response = s_builder.CloseResponse(sbTemp);
				return response;
			}
			catch (Exception e)
			{
				throw ReportError("PayBoxRefusedTrans," + session_id + "," + args, e);
			}
		}

		public string PayBoxAcceptedTrans(string session_id, string args)
		{
			try
			{
				var token = this.GetToken(session_id);

				var package = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sbTemp = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sbTemp, token);
				this.OutputServerInfo(sbTemp, false);
				this.OutputInstanceInfo(sbTemp, token.Instance, token.Culture);
				this.OutputUserAccounts(sbTemp, token, true, package);
				string response = s_builder.CloseResponse(sbTemp);
				return response;
			}
			catch (Exception e)
			{
				throw ReportError("PayBoxAcceptedTrans," + session_id + "," + args, e);
			}
		}

		/// <summary>
		/// This takes no session. serverIp and the raw args go to PayBox.PayBoxIPN, and on failure
		/// the full args text goes into the error context.
		/// </summary>
		public void PayBoxIPN(string serverIp, string args)
		{
			try
			{
				if (Sioux.IsDebug) Sioux.Debug("PayBoxIPN(" + serverIp + ",...)");

				this.Context.PayBox.PayBoxIPN(serverIp, args);
			}
			catch (Exception e)
			{
				throw ReportError("PayBoxIPN," + serverIp + "," + args, e);
			}
		}

		#endregion
		public void RegenerateClientCertificate(string session_id, string certificate_id)
		{
			try
			{
				// The admin check is the only step before certificate_id is passed to the server.
				var admin_token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				this.Context.Server.RegenerateClientCertificate(certificate_id);
			}
			catch (Exception e)
			{
				throw ReportError("RegenerateClientCertificate," + session_id + "," + certificate_id, e);
			}
		}

		public void RegenerateDomainCertificate(string session_id)
		{
			try
			{
				var admin_token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				// Only a MasterServer can regenerate the domain certificate. Any other server
				// throws InvalidOperationException, which is reported through ReportError.
				if (this.Context.Server is MasterServer master)
				{
					master.RegenerateDomainCertificate();
				}
				else
				{
					// Calling this on a non-master server always fails. Nothing is regenerated.
					throw new InvalidOperationException("Regeneration of the domain certificate can only be done on the Master of the domain");
				}
			}
			catch (Exception e)
			{
				throw ReportError("RegenerateDomainCertificate," + session_id, e);
			}
		}

		#region Gestion du certificat SSL du serveur DSP..

		public string AdminDspServerGetInfo(string session_id)
		{
			return this.WebServer.GetInfo(session_id);
		}

		/// <summary>
		/// Delete an existing certificate for the dsp server
		/// </summary>
		/// <param name="session_id">Id of admin session</param>
		/// <param name="certificateId">Id of the certificate to be deleted</param>
		public void AdminDspServerDeleteCertificate(string session_id, string certificateId)
		{
			this.WebServer.DeleteCertificate(session_id, certificateId);
		}

		public void AdminDspServerUseCertificateForServer(string session_id, string certificateId)
		{
			this.WebServer.UseCertificateForDspServer(session_id, certificateId);
		}

		public void AdminDspServerCreateCertificate(string session_id, string xml)
		{
			this.WebServer.CreateCertificate(session_id, xml);
		}

		public byte[] AdminDspServerExportCertificate(string session_id, string certificateId)
		{
			return this.WebServer.ExportCertificate(session_id, certificateId);
		}

		public byte[] AdminDspServerExportCsr(string session_id, string certificateId)
		{
			return this.WebServer.ExportCsr(session_id, certificateId);
		}

		public string AdminDspServerCompleteCertificate(string session_id, string certificateId, string b64Cert)
		{
			return this.WebServer.CompleteCertificate(session_id, certificateId, b64Cert);
		}

		public string AdminDspServerImportCertificate(string session_id, string json)
		{
			return this.WebServer.ImportCertificate(session_id, json);
		}

		#endregion

		#region Gestion du domaine ..

		public string AdminDomainGetInfo(string session_id)
		{
			return this.Domain.GetInfo(session_id);
		}

		public void AdminDomainSetConfig(string session_id, string xml)
		{
			this.Domain.SetConfig(session_id, xml);
		}

		/// <summary>
		/// Créer un serveur maître dans un domaine qui n'est pas encore configuré en tant que domain slave ou master
		/// </summary>
		/// <param name="session_id">Session ID passé par le master</param>
		/// <param name="xml">détails de l'opération à faire. Contient la clé du domaine, le nom du nouveau serveur, et du premier slave</param>
		/// <returns>Configuraiton du serveur maître, retourné en clair.</returns>
		public string AdminDomainCreateMaster(string session_id, string xml)
		{
			return this.Domain.AdminDomainCreateMaster(session_id, xml);
		}

		/// <summary>
		/// Après avoir reçu une demande ADMIN_DOMAIN_JOIN en provenace d'un autre serveur, le slave contacte le master pour demander de se joindre au domaine
		/// </summary>
		/// <param name="session_id">Session</param>
		/// <param name="xml">Informations envoyées par le master à propos de l'opération qu'il a validé</param>
		/// <returns>XML de retour validant le change maître/slave</returns>
		public string AdminDomainRequestSlaveToJoin(string session_id, string xml)
		{
			return this.Domain.AdminDomainRequestSlaveToJoin(session_id, xml);
		}

		public string AdminDomainJoinAsSlave(string session_id, string xml)
		{
			return this.Domain.AdminDomainJoinAsSlave(session_id, xml);
		}

		public string AdminDomainForceSlaveSynchro(string session_id, string server_id)
		{
			return this.Domain.ForceSlaveSynchro(session_id, server_id);
		}

		public string AdminDomainRemoveSlave(string session_id, string server_id)
		{
			return this.Domain.RemoveSlaveFromDomain(session_id, server_id);
		}

		#endregion

		#region Définitions des printclient..

		public string AdminPrintClientsGetInfo(string session_id, string printClient)
		{
			return this.PrintClients.GetInfo(session_id, printClient);
		}

		public void AdminPrintClientsUpdateInfo(string session_id, string printClient, string xml)
		{
			this.PrintClients.UpdateInfo(session_id, printClient, xml);
		}

		#endregion

		#endregion
	}

	#endregion
}
