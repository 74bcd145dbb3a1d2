/*
 * Holds one GeoSite as mutable, chainable settings and serializes it as a "geosite" Crystal XML
 * element. AppendXml first runs Validate through TryValidate and refuses to write anything if a
 * rule fails. It then writes the id and replication attributes, the scalar fields, and the
 * optional tags, routes, subnets and address children. The collection setters either append
 * (AddTags, AddRoute, WithSubnets, WithSubnetsNoTag) or replace (WithTags, WithRoutes), creating
 * the list when it is null.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.GeoSites;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

	/// <summary>Represents a GeoSite in a configuration file</summary>
	[DebuggerDisplay(@"Id={Id}, Type={Type}, Name={Name}, AllowDevices={AllowDevices}, Version={ItemVersion}")]
	public sealed class GeoSiteBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "geosite";

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The key is the Id, unlike the address builder, whose key is its fixed type name.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => this.Id;

		public override string ToString()
			=> $"GeoSite({this.Id}, '{this.Name}')";

		#region Core identity...

		public string Id { get; set; }

		public string? Parent { get; set; }

		#endregion

		#region Replication...

		public string ItemGuid { get; set; }

		/// <summary>
		/// Defaults to 1, so a new site emits item-version unless this is set to zero or below.
		/// </summary>
		public long ItemVersion { get; set; } = 1L;

		/// <summary>
		/// Also written as the is-global field in AppendXml. When true, Validate requires an
		/// ItemGuid.
		/// </summary>
		public bool ItemGlobal { get; set; }

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string ItemEtag { get; set; }

		public string? ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }
		#endregion

		#region Site properties...

		public string Name { get; set; }

		public string? Label { get; set; }

		public string? LocalLabel { get; set; }

		public string? Description { get; set; }

		public GeoSiteType Type { get; set; }

		public bool? AllowDevices { get; set; }

		public bool? UserSelectable { get; set; }

		public string CountryCode { get; set; }

		public List<string> Tags { get; set; } = new List<string>();

		public List<(string Target, GeoSiteLinkType Link)> Routes { get; set; } = new List<(string, GeoSiteLinkType)>();

		/// <summary>
		/// Null until a subnet method runs; AppendXml writes no subnets element when this is null
		/// or empty.
		/// </summary>
		public List<(string Value, List<string> Tags)>? Subnets { get; set; } = null;
		#endregion

		#region Default Site Settings

		/// <summary>If <c>true</c> and the client does not match any of the subnets, then this site will be assigned by default</summary>
		public bool DefaultIfNoMatches { get; set; } = false;

		public GeoSiteAddressBuilder? Address { get; set; }

		#endregion

		/// <summary>Validate the builder</summary>
		public IEnumerable<string> Validate()
		{
			// Codes are yielded lazily as "Property:problem" strings and checking does not stop at
			// the first failure, so one pass can report several codes.
			if (string.IsNullOrEmpty(this.Id)) yield return "Id:missing";
			if (string.IsNullOrEmpty(this.Name)) yield return "Name:missing";

			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid)) yield return "ItemGuid:missing";
			if (this.ItemVersion < 0) yield return "ItemVersion:negative";

			if (!string.IsNullOrEmpty(this.Id))
			{
				// Only the root "/" and Ids starting with '$' may omit a parent.
				if (this.Id != "/" && this.Id[0] != '$' && string.IsNullOrWhiteSpace(this.Parent)) yield return "Parent:missing";

				// Ids other than the root must not start with '/', e.g. "/paris" fails while "/"
				// passes.
				if (this.Id.StartsWith("/", StringComparison.Ordinal) && this.Id.Length > 1) yield return "Id:wrongfirstchar";
				// Because && binds tighter than ||, a trailing '/' fails only when Id is longer
				// than one character, while a trailing '?' or '*' always fails.
				if (this.Id.EndsWith("/", StringComparison.Ordinal) && this.Id.Length > 1 || this.Id.EndsWith("?", StringComparison.Ordinal) || this.Id.EndsWith("*", StringComparison.Ordinal)) yield return "Id:wronglastchar";
				if (this.Id.Contains("//")) yield return "Id:wrongcharsequence";
			}
			if (this.Tags != null)
			{
				foreach (var tag in this.Tags)
				{
					if (tag.IndexOf(' ') >= 0) yield return "Tags:invalidchar";
				}
			}
			if (this.Routes != null)
			{
				foreach (var (target, link) in this.Routes)
				{
					if (string.IsNullOrWhiteSpace(target)) yield return "Routes:Target:missing";
					if (target != null && (target.IndexOf(' ') >= 0 || target.IndexOf(':') >= 0)) yield return "Routes:Target:invalidchar";
					// The enum's default value is rejected as well as Invalid.
					if (link == default(GeoSiteLinkType) || link == GeoSiteLinkType.Invalid) yield return "Routes:Link:invalid";
				}
			}
		}

		/// <summary>Check if the builder is valid</summary>
		public bool TryValidate(out string error)
		{
			// Codes are joined with ';', e.g. a fresh builder with neither Id nor Name yields
			// "Id:missing;Name:missing".
			error = string.Join(";", Validate());
			// Returns true when at least one code was produced, with error holding them; an empty
			// string means every rule passed.
			return error.Length != 0;
		}

		/// <summary>Append this builder to a Crystal XML configuration file</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Validation runs before any output, so an invalid site throws before anything is
			// written to the builder.
			if (TryValidate(out var error)) throw new InvalidOperationException($"The configuration template for GeoSiteBuilder '{this.Id}' is not valid: {error}");

			builder.OpenElement(TypeName);
			builder.WriteAttribute("id", this.Id);
			// Replication attributes go on the same opening tag as id, before EndAttributes.
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			// parent, type and name use WriteField, unlike the optional fields below, which use
			// WriteFieldMaybe.
			builder.WriteField("parent", this.Parent);
			builder.WriteField("type", this.Type.ToString());
			builder.WriteField("name", this.Name);
			builder.WriteField("is-global", this.ItemGlobal);
			builder.WriteFieldMaybe("label", this.Label);
			builder.WriteFieldMaybe("local-label", this.LocalLabel);
			builder.WriteFieldMaybe("description", this.Description);
			builder.WriteFieldMaybe("allow-devices", this.AllowDevices);
			builder.WriteFieldMaybe("user-selectable", this.UserSelectable);
			builder.WriteFieldMaybe("country-code", this.CountryCode);

			builder.WriteField("default-if-no-subnet-matches", this.DefaultIfNoMatches);

			if (this.Tags?.Count > 0) builder.WriteElementArray("tags", "tag", this.Tags);

			if (this.Routes?.Count > 0)
			{
				builder.BeginElement("routes");
				foreach (var kv in this.Routes)
				{
					builder.OpenElement("route");
					builder.WriteAttribute("target", kv.Target);
					// The link is written through GeoSite.ToLinkType rather than the enum member's
					// name.
					builder.WriteAttribute("link", GeoSite.ToLinkType(kv.Link));
					builder.EndElement();
				}
				builder.EndElement("routes");
			}

			if ((this.Subnets?.Count ?? 0) > 0)
			{
				builder.BeginElement("subnets");
				foreach (var kv in this.Subnets!)
				{
					builder.OpenElement("subnet");
					builder.WriteAttribute("value", kv.Value);
					if (kv.Tags?.Count > 0)
					{
						// Subnet tags are joined with single spaces into one attribute, e.g.
						// ["lan","wifi"] gives "lan wifi"; subnets with null or empty tags get no
						// tags attribute.
						builder.WriteAttribute("tags", string.Join(" ", kv.Tags));
					}
					builder.EndElement();
				}
				builder.EndElement("subnets");
			}

			// The address is written last, inside the geosite element, and only when set.
			this.Address?.AppendXml(builder);

			builder.EndElement(TypeName);
		}

		public GeoSiteBuilder WithType(GeoSiteType type)
		{
			this.Type = type;
			return this;
		}

		public GeoSiteBuilder AddTags(params string[] tags)
		{
			if (tags != null)
			{
				(this.Tags ?? (this.Tags = new List<string>())).AddRange(tags);
			}

			return this;
		}

		public GeoSiteBuilder WithTags(params string[] tags)
		{
			// Copies the array into a new list, so later changes to the caller's array do not
			// reach the builder; passing null clears the tags.
			this.Tags = tags != null ? [ ..tags ] : null;
			return this;
		}

		/// <summary>
		/// Appends without checking for duplicates; the list is created if null.
		/// </summary>
		public GeoSiteBuilder AddRoute(string target, GeoSiteLinkType link)
		{
			(this.Routes ?? (this.Routes = [])).Add((target, link));
			return this;
		}

		public GeoSiteBuilder BlockRoute(string target)
		{
			return AddRoute(target, GeoSiteLinkType.Blocked);
		}

		public GeoSiteBuilder WithSiteToSiteVpn(string target)
		{
			return AddRoute(target, GeoSiteLinkType.SiteToSiteVpn);
		}

		public GeoSiteBuilder WithRoutes(params (string target, GeoSiteLinkType link)[] routes)
		{
			this.Routes = routes != null ? [ ..routes ] : null;
			return this;
		}

		/// <summary>
		/// Despite the With prefix, subnets are appended to any existing ones.
		/// </summary>
		public GeoSiteBuilder WithSubnets(params (string value, List<string> tags)[] subnets)
		{
			(this.Subnets ?? (this.Subnets = [])).AddRange(subnets);
			return this;
		}

		public GeoSiteBuilder WithSubnetsNoTag(params string[] subnets)
		{
			this.Subnets ??= [];
			foreach (var s in subnets)
			{
				// A null tag list makes AppendXml omit the tags attribute for this subnet.
				this.Subnets.Add((s, null!));
			}

			return this;
		}

		public GeoSiteBuilder WithDefaultIfNoSubnetMatches(bool isDefault = true)
		{
			this.DefaultIfNoMatches = isDefault;
			return this;
		}

		public GeoSiteBuilder WithDevices(bool? enabled = true)
		{
			this.AllowDevices = enabled;
			return this;
		}

		public GeoSiteBuilder Selectable(bool? enabled = true)
		{
			this.UserSelectable = enabled;
			return this;
		}

		public GeoSiteBuilder WithCountryCode(string countryCode)
		{
			this.CountryCode = countryCode;
			return this;
		}

		public GeoSiteBuilder WithAddress(GeoSiteAddressBuilder address)
		{
			this.Address = address;
			return this;
		}

		public GeoSiteBuilder ConfigureAddress(Action<GeoSiteAddressBuilder> configure)
		{
			// Edits the existing address in place when one is set, otherwise starts a new one.
			var address = this.Address ?? new();
			configure(address);
			this.Address = address;
			return this;
		}

	}

}
