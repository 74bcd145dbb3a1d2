/*
 * Base class for print-queue builders that write their configuration as XML. AppendXml validates
 * first and then writes the shared queue attributes and fields. Subclass-specific content comes
 * next, through AppendXmlCore, and the common sections follow it. Validate extends the base
 * validation with checks on tags.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Represent a queue that expose printing jobs </summary>
	public abstract class JobQueueBuilder : QueueBuilder
	{
		public string Driver { get; set; } = "ACME 9000 DTC PCL6";

		public string Kind { get; set; } = "mfp";

		public string DriverVersion { get; set; }


		/// <summary>The queue name in the global file spool</summary>
		public string Shared { get; set; }

		/// <summary>The queue name in the job ticket info file spool</summary>
		public string Shadow { get; set; }

		/// <summary>Path to the JobTicket pool associated with this queue</summary>
		public string JobTicketPool { get; set; }

		/// <summary>
		/// Written near the end of the queue element, only when it is set.
		/// </summary>
		public JobQueueAclsSectionBuilder Acls { get; set; }

		/// <summary>
		/// Gates the whole platform element, which is written only when this value is not null,
		/// empty or whitespace.
		/// </summary>
		public string PlatformTags { get; set; }

		public string PlatformWin32DriverName { get; set; }

		public string PlatformWin32DriverVersion { get; set; }

		public string PlatformWin32ModelName { get; set; }

		/// <summary>
		/// Written inside the win32 element. Its setter is internal, so outside this assembly only
		/// the other Platform fields can be set.
		/// </summary>
		public string PlatformWin32DriverId { get; internal set; }

		protected abstract void AppendXmlCore([NotNull] CrystalXmlBuilder builder);

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			string error;
			// Throws when TryValidate reports a problem, and puts its error text in the message,
			// so no partial XML is written for an invalid queue.
			if (this.TryValidate(out error)) throw new InvalidOperationException("The configuration template for " + this.GetType().Name + " '" + this.Id + "' is not valid: " + error);
			builder.OpenElement(TypeName);
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("enabled", this.IsEnabled);
			builder.WriteAttribute("paused", this.IsPaused);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("queue-name", this.Name);
			builder.WriteField("queue-description", this.Description);
			builder.WriteField("queue-group", this.Group);
			builder.WriteField("queue-location", this.Location);
			builder.WriteField("geosite-id", this.GeoSite);
			builder.WriteField("is-global", this.ItemGlobal);
			// The enum name is upper-cased with the invariant culture, so the output does not
			// depend on the current culture.
			builder.WriteField("queue-type", this.Type.ToString().ToUpperInvariant());
			builder.WriteField("queue-vendor", this.VendorDetection);
			builder.WriteField("queue-color", this.ColorCapable);
			builder.WriteField("queue-duplex", this.DuplexCapable);
			builder.WriteField("queue-large", this.LargeCapable);
			// An empty tag list writes no tags element at all.
			if (this.Tags.Count > 0)
			{
				builder.WriteElementArray("tags", "tag", this.Tags);
			}

			// Subclass content comes after the common fields and before the checkout and cost
			// sections, which keeps the element order fixed.
			this.AppendXmlCore(builder);

			this.Checkout?.AppendXml(builder);

			this.Cost?.AppendXml(builder);

			// The security rules are fixed. Self actions default to accept and actions on others
			// default to reject. Admin is rejected unless the user matches the $ROLE_ADMINQUEUES
			// condition, which is written as a raw line.
			builder.BeginElement("security");
			builder.WriteFieldWithAttribute("visibility", "default", "accept");
			builder.WriteFieldWithAttribute("print", "default", "accept");
			builder.BeginElementWithAttribute("admin", "default", "reject");
			builder.WriteLine("<cond user=\"$ROLE_ADMINQUEUES\" type=\"accept\"/>");
			builder.EndElement("admin");
			builder.WriteFieldWithAttribute("jobs_self", "default", "accept");
			builder.WriteFieldWithAttribute("jobs_others", "default", "reject");
			builder.WriteFieldWithAttribute("delete_self", "default", "accept");
			builder.WriteFieldWithAttribute("delete_others", "default", "reject");
			builder.WriteFieldWithAttribute("unblock_self", "default", "accept");
			builder.WriteFieldWithAttribute("unblock_others", "default", "reject");
			builder.WriteFieldWithAttribute("archive_self", "default", "accept");
			builder.WriteFieldWithAttribute("archive_others", "default", "reject");
			builder.WriteFieldWithAttribute("transfert_self", "default", "accept");
			builder.WriteFieldWithAttribute("transfert_others", "default", "reject");
			builder.EndElement("security");

			builder.BeginElement("backup");
			builder.WriteField("use-group", true);
			builder.EndElement("backup");

			// The events element is written only when OnSpooled is set, so no empty events element
			// appears.
			if (this.OnSpooled != null)
			{
				builder.BeginElement("events");
				this.OnSpooled.AppendXml(builder);
				builder.EndElement("events");
			}

			this.Analysis?.AppendXml(builder);

			this.Acls?.AppendXml(builder);

			if (!string.IsNullOrWhiteSpace(this.PlatformTags))
			{
				builder.BeginElement("platform");
				builder.WriteField("tags", this.PlatformTags);
				// The win32 block is nested inside platform, so a driver name without PlatformTags
				// is never written.
				if (!string.IsNullOrWhiteSpace(this.PlatformWin32DriverName))
				{ // platform WIN32

					builder.BeginElement("win32");
					builder.WriteField("driver-id", this.PlatformWin32DriverId);
					builder.WriteField("driver-name", this.PlatformWin32DriverName);
					builder.WriteField("driver-version", this.PlatformWin32DriverVersion);
					builder.WriteField("model", this.PlatformWin32ModelName);
					builder.EndElement("win32");
				}
				builder.EndElement("platform");
			}

			builder.EndElement(TypeName);
		}

		public override IEnumerable<string> Validate()
		{
			// Base errors come first, then any tag errors.
			foreach (var error in base.Validate())
			{
				yield return error;
			}

			// A null Tags list gives null > 0, which is false, so tag checks are skipped.
			if (this.Tags?.Count > 0)
			{
				foreach (var tag in this.Tags)
				{
					// Each bad tag yields one entry. For example, tags ["a b", ""] yield
					// "tags:Malformed" and then "tags:Invalid"; a tag with a tab but no space
					// passes.
					if (string.IsNullOrWhiteSpace(tag)) yield return "tags:Invalid";
					else if (tag.IndexOf(' ') >= 0) yield return "tags:Malformed";
				}
			}
		}
	}
}
