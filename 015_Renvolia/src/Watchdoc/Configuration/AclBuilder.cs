namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;

	/// <summary>Section for configuring access control profiles</summary>
	public class AclBuilder : IConfigurationBuilder
	{
		/// <summary>Section type</summary>
		public const string TypeName = "acl";

		string IConfigurationBuilder.ItemType => AclBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey() => AclBuilder.TypeName;

		/// <summary>List of profiles defined for this configuration</summary>
		public AclProfilesBuilder Profiles { get; set; } = new AclProfilesBuilder();

		/// <summary>List of templates defined in this configuration</summary>
		public AclTemplatesBuilder Templates { get; set; } = new AclTemplatesBuilder();

		/// <summary>Indique si les accès web doivent utilisé les anciennes rules JSON: admin (true), ou l'ACL dynamique (false)</summary>
		public bool UseWebAdminSecurity { get; set; }

		/// <summary>Appends the XML representation of this instance to a StringBuilder</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Profiles and templates are both written inside a single profiles element, profiles
			// first.
			builder.WriteComment("ACL Profiles");
			builder.BeginElement("profiles");
			builder.WriteField("use-webadmin-security", this.UseWebAdminSecurity);
			this.Profiles.AppendXml(builder);
			this.Templates.AppendXml(builder);
			builder.EndElement("profiles");
		}

		/// <summary>Modifie la manière dont est géré la sécurité des accès web</summary>
		/// <param name="use">true utilise legacy ACLs; false utilise webadmin ACLs</param>
		public AclBuilder WithWebAdminSecurity(bool use = true)
		{
			this.UseWebAdminSecurity = use;
			return this;
		}

		/// <summary>Réinitialise cette section de configuration</summary>
		public AclBuilder Clear()
		{
			// Resets every part of the section, including the web security flag, so the instance
			// can be refilled from scratch.
			this.Templates.Clear();
			this.Profiles.Clear();
			this.UseWebAdminSecurity = false;
			return this;
		}

	}

	/// <summary>Collection of configuration profiles</summary>
	public class AclProfilesBuilder : CollectionBuilderBase<AclProfileBuilder>
	{
		/// <summary>Section type</summary>
		public const string TypeName = "profiles";

		/// <summary>
		/// Profiles are keyed by Id. Adding two profiles with the same Id throws, and so does
		/// adding one with a null Id.
		/// </summary>
		protected override string GetItemKey(AclProfileBuilder item) => item.Id;

		public override string GetTypeName() => AclProfilesBuilder.TypeName;

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			foreach (var profile in this.Items.Values)
			{
				profile.AppendXml(builder);
			}
		}

		/// <summary>
		/// No collection-level fields are serialized, so the JSON form holds only the Items array.
		/// </summary>
		protected override void Serialize(JsonObject obj) { }

		protected override void Deserialize(JsonObject obj) { }

	}

	/// <summary>Represents an Authentication Profile</summary>
	[System.Diagnostics.DebuggerDisplay("Id={Id}, TemplateId={TemplateId}, Name={Name}, Version={ItemVersion}")]
	public class AclProfileBuilder : IReplicableConfigurationBuilder
	{
		/// <summary>Section type</summary>
		public const string TypeName = "profile";

		string IConfigurationBuilder.ItemType => AclProfileBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey() => this.Id;

		public override string ToString() => "Profile(Id=" + this.Id + ", Template=" + this.TemplateId + ", Name=" + this.Name + ")";

		/// <summary>Profile identifier</summary>
		public string Id { get; set; }

		/// <summary>Identifier of the source template</summary>
		public string TemplateId { get; set; }

		/// <summary>Permission set defined in this profile</summary>
		public List<ProfileConditionSectionBuilder> Conditions { get; set; } = new List<ProfileConditionSectionBuilder>();

		/// <summary>Profile name</summary>
		public string Name { get; set; }

		#region IReplicableConfigurationTemplate 

		/// <summary>Permission Monotonic version used for replication</summary>
		public long ItemVersion { get; set; } = 1;

		/// <summary>Globally unique identifier of this object</summary>
		public string ItemGuid { get; set; }

		/// <summary>Global vs Local configuration (true = global)</summary>
		public bool ItemGlobal { get; set; }

		/// <summary>Last time this permission was modified</summary>
		public DateTime? ItemModified { get; set; }

		/// <summary>Last time this permission was modified (UTC)</summary>
		public DateTime? ItemModifiedUtc { get; set; }

		/// <summary>Internal marker used to detect concurrent changes</summary>
		public string ItemEtag { get; set; }

		/// <summary>UserName of the sync owner (or null to use the authentication)</summary>
		public string ItemOwner { get; set; }

		/// <summary>Automatically sync with other peer</summary>
		public bool ItemAutoSync { get; set; }

		/// <summary>Check that the profile is valid</summary>
		/// <returns>List of problems (or none if the profile is valid)</returns>
		public virtual IEnumerable<string> Validate()
		{
			// A missing Name is reported the same way as a missing Id.
			if (string.IsNullOrEmpty(this.Id)) yield return nameof(this.Id) + ":missing";
			if (string.IsNullOrEmpty(this.Name)) yield return nameof(this.Name) + ":missing";
			// ItemGuid is required only for global profiles; local profiles may leave it empty.
			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid)) yield return nameof(this.ItemGuid) + ":missing";
			// Version 0 is accepted; only negative versions are reported.
			if (this.ItemVersion < 0) yield return nameof(this.ItemVersion) + ":negative";
		}

		public bool TryValidate(out string error)
		{
			error = string.Join(";", this.Validate());
			return error.Length != 0;
		}
		#endregion

		/// <summary>Appends the XML representation of this instance to a StringBuilder</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			string error;
			// Validation runs before anything is written, so an invalid profile throws without
			// leaving a partial element in the builder.
			if (this.TryValidate(out error)) throw new InvalidOperationException("The configuration template for " + this.GetType().Name + " '" + this.Id + "' is not valid: " + error);

			builder.OpenElement(AclProfileBuilder.TypeName);
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("is-global", this.ItemGlobal);
			builder.WriteField("template-id", this.TemplateId);
			builder.WriteField("profile-name", this.Name);

			// The conditions element is written even when the list is empty. Conditions are
			// emitted in the order they were added.
			builder.BeginElement("conditions");
			foreach (var cond in this.Conditions)
			{
				cond.AppendXml(builder);
			}
			builder.EndElement("conditions");

			builder.EndElement(AclProfileBuilder.TypeName);
		}

		public AclProfileBuilder WithTemplate(string templateId, string name)
		{
			this.TemplateId = templateId;
			this.Name = name;
			return this;
		}

		/// <summary>
		/// Each call appends a new condition and never merges with an existing one. Null or empty
		/// rights are left out, so only the supplied rights become attributes.
		/// </summary>
		public AclProfileBuilder WithWebCondition(
			string filter,
			string access = null,
			string admin = null,
			string queueView = null,
			string queueManage = null,
			string queueEdit = null,
			string queueDelete = null,
			string jobsView = null,
			string jobsManage = null,
			string jobsPreview = null,
			string pmvView = null,
			string pmvManage = null,
			string pmvEdit = null,
			string filterEdit = null,
			string pricingEdit = null,
			string userEdit = null
		) {

			var rights = new Dictionary<string, string>();

			if (!string.IsNullOrEmpty(access)) rights.Add("access", access);
			if (!string.IsNullOrEmpty(admin)) rights.Add("admin", admin);
			if (!string.IsNullOrEmpty(queueView)) rights.Add("queue-view", queueView);
			if (!string.IsNullOrEmpty(queueManage)) rights.Add("queue-manage", queueManage);
			if (!string.IsNullOrEmpty(queueEdit)) rights.Add("queue-edit", queueEdit);
			if (!string.IsNullOrEmpty(queueDelete)) rights.Add("queue-delete", queueDelete);
			if (!string.IsNullOrEmpty(jobsView)) rights.Add("jobs-view", jobsView);
			if (!string.IsNullOrEmpty(jobsManage)) rights.Add("jobs-manage", jobsManage);
			if (!string.IsNullOrEmpty(jobsPreview)) rights.Add("jobs-preview", jobsPreview);
			if (!string.IsNullOrEmpty(pmvView)) rights.Add("pmv-view", pmvView);
			if (!string.IsNullOrEmpty(pmvManage)) rights.Add("pmv-manage", pmvManage);
			if (!string.IsNullOrEmpty(pmvEdit)) rights.Add("pmv-edit", pmvEdit);
			if (!string.IsNullOrEmpty(filterEdit)) rights.Add("filter-edit", filterEdit);
			if (!string.IsNullOrEmpty(pricingEdit)) rights.Add("pricing-edit", pricingEdit);
			if (!string.IsNullOrEmpty(userEdit)) rights.Add("user-edit", userEdit);
			this.Conditions.Add(new ProfileConditionSectionBuilder().WithRights(filter, rights));
			return this;
		}

		public AclProfileBuilder WithQueueCondition(
			string filter,
			string access = null,
			string color = null,
			string print = null,
			string printFromUSB = null,
			string large = null,
			string copy = null,
			string scan = null,
			string scan2USB = null,
			string scan2Email = null,
			string scan2Smb = null,
			string scan2Ftp = null,
			string fax = null,
			string admin = null
		) {
			// The keys are the attribute names written on the rights element. Changing a key
			// changes the emitted XML.
			var rights = new Dictionary<string, string>(StringComparer.Ordinal);
			if (!string.IsNullOrEmpty(access)) rights.Add("access", access);
			if (!string.IsNullOrEmpty(color)) rights.Add("color", color);
			if (!string.IsNullOrEmpty(print)) rights.Add("print", print);
			if (!string.IsNullOrEmpty(printFromUSB)) rights.Add("printfromusb", printFromUSB);
			if (!string.IsNullOrEmpty(large)) rights.Add("large", large);
			if (!string.IsNullOrEmpty(copy)) rights.Add("copy", copy);
			if (!string.IsNullOrEmpty(scan)) rights.Add("scan", scan);
			if (!string.IsNullOrEmpty(scan2USB)) rights.Add("scan2usb", scan2USB);
			if (!string.IsNullOrEmpty(scan2Email)) rights.Add("scan2email", scan2Email);
			if (!string.IsNullOrEmpty(scan2Smb)) rights.Add("scan2smb", scan2Smb);
			if (!string.IsNullOrEmpty(scan2Ftp)) rights.Add("scan2ftp", scan2Ftp);
			if (!string.IsNullOrEmpty(fax)) rights.Add("fax", fax);
			if (!string.IsNullOrEmpty(admin)) rights.Add("admin", admin);
			this.Conditions.Add(new ProfileConditionSectionBuilder().WithRights(filter, rights));
			return this;
		}

		/// <summary>
		/// The dictionary is kept by reference, so later changes made by the caller show up in the
		/// output.
		/// </summary>
		public AclProfileBuilder WithCondition(string filter, Dictionary<string, string> rights)
		{
			this.Conditions.Add(new ProfileConditionSectionBuilder().WithRights(filter, rights));
			return this;
		}

	}

	/// <summary>Profile condition that is rules and conditions</summary>
	public class ProfileConditionSectionBuilder : IConfigurationBuilder
	{

		/// <summary>Section type</summary>
		public const string TypeName = "profile-condition";

		string IConfigurationBuilder.ItemType => ProfileConditionSectionBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey() => ProfileConditionSectionBuilder.TypeName;

		/// <summary>Filter expression</summary>
		public string Filter { get; set; }

		/// <summary>Profile attributes</summary>
		public ProfileConditionRightsSectionBuilder Rights { get; set; }

		/// <summary>Appends the XML representation of this instance to a StringBuilder</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.OpenElement("condition");
			builder.WriteAttribute("filter", this.Filter);
			builder.EndAttributes();

			// Rights is only set by WithRights, which must be called before AppendXml.
			this.Rights.AppendXml(builder);

			builder.EndElement("condition");
		}

		public ProfileConditionSectionBuilder WithRights(string filter, Dictionary<string, string> rights)
		{
			this.Filter = filter;
			this.Rights = new ProfileConditionRightsSectionBuilder().WithRights(rights);
			return this;
		}
	}

	/// <summary>Definition of a permission attribute</summary>
	public class ProfileConditionRightsSectionBuilder : IConfigurationBuilder
	{
		/// <summary>Section type</summary>
		public const string TypeName = "profile-permissions";

		string IConfigurationBuilder.ItemType => ProfileConditionRightsSectionBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey() => ProfileConditionRightsSectionBuilder.TypeName;

		/// <summary>Permission definitions</summary>
		public Dictionary<string, string> Permissions { get; set; }

		/// <summary>Appends the XML representation of this instance to a StringBuilder</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Each permission becomes one attribute of the rights element. Keys must therefore be
			// valid, distinct XML attribute names.
			builder.OpenElement("rights");
			foreach (var attr in this.Permissions.Keys)
			{
				builder.WriteAttribute(attr, this.Permissions[attr]);
			}
			builder.EndElement();
		}

		public ProfileConditionRightsSectionBuilder WithRights(Dictionary<string, string> rights)
		{
			this.Permissions = rights;
			return this;
		}
	}

	/// <summary>Rights matrix for Profiles</summary>
	public class AclTemplatesBuilder : CollectionBuilderBase<AclTemplateBuilder>
	{
		/// <summary>Section type</summary>
		public const string TypeName = "profile-templates";

		public override string GetTypeName() => AclTemplatesBuilder.TypeName;

		/// <summary>
		/// Templates are keyed by Id, so two templates with the same Id cannot both be added.
		/// </summary>
		protected override string GetItemKey(AclTemplateBuilder item) => item.Id;

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			foreach (var template in this.Items.Values)
			{
				template.AppendXml(builder);
			}
		}

		protected override void Serialize(JsonObject obj) { }

		protected override void Deserialize(JsonObject obj) { }
	}

	/// <summary>Represents a Profile Template with a matrix of permissions</summary>
	[System.Diagnostics.DebuggerDisplay("Id={Id}, Version={ItemVersion}")]
	public class AclTemplateBuilder : IReplicableConfigurationBuilder
	{
		/// <summary>Section type</summary>
		public const string TypeName = "acl-template";

		string IConfigurationBuilder.ItemType => AclTemplateBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey() => this.Id;

		public override string ToString() => "ProfileTemplate(Id=" + this.Id + ")";

		/// <summary>Template identifier</summary>
		public string Id { get; set; }

		/// <summary>Permission set defined in this template</summary>
		public List<ProfileTemplateRightSectionBuilder> Rights { get; set; } = new List<ProfileTemplateRightSectionBuilder>();

		#region IReplicableConfigurationTemplate 

		/// <summary>Permission Monotonic version used for replication</summary>
		public long ItemVersion { get; set; } = 1;

		/// <summary>Globally unique identifier of this object</summary>
		public string ItemGuid { get; set; }

		/// <summary>Global vs Local configuration (true = global)</summary>
		public bool ItemGlobal { get; set; }

		/// <summary>Last time this permission was modified</summary>
		public DateTime? ItemModified { get; set; }

		/// <summary>Last time this permission was modified (UTC)</summary>
		public DateTime? ItemModifiedUtc { get; set; }

		/// <summary>Internal marker used to detect concurrent changes</summary>
		public string ItemEtag { get; set; }

		/// <summary>UserName of the sync owner (or null to use the authentication)</summary>
		public string ItemOwner { get; set; }

		/// <summary>Automatically sync with other peer</summary>
		public bool ItemAutoSync { get; set; }

		#endregion

		/// <summary>Appends the XML representation of this instance to a StringBuilder</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.OpenElement("template");
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("is-global", this.ItemGlobal);

			builder.BeginElement("rights");
			foreach (var right in this.Rights)
			{
				right.AppendXml(builder);
			}
			builder.EndElement("rights");

			builder.EndElement("template");
		}

		public AclTemplateBuilder WithRight(string id, bool custom, string tag)
		{
			// Rights are appended to a list, so the same right Id can appear several times. They
			// are written in insertion order.
			this.Rights.Add(new ProfileTemplateRightSectionBuilder(id, custom, tag));
			return this;
		}
	}

	/// <summary>Element de configuration de Droit sur profil</summary>
	public class ProfileTemplateRightSectionBuilder : IConfigurationBuilder
	{
		/// <summary>Section type</summary>
		public const string TypeName = "template-permissions";

		string IConfigurationBuilder.ItemType => ProfileTemplateRightSectionBuilder.TypeName;

		/// <summary>
		/// Every instance returns the same key, so rights are held in plain lists rather than keyed
		/// collections.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => ProfileTemplateRightSectionBuilder.TypeName;

		/// <summary>Permission identifier</summary>
		public string Id { get; set; }

		/// <summary>Indique si ce droit correspond a un droit personnalisé</summary>
		public bool Custom { get; set; }

		/// <summary>Permission tag</summary>
		public string Tag { get; set; }

		public ProfileTemplateRightSectionBuilder()
		{
		}

		public ProfileTemplateRightSectionBuilder(string id, bool custom, string tag)
		{
			this.Id = id;
			this.Custom = custom;
			this.Tag = tag;
		}

		/// <summary>Appends the XML representation of this instance to a StringBuilder</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.OpenElement("right");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("custom", this.Custom);
			builder.WriteAttribute("tag", this.Tag);
			builder.EndElement();
		}
	}

}
