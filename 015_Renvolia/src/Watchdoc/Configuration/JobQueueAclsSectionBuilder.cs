/*
 * Builds the access-control section of a job queue and writes it as nested acls, queue-usage, acl
 * and profile XML elements. Callers either name a template through WithTemplateId or add
 * filter-based conditions through AddQueueCondition. Both methods switch Enabled on, but only the
 * condition path also sets Custom. AppendXml then writes the two flags as attributes, followed by
 * the template id and the conditions in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	public sealed class JobQueueAclsSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "jobqueue-acls";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		public bool Enabled { get; set; }

		public bool Custom { get; set; }

		public string TemplateId { get; set; }

		/// <summary>
		/// Starts empty; AppendXml writes a conditions wrapper only when this list holds at least
		/// one entry.
		/// </summary>
		public List<ProfileConditionSectionBuilder> Conditions { get; set; } = new List<ProfileConditionSectionBuilder>();

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("acls");

			builder.BeginElement("queue-usage");

			builder.OpenElement("acl");
			builder.WriteAttribute("enabled", this.Enabled);
			builder.WriteAttribute("custom", this.Custom);
			builder.EndAttributes();

			builder.BeginElement("profile");
			builder.WriteField("template-id", this.TemplateId);
			if (this.Conditions.Count > 0)
			{
				builder.BeginElement("conditions");
				foreach (var cond in this.Conditions)
				{
					cond.AppendXml(builder);
				}
				builder.EndElement("conditions");
			}
			builder.EndElement("profile");

			builder.EndElement("acl");

			builder.EndElement("queue-usage");

			builder.EndElement("acls");
		}

		public JobQueueAclsSectionBuilder WithTemplateId(string template)
		{
			Contract.NotNullOrEmpty(template, nameof(template));
			// Turns the section on but leaves Custom as it is, so a template-only setup renders
			// custom="false" unless a condition was added.
			this.Enabled = true;
			this.TemplateId = template;
			return this;
		}

		public JobQueueAclsSectionBuilder AddQueueCondition(string filter, string access = null, string color = null, string print = null, string printFromUSB = null, string large = null, string copy = null, string scan = null, string scan2USB = null, string scan2Email = null, string scan2Smb = null, string scan2Ftp = null, string fax = null, string admin = null)
		{
			Contract.NotNullOrEmpty(filter, nameof(filter));

			this.Enabled = true;
			this.Custom = true;

			// build the Rights dictionary from whatever was non-empty
			var rights = new Dictionary<string, string>(StringComparer.Ordinal);
			if (!string.IsNullOrEmpty(access)) rights.Add("access", access!);
			if (!string.IsNullOrEmpty(color)) rights.Add("color", color!);
			if (!string.IsNullOrEmpty(print)) rights.Add("print", print!);
			if (!string.IsNullOrEmpty(printFromUSB)) rights.Add("printfromusb", printFromUSB!);
			if (!string.IsNullOrEmpty(large)) rights.Add("large", large!);
			if (!string.IsNullOrEmpty(copy)) rights.Add("copy", copy!);
			if (!string.IsNullOrEmpty(scan)) rights.Add("scan", scan!);
			if (!string.IsNullOrEmpty(scan2USB)) rights.Add("scan2usb", scan2USB!);
			if (!string.IsNullOrEmpty(scan2Email)) rights.Add("scan2email", scan2Email!);
			if (!string.IsNullOrEmpty(scan2Smb)) rights.Add("scan2smb", scan2Smb!);
			if (!string.IsNullOrEmpty(scan2Ftp)) rights.Add("scan2ftp", scan2Ftp!);
			if (!string.IsNullOrEmpty(fax)) rights.Add("fax", fax!);
			if (!string.IsNullOrEmpty(admin)) rights.Add("admin", admin!);

			// At least one right must be supplied besides the filter. A call with only a filter
			// fails this check after Enabled and Custom have already been set.
			Contract.NotNullOrEmpty(rights, nameof(rights));

			if (this.Conditions == null)
			{
				this.Conditions = new List<ProfileConditionSectionBuilder>();
			}
			// Every call appends a new condition; nothing merges or replaces conditions that share
			// a filter.
			this.Conditions.Add(new ProfileConditionSectionBuilder().WithRights(filter, rights));

			return this;
		}

	}

}
