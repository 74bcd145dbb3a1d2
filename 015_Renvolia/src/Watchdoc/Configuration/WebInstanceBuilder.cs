/*
 * Builds the XML element of a web instance. The element is named by TypeName and carries id, type,
 * enabled and replication attributes, followed by the user-set fields and then a block of
 * restriction, view and action sections with hard-coded values. AppendXml writes the whole element
 * itself rather than through a core hook.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;
	using System;

	public sealed class WebInstanceBuilder : InstanceBuilder<WebInstanceBuilder>
	{
		/// <summary>
		/// These are the alternatives to the NTLM default of LoginMode; LoginMode is written
		/// verbatim, so any other string passes through unchecked.
		/// </summary>
		public const string LOGIN_MODE_FORM = "FORM";
		public const string LOGIN_MODE_STATION = "IP";

		public override string Type => "web";

		public string Title { get; set; }

		public bool Accounting { get; set; }

		/// <summary>
		/// PaymentMode is upper-cased on output, so "free" and "FREE" give the same XML; a null
		/// value throws at ToUpperInvariant.
		/// </summary>
		public string PaymentMode { get; set; } = "FREE";

		public bool ConfirmPrint { get; set; } = true;

		public string LoginMode { get; set; } = "NTLM";

		public bool LoginAuto { get; set; }

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out string error)) throw new InvalidOperationException($"The configuration template for {this.GetType().Name} '{this.Id}' is not valid: {error}");

			builder.OpenElement(TypeName);						//The tag is determined by the type
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("type", this.Type);
			builder.WriteAttribute("enabled", this.Enabled);
			this.WriteReplicationAttributes(builder);
			// All attributes must be written before EndAttributes; the fields after it become
			// child content of the open element.
			builder.EndAttributes();

			builder.WriteField("instance-name", this.Name);
			// is-global is written only when true, whereas the WES builders always write it.
			if (this.ItemGlobal) builder.WriteField("is-global", true);
			builder.WriteField("lang-code", this.LangCode);
			builder.WriteField("title", this.Title);
			builder.WriteField("accounting", this.Accounting);
			builder.WriteField("instance-login", this.LoginMode);
			builder.WriteField("instance-login-auto", this.LoginAuto);
			builder.WriteField("payment-mode", this.PaymentMode.ToUpperInvariant());
			builder.WriteField("confirm-print", this.ConfirmPrint);

			// Everything from here on is fixed and no builder property changes it: all accounts
			// and queues are visible, every job view is on, delete is enabled with confirm and
			// report, transfert, queuejobs and detail-views are enabled, and account-transfert is
			// disabled.
			builder.BeginElement("restrict-accounts");
			builder.WriteField("view-all", true);
			builder.EndElement("restrict-accounts");

			builder.BeginElement("restrict-queues");
			builder.WriteField("view-all", true);
			builder.EndElement("restrict-queues");

			builder.BeginElement("job-views");
			builder.WriteField("preview", true);
			builder.WriteField("miniatures", true);
			builder.WriteField("list", true);
			builder.EndElement("job-views");

			builder.BeginElementWithAttribute("delete", "enabled", true);
			builder.WriteField("confirm", true);
			builder.WriteField("report", true);
			builder.EndElement("delete");

			builder.BeginElementWithAttribute("transfert", "enabled", true);
			builder.EndElement("transfert");

			builder.BeginElementWithAttribute("queuejobs", "enabled", true);
			builder.EndElement("queuejobs");

			builder.BeginElementWithAttribute("account-transfert", "enabled", false);
			builder.EndElement("account-transfert");

			builder.BeginElementWithAttribute("detail-views", "enabled", true);
			builder.EndElement("detail-views");

			builder.EndElement(TypeName);
		}

	}

}
