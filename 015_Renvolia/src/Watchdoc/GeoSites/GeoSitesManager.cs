/*
 * Keeps an in-memory tree of geosites built from an XML configuration node, with an index of
 * children by parent id, an IP subnet map and a map from legacy ids to migrated ids, all guarded
 * by one recursive reader/writer lock. ConfigGeoSites must be set (Init does this) before
 * LoadInfos runs. LoadInfos rebuilds everything under the write lock: it rewrites legacy XML
 * nodes, adds the four system geosites, links parents, walks the tree from the root to compute
 * paths, depths, inherited ancestors and counts, then attaches orphans under $unknown and builds
 * routes and subnets. Most queries throw until LoadInfos sets IsReady at its end. When
 * UpdateDatabase is set, a background loop wakes on a signal pulsed by LoadInfos, or on a timeout,
 * and copies every geosite into the statistics database. Static helpers derive ancestors and query
 * strings from slash-separated ids, and the replication methods insert, overwrite or remove
 * geosite XML received from another server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Collections.Generic;
using Renvolia.Configuration;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.IO.Hashing;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Statistics.Entities.V60;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Text;
using Renvolia.Threading;

namespace Renvolia.Watchdoc.GeoSites
{
	/// <summary>
	/// Owns the cache, the lookup structures and the database synchronization loop for one
	/// WatchdocContext; readers take the read lock and every rebuild or mutation takes the write
	/// lock.
	/// </summary>
	public class GeoSitesManager
	{
		/// <summary>XPath of the root geosites document</summary>
		public const string DEFAULT_XPATH = "";

		/// <summary>Link to the Watchdoc context</summary>
		public WatchdocContext Watchdoc { get; }

		/// <summary>Cache of all known geosites, indexed by their ID</summary>
		private Dictionary<string, GeoSite> GeoSites { get; } = new(StringComparer.Ordinal);

		/// <summary>Map of all known IP subnets, pointing to their geosite</summary>
		private SubnetMap<string> Subnets { get; } = new(StringComparer.Ordinal);

		/// <summary>Lock to control R/W access to the GeoSites cache</summary>
		private ReaderWriterLockSlim Lock { get; } = new(LockRecursionPolicy.SupportsRecursion);

		/// <summary>Map of all the migrated Geosites</summary>
		private Dictionary<string, string> MigratedIdMap { get; } = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Monitor object shared by LoadInfos, which pulses it after a reload, and
		/// SynchronizeConfigWithDatabase, which waits on it with a timeout.
		/// </summary>
		private object m_signal = new object();

		/// <summary>
		/// Only stores the context and XPath; nothing is loaded until Init and LoadInfos are
		/// called.
		/// </summary>
		public GeoSitesManager(WatchdocContext context, string? xpath = null)
		{
			Contract.NotNull(context);
			this.Watchdoc = context;
			this.XPath = xpath ?? DEFAULT_XPATH;
		}

		/// <summary>XML document that contains all the geosites for this server</summary>
		public ConfigNode ConfigGeoSites { get; set; } = default!;

		/// <summary>XPath of the root geosites document</summary>
		public string XPath { get; }

		/// <summary>
		/// Maps each geosite id to its parent id; LoadInfos builds a fresh index and replaces this
		/// reference, and uses Lookup(parentId) on it to list the child ids of a node.
		/// </summary>
		internal FixedIndex<string, string> IndexByParent { get; private set; } = default!;

		/// <summary>If true, geosites will be created and synchronized to the database</summary>
		public bool UpdateDatabase { get; set; }

		/// <summary>Source Code of the lifetime of the monitor</summary>
		public CancellationTokenSource? SynchronizationLifetime { get; set; }

		/// <summary>Task that will be sending the beacons</summary>
		public Task? DatabaseSynchronizationTask { get; set; }

		/// <summary>True if the geosites database is sync</summary>
		public bool LoadInfosSyncedWithDb { get; set; }

		/// <summary>This property is initialized only if has been loaded successfully</summary>
		public bool IsReady { get; private set; }

		/// <summary>
		/// A second call after a successful load does nothing; otherwise it takes the config node
		/// from the context and may start the sync loop, but it does not load the geosites itself.
		/// </summary>
		public void Init()
		{
			if (this.IsReady) return;

			this.ConfigGeoSites = this.Watchdoc.ConfigGeoSites;
			StartDatabaseSynchronizationTask();
		}

		/// <summary>
		/// Runs only when UpdateDatabase is true; the same token cancels the Task.Run start and
		/// ends the loop inside SynchronizeConfigWithDatabase.
		/// </summary>
		public void StartDatabaseSynchronizationTask()
		{
			if (this.UpdateDatabase)
			{
				this.SynchronizationLifetime = new CancellationTokenSource();
				this.DatabaseSynchronizationTask = Task.Run(async () =>
				{
					await SynchronizeConfigWithDatabase(this.SynchronizationLifetime.Token);
				}, this.SynchronizationLifetime.Token);
			}
		}

		/// <summary>
		/// Cancels the token unless the task has already completed or been cancelled, then drops
		/// the task reference. The loop only checks the token between waits, so it notices the
		/// cancellation once its current Monitor.Wait returns. The loop itself also calls this when
		/// it finds it is running on a slave server.
		/// </summary>
		public void StopDatabaseSynchronizationTask()
		{
			if (!(this.DatabaseSynchronizationTask?.IsCanceled ?? false)
			    && !(this.DatabaseSynchronizationTask?.IsCompleted ?? false))
			{
				if (this.SynchronizationLifetime != null)
				{
					this.SynchronizationLifetime.Cancel();
				}

				DatabaseSynchronizationTask = null;
			}
		}

		/// <summary>
		/// Resolves a legacy id to its migrated id, ignoring case because MigratedIdMap uses
		/// OrdinalIgnoreCase; the map is refilled from the "migrated" tags on every LoadInfos.
		/// </summary>
		public bool TryMapMigratedId(string candidate, [MaybeNullWhen(false)] out string id)
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				return this.MigratedIdMap.TryGetValue(candidate, out id);
			}
		}

		/// <summary>Load the configuration and update the GeoSites collection</summary>
		public void LoadInfos()
		{
			// Set whenever the XML was rewritten, a duplicate was removed, a node was localized or
			// a system geosite was regenerated; it only controls the final log line.
			bool neededMigration = false;

			// The whole rebuild runs under the write lock, so readers never see a half-built tree;
			// the recursive policy lets CreateSystemGeoSiteIfMissing and the nested walks run on
			// the same thread.
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				Sioux.Debug(this.IsReady ? "Reloading Geosites configuration..." : "Loading Geosites configuration...");

				// Stays false if any of the system geosite checks below throws, so queries keep
				// failing with FailNotInitialized until a later load succeeds.
				this.IsReady = false;
				this.GeoSites.Clear();
				this.MigratedIdMap.Clear();
				this.Subnets.Clear();

				GeoSite? root;
				// Built locally and published to IndexByParent only after every configured and
				// system geosite has been added.
				var indexParents = new FixedIndex<string, string>(StringComparer.Ordinal, StringComparer.Ordinal);

				// On the first start localization is skipped, both here and in
				// CreateSystemGeoSiteIfMissing.
				bool isFirstStart = this.Watchdoc.IsFirstTime;

				foreach (XmlNode node in this.ConfigGeoSites.SelectNodes("geosite")!)
				{
					var geositeId = node.GetAttribute("id")!;
					if (string.IsNullOrWhiteSpace(geositeId))
					{
						Sioux.Warning("Skipping invalid 'geosite' node with empty @id attribute!");
						continue;
					}

					var geositeParentId = node.GetTag("parent");

					// A node with no parent tag that is neither the root nor a $-prefixed system
					// geosite is treated as a legacy path-style id. Its id and parent are
					// rewritten to hashed ids, and the old id is kept in a "migrated" tag.
					if (string.IsNullOrEmpty(geositeParentId) && geositeId != "/" && !geositeId.StartsWith("$", StringComparison.Ordinal))
					{
						var migratedId = ComputeMigratedId(geositeId);

						// Update the config XML with all the new information needed
						var idx = geositeId.LastIndexOf('/');
						// Example: "/emea/belgium" has its last '/' at 5, so the parent is
						// "/emea"; for "/emea" the index is 0, which is not above 0, so the parent
						// becomes "/".
						geositeParentId = idx > 0 ? geositeId.Substring(0, idx) : "/";
						geositeParentId = ComputeMigratedId(geositeParentId);

						// The node's id is rewritten before the GeoSite is created below, so the
						// wrapping XPath and the cache key both use the migrated id.
						node.SetAttribute("id", migratedId);
						node.CreateNodeIfMissing("parent", geositeParentId);
						node.CreateNodeIfMissing("migrated", geositeId);
						geositeId = migratedId;

						// The type and sub-type tags are written only when the old type keyword
						// parses as valid, and CreateNodeIfMissing leaves any existing tag
						// untouched.
						var (geoSiteType, valid, subtype) = GeoSite.ParseTypeKeyword(node.GetTag("type"));
						if (valid)
						{
							node.CreateNodeIfMissing("type", geoSiteType.ToString());

							if (subtype != null)
							{
								node.CreateNodeIfMissing("sub-type", subtype);
							}
						}

						neededMigration = true;
					}

					// Nodes migrated in this load and nodes migrated in earlier loads both carry
					// this tag, so the whole map is rebuilt on each load.
					var oldId = node.GetTag("migrated");
					if (!string.IsNullOrWhiteSpace(oldId))
					{
						// old-fashioned geosite which needs to be migrated
						this.MigratedIdMap[oldId] = geositeId;
					}

					// System geosites are forced under the root; the local parent id becomes "/"
					// even when a different parent tag already exists, because CreateNodeIfMissing
					// only adds a missing tag.
					if (geositeId.StartsWith("$", StringComparison.Ordinal) && geositeParentId != "/")
					{
						if (Sioux.IsWarning) Sioux.Warning($"Geosite '{geositeId}' has parent '{geositeParentId}' instead of expected /. It will be moved to the correct location!");
						geositeParentId = "/";
						node.CreateNodeIfMissing("parent", geositeParentId); // does not affect the insert xpath
						neededMigration = true;
					}

					// EncodeLiteral quotes the id so it can be embedded safely in the XPath
					// predicate that locates this node.
					var geosite = new GeoSite(this, this.ConfigGeoSites.WrapConfigNodeUnsafe("geosite[@id=" + XPathEncoder.EncodeLiteral(geositeId) + "]", node));

					try
					{
						// The first node with a given id wins; any later node with the same id is
						// removed from the XML and is not cached.
						if (this.GeoSites.TryGetValue(geosite.Id, out var other))
						{
							Sioux.Fatal($"Duplicate GeoSite with id '{geosite.Id}' ('{geosite.Name}', {geosite.ItemGUID} v{geosite.ItemVersion}) found in config that conflicts with existing geosite ('{other.Name}', {other.ItemGUID}, v{other.ItemVersion}). The duplicate entry has been REMOVED!");
							node.ParentNode?.RemoveChild(node);
							neededMigration = true;
						}
						else
						{
							this.GeoSites[geosite.Id] = geosite;
							// Geosites without a parent are indexed under the empty string, which
							// no loaded id equals because empty ids are skipped above.
							indexParents.Add(geosite.Id, geosite.ParentId ?? string.Empty);
							if (!isFirstStart) // do not localize on first start!
							{
								var lang = WmlMessages.CurrentApplication.GetLanguagePack();
								// LocalizeIfRequired reports whether it changed the node, which
								// counts as a migration.
								neededMigration |= geosite.LocalizeIfRequired(lang);
							}
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// Non-fatal errors are logged and the loop moves on to the next node;
						// IsLikelyBug chooses between logging the full exception and logging only
						// its type and message.
						if (e.IsLikelyBug())
						{
							Sioux.Fatal("Failed to load GeoSite '" + geosite.Id + "'", e);
						}
						else
						{
							Sioux.Fatal("Failed to load GeoSite '" + geosite.Id + "': [" + e.GetType().Name + "] " + e.Message);
						}
					}
				}

				// always regenerate $cloud generation
				if (GeoSitesManager.CreateSystemGeoSiteIfMissing(this, "$cloud", () => ConfigBuilders.GeoSites.Cloud(), indexParents, out var cloud)) neededMigration = true;
				// regenerate $unknown if missing
				if (GeoSitesManager.CreateSystemGeoSiteIfMissing(this, "$unknown", () => ConfigBuilders.GeoSites.Unknown(), indexParents, out var unknown)) neededMigration = true;
				// always regenerate $world
				if (GeoSitesManager.CreateSystemGeoSiteIfMissing(this, "$world", () => ConfigBuilders.GeoSites.World(), indexParents, out var world)) neededMigration = true;
				// always regenerate the / root geosite
				if (GeoSitesManager.CreateSystemGeoSiteIfMissing(this, "/", () => ConfigBuilders.GeoSites.Root(), indexParents, out root)) neededMigration = true;
				
				// compute the tree from the root
				void ProcessGeositeSubTree(GeoSite current, string debugTag)
				{
					// Recursive walk that must be called with PathToRoot and PathKey already set
					// on current. It reads the child ids from the parent index and skips ids
					// missing from the cache, the root, system geosites not under the root, and
					// children already placed. For each remaining child it sets the path, depth,
					// key and inherited ancestors, then recurses and adds the child's
					// SubTreeCount.
					var currentPathKey = current.PathKey; // cache the path key for faster lookup below

					//note: IndexParent contains all geosite for whom we are the parent, even if it may not exist yet!
					var currentPathToRoot = current.PathToRoot; // cache the head of the path for faster lookup below
					bool currentHasSiteChild = false; // might change to true if we found a site
					var geositeChildrenSorted = indexParents.Lookup(current.Id);
					var subTreeCount = geositeChildrenSorted.Length;
					// ChildrenCount counts every indexed child id, including ones skipped below.
					// Each level adds its children's totals: a root with children A and B, where A
					// has child C, gives C=0, A=1+0=1, B=0 and root=2+1+0=3.
					current.ChildrenCount = subTreeCount;

					// compute new inherited values to use
					var parentRoot = current.ParentRoot ?? (current.IsSystem && !current.IsRoot ? current : null);
					var country = current.ParentCountry ?? (current.Type == GeoSiteType.Country ? current : null);
					var city = current.ParentCity ?? (current.Type == GeoSiteType.City ? current : null);
					var site = current.ParentSite ?? (current.Type == GeoSiteType.Site ? current : null);

					// clear temporary list of children
					current.Children.Clear();

					foreach (var childId in geositeChildrenSorted)
					{
						if (!this.GeoSites.TryGetValue(childId, out var child))
						{
							continue;
						}
						if (child.IsRoot)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Root geosite '{child.Id}' cannot be under geosite '{current.Id}'!");
							continue;
						}

						// Parent links are resolved before this walk starts, so Parent is already
						// set here; a system geosite is accepted only directly under the root.
						if (child.IsSystem && child.Parent != root)
						{
							if (Sioux.IsWarning) Sioux.Warning($"System geosite '{child.Id}' cannot be under geosite '{current.Id}'!");
							continue;
						}

						// Every GeoSite is created fresh during this load and only the root gets a
						// PathKey before the walk, so a non-null key means the child was already
						// placed; skipping it stops infinite recursion on cycles.
						if (child.PathKey != null)
						{
							//REVIEW: this should not happen, or it means that there is a loop in the geosite tree!
							if (Sioux.IsWarning) Sioux.Warning($"Loop detected in the geosite tree: Geosite {child.Id} ('{child.Name}') has path {child.PathKey} but is also a child of {current.Id} with path {current.PathKey}");
							continue;
						}

						current.Children[child.Id] = child;

						// Each child gets its own array, the parent's path plus itself, so
						// PathToRoot always ends with the geosite itself.
						var pathToRoot = new GeoSite[currentPathToRoot.Length + 1];
						currentPathToRoot.CopyTo(pathToRoot, 0);
						var childKey = child.Id;
						pathToRoot[pathToRoot.Length - 1] = child;

						child.PathToRoot = pathToRoot;
						child.Depth = pathToRoot.Length - 1;
						// Keys join ids with '/': under "/" a child "a" gets "/a", and under "/a"
						// a child "b" gets "/a/b".
						child.PathKey = currentPathKey != "/" ? currentPathKey + "/" + childKey : currentPathKey + childKey;

						// update the inherited values
						child.ParentRoot = parentRoot;
						child.ParentCountry = country;
						child.ParentCity = city;
						child.ParentSite = site;

						// recurse through the children
						ProcessGeositeSubTree(child, debugTag);
						subTreeCount += child.SubTreeCount;

						// True when any descendant, at any depth, has the Site type.
						currentHasSiteChild |= child.HasSiteChild || child.Type == GeoSiteType.Site;
					}

					// we are done
					current.SubTreeCount = subTreeCount;
					current.HasSiteChild = currentHasSiteChild;
				}

				// Published before the system geosite checks, so it reflects this load even if one
				// of those checks throws.
				this.IndexByParent = indexParents;
				if (root == null)
				{
					// The four system geosites are null here only when
					// CreateSystemGeoSiteIfMissing failed to build them; throwing releases the
					// write lock and leaves IsReady false.
					throw new InvalidOperationException("Failed to load Geosites: we are missing the root Geosite!");
				}

				if (world == null)
				{
					throw new InvalidOperationException("Failed to load Geosites: we are missing the '$world' Geosite!");
				}

				if (unknown == null)
				{
					throw new InvalidOperationException("Failed to load Geosites: we are missing the '$unknown' Geosite!");
				}

				if (cloud == null)
				{
					throw new InvalidOperationException("Failed to load Geosites: we are missing the '$cloud' Geosite!");
				}

				// resolve parent links
				foreach (var geosite in this.GeoSites.Values)
				{
					// A geosite whose parent id is empty or not cached is marked orphaned instead
					// of linked; it is placed under $unknown after the main walk.
					if (!geosite.IsRoot)
					{
						// look for its parent, if any
						if (string.IsNullOrEmpty(geosite.ParentId) || !this.GeoSites.TryGetValue(geosite.ParentId!, out var parent))
						{ // orphan
							geosite.IsOrphaned = true;
							continue;
						}

						geosite.Parent = parent;
					}
				}

				// from the root, walk the tree to find the paths
				root.PathToRoot = new[] { root };
				// The root's own path state has to be seeded by hand because the walk only assigns
				// these values to children.
				root.PathKey = "/";
				root.ParentRoot = null;
				root.Depth = 0;
				root.ParentCountry = null;
				root.ParentCity = null;
				root.ParentSite = null;

				try
				{
					// On failure the error is logged and the load continues; geosites not yet
					// reached keep a null PathToRoot and are handled by the fallbacks below.
					ProcessGeositeSubTree(root, "Root");
				}
				catch (Exception e)
				{
					Sioux.Error("Failed to index sub-tree for root geosite '" + root.Id + "'", e);
				}

				foreach (var geosite in this.GeoSites.Values)
				{
					if (geosite.PathToRoot == null && geosite.IsOrphaned)
					{
						// Orphans that the root walk did not place are given a path under
						// $unknown, with key "/$unknown/<id>" and depth 2, and their own subtrees
						// are then walked. $unknown's Children collection is not updated.
						geosite.PathToRoot = new[] { root, unknown, geosite };
						geosite.Depth = 2;
						var key = geosite.Id;
						geosite.PathKey = "/$unknown/" + key;
						geosite.IsOrphaned = true;
						geosite.ParentRoot = unknown;
						geosite.ParentCountry = null;
						geosite.ParentCity = null;
						geosite.ParentSite = null;

						try
						{
							ProcessGeositeSubTree(geosite, "Orphan");
						}
						catch (Exception e)
						{
							Sioux.Error("Failed to index sub-tree for orphan geosite " + geosite.Id, e);
						}
					}
				}

				// compute aggregated values
				foreach (var geosite in this.GeoSites.Values)
				{
					try
					{
						// might happen with orphaned geosites? (loop?)
						if (geosite.PathToRoot == null)
						{
							// Fallback for anything still unplaced, such as cycles or system
							// geosites rejected by the walk, so that the loops below can rely on a
							// non-null PathToRoot; Depth and PathKey stay unset.
							geosite.PathToRoot = new[] { root, unknown, geosite };
						}

						// need to generate the inherited properties in order of path
						geosite.ComputeInheritedProperties(this.GeoSites);

						// for each parent, inform them of their new child
						foreach (var parent in geosite.PathToRoot)
						{
							if (ReferenceEquals(geosite, parent)) continue; // skip self
							// Every ancestor on the path records this geosite, so ChildrenSubTree
							// holds all descendants at every depth.
							parent.ChildrenSubTree[geosite.Id] = geosite;
						}

						// Each route to another routable cached geosite sets mirrored directions
						// on both ends. For example, OutgoingOnly from A to B gives A
						// AllowOutgoing|BlockIncoming toward B and gives B
						// AllowIncoming|BlockOutgoing toward A. Unknown ids and unknown link types
						// are ignored.
						if (geosite.IsRoutable())
						{ // build routes
							foreach (var route in geosite.Routes)
							{
								if (this.GeoSites.TryGetValue(route.Key, out var other) && other.IsRoutable())
								{
									switch (route.Value)
									{
										case GeoSiteLinkType.Blocked:
										{ // Block all routes
											geosite.AddRouteDirection(route.Key, GeoSiteLinkDirections.BlockBoth);
											other.AddRouteDirection(geosite.Id, GeoSiteLinkDirections.BlockBoth);
											break;
										}
										case GeoSiteLinkType.OutgoingOnly:
										{ // Allow only outgoing route
											geosite.AddRouteDirection(route.Key, GeoSiteLinkDirections.AllowOutgoing|GeoSiteLinkDirections.BlockIncoming);
											other.AddRouteDirection(geosite.Id, GeoSiteLinkDirections.AllowIncoming|GeoSiteLinkDirections.BlockOutgoing);
											break;
										}
										case GeoSiteLinkType.SiteToSiteVpn:
										{ // Allow all routes
											geosite.AddRouteDirection(route.Key, GeoSiteLinkDirections.AllowBoth);
											other.AddRouteDirection(geosite.Id, GeoSiteLinkDirections.AllowBoth);
											break;
										}
										default:
										{
											break;
										}
									}
								}
							}
						}

						// build sunets
						if (geosite.SubnetRanges is { Length: > 0 })
						{ // Setup Geositesbased on IPs

							foreach (var subNet in geosite.SubnetRanges)
							{
								try
								{
									// Item2 and Item3 are the range bounds given to the subnet
									// map; a failing range is swallowed so the geosite's other
									// ranges are still added.
									this.Subnets.AddRange(subNet.Item2, subNet.Item3, geosite.Id);
								}
								catch (Exception)
								{ // Bad address or mask
								}
							}
						}
					}
					catch (Exception)
					{
						// Errors are logged without the exception object, and the next geosite is
						// still processed.
						Sioux.Error("Failed to compute tags for geosite " + geosite.Id);
					}
				}

				// update statistics
				int countSites = 0, countCountries = 0;
				foreach (var geosite in this.GeoSites.Values)
				{
					// Only the Country and Site types are counted; every other type counts only
					// toward CountTotal.
					switch (geosite.Type)
					{
						case GeoSiteType.Country: ++countCountries; break;
						case GeoSiteType.Site: ++countSites; break;
					}

					//fill branch
					var branch = geosite.Branch;
					branch.Clear();
					foreach (var entry in geosite.PathToRoot)
					{
						branch[entry.Id] = entry;
					}

					foreach (var entry in geosite.ChildrenSubTree.Values)
					{
						branch[entry.Id] = entry;
					}
				}

				// The total includes the root, the system geosites and any orphans.
				this.CountTotal = this.GeoSites.Count;
				this.CountSites = countSites;
				this.CountCountries = countCountries;
				this.IsReady = true;
				Sioux.Info($"Reloaded {this.CountTotal:N0} geosites (including {this.CountCountries:N0} countries and {this.CountSites:N0} sites)");
				// Clearing the flag and pulsing the monitor wakes the sync loop early;
				// Monitor.Pulse wakes a thread only if one is already waiting, and otherwise the
				// loop runs on its next timeout.
				if (this.UpdateDatabase)
				{
					this.LoadInfosSyncedWithDb = false;
					lock (this.m_signal)
					{
						Monitor.Pulse(this.m_signal);
					}
				}
			}

			// Root ids, system ids and ids with no '/' are kept unchanged; any other id is hashed
			// with 64-bit FNV-1a and written in hex. The hash is deterministic, so a parent id
			// computed on its own matches the migrated id of the node it names.
			string ComputeMigratedId(string x)
			{
				if (x is "/" || x.StartsWith("$", StringComparison.Ordinal) || x.IndexOf("/", StringComparison.Ordinal) < 0)
					return x; // root or system, or root node

				// generate a hashid from the 'geosite.' prefix + the original id
				return "migrated_" + Fnv1aHash64.FromString("GeoSiteMigration." + x).ToString("x08");
			}

			// Logged after the write lock has been released.
			if (neededMigration)
			{
				Sioux.Info("Geosites configuration has been migrated!");
			}
		}

		public void CheckIfGeoSitesAreMissing(ISet<string> geosites)
		{
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				// Runs under the write lock; the recursive policy lets CreateGeoSite take its
				// upgradable read lock on the same thread.
				CheckIfGeositesAreMissing_NeedsLocking(geosites);
			}
		}

		private void CheckIfGeositesAreMissing_NeedsLocking(ISet<string> geosites)
		{
			bool changed = false;
			foreach (string geositeId in geosites)
			{
				// Empty ids are ignored. New geosites go into the cache only, not into the parent
				// index, the tree or the subnet map, and one config-change notice is sent if any
				// were added.
				if (!string.IsNullOrEmpty(geositeId) && !this.GeoSites.ContainsKey(geositeId))
				{
					changed = true;
					var geosite = CreateGeoSite(geositeId);
					this.GeoSites.Add(geosite.Id, geosite);
				}
			}
			if (changed)
			{
				NotifyConfigChange();
			}
		}

		/// <summary>(Re)Create a geosite from its id</summary>
		/// <param name="id"></param>
		public GeoSite CreateGeoSite(string id)
		{
			// Checks for the node under an upgradable read lock and checks again under the write
			// lock before creating it, so concurrent callers cannot both append the same id. A new
			// node gets fresh item metadata and default tags and is saved later. Each call returns
			// a new GeoSite wrapper that is not added to the cache.
			Contract.NotNullOrEmpty(id);
			id.CheckIsValidXmlId();

			using (ThreadMaster.GetUpgradableReadLock(this.Lock))
			{
				string XPath = "geosite[@id=" + XPathEncoder.EncodeLiteral(id) + "]";

				XmlNode? node = this.ConfigGeoSites.SelectSingleNode(XPath);
				if (node == null)
				{
					using (ThreadMaster.GetWriteLock(this.Lock))
					{
						node = this.ConfigGeoSites.SelectSingleNode(XPath);
						if (node == null)
						{
							node = this.ConfigGeoSites.CreateNode("geosite");
							node.SetAttribute("id", id);

							node.SetAttribute("item-version", 1);
							node.SetAttribute("item-guid", Guid.NewGuid().ToString());
							node.SetAttribute("item-owner", this.Watchdoc.ServerId);
							node.SetAttribute("item-modified", DateTime.Now);
							node.SetAttribute("item-modified-utc", DateTime.UtcNow);
							node.SetAttribute("item-etag", Guid.NewGuid().ToString());

							node.AddNode("name", id);
							node.AddNode("description", string.Empty);
							node.AddNode("type", string.Empty);
							node.AddNode("subnets", string.Empty);
							node.AddNode("is-global", "true");
						}
					}
					Config.SaveLater();

					if (Sioux.IsInfo) Sioux.Info("Default data source 'DS_BILLINGCODES' has been created");
				}
				return new GeoSite(this, this.ConfigGeoSites.WrapConfigNodeUnsafe(XPath, node));
			}
		}

		public void Shutdown()
		{
			// Does nothing unless a load succeeded; it clears the cache and swaps in an empty
			// config under the write lock, then stops the sync loop after releasing the lock.
			using (ThreadMaster.GetUpgradableReadLock(this.Lock))
			{
				if (!this.IsReady) return;
				if (Sioux.IsDebug) Sioux.Debug("Stopping GeoSites Manager...");

				using (ThreadMaster.GetWriteLock(this.Lock))
				{
					this.IsReady = false;
					this.GeoSites.Clear();
					this.ConfigGeoSites = ConfigNode.Empty;
				}
			}

			StopDatabaseSynchronizationTask();

			if (Sioux.IsDebug) Sioux.Debug("GeoSites Manager stopped");
		}

		/// <summary>
		/// Returns the exception so callers write "throw FailNotInitialized()"; NoInlining keeps
		/// this rarely taken path out of the callers' bodies.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailNotInitialized() => new InvalidOperationException("GeoSites Manager is not initialized.");

		/// <summary>Total number of GeoSites (including / and $*)</summary>
		public int CountTotal { get; private set; }

		/// <summary>Number of 'Site' geosites</summary>
		public int CountSites { get; private set; }

		/// <summary>Number of 'Country' geosites</summary>
		public int CountCountries { get; private set; }

		/// <summary>Returns a list of all geosites, sorted by id</summary>
		public List<GeoSite> EnumGeoSites()
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();
				// Returns a copied list, so callers can enumerate it after the read lock is
				// released.
				return this.GeoSites.Values.ToList();
			}
		}


		/// <summary>Return the geosite identified by its id</summary>
		public GeoSite? GetGeoSite(string? id, bool required = false)
		{
			// Empty ids are handled before taking the lock and without the readiness check; with
			// required set they throw an ArgumentException instead of returning null.
			if (string.IsNullOrEmpty(id))
			{
				if (required) throw ThrowHelper.ArgumentException("id", $"The required GeoSite '{id}' was not found.");
				return null;
			}

			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();
				if (!this.GeoSites.TryGetValue(id, out var geosite))
				{
					if (required) throw ThrowHelper.ArgumentException("id", $"The required GeoSite '{id}' was not found.");
					return null;
				}

				return geosite;
			}
		}

		/// <summary>Add a new geosite to the list</summary>
		public void AddGeoSite(GeoSite geosite)
		{
			Contract.NotNull(geosite, nameof(geosite));

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				// Only the cache is updated; the XML, the parent index, the tree and the subnets
				// stay as they were until the next LoadInfos.
				if (!this.IsReady) throw FailNotInitialized();

				if (this.GeoSites.ContainsKey(geosite.Id)) throw new ArgumentException($"GeoSite '{geosite.Id}' already exists.", nameof(geosite));
				this.GeoSites[geosite.Id] = geosite;
			}
		}

		/// <summary>Remove an existing geosite from the list</summary>
		public void RemoveGeoSite(string id)
		{
			Contract.NotNull(id);

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();

				// An unknown id is a silent no-op; like AddGeoSite, this changes only the cache.
				if (!this.GeoSites.TryGetValue(id, out var _))
				{
					return;
				}

				this.GeoSites.Remove(id);
			}
		}

		public int GetDeviceCount(string id, bool recursive)
		{
			// The recursive index also counts devices in descendant geosites, while the exact
			// index counts only this one.
			var index = recursive ? this.Watchdoc.IndexQueuesByGeoSiteRecursive : this.Watchdoc.IndexQueuesByGeoSiteExact;
			return index.LookupCount(id);
		} 
		
		public int GetServerCount(string id, bool recursive)
		{
			var index = recursive ? this.Watchdoc.IndexServersByGeoSiteRecursive : this.Watchdoc.IndexServersByGeoSiteExact;
			return index.LookupCount(id);
		}


		/// <summary>Check if an ID corresponds to a geosite match, with support for implicit case sensitivity and joker chars</summary>
		public static bool GeoSiteMatchFilter(string id, string filter)
		{
			// Trailing wildcards are rejected with an exception; every other filter is matched by
			// exact, case-sensitive ordinal comparison.
			if (filter.EndsWith("*", StringComparison.Ordinal)) throw new NotImplementedException("filter.EndsWith(*)");
			if (filter.EndsWith("?", StringComparison.Ordinal)) throw new NotImplementedException("filter.EndsWith(?)");

			return id == filter;
		}

		/// <summary>Returns the list of ancestors of a geosite (not including itself)</summary>
		/// <param name="child">Id of the geosite (eg: "/emea/belgium/brussels")</param>
		/// <param name="suffix">Optional suffix to add to each ancestor ("?", return the same Id, "*" for wildcard suffix)</param>
		/// <param name="includeRoot">In addition, return the "/" id is true</param>
		/// <returns></returns>
		public static IEnumerable<string> GetAncestors(string child, string? suffix = null, bool includeRoot = false)
		{
			// Walks '/' positions from the end: "/emea/belgium/brussels" yields "/emea/belgium",
			// "/emea" and "", then "/" when includeRoot is set. An id with no leading '/', such as
			// "emea/paris", yields "emea" and stops at yield break, so "/" is added only when the
			// walk reaches position 0.
			int pos = child.Length;
			while (pos > 0)
			{
				var idx = child.LastIndexOf('/', pos - 1);
				if (idx < 0)
				{
					//note: ancestors do not include the root
					yield break;
				}

				yield return child.Substring(0, idx) + suffix;
				pos = idx;
			}

			if (includeRoot)
			{ // Add root
				yield return "/";
			}
		}

		/// <summary>Returns the different queries that can be used for that geosite</summary>
		/// <param name="id">Id of the geosite (eg: "/emea/belgium/brussels")</param>
		/// <returns></returns>
		public static IEnumerable<string> GetQueriesFromId(string? id)
		{
			if (string.IsNullOrWhiteSpace(id)) yield break;

			//Exact
			yield return id;

			//Single
			yield return GetAncestor(id, "/?");

			//Wildcard
			foreach (var idx in GeoSitesManager.GetAncestors(id, "/*", includeRoot: false))
			{
				yield return idx;
			}
		}

		/// <summary>Return the ID of the first ancestor of a geosite</summary>
		/// <param name="id">Id of the geosite (eg: "/emea/belgium/brussels")</param>
		/// <param name="suffix">Optional suffix to add to the ancestor ("?", return the same Id, "*" for wildcard suffix)</param>
		public static string GetAncestor(string id, string? suffix = null)
		{
			// "/emea" gives "" plus the suffix; an id with no '/' gives the empty string and
			// ignores the suffix.
			int idx = id.LastIndexOf('/');
			if (idx >= 0)
			{
				return id.Substring(0, idx) + suffix;
			}
			else
			{ // Remove
				return string.Empty;
			}
		}

		public static string GetCommonAncestors(string left, string right)
		{
			// Both ancestor lists are reversed so they run from the top down and can be compared
			// index by index. For "/a/b/c" and "/a/d" the lists are ["", "/a", "/a/b"] and ["",
			// "/a"], the loop stops at i=2, and the result is "/a". The two ids themselves are
			// never candidates, and empty input or an id with no '/' gives "/".
			if(string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
			{
				return "/";
			}
			string[] leftAncestors = GeoSitesManager.GetAncestors(left, null, false).ToArray();
			Array.Reverse(leftAncestors);
			string[] rightAncestors = GeoSitesManager.GetAncestors(right, null, false).ToArray();
			Array.Reverse(rightAncestors);
			int i = 0;
			if (leftAncestors.Length == 0 || rightAncestors.Length == 0)
			{
				return "/";
			}
			while (leftAncestors.Length > i && rightAncestors.Length > i)
			{
				if (leftAncestors[i] != rightAncestors[i])
				{
					if (i == 0)
					{
						return "/";
					}
					return leftAncestors[i-1];
				}
				i++;
			}
			return leftAncestors[i-1];
		}

		internal void NotifyConfigChange()
		{
			// Does nothing when the context has no server.
			this.Watchdoc.Server?.ConfigHasChanged("geosites");
		}

		public IEnumerable<IReplicableItem> ListReplicableItems()
		{
			// EnumGeoSites throws when not ready; because it returns a snapshot, the lock is not
			// held while the caller consumes the yielded items.
			foreach (var geosite in EnumGeoSites()!)
			{
				if (geosite != null && !geosite.ItemScopeIsLocal)
				{
					yield return geosite!;
				}
			}
		}

		public void InsertOrUpdateReplicableItem(WatchdocContext context, string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(context);
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);
			Contract.NotNull(xml);
			// Accepted only from another owner and only on a server that is a domain member but
			// not the domain master.
			if (owner == context.Server.Id) throw new ArgumentException("Cannot synch a geosite coming from ourselves!", nameof(owner));
			if (!(context.Server.IsMemberOfDomain) || context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			// A new geosite is appended to the XML only; it appears in the cache on the next
			// LoadInfos. An existing one is rewritten through SetConfig and receives the incoming
			// GUID only when it differs from the local one.
			var geosite = context.GeoSitesManager.GetGeoSite(id);
			if (geosite == null)
			{ //create new Geosite
				var doc = new XmlDocument();
				doc.LoadXml(xml);

				var elem = doc.DocumentElement;
				// The XML must have a "geosite" root element; anything else is rejected before the
				// config is touched.
				if (elem == null) throw new FormatException("XML configuration for this geosite cannot be empty");
				if (elem.Name != "geosite") throw new FormatException($"Found '{elem.Name}' root node instead of expected 'geosite' in new configuration for GeoSite '{id}'.");

				this.ConfigGeoSites.AppendChild(elem);
				Config.SaveLater();
			}
			else
			{ // overwrite existing Geosite
				var newGuid = (geosite.ItemGUID != guid) ? guid : null;
				if (newGuid != null) Sioux.Warning($"The local GeoSite '{id}' was using a different GUID ('{geosite.ItemGUID}') than the same GeoSite on the Master server ('{guid}'). The local version has been overwritten !");
				geosite.SetConfig(xml, newGuid, version, owner, modified, modifiedUtc, etag);
				Config.SaveLater();
			}
		}

		public void RemoveReplicableItem(WatchdocContext context, string owner, string id, string guid)
		{
			var geosite = GetGeoSite(id);
			if (geosite == null)
			{ // already removed ? (maybe because of drive conflicts?)
				if (Sioux.IsDebug) Sioux.Debug($"Replicated geosite '{id}' ({guid}) from '{owner}' was already removed locally.");
				return;
			}

			if (Sioux.IsInfo) Sioux.Info($"Removing replicated geosite '{id}' ({guid}) from the local configuration...");

			// The XML node is detached and the cache entry removed, then the config is saved
			// later; the tree, index and subnet map keep their old state until the next load.
			XmlNode? node = geosite.ConfigNode.Node;
			if (node != null)
			{
				node.ParentNode?.RemoveChild(node);
			}

			RemoveGeoSite(geosite.Id);
			Config.SaveLater();

			if (Sioux.IsInfo) Sioux.Info($"Replicated geosite '{id}' ({guid}) as been removed from the local configuration.");
		}

		[Obsolete("Use TryGetMatchesForIp!")]
		public string GetBestGeoSiteForHostname(string hostName)
		{
			// Returns "$unknown" when not ready, when the name is empty, when DNS resolution fails
			// or returns no parsable address, and when the address matches zero or several
			// geosites.
			if (!this.IsReady)
				return "$unknown";

			if (string.IsNullOrEmpty(hostName))
				return "$unknown";

			if (!IPAddress.TryParse(hostName, out var hostIP))
			{
				// resolve it
				try
				{
					string ip = this.Watchdoc.Dns.GetHostIp(hostName);
					if (!IPAddress.TryParse(ip, out hostIP))
					{
						return "$unknown";
					}
				}
				catch (Exception ex)
				{
					if(Sioux.IsWarning) Sioux.Warning("Could not resolve '" + hostName + "' to ip address. Error was: '" + ex.Message + "'");
					return "$unknown";
				}
			}
			if (this.TryGetMatchesForIp(hostIP, out var _, out var _, out var matches) && matches.Count == 1)
			{
				return matches[0].Id;
			}

			return "$unknown";
		}

		/// <summary>Lookup the most appropriate geosite for an ip address</summary>
		public bool TryGetMatchesForIp(IPAddress address, [MaybeNullWhen(false)] out IPAddress beginInclusive, [MaybeNullWhen(false)] out IPAddress endExclusive, [MaybeNullWhen(false)] out List<GeoSite>? sites)
		{
			if (!this.IsReady || address == null || address.Equals(IPAddress.None))
			{
				beginInclusive = null;
				endExclusive = null;
				sites = null;
				return false;
			}

			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.Subnets.TryLookup(address, out beginInclusive, out endExclusive, out var ids))
				{
					sites = this.GeoSites.Values.Where(l => l.DefaultIfNoMatches).ToList();
					if (sites.Count > 0)
					{
						beginInclusive = IPAddress.Any;
						endExclusive = IPAddress.Broadcast;
						return true;
					}

					sites = null;
					return false;
				}

				sites = new List<GeoSite>(ids.Count);
				foreach (var id in ids)
				{
					if (this.GeoSites.TryGetValue(id, out var site))
					{
						sites.Add(site);
					}
				}

				return true;
			}
		}

		/// <summary>Create a new geosite</summary>
		/// <param name="id"></param>
		public bool AddGeosite(string id)
		{
			// The name comes from the last segment with underscores turned into spaces and each
			// word capitalized: "/emea/new_york" becomes "New York".
			var name = id.Split('/').Last();
			name = name.Replace("_", " ");
			name = Regex.Replace(name, @"(^\w)|(\s\w)", (m) =>
			{ //Capitalize words
				return m.Value.ToUpper();
			});
			string desc = "$WML{geosites/geosite/autogenerated/desc}";

			var builder = ConfigBuilders.GeoSites.GeoSite(id, name, desc);
			// validate specific tags
			builder.Type = GeoSiteType.Auto;
			builder.ItemGlobal = true;
			// Version 2 on a master, otherwise 1; on a slave the owner is the domain's primary
			// server.
			builder.ItemVersion = Watchdoc.Server.Type == WatchdocServerType.Master ? 2 : 1;
			builder.ItemModified = DateTime.Now;
			builder.ItemModifiedUtc = DateTime.UtcNow;
			builder.ItemEtag = Guid.NewGuid().ToString();
			builder.ItemOwner = (Watchdoc.Server.Type == WatchdocServerType.Slave) ? ((SlaveServer)Watchdoc.Server).DomainPrimaryServer : Watchdoc.ServerId;
			// The GUID is a hash of the id, so the same id gets the same GUID on every server.
			builder.ItemGuid = Murmur3Hash128.FromBytes(Encoding.UTF8.GetBytes(builder.Id)).ToString();

			// Only the XML is changed; the cache is not updated and no save is scheduled.
			this.ConfigGeoSites.AppendChild(builder.BuildXmlNode());
			return true;
		}

		[Obsolete]
		public string? GetOrCreateGeositeIfMissing(string? geosite)
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(geosite))
				{
					// Normalizes the id by lowercasing it, dropping leading '/' and trailing '?'
					// and '*' characters: "/EMEA/Paris?" becomes "emea/paris".
					if (geosite.Length > 1)
						geosite = geosite.ToLowerInvariant().TrimStart('/').TrimEnd('?').TrimEnd('*');

					geosite.CheckIsValidXmlId();

					// Ancestors are reversed so parents are created before children; for
					// "emea/paris" only "emea" is an ancestor. Any exception is logged and
					// swallowed, and the normalized id is still returned.
					IEnumerable<string> ancestors = GeoSitesManager.GetAncestors(geosite, null, false).Reverse();
					foreach (string ancestorId in ancestors)
					{
						if (!string.IsNullOrEmpty(ancestorId) && this.ConfigGeoSites.SelectSingleNode("geosite[@id=" + XPathEncoder.EncodeLiteral(ancestorId) + "]") == null)
						{ //add it if missing

							AddGeosite(ancestorId);
						}
					}
					if (this.ConfigGeoSites.SelectSingleNode("geosite[@id=" + XPathEncoder.EncodeLiteral(geosite) + "]") == null)
					{ //add it if missing
						AddGeosite(geosite);
					}
				}
			}
			catch (Exception ex)
			{ //ignore
				Sioux.Error($"Couldn't check/add automatically geosite '{geosite}': [{ex.GetType().Name}] {ex.Message}");
			}
			return geosite;
		}

		public async Task SynchronizeConfigWithDatabase(CancellationToken stoppingToken)
		{
			// After a failure the wait drops from one hour to five minutes; a successful pass
			// restores the hourly wait.
			var debugMode = false;
			while (!stoppingToken.IsCancellationRequested)
			{
				try
				{
					lock (this.m_signal)
					{
						// Wait releases the monitor while blocked and returns on a pulse from
						// LoadInfos or on the timeout, so even the first sync waits for one of
						// them.
						Monitor.Wait(this.m_signal, debugMode ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(1));
					}

					// Only non-slave servers write locations; on a slave the loop stops itself and
					// exits.
					if (this.Watchdoc.Server is SlaveServer)
					{
						StopDatabaseSynchronizationTask();
						return;
					}

					if (!this.Watchdoc.Statistics.IsReady || this.Watchdoc.Statistics.DatabaseVersion < StatDbVersion.Version60)
					{
						if (Sioux.IsWarning) Sioux.Warning("Cannot synchronize Locations from configuration to database : " + (this.Watchdoc.Statistics.IsReady ? "DB Version not compatible" : "Database not ready"));
						continue;
					}

					var repository = new Watchdoc60SqlRepository(this.Watchdoc.Statistics.SQLProxy);

					// Get all existing Geosites
					var context = new TrackedDataContext();
					// EnumGeoSites throws when the manager is not ready; the catch below turns
					// that into a shorter retry wait.
					var list = EnumGeoSites();
					var localGeoSite = repository.Locations.SelectAll().ToList();

					// Attach all used geosites to the enumerable context
					foreach (var geosite in localGeoSite)
					{
						// Existing rows are attached as Unchanged so the lookup below can find
						// them by id and the commit writes only real changes.
						context.Attach(geosite, TrackedState.Unchanged, true);
					}

					foreach (var geosite in list)
					{
						var dbState = context.Select(typeof(Location60Entity), geosite.Id);
						// A missing row gets a new entity that is inserted; an existing one is
						// updated in place with every field recomputed from the geosite.
						var locationEntity = dbState?.EntityAs<Location60Entity>() ?? new Location60Entity();
						locationEntity.Id = geosite.Id;
						locationEntity.ParentId = geosite.ParentId;
						locationEntity.Type = geosite.Type.ToString();
						locationEntity.SubType = geosite.SubType;
						locationEntity.Name = geosite.Name;
						locationEntity.Label = geosite.Label;
						locationEntity.Description = geosite.Description;
						locationEntity.Version = (int)geosite.ItemVersion;
						locationEntity.LastModified = geosite.ItemLastModifiedUtc;
						locationEntity.Depth = geosite.Depth;
						// Recursive counts include descendant geosites, while the node counts
						// cover only this geosite.
						locationEntity.Devices = geosite.GetDeviceCount(true);
						locationEntity.DevicesNode = geosite.GetDeviceCount(false);
						locationEntity.Servers = geosite.GetServerCount(true);
						locationEntity.ServersNode = geosite.GetServerCount(false);
						locationEntity.Selectable = geosite.IsUserSelectable;
						locationEntity.Physical = geosite.AllowDevices;
						locationEntity.ZoneId = geosite.Zone?.Id;
						locationEntity.CountryCode = geosite.CountryCode;
						locationEntity.CountryId = geosite.ParentCountry?.Id;
						locationEntity.CityId = geosite.ParentCity?.Id;
						locationEntity.SiteId = geosite.ParentSite?.Id;

						if (dbState == null)
						{
							context.Insert(locationEntity, false);
						}
						else
						{
							context.Update(locationEntity);
						}
					}

					// Remove locations which are not existing anymore in the xml geosites
					var knownIds = new HashSet<string>(list.Select(g => g.Id), StringComparer.Ordinal);
					// Rows whose id is no longer cached are marked deleted through their change
					// tracker.
					foreach (var geosite in localGeoSite)
					{
						if (!knownIds.Contains(geosite.Id))
						{ // Geosites are in memory so we need to check if really needed before delete from drive
							geosite.ChangeTracker?.MarkAsDeleted();
						}
					}

					// A single commit writes the inserts, updates and deletions; the synced flag
					// is set only once it succeeds.
					context.CommitChanges(repository.Locations.Repository);
					this.LoadInfosSyncedWithDb = true;
					debugMode = false;
				}
				catch (ThreadAbortException)
				{
					debugMode = true;
					Thread.ResetAbort();
				}
#pragma warning disable CA1031
				catch (Exception)
				{
					// Any other error is swallowed so the loop keeps running, with the shorter
					// wait before the next attempt.
					debugMode = true;
				}
#pragma warning restore CA1031
			}
		}

		private static readonly SiouxSink Sioux = new SiouxSink("GeoSite", nameof(GeoSitesManager));

		/// <summary>
		/// If the id is cached, it returns the existing geosite and false; LoadInfos calls it only
		/// after all configured nodes are cached, so a configured system geosite is kept as is.
		/// Otherwise it builds the node, prepends it to the config, caches and indexes it and
		/// localizes it unless this is the first start. On failure it logs, sets the out value to
		/// null and still returns true, and LoadInfos then throws at its null checks.
		/// </summary>
		static internal bool CreateSystemGeoSiteIfMissing(GeoSitesManager self, string id, Func<GeoSiteBuilder> builder, FixedIndex<string, string> index, out GeoSite geosite)
		{
			if (self.GeoSites.TryGetValue(id, out geosite!))
			{
				return false;
			}

			// we need to (re)create the geosite

			// But before that, we need to identify if we are a Slave or not
			try
			{
				// Build the document with specific tags
				var server = self.Watchdoc.Server;
				// With no server the type counts as Single and the owner is left null.
				var serverType = server?.Type ?? WatchdocServerType.Single;
				var doc = builder.Invoke();
				doc.ItemGlobal = true;
				doc.ItemModified = DateTime.Now;
				doc.ItemModifiedUtc = DateTime.UtcNow;
				// On a slave the owner is the domain's primary server; a master also gets version
				// 2 and a fresh etag.
				doc.ItemOwner = serverType == WatchdocServerType.Slave ? ((SlaveServer)server!).DomainPrimaryServer : server?.Id;
				if (serverType == WatchdocServerType.Master)
				{
					doc.ItemVersion = 2;
					doc.ItemModified = DateTime.Now;
					doc.ItemModifiedUtc = DateTime.UtcNow;
					doc.ItemEtag = Guid.NewGuid().ToString();
				}

				{
					// System nodes are placed at the top of the config; the root has no parent id,
					// so it is not added to the parent index.
					var node = self.ConfigGeoSites.PrependChild(doc.BuildXmlNode());
					geosite = new GeoSite(self, self.ConfigGeoSites.WrapConfigNodeUnsafe("geosite[@id=" + XPathEncoder.EncodeLiteral(id) + "]", node));

					self.GeoSites[geosite.Id] = geosite;
					if(geosite.ParentId != null) { // we don't index the "/" node because there is no parent
						index.Add(geosite.Id, geosite.ParentId);
					}
					if (!self.Watchdoc.IsFirstTime) // do not localize on first start!
					{
						var lang = WmlMessages.CurrentApplication.GetLanguagePack();
						geosite.LocalizeIfRequired(lang);
					}
				}
			}
			catch (Exception x)
			{
				Sioux.Error("Unable to automatically generate the '" + id + "' Geosite: " + x.Message, x);
				geosite = null!;
			}
			return true;
		}

	}
}
