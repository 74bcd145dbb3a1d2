namespace Renvolia.Watchdoc.GeoSites
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Net;
	using System.Runtime.CompilerServices;
	using System.Xml;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Networking;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.Tags;
	using Sioux = Renvolia.Diagnostics.SiouxSink;

	/// <summary>A site in the organization</summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Name={" + nameof(Name) + "}, Type={" + nameof(Type) + "}")]
	public sealed class GeoSite : IReplicableItem
	{
		#region Private Data ...

		private static readonly Sioux Sioux = new Sioux(nameof(GeoSite), "GeoSite");

		/// <summary>
		/// Subnet tags are separated by space, tab or non-breaking space.
		/// </summary>
		private static readonly char[] TagsSplitChars = new char[] { ' ', '\t', '\u00A0' };

		#endregion

		#region Static Helpers...

		public const string RootId = "/";

		public const string WorldId = "$world";

		public const string UnknownId = "$unknown";

		public const string CloudId = "$cloud";

		#endregion

		internal ConfigNode ConfigNode;

		public GeoSite(GeoSitesManager manager, ConfigNode node)
		{
			Contract.NotNull(manager, nameof(manager));

			string id = node.Node.GetAttribute("id");
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("XML node does not contain a valid 'id' attribute!", nameof(node.Node));
			}
			id.CheckIsValidXmlId();

			this.Manager = manager;
			this.ConfigNode = node;
			this.Id = id;

			this.IsRoot = this.Id == RootId;
			// The root and any id starting with '$' count as system.
			this.IsSystem = this.Id == RootId || this.Id.StartsWith("$", StringComparison.Ordinal);

			this.LoadInfos();
		}

		private void LoadInfos()
		{
			(GeoSiteType type, bool isLegacy, string legacySubType) = ParseTypeKeyword(this.ConfigNode.GetString("type"));

			string parentId = this.ConfigNode.GetString("parent");
			// The root id always gets the Root type, and the corrected type is written back to
			// configuration.
			if (this.Id == GeoSite.RootId && type != GeoSiteType.Root)
			{
				type = GeoSiteType.Root;
				this.ConfigNode.SetString("type", type.ToString());
			}

			// A non-system site parented directly to the root is moved under the world site, and
			// the change is persisted.
			if (parentId == GeoSite.RootId && !this.IsSystem)
			{
				parentId = GeoSite.WorldId;
				this.ConfigNode.SetString("parent", parentId);
			}

			this.BaseScore = GetCostFromType(type);
			this.IsCloud = type is GeoSiteType.Cloud or GeoSiteType.CloudSubNet;
			this.ParentId = parentId;
			this.Type = type;
			this.Name = this.ConfigNode.GetString("name", this.Id);
			this.SubType = this.ConfigNode.GetString("sub-type");
			this.Label = this.ConfigNode.GetString("label");
			this.LabelLocal = this.ConfigNode.GetString("local-label");
			this.Description = this.ConfigNode.GetString("description");

			this.ItemGUID = this.ConfigNode.GetString("@item-guid");
			this.ItemVersion = this.ConfigNode.GetLong("@item-version", 0);
			// A site is global unless is-global is explicitly false.
			this.ItemScopeIsLocal = !this.ConfigNode.GetBoolean("is-global", true);
			this.ItemOwner = this.ConfigNode.GetString("@item-owner");
			this.ItemLastModified = this.ConfigNode.GetDate("@item-modified", DateTime.MinValue);
			this.ItemLastModifiedUtc = this.ConfigNode.GetDate("@item-modified-utc", DateTime.MinValue);
			this.ItemEtag = this.ConfigNode.GetString("@item-etag");

			// Without an explicit setting, types ordered at or after Site in GeoSiteType allow
			// devices and are user-selectable.
			this.AllowDevices = this.ConfigNode.GetBoolean("allow-devices") ?? (type >= GeoSiteType.Site);
			this.IsUserSelectable = this.ConfigNode.GetBoolean("user-selectable") ?? (type >= GeoSiteType.Site);
			// A country code is kept only on Country sites; other types read null even when one is
			// configured.
			this.CountryCode = type == GeoSiteType.Country ? this.ConfigNode.GetString("country-code") : null;
			this.CultureCode = this.ConfigNode.GetString("culture-code");

			// migration: replace attributes with nodes:
			var nodeParent = this.ConfigNode.GetString("@parent");
			// The old parent attribute is used only when no parent node exists, and it is removed
			// in both cases.
			if (nodeParent != null)
			{
				// migrate to nodes
				if (this.ParentId == null)
				{
					this.ConfigNode.SetString("parent", nodeParent);
					this.ParentId = nodeParent;
				}

				// forget attributes that we do not use anymore
				this.ConfigNode.RemoveNode("@parent");
			}

			// Legacy type keywords are rewritten in the modern form. Their implied sub-type is
			// stored only if no sub-type is configured.
			if (isLegacy)
			{
				// always rewrite type and using modern syntax!
				this.ConfigNode.SetString("type", type.ToString());

				// if we have a complimentary sub-type, always set it as well if not already set
				if (legacySubType != null && string.IsNullOrEmpty(this.SubType))
				{
					this.ConfigNode.SetString("sub-type", legacySubType);
					this.SubType = legacySubType;
				}
			}

			// Infers a missing country code from the last segment of "migrated", or from the id
			// when that is absent; "world/France" gives "fr". A value whose only '/' is at index 0
			// is not stripped. Names that match nothing leave the code unset and write nothing.
			if (type == GeoSiteType.Country && string.IsNullOrEmpty(this.CountryCode))
			{
				// SECA-1299
				var text = this.ConfigNode.GetString("migrated");
				if (text != null)
				{ // remove path prefix
					int p = text.LastIndexOf('/');
					if (p > 0)
					{
						text = text.Substring(p + 1);
					}
				}

				var code = (text ?? this.Id).ToLowerInvariant() switch
				{
					"fr" or "france" => "fr",
					"de" or "germany" or "allemagne" => "de",
					"be" or "belgium" or "belgique" => "be",
					"br" or "brasil" or "bresil" => "br",
					"it" or "italia" or "italie" => "it",
					"uk" or "gb" => "gb",
					"es" or "sp" or "spain" or "espagne" => "es",
					"lu" or "lux" or "luxembourg" => "lu",
					"us" or "usa" => "us",
					"ch" or "switzerland" or "suisse" => "ch",
					"pl" or "poland" or "pologne" => "pl",
					"pt" or "portugal" => "pt",
					"dk" or "danemark" or "denmark" => "dk",
					"ca" or "canada" => "ca",
					"au" or "australia" or "australie" => "au",
					"ua" or "ukraine" => "ua",
					"ro" or "romania" or "roumanie" => "ro",
					"cy" or "chypre" or "cyprus" => "cy",
					_ => null
				};

				if (code != null)
				{ // AU et UK sont des cas d'école de nom hasardeux!
					this.ConfigNode.SetString("country-code", code);
					this.CountryCode = code;
				}
			}
			
			#region Tags

			XmlNodeList nl = this.ConfigNode.SelectNodes("tags/tag");
			if (nl.Count > 0)
			{
				var tags = new List<string>(nl.Count);
				foreach (XmlNode n in nl)
				{
					var t = n.InnerText;
					// Blank tags are dropped and the rest trimmed; duplicates stay in TagsDelta.
					if (!string.IsNullOrWhiteSpace(t))
						tags.Add(t.Trim());
				}
				this.TagsDelta = tags.ToArray();
				this.TagsDeltaRaw = TagEvaluator.CombineTags(tags);
			}
			else
			{
				this.TagsDelta = [];
				this.TagsDeltaRaw = string.Empty;
			}

			#endregion

			#region Routes

			nl = this.ConfigNode.SelectNodes("routes/route");
			if (nl.Count > 0)
			{
				var routes = new List<(string, GeoSiteLinkType)>(nl.Count);
				foreach (XmlNode n in nl)
				{
					string? target = n.GetAttribute("target");
					string? link = n.GetAttribute("link");
					// Routes missing a target or link, or whose link is unrecognized or
					// "UNREACHABLE", are dropped. Duplicate targets are kept, and the last one
					// wins when overlaid.
					if (!string.IsNullOrWhiteSpace(target) && !string.IsNullOrWhiteSpace(link))
					{
						var linkType = ParseLinkType(link);
						if (linkType != GeoSiteLinkType.Invalid)
						{
							routes.Add((target, linkType));
						}
					}
				}
				this.RoutesDelta = routes;
			}
			else
			{
				this.RoutesDelta = [];
			}

			#endregion

			#region Subnets

			nl = this.ConfigNode.SelectNodes("subnets/subnet");
			if (nl.Count > 0)
			{
				var subnets = new List<(string, HashSet<string>?)>(nl.Count);
				var ranges = new List<(string, IPAddress, IPAddress)>(nl.Count);
				foreach (XmlNode n in nl)
				{
					string? value = n.GetAttribute("value");
					if (!string.IsNullOrWhiteSpace(value))
					{
						try
						{
							// An unparsable value throws and is skipped, leaving it out of both
							// Subnets and SubnetRanges, so the two arrays stay index-aligned.
							IPAddressHelpers.DecodeIPRange(value, out var begin, out var end, true, true);
							ranges.Add((value, begin, end));
						}
						catch (Exception)
						{ // invalid value
							continue;
						}

						string? tags = n.GetAttribute("tags");
						// A missing tags attribute gives an empty set, so this loop never stores a
						// null set.
						var set = tags != null ? tags.Split(TagsSplitChars).ToHashSet() : new HashSet<string>();
						subnets.Add((value.Trim(), set));
					}
				}
				this.Subnets = subnets.ToArray();
				this.SubnetRanges = ranges.ToArray();
				// Example: two subnets, the first tagged a and b, flatten to "value1
				// (a,b);value2".
				this.FlatSubnets = string.Join(";", Subnets.Select((s) => s.Item1 + (s.Item2 is { Count: > 0 } ? " (" + string.Join(",", s.Item2) + ")" : "")));
			}
			else
			{
				this.Subnets = Array.Empty<(string, HashSet<string>?)>();
				this.SubnetRanges = Array.Empty<(string, IPAddress, IPAddress)>();
				this.FlatSubnets = string.Empty;
			}

			this.DefaultIfNoMatches = this.ConfigNode.GetBoolean("default-if-no-subnet-matches", false);

			#endregion
		}

		/// <summary>
		/// Reloads only the node's own settings. Tags, Routes and Zone are not touched here, and
		/// CultureCode reverts to the configured value, until ComputeInheritedProperties runs
		/// again.
		/// </summary>
		public void Reset()
		{
			this.LoadInfos();
		}

		#region Properties...

		/// <summary>The technical identifier of the GeoSite</summary>
		public string Id { get; }

		/// <summary>Parent GeoSite of this GeoSite</summary>
		public string? ParentId { get; private set; }

		/// <summary>Web management state</summary>
		public GeoSitesManager Manager { get; }

		/// <summary>Name of the GeoSite</summary>
		public string Name { get; private set; }

		public string? Label { get; private set; }

		public string? LabelLocal { get; private set; }

		public string? Description { get; private set; }

		/// <summary>Type of the GeoSite</summary>
		public GeoSiteType Type { get; private set; }

		public string? SubType { get; private set; }

		public bool IsRoot { get; }

		public bool IsSystem { get; }

		public bool IsOrphaned { get; internal set; }

		public bool IsCloud { get; private set; }
		
		public string[] TagsDelta { get; private set; }
		
		public string TagsDeltaRaw { get; private set; }

		public HashSet<string> Tags { get; private set; }

		public string TagsRaw { get; private set; }
		
		public List<(string, GeoSiteLinkType)> RoutesDelta { get; private set; }
		
		public Dictionary<string, GeoSiteLinkType> Routes { get; private set; }
		
		public string RoutesRaw { get; private set; }
		
		public bool AllowDevices { get; private set; }
		
		public bool IsUserSelectable { get; private set; }
		
		public string? CountryCode { get; private set; }
		
		public string? CultureCode { get; private set; }
	
		public (string Value, HashSet<string>?)[] Subnets { get; private set; }
		
		public bool DefaultIfNoMatches { get; private set; }

		internal (string Value, IPAddress Begin, IPAddress End)[] SubnetRanges { get; private set; }
		
		public string FlatSubnets { get; private set; }

		public Dictionary<string, GeoSiteLinkDirections> RoutesCompiled { get; private set; } = new(StringComparer.Ordinal);
		
		internal GeoSite[] PathToRoot { get; set; }
		
		internal string PathKey { get; set; }
		
		internal int BaseScore { get; private set; }
		
		internal int ChildrenCount { get; set; }
		
		internal int SubTreeCount { get; set; }
		
		internal bool HasSiteChild { get; set; }

		internal GeoSite Parent { get; set; }
		
		internal GeoSite ParentRoot { get; set; }
		
		internal GeoSite ParentCountry { get; set; }
		
		internal GeoSite ParentCity { get; set; }
		
		internal GeoSite ParentSite { get; set; }

		/// <summary>
		/// Joins names from the top-most non-root ancestor down to this site, as in
		/// "France/Paris/HQ". On the root the loop never runs and null is returned.
		/// </summary>
		public string Locations
		{
			get
			{
				var current = this;
				string? result = null;
				while (current != null && !current.IsRoot)
				{
					result = result == null ? current.Name : current.Name + "/" + result;
					current = current.Parent;
				}
				return result!;
			}
		}

		internal int Depth { get; set; }

		internal Dictionary<string, GeoSite> Children { get; set; } = new(StringComparer.Ordinal);

		internal Dictionary<string, GeoSite> ChildrenSubTree { get; set; } = new(StringComparer.Ordinal);

		internal Dictionary<string, GeoSite> Branch { get; set; } = new(StringComparer.Ordinal);

		#endregion

		internal void ComputeInheritedProperties(Dictionary<string, GeoSite> geoSites)
		{
			// apply overlay & compile the routes and links
			string? cultureCode = null;
			HashSet<string> tags = new HashSet<string>(StringComparer.Ordinal);
			Dictionary<string, GeoSiteLinkType> routes = new Dictionary<string, GeoSiteLinkType>(StringComparer.Ordinal);
			// Entries are applied in array order, and ComputeDistance reads a shared prefix of two
			// paths as their common ancestors, so the array runs from the top of the tree down
			// toward this site. A nearer site's culture and routes therefore override a farther
			// one's; reversing the order would invert inheritance.
			foreach (var geoSite in this.PathToRoot)
			{ // (order is important!)
				// A null culture on a nearer site keeps the inherited value instead of clearing
				// it.
				cultureCode = geoSite.CultureCode ?? cultureCode;
				TagEvaluator.Overlay(tags, geoSite.TagsDelta);
				foreach (var (geoSiteId, linkType) in geoSite.RoutesDelta)
				{ // Overlay
					if (geoSiteId == this.Id)
					{ // ignore local (self-links not allowed, but we don't want them to pollute the chain in case they exist somehow)
						continue;
					}
					routes[geoSiteId] = linkType;
				}
			}

			// add "fake" tags per order
			if (this.IsOrphaned)
			{
				TagEvaluator.AddSystemTag(tags, "_geosite_orphan"); // orphaned (a parent referenced is missing, or we have a cycle)
			}
			// Each of these tags names this site when it is of that type, otherwise the nearest
			// ancestor of that type.
			TagEvaluator.AddSystemTagOptional(tags, "_country", Type == GeoSiteType.Country ? this.Id : this.ParentCountry?.Id);
			TagEvaluator.AddSystemTagOptional(tags, "_city", Type == GeoSiteType.City ? this.Id : this.ParentCity?.Id);
			TagEvaluator.AddSystemTagOptional(tags, "_site", Type == GeoSiteType.Site ? this.Id : this.ParentSite?.Id);

			// The first user-selectable parent...
			var parent = this;
			// Cleared first, so a site that is not user-selectable, or whose chain loops back to
			// itself, ends with a null Zone.
			this.Zone = null;
			if (this.IsUserSelectable)
			{
				// Walks upward while the parent is also user-selectable, so Zone becomes the
				// highest site of the unbroken user-selectable chain holding this one, not the
				// nearest. Example: World (not selectable) > City (selectable) > Site (selectable)
				// gives the Site a Zone of City.
				while (parent != null)
				{
					var grandpa = parent.Parent;
					if (grandpa == null || !grandpa.IsUserSelectable)
					{ // it is no more user-selectable
						this.Zone = parent;
						break;
					}
					// Reaching this site again means the parent chain is a cycle; Zone stays null
					// instead of looping forever.
					if (grandpa.Id == this.Id)
					{ // this GeoSite is alone!
						break;
					}
					parent = grandpa;
				}
			}
			
			// The site's own culture-code is replaced by the inherited one; only Reset reads the
			// configured value again.
			this.CultureCode = cultureCode;
			this.Tags = tags;
			this.TagsRaw = TagEvaluator.CombineTags(tags);
			this.Routes = routes;
			// Routes to known sites show the site's name and others their id, as "Name:BLOCKED";
			// an Unspecified link shows as "Name:".
			this.RoutesRaw = TagEvaluator.CombineTags(routes.Select((x) => (geoSites.TryGetValue(x.Key, out var geoSite) ? geoSite.Name : x.Key) + ":" + ToLinkType(x.Value)));
		}

		public bool IsRoutable()
		{
			return this.IsUserSelectable || this.AllowDevices || this.IsCloud;
		}

		/// <summary>Returns the compiled route directions from this geosite to the <paramref name="target"/></summary>
		public GeoSiteLinkDirections ComputePath(GeoSite target)
		{
			Contract.NotNull(target);

			// A site in the same zone as this one is reached directly, whatever RoutesCompiled
			// holds for it.
			if (target.IsSameZone(this))
			{ // same zone
				return GeoSiteLinkDirections.Direct;
			}

			// A target outside this zone with no compiled route gives None.
			if (!this.RoutesCompiled.TryGetValue(target.Id, out var dir))
			{
				return GeoSiteLinkDirections.None;
			}
			return dir;
		}

		public string ItemType => "geosite";

		public string? ItemGUID { get; private set; }

		public long ItemVersion { get; private set; }

		public bool ItemScopeIsLocal { get; private set; }

		public string ItemLocalId => this.Id;

		public string? ItemOwner { get; private set; }

		public DateTime ItemLastModified { get; private set; }

		public DateTime ItemLastModifiedUtc { get; private set; }

		public string? ItemEtag { get; private set; }

		public string? ItemGetData(out string format)
		{
			format = "xml";
			return this.ConfigNode.OuterXml;
		}

		public List<IReplicableItem>? ItemGetDependencies()
		{
			return null;
		}

		public void SetConfig(string xml, string? newGuid, long newVersion, string? newOwner, DateTime lastModified, DateTime lastModifiedUtc, string? etag)
		{
			Contract.NotNull(xml);
			// SetConfig and LocalizeIfRequired both lock the instance, so they never interleave on
			// the same site.
			lock (this)
			{
				var xmldoc = new System.Xml.XmlDocument();
				xmldoc.LoadXml(xml);
				if (xmldoc.DocumentElement?.Name != "geosite")
				{
					throw new ArgumentException("The root node should be /geosite(=" + xmldoc.DocumentElement?.Name + ")", nameof(xml));
				}

				// The document must be a geosite element carrying this site's id. Only its
				// children replace the current ones, so attributes on the existing node, including
				// id and replication metadata, survive.
				if (xmldoc.DocumentElement.GetAttribute("id") != this.Id)
				{
					throw new ArgumentException("The xml document is not the one for geosite '" + this.Id + "' (=" + xmldoc.DocumentElement.GetAttribute("id") + ")", nameof(xml));
				}

				var node = this.ConfigNode.Node;
				if (node == null)
				{
					throw new ArgumentException("The ConfigNode of the geosite " + this.Id + " is null");
				}
				node.InnerXml = xmldoc.DocumentElement.InnerXml;

				// Each replication field is written only when supplied: a non-empty guid or owner,
				// a version above zero, dates other than MinValue, and any non-null etag, even an
				// empty one.
				if (!string.IsNullOrEmpty(newGuid))
				{
					node.SetAttribute("item-guid", newGuid);
				}

				if (newVersion > 0)
				{
					node.SetAttribute("item-version", newVersion);
				}

				if (!string.IsNullOrEmpty(newOwner))
				{
					node.SetAttribute("item-owner", newOwner);
				}

				if (lastModified != DateTime.MinValue)
				{
					node.SetAttribute("item-modified", lastModified);
				}

				if (lastModifiedUtc != DateTime.MinValue)
				{
					node.SetAttribute("item-modified-utc", lastModifiedUtc);
				}

				if (etag != null)
				{
					node.SetAttribute("item-etag", etag);
				}

				Config.Save();
				this.ConfigNode.Update();
			}
		}

		public int GetDeviceCount(bool includeChildren)
		{
			return this.Manager.GetDeviceCount(this.Id, includeChildren);
		}

		public int GetServerCount(bool includeChildren)
		{
			return this.Manager.GetServerCount(this.Id, includeChildren);
		}

		public bool TryMatchIpAddress(IPAddress address, [MaybeNullWhen(false)] out string name, [MaybeNullWhen(false)] out IPAddress begin, [MaybeNullWhen(false)] out IPAddress end)
		{
			Contract.NotNull(address);
			// Ranges are tested in configuration order with inclusive bounds; when ranges overlap,
			// the first match wins.
			var ranges = this.SubnetRanges;
			if (ranges is { Length: > 0 })
			{
				var c = Monitoring.IPAddressComparer.Default;
				foreach (var range in ranges)
				{
					if (c.Compare(address, range.Begin) >= 0 && c.Compare(address, range.End) <= 0)
					{
						name = range.Value;
						begin = range.Begin;
						end = range.End;
						return true;
					}
				}
			}

			name = null;
			begin = null;
			end = null;
			return false;
		}

		public bool IsMatch(GeoSite target, GeoSiteFilterMode mode)
		{
			return mode switch
			{
				GeoSiteFilterMode.SelfOnly => IsSelf(target),
				GeoSiteFilterMode.SelfAndAncestorsAndDescendants => IsSelfOrAncestorOrDescendant(target),
				GeoSiteFilterMode.SelfAndAncestorsOnly => IsSelf(target) || IsAncestor(target),
				GeoSiteFilterMode.AncestorsOnly => IsAncestor(target),
				GeoSiteFilterMode.SelfAndDescendantsOnly => IsSelf(target) || IsDescendant(target),
				GeoSiteFilterMode.DescendantsOnly => IsDescendant(target),
				GeoSiteFilterMode.DirectDescendantsOnly => target.Parent == this,
				_ => false
			};
		}

		/// <summary>Test if this geosite is an ancestor of the <paramref name="target"/>. UNKNOWN and WORLD are considered to be ancestors of everything</summary>
		public bool IsAncestor(GeoSite target)
		{
			return target.ChildrenSubTree.ContainsKey(this.Id);
		}

		/// <summary>Test if this geosite is a descendant of the <paramref name="target"/></summary>
		public bool IsDescendant(GeoSite target)
		{
			return this.ChildrenSubTree.ContainsKey(target.Id);
		}

		/// <summary>Test if this is the special ukwnowm geosite</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsUnknown() => this.Id == UnknownId;

		/// <summary>Test if this geosite is the same as the <paramref name="target"/>.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSelf(GeoSite target) => target == this || target.Id == this.Id;

		/// <summary>Test if this geosite is the same as the <paramref name="target"/>.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSelf(string target) => this.PathKey == target;

		/// <summary>Test if this geosite is the same as the <paramref name="target"/>.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSelf(ReadOnlySpan<char> target) => this.PathKey.AsSpan().SequenceEqual(target);
		
		/// <summary>Test if this geosite is the same as the <paramref name="target"/>.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsSelf(string id, string target) => string.Equals(id, target);
		
		/// <summary>Test if this geosite is a direct descendant of the site pointed by <paramref name="target"/>.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsDescendant(string target) => IsChildOf(this.PathKey, target);

		/// <summary>Test if this geosite is an direct ancestor of the site pointed by <paramref name="target"/>.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsAncestor(string target) => IsChildOf(target, this.PathKey);
		
		/// <summary>Test if the site pointed by <paramref name="target"/> is either the same as this geosite, or an ancestor of descendatn of this site.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSelfOrAncestorOrDescendant(GeoSite target)
		{
			return IsSelf(target) || IsAncestor(target) || IsDescendant(target);
		}

		/// <summary>Test if the site pointed by <paramref name="target"/> is either the same as this geosite, or an ancestor of descendatn of this site.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSelfOrAncestorOrDescendant(string target) => IsSelfOrAncestorOrDescendant(this.PathKey, target);

		/// <summary>Test if the site pointed by <paramref name="target"/> is either the same as this geosite, or an ancestor of descendatn of this site.</summary>
		public static bool IsSelfOrAncestorOrDescendant(string id, string target) => id == target || IsChildOf(id, target) || IsChildOf(target, id);

		/// <summary>Test if the site pointed by <paramref name="target"/> is either the same as this geosite, or an ancestor of descendatn of this site.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSelfOrDescendant(string target) => IsSelfOrDescendant(this.PathKey, target);

		/// <summary>Test if the site pointed by <paramref name="target"/> is either the same as this geosite, or an ancestor of descendatn of this site.</summary>
		public static bool IsSelfOrDescendant(string id, string target) => id == target || IsChildOf(id, target);

		/// <summary>Test if the site pointed by <paramref name="target"/> is either the same as this geosite, or an descendant of ancestor of this site.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSelfOrAncestor(string target) => IsSelfOrAncestor(this.PathKey, target);

		/// <summary>Test if the site pointed by <paramref name="target"/> is either the same as this geosite, or an ancestor of descendatn of this site.</summary>
		public static bool IsSelfOrAncestor(string id, string target) => id == target || IsChildOf(target, id);

		/// <summary>Test if a path is a child of another path</summary>
		public static bool IsChildOf(string parent, string child)
		{
			// verify that "child" is a valid descendant of "parent"
			if (string.IsNullOrEmpty(parent))
			{
				// An empty parent contains every path, while an empty child lies under no
				// non-empty parent.
				return true;
			}
			if (string.IsNullOrEmpty(child))
			{
				return false;
			}
			int n = parent.Length;
			// The root path "/" contains every path longer than one character that does not start
			// with '$', so system sites never fall below it by path.
			if (n == 1 && parent == "/")
			{ // root, special case handled separately
				return child.Length > 1 && child[0] != '$';
			}
			// A descendant needs the separator plus at least one more character after the parent.
			// The child[n] == '/' test keeps "/a" from matching "/ab", while "/a/b" and deeper
			// paths match.
			if (child.Length < n + 2)
			{ // child path to too short
				return false;
			}
			return child[n] == '/' && child.AsSpan(0, n).SequenceEqual(parent.AsSpan());
		}

		/// <summary>Test if a path is a child of another path</summary>
		public static bool IsChildOf(ReadOnlySpan<char> parent, ReadOnlySpan<char> child)
		{
			// verify that "child" is a valid descendant of "parent"
			if (parent.Length == 0)
			{
				// Must keep the same rules as the string overload above.
				return true;
			}
			if (child.Length == 0)
			{
				return false;
			}
			int n = parent.Length;
			if (n == 1 && parent[0] == '/')
			{ // root, special case handled separately
				return child.Length > 1 && child[0] != '$';
			}
			if (child.Length < n + 2)
			{ // child path to too short
				return false;
			}
			return child[n] == '/' && child.Slice(0, n).SequenceEqual(parent);
		}

		/// <summary>
		/// Each level costs ten times the one below it. CloudSubNet costs as much as Continent and
		/// Cloud as much as World. Any other value, including the out-of-range type from
		/// ParseTypeKeyword, costs int.MaxValue.
		/// </summary>
		public static int GetCostFromType(GeoSiteType type) => type switch
		{
			GeoSiteType.Building => 1,
			GeoSiteType.Site => 10,
			GeoSiteType.District => 100,
			GeoSiteType.City => 1000,
			GeoSiteType.Region => 10000,
			GeoSiteType.Country => 100000,
			GeoSiteType.Continent => 1000000,
			GeoSiteType.World => 10000000,
			GeoSiteType.CloudSubNet => 1000000,
			GeoSiteType.Cloud => 10000000,
			GeoSiteType.Unknown => 100000000,
			_ => int.MaxValue
		};

		/// <summary>Compute the distance in cost from this geosite to the <paramref name="target"/>, going through <paramref name="via"/> (or the cloud)</summary>
		public int? ComputePrintingPath(string? via, GeoSite? target)
		{
			//HACKHACK: this should be performed at the GrandPrintingRouting level!
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"ComputePrintingPath [{via ?? "<null>"}, {target?.Id ?? "<null>"}] for {this.Id ?? "<null>"}");
			}

			// A null via goes through the cloud site; if the via site does not exist, no path is
			// returned.
			var fromVia = this.Manager.GetGeoSite(via ?? GeoSite.CloudId, false);
			if (fromVia == null)
			{
				return null;
			}

			if (target == null)
			{
				return null;
			}

			var distance = 0;
			var outPath = this.ComputePath(fromVia);
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"{nameof(ComputePrintingPath)} : ComputePath from {this.Id} to {fromVia.Id}) > {outPath}");
			}
			// Direct is tested first, so a leg flagged both Direct and AllowOutgoing adds no cost;
			// a leg with neither makes the whole path unroutable and returns null.
			if ((outPath & GeoSiteLinkDirections.Direct) != 0)
			{ // same zone
			}
			else if ((outPath & GeoSiteLinkDirections.AllowOutgoing) != 0)
			{
				distance += this.ComputeDistance(fromVia);
			}
			else
			{
				return null;
			}

			var inPath = fromVia.ComputePath(target!);
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"{nameof(ComputePrintingPath)} : ComputePath from {fromVia.Id} to {target.Id}) > {inPath}");
			}
			if ((inPath & GeoSiteLinkDirections.Direct) != 0)
			{ // same site
			}
			else if ((inPath & GeoSiteLinkDirections.AllowOutgoing) != 0)
			{
				// Summed as long and clamped, since either leg may already be int.MaxValue;
				// int.MaxValue plus 20 stays int.MaxValue.
				long dist = (long) distance + fromVia.ComputeDistance(target);
				distance = dist < int.MaxValue ? (int) dist : int.MaxValue;
			}
			else
			{
				return null;
			}

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"{nameof(ComputePrintingPath)} [{via ?? "<null>"}, {target?.Id ?? "<null>"}] for {this.Id ?? "<null>"} == {distance}");
			}
			return distance;
		}

		/// <summary>Returns the distance/cost from this geosite to the destination</summary>
		/// <param name="destination">Destination geosite</param>
		/// <returns>Estimated 'distance' cost, by summing the TYPE cost along the chain from the two sites to their common ancestor</returns>
		/// <remarks>This method is symetric: <c>from.ComputeDistance(to) == to.ComputeDistance(from)</c></remarks>
		public int ComputeDistance(GeoSite destination)
		{
			Contract.Requires(this.PathToRoot != null && (destination == null || destination.PathToRoot != null));
			if (destination == null)
			{
				return int.MaxValue;
			}

			// compute the distance in "hops" from this to the destination
			return ComputeDistance(this.PathToRoot, destination.PathToRoot);
		}

		/// <summary>Returns the distance/cost between the origin and a destination geosite</summary>
		/// <param name="from">Path from origin till the closest common ancestor</param>
		/// <param name="to">Path from the common ancestor till the destination</param>
		/// <returns>Estimated 'distance' cost, by summing the TYPE cost along the chain from the two sites to their common ancestor</returns>
		/// <remarks>This method is symetric: <c>ComputeDistance(A, B) == ComputeDistance(B, A)</c></remarks>
		public static int ComputeDistance(GeoSite[] from, GeoSite[] to)
		{
			if (from == to)
			{ // the source is the exact same geosite, so we have 0-cost
				return 0;
			}

			// Example: paths [root, world, Country, City, A] and [root, world, Country, City, B]
			// diverge at index 4, giving 10 + 10 = 20 for two Sites. A Building under A costs only
			// its own 1, because the shorter path is a prefix of the longer.
			var shorterLength = Math.Min(from.Length, to.Length);
			var longerLength = Math.Max(from.Length, to.Length);
			int p = shorterLength;
			for (int i = 0; i < shorterLength; i++)
			{
				if (from[i].Id != to[i].Id)
				{ // path to root diverge at this location
					p = i;
					break;
				}
			}
			// Same length with no divergence means both paths name the same site, so the cost is
			// zero.
			if (p == shorterLength && shorterLength == longerLength)
			{ // per-construction of the TREE, no other possibility!
				return 0;
			}

			long hops = 0L;
			for (int i = p; i < from.Length; i++)
			{
				hops += from[i].BaseScore;
			}

			for (int i = p; i < to.Length; i++)
			{
				hops += to[i].BaseScore;
			}

			// Accumulated as long because one int.MaxValue score plus any other would overflow
			// int; the total is clamped.
			return hops <= int.MaxValue ? (int) hops : int.MaxValue;
		}

		/// <summary>Parse a string containing a geosite type along with an optional subtype</summary>
		public static (GeoSiteType Type, bool IsLegacy, string? LegacySubType) ParseTypeKeyword(string? type)
		{
			if (string.IsNullOrWhiteSpace(type))
			{
				return (GeoSiteType.Unknown, false, null);
			}

			// Upper-case legacy keywords are matched exactly and flagged legacy, so LoadInfos
			// rewrites them. Any other text goes to a case-insensitive enum parse and is not
			// rewritten.
			switch (type)
			{
				case "UNKNOWN":
					return (GeoSiteType.Unknown, true, null);
				case "WORLD":
					return (GeoSiteType.World, true, null);
				case "CONTINENT":
					return (GeoSiteType.Continent, true, "continent");
				case "COUNTRY":
					return (GeoSiteType.Country, true, null);
				case "REGION":
					return (GeoSiteType.Region, true, "region");
				case "COUNTY":
					return (GeoSiteType.Region, true, "county");
				case "CITY":
					return (GeoSiteType.City, true, null);
				case "SITE":
					return (GeoSiteType.Site, true, null);
				case "BUILDING":
					return (GeoSiteType.Building, true, "building");
				case "ENTRANCE":
					return (GeoSiteType.Building, true, "entrance");
				case "LEVEL":
					return (GeoSiteType.Building, true, "level");
				case "ROOM":
					return (GeoSiteType.Building, true, "room");
				default:
					// Enum.TryParse also accepts a numeric string, even one that names no member.
					if (Enum.TryParse<GeoSiteType>(type, ignoreCase: true, out var t))
					{
						return (t, false, null);
					}
					// An unrecognized keyword yields a value outside the named members;
					// GetCostFromType gives it int.MaxValue.
					return ((GeoSiteType) (-1), false, null);
			}
		}

		/// <summary>
		/// Matching is exact and case-sensitive. "UNREACHABLE" maps to Invalid, so such routes are
		/// discarded at load.
		/// </summary>
		public static GeoSiteLinkType ParseLinkType(string? literal) => (literal ?? string.Empty) switch
		{
			"" => GeoSiteLinkType.Unspecified,
			"UNREACHABLE" => GeoSiteLinkType.Invalid,
			"BLOCKED" => GeoSiteLinkType.Blocked,
			"OUTGOING_ONLY" => GeoSiteLinkType.OutgoingOnly,
			"SITE_TO_SITE_VPN" => GeoSiteLinkType.SiteToSiteVpn,
			_ => GeoSiteLinkType.Invalid
		};

		public static string? ToLinkType(GeoSiteLinkType type) => type switch
		{
			GeoSiteLinkType.Unspecified => "",
			GeoSiteLinkType.Blocked => "BLOCKED",
			GeoSiteLinkType.OutgoingOnly => "OUTGOING_ONLY",
			GeoSiteLinkType.SiteToSiteVpn => "SITE_TO_SITE_VPN",
			_ => null,
		};

		/// <summary>Compile the routes from this geosite to another</summary>
		internal void AddRouteDirection(string target, GeoSiteLinkDirections dir)
		{
			// Directions only accumulate. An existing entry is rewritten only when dir adds bits,
			// and bits are never cleared.
			if (!this.RoutesCompiled.TryGetValue(target, out var prev))
			{
				this.RoutesCompiled[target] = dir;
			}
			else if ((prev | dir) != prev)
			{
				this.RoutesCompiled[target] = prev | dir;
			}
		}

		/// <summary>Performs On-Demand localization (for WML-Suite) of this geosite, if its <c>name</c>, <c>label</c> or <c>description</c> contain '$WML{</summary>
		/// <returns><c>true</c> if the geosite was modified</returns>
		/// <remarks>Any change in the translations MUST bump the version of the object, blowing out all the local file caches that have a copy of it</remarks>
		internal bool LocalizeIfRequired(WmlLanguagePack wmlPack)
		{
			var modified = false;
			lock (this)
			{
				var nameWml = this.ConfigNode.GetString("name", string.Empty);
				// Only values starting with the "$WML{" marker are translated. The result replaces
				// the marker text, so a translated value is not translated again. A translation
				// equal to its source does not count as a change.
				if (nameWml.StartsWith("$WML{", StringComparison.Ordinal))
				{
					var name = wmlPack.Translate(nameWml);
					if (name != nameWml)
					{
						this.ConfigNode.SetString("name", name);
						this.Name = name;
						modified = true;
					}
				}

				var labelWml = this.ConfigNode.GetString("label", string.Empty);
				if (labelWml.StartsWith("$WML{", StringComparison.Ordinal))
				{
					var label = wmlPack.Translate(labelWml);
					if (label != labelWml)
					{
						this.ConfigNode.SetString("label", label);
						this.Label = label;
						modified = true;
					}
				}

				var descriptionWml = this.ConfigNode.GetString("description", string.Empty);
				if (descriptionWml.StartsWith("$WML{", StringComparison.Ordinal))
				{
					var description = wmlPack.Translate(descriptionWml);
					if (description != descriptionWml)
					{
						this.ConfigNode.SetString("description", description);
						this.Description = description;
						modified = true;
					}
				}

				if (modified)
				{ // translations have changed...
				  // So bump the version of this GeoSite to prevent local caches from using the older version!
					this.BumpVersion();
				}
			}
			return modified;
		}

		internal void BumpVersion()
		{
			// Every bump gets a new etag and new timestamps, and the values are mirrored into the
			// item attributes.
			this.ItemVersion += 1;
			this.ItemLastModified = DateTime.Now;
			this.ItemLastModifiedUtc = DateTime.UtcNow;
			this.ItemEtag = Guid.NewGuid().ToString();

			this.ConfigNode.SetLong("@item-version", this.ItemVersion);
			this.ConfigNode.SetDate("@item-modified", this.ItemLastModified);
			this.ConfigNode.SetDate("@item-modified-utc", this.ItemLastModifiedUtc);
			this.ConfigNode.SetString("@item-etag", this.ItemEtag);
		}

		/// <summary>Get closest parent (including self) with GeoSite.IsUserSelectable=true, or null if all parents have disabled it</summary>
		public GeoSite? Zone { get; private set; }

		/// <summary>Test whether we are in the same "user zone"</summary>
		public bool IsSameZone(GeoSite other)
		{
			Contract.NotNull(other);

			// compare if the two refer to the same zone
			if (other.Id == this.Id)
			{ // it is the same geosite!
				return true;
			}

			var a = this.Zone;
			var b = other.Zone;

			// Two sites without a zone are in the same zone only when they are the same site.
			return a != null && b != null && a.Id == b.Id;
		}

		/// <summary>Test whether we are in the same "user zone" by comparing the paths from the root</summary>
		public static bool IsSameZone(GeoSite[] from, GeoSite[] to)
		{
			if (from == to)
			{ // same geosite!
				return true;
			}

			var shorterLength = Math.Min(from.Length, to.Length);
			var longerLength = Math.Max(from.Length, to.Length);
			int p = shorterLength;
			for (int i = 0; i < shorterLength; i++)
			{
				if (from[i].Id != to[i].Id)
				{ // path to root diverge at this location
					p = i;
					break;
				}
			}
			if (p == shorterLength && shorterLength == longerLength)
			{ // per-construction of the TREE, no other possibility!
				return true;
			}
			// Only sites from the divergence point down are checked, so shared ancestors need not
			// be user-selectable. Two Sites under one City pass when both are user-selectable,
			// even if the City is not.
			for (int i = p; i < from.Length; i++)
			{
				var site = from[i];
				if (!site.IsUserSelectable)
				{
					return false;
				}
			}
			for (int i = p; i < to.Length; i++)
			{
				var site = to[i];
				if (!site.IsUserSelectable)
				{
					return false;
				}
			}
			return true;
		}

	}

}
