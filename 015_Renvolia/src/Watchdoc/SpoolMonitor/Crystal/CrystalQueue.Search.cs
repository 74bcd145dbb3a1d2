/*
 * Builds the XML response for an administrator's queue search and resolves a printer name to its
 * queue ID. Search checks the session and roles, writes session, role and print-system info, then
 * takes the queues visible to the admin. It narrows them by server, sorts and counts them through
 * CrystalAWD.FilterAndSortQueuesBy, and narrows them further by group and by the terms that
 * ParseSearchFilters splits out. It then writes one element per remaining queue, with device
 * details in extended mode, followed by server, license, group, job pool, geo site and finishing
 * template sections. Geo sites collected while filtering decide which sites the final geo site
 * list marks as found.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Tools.Crystal;
	using Renvolia.WES;
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.GeoSites;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Authentication;
	using System.Text;

	public partial class CrystalQueue
	{

		/// <summary>Perform a search on queues.</summary>
		/// <param name="sessionId">Session ID</param>
		/// <param name="restrict">Restriction filter on queue ID.</param>
		/// <param name="filter_server">Filter by server.</param>
		/// <param name="filter_group">Filter by queue group.</param>
		/// <param name="search_filters">Search filters.</param>
		/// <param name="sort">Sort by criteria.</param>
		/// <param name="extended">Indicates if maximum queue details are requested.</param>
		public string Search(string sessionId, string restrict, string filter_server, string filter_group, string search_filters, string sort, bool extended)
		{
			// Any failure other than running out of memory is passed to CrystalAWD.ReportError,
			// and whatever that returns is thrown.
			try
			{
				// Raw ticks; they are turned into an elapsed count near the end, and a warning is
				// logged if that exceeds three seconds.
				long start = HiPerfTimer.Ticks;
				Token authorization = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				// Extended output refreshes devices only when this product check passes.
				bool hasProductAccess = this.Crystal.CheckProductFamily( CrystalProducts.All );

				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalQueue.Search({filter_server}, {filter_group}, {sort}, {restrict}, {extended}) by {authorization}");

				// Access needs any one of the three roles or the SYSTEMAUTH authority; otherwise a
				// localized access-denied message is thrown, and the outer catch hands it to
				// ReportError.
				if (!Context.Filters.CheckRole(authorization, "$ROLE_ADMINQUEUES")
					&& !Context.Filters.CheckRole(authorization, "$ROLE_ADMINSYSTEM")
					&& !Context.Filters.CheckRole(authorization, "$ROLE_MANAGEQUEUES")
					&& authorization.AuthorityId != "SYSTEMAUTH")
				{
					if (Sioux.IsInfo) Sioux.Info("User: " + authorization.FullName + " does not have the role: '$ROLE_ADMINQUEUES' or '$ROLE_ADMINSYSTEM' or '$ROLE_MANAGEQUEUES' in order to access $Search.");
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(authorization?.Culture, false).GetMessage("security/access/denied"));
				}

				// prepare the language pack for the user.
				var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(authorization.Culture, false);

				// start the xml
				StringBuilder output = s_builder.OpenResponse();

				// Output session info.
				this.Crystal.OutputSessionInfo(output, authorization);
				// Output roles info.
				this.Crystal.OutputRolesInfo(output, authorization);
				OutputPrintSystemInfo(output, Context.PrintSystem);

				// Only null falls back to "id"; an empty sort string is passed on unchanged.
				if (sort == null )
				{
					sort = "id";
				}

				var derived = this.Crystal.EnumQueuesVisibleByAdmin<IPrinterQueue>(authorization, true);

				// Filter by server ID.
				if (!string.IsNullOrEmpty(filter_server))
				{
					// The server filter runs before FilterAndSortQueuesBy, so that call sees only
					// this server's queues. The group filter and the search terms below narrow the
					// listed queues only after the counts have been produced.
					derived = derived.Where(q => q.ServerId == filter_server).ToList();
				}

				//filters queues returns analysers
				IEnumerable<IPrinterQueue> analysers = CrystalAWD.FilterAndSortQueuesBy(derived, sort, restrict
					, out int defaultCount, out int enabledCount, out int disabledCount, out int remoteCount, out int usedCount
					, out int errorCount, out int supplieCount, out int physicalCount, out int virtualCount, out int universalCount
					, out int externalCount, out int vipCount);

				if ( !string.IsNullOrEmpty( filter_group ) )
				{
					// String == is ordinal, so filter_group must match GroupId exactly, including
					// case.
					analysers = analysers.Where(q =>  filter_group == q.GroupId );
				}

				//set of found geosites
				var foundGeoSites = new HashSet<GeoSite>();

				// Terms combine as AND, because each one narrows the current analysers. For
				// example "group:sales tag:!color" keeps queues in group "sales" that lack the tag
				// "color". The Where filters stay lazy until the output loop, and each lambda
				// captures its own per-iteration value.
				if (!string.IsNullOrWhiteSpace(search_filters))
				{
					search_filters = search_filters.Trim();

					foreach (var (key, value) in ParseSearchFilters(search_filters))
					{
						switch (key)
						{
							case "targets":
							{
								// The lookup result is treated as an array of queue IDs; a queue
								// is kept when its Id appears in it.
								analysers = FilterByTarget(analysers, Context.IndexRedirectionTargets.Lookup(value.ToUpperInvariant()));
								continue;
							}
							case "sources":
							{
								// The queue is looked up by its upper-cased ID. A missing queue is
								// not a JobQueue either, so both cases empty the result.
								var queue = this.Context.GetQueue(value.ToUpperInvariant(), false);
								//only Job queues have sources
								if (!(queue is JobQueue jobQueue))
								{
									analysers = Array.Empty<IPrinterQueue>();
									continue;
								}

								var (sources, _) = jobQueue.ComputeRedirectionInputs();

								if ( sources == null )
								{
									analysers = Array.Empty<IPrinterQueue>();
									continue;
								}

								// A hash set makes each Contains check in FilterBySources a lookup
								// instead of a scan.
								analysers = FilterBySources(analysers, sources.ToHashSet());
								continue;
							}
							case "server":
							{
								analysers = FilterByServer(analysers, value.ToUpperInvariant());
								continue;
							}
							case "group":
							{
								// Server values are upper-cased but group values are lower-cased
								// before their ordinal comparison.
								analysers = FilterByGroup(analysers, value.ToLowerInvariant());
								continue;
							}
							case "geosite":
							{
								// The pattern is lower-cased before matching. "~par~" matches IDs
								// containing "par", "par~" matches IDs starting with "par",
								// "*par*" matches the site's root path and subtree, "*par" matches
								// through IsSelfOrAncestor, "par*" matches the site and its
								// subtree, and plain "par" goes through IsSelf.
								string pattern = value.ToLowerInvariant();

								if (pattern.StartsWith("~", StringComparison.Ordinal) && pattern.EndsWith("~", StringComparison.Ordinal))
								{
									analysers = FilterByGeositeContains(analysers, pattern.Substring(1, pattern.Length - 2));
								}
								else if (pattern.EndsWith("~", StringComparison.Ordinal))
								{
									analysers = FilterByGeositeApproximative(analysers, pattern.Substring(0, pattern.Length - 1));
								}
								else if (pattern.StartsWith("*", StringComparison.Ordinal) && pattern.EndsWith("*", StringComparison.Ordinal))
								{
									pattern = $"{pattern.Substring(1, pattern.Length - 2)}";

									var geoSite = Context.GeoSitesManager.GetGeoSite(pattern, false);

									if (geoSite == null)
									{
										analysers = Array.Empty<IPrinterQueue>();
										continue;
									}

									// The ID set holds every site on the path to the root plus
									// every key of ChildrenSubTree, and queues on any of those
									// sites are kept. Only the path to the root and the direct
									// children are recorded as found sites.
									var ids = new HashSet<string>(StringComparer.Ordinal);
									foreach (var gs in geoSite.PathToRoot)
									{
										foundGeoSites.Add(gs);
										ids.Add(gs.Id);
									}
									foreach (var gs in geoSite.Children.Values)
									{
										foundGeoSites.Add(gs);
									}
									foreach (var gs in geoSite.ChildrenSubTree.Keys)
									{
										ids.Add(gs);
									}
									var newqueues = new List<IPrinterQueue>();
									foreach(var queue in analysers )
									{
										if( ids.Contains( queue.GeoSiteId ) )
										{
											newqueues.Add( queue );
										}
									}
									analysers = newqueues;
								}
								else if (pattern.StartsWith("*", StringComparison.Ordinal))
								{
									var geoSite = Context.GeoSitesManager.GetGeoSite(pattern.Substring(1), false);

									if (geoSite == null)
									{
										analysers = Array.Empty<IPrinterQueue>();
										continue;
									}

									// The requested site's ID goes in first and the queue's site
									// second; the existence check above only decides whether the
									// result is emptied.
									analysers = FilterByGeositeDescendants(analysers, pattern.Substring(1));
									foreach (var gs in geoSite.PathToRoot)
									{
										foundGeoSites.Add(gs);
									}
								}
								else if (pattern.EndsWith("*", StringComparison.Ordinal))
								{
									var geoSite = Context.GeoSitesManager.GetGeoSite(pattern.Substring(0, pattern.Length-1), false);

									if (geoSite == null)
									{
										analysers = Array.Empty<IPrinterQueue>();
										continue;
									}

									var newqueues = new List<IPrinterQueue>();

									// FIX: on prends en compte l'ID du geoSite nous-même ! si l'ID demandé == q.geoSiteId alors il faut prendre la queue.
									var geoSiteId = geoSite.Id;
									foreach (var q in analysers)
									{
										var otherId = q.GeoSiteId;
										if (otherId == geoSiteId || geoSite.ChildrenSubTree.ContainsKey(otherId))
										{
											newqueues.Add(q);
										}
									}
									analysers = newqueues;
									// The path to the root and the direct children are recorded,
									// as in the "*x*" branch.
									foreach (var gs in geoSite.PathToRoot)
									{
										foundGeoSites.Add(gs);
									}
									foreach (var gs in geoSite.Children.Values)
									{
										foundGeoSites.Add(gs);
									}
								}
								else
								{
									// Exact, contains and prefix patterns add nothing to
									// foundGeoSites.
									analysers = FilterByGeositeExact(analysers, pattern);
								}
								continue;
							}
							case "brand":
							{
								// The value keeps its case, and the comparison ignores case.
								analysers = FilterByBrand(analysers, value);
								continue;
							}
							case "tag":
							{
								string pattern = value;

								// ParseSearchFilters keeps everything after the first colon, so
								// "tag:!color" reaches this point as "!color" and keeps queues
								// without "color".
								if (pattern.StartsWith("!", StringComparison.Ordinal))
								{
									analysers = FilterByTagNotMatch(analysers, pattern.Substring(1));
								}
								else
								{
									analysers = FilterByTagMatch(analysers, pattern);
								}
								continue;
							}
							case null:
							{
								// Terms without a key go to FilterQueue; an empty key such as
								// ":hp" also lands here, with the value "hp".
								analysers = analysers.Where(q => FilterQueue(q, value));
								continue;
							}
							default:
							{
								// An unknown key fails the whole search through the outer catch.
								throw new NotSupportedException("Unsupported queue search filter '" + key + "'");
							}
						}
					}
				}

				s_builder.Write(output, "<awd:queues", 0);
				// "all" comes from Context, while the other counts come from
				// FilterAndSortQueuesBy.
				s_builder.WriteAttribute(output, "all", Context.PrinterQueuesCount);
				s_builder.WriteAttribute(output, "default", defaultCount);
				s_builder.WriteAttribute(output, "enabled", enabledCount);
				s_builder.WriteAttribute(output, "disabled", disabledCount);
				s_builder.WriteAttribute(output, "remote", remoteCount);
				s_builder.WriteAttribute(output, "used", usedCount);
				s_builder.WriteAttribute(output, "supplies", supplieCount);
				s_builder.WriteAttribute(output, "error", errorCount);
				s_builder.WriteAttribute(output, "physical", physicalCount);
				s_builder.WriteAttribute(output, "virtual", virtualCount);
				s_builder.WriteAttribute(output, "universal", universalCount);
				s_builder.WriteAttribute(output, "external", externalCount);
				s_builder.WriteAttribute(output, "vip", vipCount);
				s_builder.WriteLine(output, ">", 1);

				foreach (var queue in analysers)
				{
					// Device, session and contact details are written only for enabled queues, and
					// only when extended output and product access are both present.
					bool refreshDevices = extended && queue.IsEnabled && hasProductAccess;
					// The closing </awd:queue> is written at the end of this loop body, so device
					// and contact elements written in between are nested inside the queue element.
					OutputQueueInfo(output, queue, false, refreshDevices, null
						, languagePack, CrystalQueueDetails.All);
					if (refreshDevices)
					{
						if (queue is JobQueue jobQueue)
						{
							foreach (var device in jobQueue.Printers)
							{
								OutputDeviceInfo(output, device.Device, device.IsOutput(), true, languagePack);
							}
							// Session info is written only for non-virtual job queues that already
							// have a device session handler.
							if (!jobQueue.IsVirtualQueue && jobQueue.TryGetDeviceSessionHandler(out WesDeviceSessionHandler wes1, false))
							{
								OutputDspDeviceSessionInfo(output, wes1);
							}
						}
						else if (queue is RemoteQueue remote)
						{
							// Device enumeration failures on a remote queue are swallowed unless
							// they are fatal, so the rest of the response is still built.
							try
							{
								foreach (var device in remote.Devices)
								{
									OutputDeviceInfo(output, device, false, true, languagePack);
								}
							}
							catch (System.Exception e) when (!e.IsFatalError())
							{
								//do not fail whole query because of one of the queues
							}
						}
						OutputContactInfos(output, queue.ContactInfos);
					}
					s_builder.WriteLine(output, "</awd:queue>", 2);
				}

				s_builder.WriteLine(output, "</awd:queues>", 1);

				// Add server info when needed.
				this.Crystal.OutputServerInfo(output, false);
				// Output license information.
				this.Crystal.OutputLicenseInfo(output, false);
				// Output all queue groups info.
				OutputQueueGroupsInfo(output, true, authorization, languagePack, null);

				OutputJobPoolsInfo(output, languagePack);

				var allGeoSites = this.Context.GeoSitesManager.EnumGeoSites();

				// When no geo site term recorded any sites, the system geo sites are marked as
				// found instead.
				if (foundGeoSites.Count == 0)
				{
					foreach(var gs in allGeoSites)
					{
						if ( gs.IsSystem )
						{
							foundGeoSites.Add( gs );
						}
					}
				}

				this.Crystal.GeoSites.OutputListGeoSitesInfo(output, allGeoSites, foundGeoSites);

				// Output finishing infos.
				this.Crystal.OutputListFinishingTemplatesInfo(output, false, null);

				// trace the result
				start = HiPerfTimer.Ticks - start;
				if (HiPerfTimer.GetDuration(start).TotalSeconds > 3)
				{
					Sioux.Warning($"CrystalQueue.Search({restrict},{filter_server},{filter_group},{sort},{extended}) took {HiPerfTimer.FormatDurationMs(start, 1)}");
				}
				return s_builder.CloseResponse(output);
			}
			catch (OutOfMemoryException oom)
			{
				// Out-of-memory is logged and rethrown as is, without going through ReportError.
				Sioux.Fatal($"Ran out of memory for CrystalQueue.Search({restrict},{filter_server},{filter_group},{sort},{extended})", oom);
				throw;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.Search,{restrict},{filter_server},{filter_group},{sort},{extended}", e);
			}

			// The target, server, group, brand, source and tag filters stay lazy, while the geo
			// site filters materialize with ToList.
			IEnumerable<IPrinterQueue> FilterByTarget(IEnumerable<IPrinterQueue> queues, string[] targetIds)
			{
				return queues.Where(q => Array.IndexOf(targetIds, q.Id) >= 0);
			}

			IEnumerable<IPrinterQueue> FilterByServer(IEnumerable<IPrinterQueue> queues, string serverId)
			{
				return queues.Where(q => q.ServerId == serverId);
			}

			IEnumerable<IPrinterQueue> FilterByGroup(IEnumerable<IPrinterQueue> queues, string groupId)
			{
				return queues.Where(q => q.GroupId == groupId);
			}

			IEnumerable<IPrinterQueue> FilterByBrand(IEnumerable<IPrinterQueue> queues, string brand)
			{
				return queues.Where(q => string.Equals(q.Brand, brand, StringComparison.OrdinalIgnoreCase));
			}

			IEnumerable<IPrinterQueue> FilterBySources(IEnumerable<IPrinterQueue> queues, HashSet<JobQueue> sources)
			{
				// Only JobQueue instances can match; membership uses the HashSet's default
				// equality for JobQueue.
				return queues.Where(q => q is JobQueue source && sources.Contains(source));
			}

			IEnumerable<IPrinterQueue> FilterByGeositeContains(IEnumerable<IPrinterQueue> queues, string pattern)
			{
				// The match ignores case, so the earlier lower-casing of the pattern does not
				// change the result.
				return queues.Where(q => q.GeoSiteId.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			}

			IEnumerable<IPrinterQueue> FilterByGeositeApproximative(IEnumerable<IPrinterQueue> queues, string prefix)
			{
				return queues.Where(q => q.GeoSiteId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
			}

			IEnumerable<IPrinterQueue> FilterByGeositeExact(IEnumerable<IPrinterQueue> queues, string geoSiteId)
			{
				return queues.Where(q => GeoSite.IsSelf(geoSiteId, q.GeoSiteId)).ToList();
			}

			IEnumerable<IPrinterQueue> FilterByGeositeDescendants(IEnumerable<IPrinterQueue> queues, string geoSiteId)
			{
				return queues.Where(q => GeoSite.IsSelfOrAncestor(geoSiteId, q.GeoSiteId)).ToList();
			}

			IEnumerable<IPrinterQueue> FilterByTagNotMatch(IEnumerable<IPrinterQueue> queues, string tag)
			{
				return queues.Where(q => !q.HasTag(tag));
			}

			IEnumerable<IPrinterQueue> FilterByTagMatch(IEnumerable<IPrinterQueue> queues, string tag)
			{
				return queues.Where(q => q.HasTag(tag));
			}
		}

		public string GetIdFromDeviceName(string sessionId, string printer)
		{
			// This check runs before the try block, so a blank name is not wrapped by ReportError.
			Contract.NotNullOrWhiteSpace(printer, nameof(printer));

			try
			{
				// check security by that of session id and get login info
				this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				// The first PrinterQueue with any printer whose name equals the given name,
				// ignoring case, is returned. The static lambda receives the name as its second
				// argument instead of capturing it.
				var queue = Context.FindPrinterQueue<PrinterQueue, string>(printer, static (q, n) => q.Printers.Any(prn => String.Equals(prn.Name, n, StringComparison.OrdinalIgnoreCase) ), false);
				if (Sioux.IsDebug)
				{
					Sioux.Debug(queue == null
						? $"Did not find any queue matching printer name '{printer}'"
						: $"Found queue '{queue.Id}' matching printer name '{printer}'");
				}
				// The result is null when no queue matches, and that null is returned rather than
				// thrown.
				return queue?.Id;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetIdFromDeviceName," + printer, ex);
			}
		}

		/// <summary>Splits search filters such as <c>group:sales tag:!color hp</c> into (key, value) terms, separated by spaces; a term without a key (or with an empty one) gives a null key</summary>
		private static IEnumerable<(string? Key, string Value)> ParseSearchFilters(string filters)
		{
			// Spaces and tabs separate terms, and empty terms are dropped, so values cannot
			// contain whitespace.
			foreach (var term in filters.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int p = term.IndexOf(':');
				// Only the first colon splits the term, and the key is lower-cased. "Group:Sales"
				// gives ("group", "Sales"), "a:b:c" gives ("a", "b:c"), ":x" gives (null, "x"),
				// and "hp" gives (null, "hp").
				yield return p > 0 ? (term.Substring(0, p).ToLowerInvariant(), term.Substring(p + 1)) : (null, p == 0 ? term.Substring(1) : term);
			}
		}
	}
}
