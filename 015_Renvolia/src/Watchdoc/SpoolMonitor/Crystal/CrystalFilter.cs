/*
 * Builds XML responses that describe filters and roles for admin clients, and updates or deletes
 * those filters. Each public method taking a session id first gets a token from
 * CheckSecurityIsAdmin, then either calls the token overload or does the work itself. Every public
 * method passes any exception to CrystalAWD.ReportError and throws what that returns. A response
 * is opened with OpenResponse, filled with session, server, role and license sections followed by
 * the filter data, and closed with CloseResponse. Delete finds the filter by id, or by GUID as a
 * fallback, and refuses if anything uses it unless forced. It then removes the filter from the
 * manager and from the configuration XML, saves, audits and notifies, in that order.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Filters;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	public class CrystalFilter
	{

		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalFilter");
		/// <summary>
		/// Reuses CrystalAWD's writer, so filter output matches the formatting and namespace of the
		/// rest of the response.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		public WatchdocContext Context { get; }

		private CrystalAWD Crystal { get; }

		/// <summary>
		/// Context is read from crystal, so a null crystal throws NullReferenceException here.
		/// </summary>
		public CrystalFilter(CrystalAWD crystal)
		{
			this.Context = crystal.Context;
			this.Crystal = crystal;
		}

		/// <summary>
		/// This overload does no security check of its own; the session-id overload checks admin
		/// rights before calling it. All output flags are true, so system filters, roles, rules,
		/// extended attributes and the isused flag are all included.
		/// </summary>
		public string List(Token token)
		{
			if (Sioux.IsInfo) Sioux.Info($"CrystalFilter.List() by {token}");

			try
			{
				var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				var sb = s_builder.OpenResponse(null);
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputRolesInfo(sb, token);
				Crystal.OutputLicenseInfo(sb, false);
				OutputListFiltersInfo(sb, true, true, true, true, true, wmlPack, true);
				return s_builder.CloseResponse(sb);
			}
			catch (Exception e)
			{
				// When called through the session-id overload, the exception thrown here is caught
				// again there, so ReportError runs once at each level.
				throw CrystalAWD.ReportError("CrystalFilter.List", e);
			}

		}

		public string List(string sessionId)
		{
			try
			{
				// Listing requires admin rights for all product families.
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				return this.List(token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalFilter.List", e);
			}
		}

		public string GetInfo(string sessionId, string filterId)
		{
			try
			{
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalFilter.GetInfo({filterId}) by {token}");

				var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				var sb = s_builder.OpenResponse(null);
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputRolesInfo(sb, token);
				Crystal.OutputLicenseInfo(sb, false);
				// A null or empty id gives a bare <filter/> element with no dependencies or
				// summary; the directory list is still appended below.
				if (string.IsNullOrEmpty(filterId))
				{
					sb.Append("<filter/>");
				}
				else
				{
					var filter = Context.Filters.GetFilter(filterId, false);
					if (filter == null) throw new ArgumentException($"The filter '{filterId}' is unknown", nameof(filterId));

					var xml = filter.GetConfig();
					if (xml == null) throw new SiouxConfigurationException($"Failed to get the configuration of filter {filterId}");

					// The filter's raw configuration XML comes first, followed by its dependencies
					// and then its awd:filter summary.
					sb.Append(xml.OuterXml);
					// Of the six usage lists, only queues, groups, PMV codes and profiles are
					// written below. Ids that no longer resolve to an object are skipped.
					var isUsed = Context.Filters.IsCurrentlyUsed(filterId,
						out var usedByQueues,
						out var usedByGroups,
						out var usedByInstances,
						out var usedByPmvCodes,
						out var usedByProfiles,
						out var usedByFilters);
					if (isUsed)
					{
						s_builder.WriteLine(sb, "<awd:dependencies>", 1);
						foreach (var queue in usedByQueues)
						{
							var q = Context.GetQueue(queue);
							if (q != null)
							{
								Crystal.Queues.OutputQueueInfo(sb, q, true, false, null, wmlPack, CrystalQueueDetails.All);
							}
						}
						foreach (var group in usedByGroups)
						{
							var g = Context.GetGroup(group);
							if (g != null)
							{
								Crystal.Queues.OutputQueueGroupInfo(sb, g, false, wmlPack);
							}
						}
						foreach (var pmvCode in usedByPmvCodes)
						{
							var pmv = Context.Quotas.GetPmvCode(pmvCode);
							if (!(pmv is null))
							{
								Crystal.OutputPmvCodeInfo(sb, pmv, false, wmlPack);
							}
						}
						foreach (var profile in usedByProfiles)
						{
							var prof = Context.Profiles.GetProfile(profile);
							if (prof != null)
							{
								Crystal.Profiles.OutputProfileInfo(sb, prof, false);
							}
						}
						s_builder.WriteLine(sb, "</awd:dependencies>", 1);
					}
					OutputFilterInfo(sb, filter, true, true, wmlPack, true);
				}
				// Written in both branches, after any filter data.
				Crystal.Directories.OutputListDirectoriesInfo(sb, false);
				return s_builder.CloseResponse(sb);
			}
			catch (Exception e)
			{
				// The filter id is added to the error context so a failure can be traced to a
				// specific filter.
				throw CrystalAWD.ReportError("CrystalFilter.GetInfo," + filterId, e);
			}
		}

		/// <summary>
		/// Role updates require both the Base and Quota product families, while plain filters need
		/// only Base. The update itself and its returned string come from
		/// Context.Filters.UpdateInfo.
		/// </summary>
		public string UpdateInfo(Token token, string filterId, string xml, bool role)
		{
			// A null xml fails before anything is logged or checked.
			Contract.NotNull(xml, nameof(xml));

			if (Sioux.IsInfo) Sioux.Info($"CrystalFilter.UpdateInfo({filterId},...,{role}) by {token}");

			try
			{
				Context.CheckProductFamily(role ? CrystalProducts.Base | CrystalProducts.Quota : CrystalProducts.Base);
				return Context.Filters.UpdateInfo(token, filterId, xml, role);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalFilter.UpdateInfo,{filterId},...,{role}", e);
			}
		}

		public string UpdateInfo(string sessionId, string filterId, string xml, bool role)
		{
			Contract.NotNull(xml, nameof(xml));
			try
			{
				// Asks for the same product families that the token overload then checks again
				// through CheckProductFamily.
				var token = Crystal.CheckSecurityIsAdmin(sessionId, role ? CrystalProducts.Base | CrystalProducts.Quota : CrystalProducts.Base);
				return this.UpdateInfo(token, filterId, xml, role);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalFilter.UpdateInfo,{filterId},...,{role}", e);
			}
		}

		public void Delete(string sessionId, string filterId, bool force)
		{
			try
			{
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalFilter.Delete({0},{1}) by {2}", filterId, force, token));

				// The id is rejected if blank, then trimmed and checked as a valid XML id. Ids
				// starting with "$" name system filters or roles and can never be deleted.
				if (string.IsNullOrWhiteSpace(filterId)) throw new ArgumentNullException(nameof(filterId));
				filterId = filterId.Trim();
				KTL.CheckIsValidXmlId(filterId);
				if (filterId.StartsWith("$", StringComparison.Ordinal)) throw new InvalidOperationException("You cannot delete a system filter or system role '" + filterId + "'");

				// The first lookup treats the value as a filter id.
				var node = Config.SelectSingleNode(Context.Filters.GetXPathFromId(filterId));

				// GUIDs will be deleted with their ID
				if (node == null && !filterId.StartsWith("FLT_", StringComparison.OrdinalIgnoreCase) && !filterId.StartsWith("ROLE_", StringComparison.OrdinalIgnoreCase))
				{
					// GUID fallback, tried only when the id lookup failed and the value doesn't
					// start with FLT_ or ROLE_ (any case). On a match, filterId is replaced by the
					// node's id attribute, e.g. FLT_COLOR, so the dependency check, removal, audit
					// and error messages all use the real id.
					node = Config.SelectSingleNode(Context.Filters.GetXPathFromGuid(filterId));
					if (node != null)
					{
						var id = KTL.GetAttribute(node, "id");
						if (string.IsNullOrWhiteSpace(id))
						{
							throw new InvalidOperationException("Malformed filter for GUID '" + filterId + "': attribute 'id' is missing");
						}
						filterId = id.Trim();
					}
				}

				// Neither the id nor the GUID lookup found a node.
				if (node == null)
				{
					throw new ArgumentException("The filter '" + filterId + "' is unknown", nameof(filterId));
				}

				// force skips the usage check entirely. Otherwise the categories are checked in a
				// fixed order and the first non-empty one throws. At most 20 ids are listed, so 25
				// queues show the first 20 names followed by ", ...".
				if (!force && Context.Filters.IsCurrentlyUsed(filterId,
					out var usedByQueues,
					out var usedByGroups,
					out var usedByInstances,
					out var usedByPmvCodes,
					out var usedByProfiles,
					out var usedByFilters))
				{
					if (usedByQueues.Count > 0)
					{
						throw new InvalidOperationException("Cannot delete filter '" + filterId + "' because it is currently used by the following queue(s): " + string.Join(", ", usedByQueues.Take(20)) + (usedByQueues.Count > 20 ? ", ..." : String.Empty));
					}
					if (usedByGroups.Count > 0)
					{
						throw new InvalidOperationException("Cannot delete filter '" + filterId + "' because it is currently used by the following queue group(s): " + string.Join(", ", usedByGroups.Take(20)) + (usedByGroups.Count > 20 ? ", ..." : String.Empty));
					}
					if (usedByInstances.Count > 0)
					{
						throw new InvalidOperationException("Cannot delete filter '" + filterId + "' because it is currently used by the following instances(s): " + string.Join(", ", usedByInstances.Take(20)) + (usedByInstances.Count > 20 ? ", ..." : String.Empty));
					}
					if (usedByPmvCodes.Count > 0)
					{
						throw new InvalidOperationException("Cannot delete filter '" + filterId + "' because it is currently used by the following pmv-code(s): " + string.Join(", ", usedByPmvCodes.Take(20)) + (usedByPmvCodes.Count > 20 ? ", ..." : String.Empty));
					}
					if (usedByProfiles.Count > 0)
					{
						throw new InvalidOperationException("Cannot delete filter '" + filterId + "' because it is currently used by the following ACL profile(s): " + string.Join(", ", usedByProfiles.Take(20)) + (usedByProfiles.Count > 20 ? ", ..." : String.Empty));
					}
					if (usedByFilters.Count > 0)
					{
						throw new InvalidOperationException("Cannot delete filter '" + filterId + "' because it is currently used by the following filter(s) or role(s): " + string.Join(", ", usedByFilters.Take(20)) + (usedByFilters.Count > 20 ? ", ..." : String.Empty));
					}
				}

				// The filter is removed from the in-memory manager before its XML node. The node
				// is removed while holding a lock on its parent, which serialises this with any
				// other code that locks the same parent node.
				Context.Filters.RemoveFilter(filterId);
				lock (node.ParentNode)
				{
					node.ParentNode.RemoveChild(node);
				}
				// The configuration is saved before the change is audited and before listeners are
				// notified, so anything reacting to the notification sees the saved state.
				Config.Save();

				Context.AuditConfigChanged("Filter '" + filterId + "' was deleted", token);

				Context.Filters.NotifyConfigChange();
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalFilter.Delete,{filterId},{force}", e);
			}
		}

		/// <summary>
		/// rules decides whether the element holds rule children or is self-closing. extended adds
		/// the descriptive and item-metadata attributes, and isused is written only when
		/// computeIsUsed is also set. Roles are marked isuser even if their type is not user.
		/// </summary>
		private void OutputFilterInfo(StringBuilder sb, Filter filter, bool rules, bool extended, WmlLanguagePack wmlPack, bool computeIsUsed = false)
		{
			s_builder.Write(sb, "<awd:filter", 2)
				.WriteAttribute(sb, "id", filter.Id)
				.WriteAttribute(sb, "name", filter.GetLocalizedName(wmlPack));
			if (extended)
			{
				s_builder.WriteAttribute(sb, "description", filter.GetLocalizedDescription(wmlPack))
				.WriteAttribute(sb, "tag", filter.Tag)
				.WriteAttribute(sb, "type", filter.Type.ToString().ToLowerInvariant())
				.WriteAttribute(sb, "issystem", filter.IsSystem)
				.WriteAttribute(sb, "isrole", filter.IsRole)
				.WriteAttribute(sb, "isuser", filter.IsRole || filter.IsUserType)
				.WriteAttribute(sb, "isstation", filter.IsStationType)
				.WriteAttribute(sb, "isjob", filter.IsJobType)
				.WriteAttribute(sb, "isqueue", filter.IsQueueType)
				.WriteAttribute(sb, "isgeneric", filter.IsGenericType);
				if (computeIsUsed)
				{
					s_builder.WriteAttribute(sb, "isused", filter.IsUsed);
				}
				s_builder.WriteAttribute(sb, "item-guid", filter.ItemGUID);
				s_builder.WriteAttribute(sb, "item-version", filter.ItemVersion);
				s_builder.WriteAttributeOptional(sb, "item-modified", filter.ItemLastModified);
				s_builder.WriteAttributeOptional(sb, "item-modified-utc", filter.ItemLastModifiedUtc);
				s_builder.WriteAttributeOptional(sb, "item-etag", filter.ItemEtag);
				s_builder.WriteAttributeOptional(sb, "item-owner", filter.ItemOwner);
				// global appears only for filters whose scope is not local; weight appears only on
				// roles, and stats-hidden only when it is true.
				if (!filter.ItemScopeIsLocal)
				{
					s_builder.WriteAttribute(sb, "global", true);
				}
				if (filter.IsRole)
				{
					s_builder.WriteAttribute(sb, "weight", filter.Weight);
					if (filter.HiddenFromStatistics)
					{
						s_builder.WriteAttribute(sb, "stats-hidden", true);
					}
				}
			}

			if (rules)
			{
				// Each rule becomes a self-closing awd:rule element at indent 3. The action is its
				// enum name as is, while yes, no and type go through the lowercase literal
				// mappers.
				s_builder.WriteLine(sb, ">");
				foreach (var rule in filter.Rules)
				{
					s_builder.Write(sb, "<awd:rule", 3)
						.WriteAttribute(sb, "action", rule.Action.ToString())
						.WriteAttribute(sb, "param", rule.Param)
						.WriteAttribute(sb, "yes", GetFilterTypeLiteral(rule.Yes))
						.WriteAttribute(sb, "no", GetFilterTypeLiteral(rule.No))
						.WriteAttribute(sb, "type", GetRuleTypeLiteral(rule.Type))
						.WriteLine(sb, "/>");
				}
				s_builder.WriteLine(sb, "</awd:filter>", 2);
			}
			else
			{
				s_builder.WriteLine(sb, "/>");
			}
		}

		/// <summary>
		/// Unlisted enum values fall back to their lowercased name, so any value still produces a
		/// literal.
		/// </summary>
		private static string GetFilterTypeLiteral(FilterType x)
		{
			switch (x)
			{
				case FilterType.Continue: return "continue";
				case FilterType.Accept: return "accept";
				case FilterType.Reject: return "reject";
				case FilterType.Invalid: return "invalid";
				default: return x.ToString().ToLowerInvariant();
			}
		}

		private static string GetRuleTypeLiteral(RuleType x)
		{
			switch (x)
			{
				case RuleType.User: return "user";
				case RuleType.Station: return "station";
				case RuleType.Job: return "job";
				case RuleType.Queue: return "queue";
				case RuleType.Generic: return "generic";
				default: return x.ToString().ToLowerInvariant();
			}
		}

		/// <summary>
		/// Built-in system filters exist only as "$"-prefixed ids, so every attribute is derived
		/// from the id. Substring(1) drops the first character to form the message keys, e.g.
		/// "$ISCOLOR" gives "filters/ISCOLOR-name" and "filters/ISCOLOR-desc". Type is always
		/// accept, isstation and isqueue are always false, and the other category flags come from
		/// fixed id lists.
		/// </summary>
		private void OutputSystemFilterInfo(StringBuilder sb, string filter, WmlLanguagePack wmlPack)
		{
			s_builder.Write(sb, "<awd:filter", 2)
				.WriteAttribute(sb, "id", filter)
				.WriteAttribute(sb, "name", wmlPack.GetMessage("filters/" + filter.Substring(1) + "-name"))
				.WriteAttribute(sb, "description", wmlPack.GetMessage("filters/" + filter.Substring(1) + "-desc"))
				.WriteAttribute(sb, "type", "accept")
				.WriteAttribute(sb, "issystem", true)
				.WriteAttribute(sb, "isrole", filter.StartsWith("$ROLE_", StringComparison.Ordinal))
				.WriteAttribute(sb, "isuser", filter == "$ISANONYMOUS" || filter == "$ISUSER" || filter == "$ISADMIN" || filter == "$USERHASCARD" || filter == "$USERHASNOCARD")
				.WriteAttribute(sb, "isstation", false)
				.WriteAttribute(sb, "isqueue", false)
				.WriteAttribute(sb, "isjob", filter == "$ISCOLOR" || filter == "$ISBLACKWHITE" || filter == "$ISCOLORMAIL" || filter == "$ISDUPLEX" || filter == "$COULDBEDUPLEX" || filter == "$ISLARGE" || filter == "$ISPRINT" || filter == "$ISCOPY" || filter == "$ISSCAN" || filter == "$ISFAX")
				.WriteAttribute(sb, "isgeneric", filter == "$YES" || filter == "$NO" || filter == "$ISWEEKDAY" || filter == "$ISWEEKEND" || filter == "$ISDAY" || filter == "$ISNIGHT")
				.WriteLine(sb, "/>");
		}

		/// <summary>
		/// The built-in system filter ids are written only when filters is true. Configured system
		/// filters depend on system, and configured roles depend on roles. Every other configured
		/// filter is written whatever the flags say.
		/// </summary>
		public void OutputListFiltersInfo(StringBuilder sb, bool system, bool roles, bool filters, bool rules, bool extended, WmlLanguagePack wmlPack, bool computeIsUsed = false)
		{
			s_builder.WriteLine(sb, "<awd:filters>", 1);
			if (filters)
			{
				foreach (var filter in FilterManager.SystemFilters)
				{
					OutputSystemFilterInfo(sb, filter, wmlPack);
				}
			}
			foreach (var filter in Context.Filters.EnumFilters())
			{
				if (filter.IsSystem)
				{
					if (system)
					{
						OutputFilterInfo(sb, filter, rules, extended, wmlPack, computeIsUsed);
					}
				}
				else if (filter.IsRole)
				{
					if (roles)
					{
						OutputFilterInfo(sb, filter, rules, extended, wmlPack, computeIsUsed);
					}
				}
				else
				{
					OutputFilterInfo(sb, filter, rules, extended, wmlPack, computeIsUsed);
				}
			}
			s_builder.WriteLine(sb, "</awd:filters>", 1);
		}
	}
}
