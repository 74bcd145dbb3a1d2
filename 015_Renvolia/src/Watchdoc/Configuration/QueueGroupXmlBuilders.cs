/*
 * Builds the XML for queue groups and for the checkout, cost, device, monitor and netpod sections
 * used by queues, groups and the server. QueueGroupsBuilder writes a queue-groups element that
 * wraps each QueueGroupBuilder. Each group validates itself, writes its own fields, then delegates
 * to its Checkout, Cost, event and Analysis sections in a fixed order. The checkout and cost bases
 * are generic over their own subclass, so fluent calls return the concrete type. Queue subclasses
 * write a use-group flag and group subclasses a use-server flag, both true by default, while
 * server subclasses write none. A fluent call that sets pricing, payment or cost locally turns the
 * matching flag off.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.HAL;
	using JetBrains.Annotations;

	public class QueueGroupsBuilder : CollectionBuilderBase<QueueGroupBuilder>
	{
		public const string TypeName = "queue-groups";

		/// <summary>
		/// Groups are keyed by their Id in the base collection.
		/// </summary>
		protected override string GetItemKey(QueueGroupBuilder item) => item.Id;

		public override string GetTypeName()
		{
			return TypeName;
		}

		/// <summary>
		/// Writes an XML comment, then one queue-groups element holding each group in the order
		/// Items.Values yields them. A group that fails validation throws from its own AppendXml,
		/// which aborts the whole element.
		/// </summary>
		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Queue Groups");
			builder.BeginElement(TypeName);

			foreach (var group in this.Items.Values)
			{
				group.AppendXml(builder);
			}

			builder.EndElement(TypeName);
		}

		protected override void Serialize(JsonObject obj)
		{
		}

		protected override void Deserialize(JsonObject obj)
		{
		}

	}
	/// <summary>Configuration for a queue group</summary>
	[DebuggerDisplay("Id={Id}, Type={Type}, Name={Name}, Version={ItemVersion}")]
	public sealed class QueueGroupBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "queue-group";

		/// <summary>
		/// A group reports "queue-group" as its item type and uses Id as its key.
		/// </summary>
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return this.Id;
		}

		public string? Id { get; set; }

		public string? ItemGuid { get; set; }

		public bool ItemGlobal { get; set; }

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string? ItemEtag { get; set; }

		public string? ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		/// <summary>
		/// Starts at 1; only negative values fail validation.
		/// </summary>
		public long ItemVersion { get; set; } = 1;

		public string? Name { get; set; }

		public string? Description { get; set; }

		public QueueType Type { get; set; }

		public QueueGroupCheckoutSectionBuilder Checkout { get; set; } = new QueueGroupCheckoutSectionBuilder();

		/// <summary>
		/// When null, no timeout-delay element is written. A negative value fails validation, while
		/// zero is accepted.
		/// </summary>
		public TimeSpan? TimeoutDelay { get; set; }

		/// <summary>
		/// Written as timeout-action for every group, even when TimeoutDelay is null.
		/// </summary>
		public string TimeoutAction { get; set; } = "DELETE";

		public bool TimeoutAlertUser { get; set; } = true;

		public SpoolingEventSectionBuilder OnSpooledBefore { get; set; }

		public SpoolingEventSectionBuilder OnSpooled { get; set;}

		public QueueGroupCostSectionBuilder Cost { get; set; } = new QueueGroupCostSectionBuilder();

		public AnalysisSectionBuilder Analysis { get; set; } = new AnalysisSectionBuilder();

		public override string ToString() => $"QueueGroup<{this.Type}>(Id={this.Id}, Name='{this.Name}')";

		/// <summary>
		/// A group Id must be lower case, the opposite of a queue Id: "floor2" passes and "Floor2"
		/// yields "Id:invalid". Unlike a queue, a group has no Group check.
		/// </summary>
		public IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.Id)) yield return "Id:missing";
			if (!string.IsNullOrEmpty(this.Id) && this.Id!.ToLowerInvariant() != this.Id) yield return "Id:invalid";
			if (string.IsNullOrEmpty(this.Name)) yield return "Name:missing";
			if (this.ItemGlobal && String.IsNullOrEmpty(this.ItemGuid)) yield return "ItemGuid:missing";
			if (this.ItemVersion < 0) yield return "ItemVersion:negative";
			if (this.TimeoutDelay != null)
			{
				if (this.TimeoutDelay.Value < TimeSpan.Zero) yield return "TimeoutDelay:negative";
			}

		}

		/// <summary>
		/// Uses the same convention as queues: true means at least one error was found, joined by
		/// ";".
		/// </summary>
		public bool TryValidate(out string error)
		{
			error = string.Join(";", this.Validate());
			return error.Length != 0;
		}

		/// <summary>Appends the content of this group to the Crystal XML document that is under construction in <paramref name="builder">the XML writer</paramref></summary>
		/// <remarks>This method SHOULD NOT by called directly. It should be called either by <see cref="CrystalXmlBuilder.AppendQueueGroup"/>, or a specialisation of this method.</remarks>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Validation runs before anything is written, so an invalid group leaves no partial
			// element. The message lists every error, e.g. "QueueGroupBuilder 'Floor2' is not
			// valid: Id:invalid".
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {this.GetType().Name} '{this.Id}' is not valid: {error}");
			}

			// The id and replication attributes must be written before EndAttributes closes the
			// start tag, because child fields follow it.
			builder.OpenElement("group");
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("group-name", this.Name);
			builder.WriteField("group-description", this.Description);
			// The queue type is written as its enum member name in upper case.
			builder.WriteField("queue-type", this.Type.ToString().ToUpperInvariant());

			// is-global is written only for global groups and is omitted otherwise.
			if (this.ItemGlobal)
			{
				builder.WriteField("is-global", true);
			}

			// Checkout and Cost are used without a null check, so if either was set to null it
			// must be recreated, for example through ConfigureCheckout or ConfigureCost, before
			// this runs.
			this.Checkout.AppendXml(builder);
			this.Cost.AppendXml(builder);

			if (this.TimeoutDelay != null)
			{
				builder.WriteDurationWithUnit("timeout-delay", this.TimeoutDelay.Value);
			}
			builder.WriteField("timeout-action", this.TimeoutAction);
			builder.WriteField("timeout-alert-user", this.TimeoutAlertUser);

			// The events wrapper is written only when at least one handler is set, and the
			// before-spool handler always comes first.
			if (this.OnSpooledBefore != null || this.OnSpooled != null)
			{
				builder.BeginElement("events");
				this.OnSpooledBefore?.AppendXml(builder);
				this.OnSpooled?.AppendXml(builder);
				builder.EndElement("events");
			}

			this.Analysis?.AppendXml(builder);

			builder.EndElement("group");
		}

		/// <summary>
		/// Routes the event into one of two slots by IsBefore and replaces whatever was there.
		/// Passing two before-events keeps only the last one.
		/// </summary>
		public QueueGroupBuilder With(SpoolingEventSectionBuilder spoolEvent)
		{
			if (spoolEvent.IsBefore)
				this.OnSpooledBefore = spoolEvent;
			else
				this.OnSpooled = spoolEvent;
			return this;
		}

		/// <summary>
		/// Recreates Checkout if it was null, then runs the callback on it immediately.
		/// ConfigureCost and ConfigureAnalysis follow the same pattern.
		/// </summary>
		public QueueGroupBuilder ConfigureCheckout([InstantHandle] Action<QueueGroupCheckoutSectionBuilder> configure)
		{
			this.Checkout ??= new QueueGroupCheckoutSectionBuilder();
			configure(this.Checkout);
			return this;
		}

		public QueueGroupBuilder ConfigureCost([InstantHandle] Action<QueueGroupCostSectionBuilder> configure)
		{
			this.Cost ??= new QueueGroupCostSectionBuilder();
			configure(this.Cost);
			return this;
		}

		public QueueGroupBuilder ConfigureAnalysis([InstantHandle] Action<AnalysisSectionBuilder> configure)
		{
			this.Analysis ??= new AnalysisSectionBuilder();
			configure(this.Analysis);
			return this;
		}
	}

	/// <summary>
	/// TBuilder is the concrete subclass itself, so each fluent method can cast this and return the
	/// derived type without losing chaining. Pricing state is PayForPrinting, DefaultPricing and
	/// Conditions. Payment state is DefaultPayment, BackupPayment, Payments and the three flags
	/// below.
	/// </summary>
	public abstract class CheckoutSectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : CheckoutSectionBuilder<TBuilder>
	{
		public const string TypeName = "checkout";

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// Every checkout section returns the same constant key.
		/// </summary>
		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName; // "singleton"
		}

		public bool PayForPrinting { get; set; }

		public string? DefaultPricing { get; set; }

		/// <summary>
		/// Each pair becomes one condition element, with filter and pricing attributes, in list
		/// order.
		/// </summary>
		public List<(string Filter, string Pricing)> Conditions { get; set; } = new List<(string Filter, string Pricing)>();

		public string? DefaultPayment { get; set; }

		public string? BackupPayment { get; set; }

		/// <summary>
		/// A null Continue is passed to WriteAttributeMaybe, unlike Filter and Pmv, which always go
		/// through WriteAttribute.
		/// </summary>
		public List<(string Filter, string Pmv, bool? Continue)> Payments { get; set; } = new List<(string Filter, string Pmv, bool? Continue)>();

		/// <summary>
		/// Starts true. WithFixedPayment and AddPayment set it to false, and WithFreePayment sets
		/// it back to true.
		/// </summary>
		public bool NoPmv { get; set; } = true;

		public bool ContinueIfEmpty { get; set; }

		public bool MultipleBypass { get; set; }

		/// <summary>Appends the content of this checkout to the Crystal XML document that is under construction in <paramref name="builder">the XML writer</paramref></summary>
		/// <remarks>This method SHOULD NOT by called directly. It should be called either by <see cref="CrystalXmlBuilder.AppendQueue"/>, or a specialisation of this method.</remarks>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Output order is fixed: pay-for-printing, the subclass pricing flag, conditions, then
			// payments. Inside payments come the subclass payment flag, no-pmv, the two optional
			// flags, and then each payment step.
			builder.BeginElement(TypeName);
			builder.WriteField("pay-for-printing", this.PayForPrinting);
			AppendCheckoutUseParentXmlCore(builder);

			builder.OpenElement("conditions");
			builder.WriteAttributeMaybe("default", this.DefaultPricing);
			builder.EndAttributes();
			foreach (var condition in this.Conditions)
			{
				builder.OpenElement("condition");
				builder.WriteAttribute("filter", condition.Filter);
				builder.WriteAttribute("pricing", condition.Pricing);
				builder.EndElement();
			}
			builder.EndElement("conditions");

			builder.OpenElement("payments");
			builder.WriteAttributeMaybe("default", this.DefaultPayment);
			builder.WriteAttributeMaybe("backup", this.BackupPayment);
			builder.EndAttributes();

			AppendCheckoutPaymentsUseParentXmlCore(builder);

			builder.WriteField("no-pmv", this.NoPmv);
			// These two flags are written only when true, whereas no-pmv is always written.
			builder.WriteFieldWhen(this.ContinueIfEmpty, "continue-if-empty", this.ContinueIfEmpty);
			builder.WriteFieldWhen(this.MultipleBypass, "multiple-bypass", this.MultipleBypass);

			foreach (var payment in this.Payments)
			{
				builder.OpenElement("payment");
				builder.WriteAttribute("filter", payment.Filter);
				builder.WriteAttribute("pmv", payment.Pmv);
				builder.WriteAttributeMaybe("continue", payment.Continue);
				builder.EndElement();
			}

			builder.EndElement("payments");

			builder.EndElement(TypeName);
		}

		protected abstract void AppendCheckoutUseParentXmlCore(CrystalXmlBuilder builder);
		protected abstract void AppendCheckoutPaymentsUseParentXmlCore(CrystalXmlBuilder builder);

		/// <summary>Setup free pricing (ie: no pricing, queue/group is not chargeable at all)</summary>
		public virtual TBuilder WithFreePricing()
		{
			// Resets all three pricing fields together, so no default or condition from an earlier
			// setup survives.
			this.Conditions.Clear();
			this.DefaultPricing = default;
			this.PayForPrinting = false;
			return (TBuilder) this;
		}

		/// <summary>Configure a fixed pricing for everything printed</summary>
		public virtual TBuilder WithFixedPricing(string pricing)
		{
			// Fixed pricing and conditions exclude each other here: this method clears the
			// conditions, and AddPricingCondition clears the default. For example,
			// WithFixedPricing("A").AddPricingCondition("f", "B") ends with DefaultPricing null
			// and one condition (f, B).
			Contract.NotNullOrEmpty(pricing, nameof(pricing));
			this.Conditions.Clear();
			this.PayForPrinting = true;
			this.DefaultPricing = pricing;
			return (TBuilder) this;
		}

		public virtual TBuilder AddPricingCondition(string filter, string pricing)
		{
			Contract.NotNullOrEmpty(filter, nameof(filter));
			Contract.NotNullOrEmpty(pricing, nameof(pricing));

			// Each call appends one more condition; earlier conditions stay.
			this.DefaultPricing = default;
			this.PayForPrinting = true;
			this.Conditions.Add((filter, pricing));
			return (TBuilder) this;
		}

		/// <summary>Configure no payment at all (ie: all printing is considered paid on submission)</summary>
		public virtual TBuilder WithFreePayment()
		{
			// Restores the same state as a new instance: no methods, no steps, both flags off and
			// NoPmv true.
			this.DefaultPayment = default;
			this.BackupPayment = default;
			this.Payments.Clear();
			this.ContinueIfEmpty = false;
			this.MultipleBypass = false;
			this.NoPmv = true;
			return (TBuilder) this;
		}

		/// <summary>Configure a specific payment method (typical for a coin box, or a pre-paid card)</summary>
		public virtual TBuilder WithFixedPayment(string dflt, string? backup = null)
		{
			Contract.NotNullOrEmpty(dflt, nameof(dflt));

			// Clears the step list and both multiple-payment flags. A null or empty backup leaves
			// the earlier BackupPayment in place instead of clearing it.
			this.NoPmv = false;
			this.Payments.Clear();
			this.ContinueIfEmpty = false;
			this.MultipleBypass = false;

			this.DefaultPayment = dflt;
			if (!string.IsNullOrEmpty(backup))
			{
				this.BackupPayment = backup;
			}
			return (TBuilder) this;
		}

		/// <summary>Configure a set of authorized payments, used one step at a time until all costs are paid.</summary>
		/// <remarks>This can be used used for example to combine 2 pre-paid membership cards for users</remarks>
		public virtual TBuilder AddPayment(string filter, string pmv, bool? @continue = null)
		{
			Contract.NotNullOrEmpty(filter, nameof(filter));
			Contract.NotNullOrEmpty(pmv, nameof(pmv));

			// Each call appends one step and clears the default and backup, so a fixed default and
			// a step list never coexist through these methods. ContinueIfEmpty and MultipleBypass
			// are kept.
			this.NoPmv = false;
			this.DefaultPayment = null;
			this.BackupPayment = default;
			this.Payments.Add((filter, pmv, @continue));
			return (TBuilder) this;
		}

		public virtual TBuilder WithMultiplePaymentsFeature(bool? continueIfEmpty = null, bool? multipleBypass = null)
		{
			// A null argument leaves that flag unchanged.
			if (continueIfEmpty != null) this.ContinueIfEmpty = continueIfEmpty.Value;
			if (multipleBypass != null) this.MultipleBypass = multipleBypass.Value;
			return (TBuilder) this;
		}

		public virtual TBuilder WithoutPmv(bool nopmv = true)
		{
			this.NoPmv = nopmv;
			return (TBuilder) this;
		}
	}

	public sealed class ServerCheckoutSectionBuilder : CheckoutSectionBuilder<ServerCheckoutSectionBuilder>
	{
		/// <summary>
		/// Server sections write no inherit flag in either hook, so their checkout output has
		/// neither use-group nor use-server.
		/// </summary>
		protected override void AppendCheckoutUseParentXmlCore(CrystalXmlBuilder builder)
		{
			// no use-xxx elements here because server can't use anything else
		}

		protected override void AppendCheckoutPaymentsUseParentXmlCore(CrystalXmlBuilder builder)
		{
			// no use-xxx elements here because server can't use anything else
		}
	}

	public sealed class QueueGroupCheckoutSectionBuilder : CheckoutSectionBuilder<QueueGroupCheckoutSectionBuilder>
	{
		/// <summary>
		/// Covers the pricing part, and PaymentUseServer covers the payments part. Both start true
		/// and are written as use-server fields at the two points where the base calls its hooks.
		/// </summary>
		public bool UseServer { get; set; } = true;

		public bool PaymentUseServer { get; set; } = true;

		protected override void AppendCheckoutUseParentXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("use-server", this.UseServer);
		}

		protected override void AppendCheckoutPaymentsUseParentXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("use-server", this.PaymentUseServer);
		}

		public override QueueGroupCheckoutSectionBuilder WithFreePricing()
		{
			// Each pricing override clears UseServer and each payment override clears
			// PaymentUseServer, after the base method has run. WithMultiplePaymentsFeature and
			// WithoutPmv are not overridden, so they leave both flags as they are.
			base.WithFreePricing();
			this.UseServer = false;
			return this;
		}

		public override QueueGroupCheckoutSectionBuilder WithFixedPricing(string pricing)
		{
			base.WithFixedPricing(pricing);
			this.UseServer = false;
			return this;
		}

		public override QueueGroupCheckoutSectionBuilder AddPricingCondition(string filter, string pricing)
		{
			base.AddPricingCondition(filter, pricing);
			this.UseServer = false;
			return this;
		}

		public override QueueGroupCheckoutSectionBuilder WithFreePayment()
		{
			base.WithFreePayment();
			this.PaymentUseServer = false;
			return this;
		}

		public override QueueGroupCheckoutSectionBuilder WithFixedPayment(string dflt, string? backup = null)
		{
			base.WithFixedPayment(dflt, backup);
			this.PaymentUseServer = false;
			return this;
		}

		public override QueueGroupCheckoutSectionBuilder AddPayment(string filter, string pmv, bool? @continue = null)
		{
			base.AddPayment(filter, pmv, @continue);
			this.PaymentUseServer = false;
			return this;
		}
	}

	public sealed class QueueCheckoutSectionBuilder : CheckoutSectionBuilder<QueueCheckoutSectionBuilder>
	{
		/// <summary>
		/// Works like the group flags but is written as use-group. Pricing overrides clear
		/// UseGroup, and payment overrides clear PaymentUseGroup.
		/// </summary>
		public bool UseGroup { get; set; } = true;

		public bool PaymentUseGroup { get; set; } = true;

		public override QueueCheckoutSectionBuilder WithFreePricing()
		{
			base.WithFreePricing();
			this.UseGroup = false;
			return this;
		}

		public override QueueCheckoutSectionBuilder WithFixedPricing(string pricing)
		{
			base.WithFixedPricing(pricing);
			this.UseGroup = false;
			return this;
		}

		public override QueueCheckoutSectionBuilder AddPricingCondition(string filter, string pricing)
		{
			base.AddPricingCondition(filter, pricing);
			this.UseGroup = false;
			return this;
		}

		public override QueueCheckoutSectionBuilder WithFreePayment()
		{
			base.WithFreePayment();
			this.PaymentUseGroup = false;
			return this;
		}

		/// <summary>
		/// Only turns PaymentUseGroup back on. Payments, DefaultPayment and BackupPayment keep
		/// their values and are still written.
		/// </summary>
		public QueueCheckoutSectionBuilder WithGroupPayment()
		{
			this.PaymentUseGroup = true;
			return this;
		}

		public override QueueCheckoutSectionBuilder WithFixedPayment(string dflt, string? backup = null)
		{
			base.WithFixedPayment(dflt, backup);
			this.PaymentUseGroup = false;
			return this;
		}

		public override QueueCheckoutSectionBuilder AddPayment(string filter, string pmv, bool? @continue = null)
		{
			base.AddPayment(filter, pmv, @continue);
			this.PaymentUseGroup = false;
			return this;
		}

		protected override void AppendCheckoutUseParentXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("use-group", this.UseGroup);
		}

		protected override void AppendCheckoutPaymentsUseParentXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("use-group", this.PaymentUseGroup);
		}

	}

	public abstract class CostSectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : CostSectionBuilder<TBuilder>
	{
		public const string TypeName = "cost";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName; // "singleton"
		}

		public string? RealPricing { get; set; }

		public bool UseFilters { get; set; }

		/// <summary>
		/// Writes the subclass flag first, then real-pricing and use-filters, then a conditions
		/// element that is always empty.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			AppendXmlCore(builder);
			builder.WriteField("real-pricing", this.RealPricing);
			builder.WriteField("use-filters", this.UseFilters);
			builder.BeginElement("conditions");
			builder.EndElement("conditions");
			builder.EndElement(TypeName);
		}

		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

		/// <param name="realPricing">Pricing to use to compute the real cost of any printed item (ex: '[container.cost=20]' = $0.20)</param>
		/// <param name="useFilters">If True, <paramref name="realPricing"/> is an Filter script dynamically computed for each item. If False, <paramref name="realPricing"/> is only metadata of the script</param>
		public virtual TBuilder WithPricing(string realPricing, bool useFilters = false)
		{
			this.UseFilters = useFilters;
			this.RealPricing = realPricing;
			return (TBuilder) this;
		}
	}

	public sealed class QueueCostSectionBuilder : CostSectionBuilder<QueueCostSectionBuilder>
	{
		public bool UseGroup { get; set; } = true;

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("use-group", this.UseGroup);
		}

		public override QueueCostSectionBuilder WithPricing(string realPricing, bool useFilters = false)
		{
			// Setting a queue cost locally clears UseGroup after the base has stored the pricing.
			base.WithPricing(realPricing, useFilters);
			this.UseGroup = false;
			return this;
		}
	}

	public sealed class QueueGroupCostSectionBuilder : CostSectionBuilder<QueueGroupCostSectionBuilder>
	{
		public bool UseServer { get; set; } = true;

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("use-server", this.UseServer);
		}

		public override QueueGroupCostSectionBuilder WithPricing(string realPricing, bool useFilters = false)
		{
			// Setting a group cost locally clears UseServer after the base has stored the pricing.
			base.WithPricing(realPricing, useFilters);
			this.UseServer = false;
			return this;
		}
	}

	public sealed class ServerCostSectionBuilder : CostSectionBuilder<ServerCostSectionBuilder>
	{
		/// <summary>
		/// A server cost section writes no inherit flag.
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// no use-xxx element for a server
		}
	}

	public sealed class DeviceInfosSectionBuilder : IConfigurationBuilder
	{
		/// <summary>
		/// Every device section returns this same constant as its key.
		/// </summary>
		public const string TypeName = "device-infos";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName; // "singleton"
		}

		public string? IP { get; set; }

		public string SnmpReadCommunity { get; set; } = "public";

		public string SnmpWriteCommunity { get; set; } = "private";

		public string? Constructor { get; set; }

		public string? Model { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("device-ip", this.IP);
			// Both community strings are written with a type="password" attribute on their
			// element.
			builder.WriteFieldWithAttribute("device-snmp-read-community", "type", "password", this.SnmpReadCommunity);
			builder.WriteFieldWithAttribute("device-snmp-write-community", "type", "password", this.SnmpWriteCommunity);
			builder.WriteField("device-constructor", this.Constructor);
			builder.WriteField("device-model", this.Model);
			builder.EndElement(TypeName);
		}

		public DeviceInfosSectionBuilder WithModel(string constructor, string model)
		{
			this.Constructor = constructor;
			this.Model = model;
			return this;
		}

		public DeviceInfosSectionBuilder WithIp(string ip, string? snmpPublic = null, string? snmpPrivate = null)
		{
			this.IP = ip;
			// A null community argument leaves that value unchanged, while the IP is always
			// overwritten.
			if (snmpPublic != null) this.SnmpReadCommunity = snmpPublic;
			if (snmpPrivate != null) this.SnmpWriteCommunity = snmpPrivate;
			return this;
		}

		/// <summary>
		/// Called with no arguments, this resets both communities to "public" and "private".
		/// </summary>
		public DeviceInfosSectionBuilder WithSnmpCommunity(string read = "public", string write = "private")
		{
			this.SnmpReadCommunity = read;
			this.SnmpWriteCommunity = write;
			return this;
		}
	}

	public class MonitorsSectionBuilder : FakeSectionBuilder
	{
		/// <summary>
		/// The parameterless constructor passes a fixed monitors fragment with NETMON enabled. The
		/// other constructor passes the caller's markup through unchanged.
		/// </summary>
		public MonitorsSectionBuilder() : base("<monitors><NETMON enabled=\"true\"/></monitors>")
		{
		}

		public MonitorsSectionBuilder(string xml) : base(xml)
		{
		}
	}

	public abstract class NetPodSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "netpod";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName; // "singleton"
		}

		public bool Enabled { get; set; }

		public string? BoxId { get; set; }

		public string? DisplayName { get; set; }

		public string? Profile { get; set; }

		public string? IP { get; set; }

		public string? MacAddress { get; set; }

		public DateTime? LastRegister { get; set; }

		public bool FirmwareDebug { get; set; }

		public string? FirmwarePath { get; set; }

		public string? ScreenResolution { get; set; }

		public string? WesTracesPath { get; set; }

		/// <summary>
		/// Writes the box fields, the optional wes blocks, and then the subclass content, all
		/// inside one netpod element. BoxId and LastRegister go through the Maybe variants, and the
		/// other fields through WriteField.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("box-enabled", this.Enabled);
			builder.WriteFieldMaybe("box-id", this.BoxId);
			builder.WriteField("display-name", this.DisplayName);
			builder.WriteField("netpod-profile", this.Profile);
			builder.WriteField("box-ip", this.IP);
			builder.WriteField("box-macaddress", this.MacAddress);
			builder.WriteFieldMaybe("box-last-register", this.LastRegister);
			builder.WriteField("firmware-debug", this.FirmwareDebug);
			builder.WriteField("firmware-path", this.FirmwarePath);
			// Each optional block writes its own wes element, so setting both ScreenResolution and
			// WesTracesPath yields two sibling wes elements, with the resolution one first.
			if (!string.IsNullOrEmpty(this.ScreenResolution))
			{
				builder.BeginElement("wes")
					.WriteField("screenResolution", this.ScreenResolution)
				.EndElement("wes");
			}

			if (!string.IsNullOrEmpty(this.WesTracesPath))
			{
				// When a traces path is given, enabled is always written as true; no field
				// disables traces separately.
				builder.BeginElement("wes")
					.BeginElement("traces")
					.WriteField("enabled", true)
					.WriteField("path", this.WesTracesPath)
					.EndElement("traces")
				.EndElement("wes");
			}

			// Subclass content is written last, still inside the netpod element.
			AppendXmlCore(builder);
			builder.EndElement(TypeName);
		}

		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
	}

}
