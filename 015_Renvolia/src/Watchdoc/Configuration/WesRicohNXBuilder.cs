/*
 * Describes a WES instance of type WesRicohNX that reports WES version 3. It is built from auth,
 * pod, billing code and quota sections plus a device product choice. Each section starts as a new
 * instance. A With method, which rejects null, can replace it, or a Configure callback can edit it
 * in place. AppendXmlCore writes auth, quota, billing code and pod, then a device element naming
 * the product. WesRicohNXDeviceProduct is a small closed set of product codes that converts to its
 * code string.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class WesRicohNXBuilder : WesInstanceBuilder<WesRicohNXBuilder>
	{
		public override string Type => "WesRicohNX";

		public override int WesVersion => 3;

		#region Config for Sub-Entities...

		/// <summary>Definition for the 'Auth' tab.</summary>
		public RicohNXAuthSectionBuilder Auth { get; set; } = new();

		/// <summary>Definition for the 'Pod' tab.</summary>
		public RicohNXPodSectionBuilder Pod { get; set; } = new();

		/// <summary>Definition for the 'Billing Code' tab.</summary>
		public BillingCodeSectionBuilder BillingCode { get; set; } = new();

		/// <summary>Definition for the 'Quota' tab.</summary>
		public RicohNXQuotaSectionBuilder Quota { get; set; } = new();

		#endregion

		/// <summary>
		/// Reuses the current auth section, or creates one when the property holds null. It runs
		/// the callback on that section and stores it back. A later WithAuth call still replaces
		/// it.
		/// </summary>
		public WesRicohNXBuilder ConfigureAuth(Action<RicohNXAuthSectionBuilder> configure)
		{
			var auth = this.Auth ?? new ();
			configure(auth);
			this.Auth = auth;
			return this;
		}

		public WesRicohNXBuilder WithAuth(RicohNXAuthSectionBuilder auth)
		{
			Contract.NotNull(auth);
			this.Auth = auth;
			return this;
		}

		public WesRicohNXBuilder ConfigurePod(Action<RicohNXPodSectionBuilder> configure)
		{
			var pod = this.Pod ?? new ();
			configure(pod);
			this.Pod = pod;
			return this;
		}

		public WesRicohNXBuilder WithPod(RicohNXPodSectionBuilder pod)
		{
			Contract.NotNull(pod);
			this.Pod = pod;
			return this;
		}

		public WesRicohNXBuilder ConfigureBillingCode(Action<BillingCodeSectionBuilder> configure)
		{
			var bc = this.BillingCode ?? new ();
			configure(bc);
			this.BillingCode = bc;
			return this;
		}

		public WesRicohNXBuilder WithBillingCode(BillingCodeSectionBuilder billingcode)
		{
			Contract.NotNull(billingcode);
			this.BillingCode = billingcode;
			return this;
		}

		public WesRicohNXBuilder ConfigureQuota(Action<RicohNXQuotaSectionBuilder> configure)
		{
			var quota = this.Quota ?? new ();
			configure(quota);
			this.Quota = quota;
			return this;
		}

		public WesRicohNXBuilder WithQuota(RicohNXQuotaSectionBuilder quota)
		{
			Contract.NotNull(quota);
			this.Quota = quota;
			return this;
		}

		public WesRicohNXDeviceProduct Product { get; set; } = WesRicohNXDeviceProduct.StreamlineNxShare;

		public WesRicohNXBuilder WithDeviceProduct(WesRicohNXDeviceProduct product)
		{
			Contract.NotNullOrEmpty(product);
			this.Product = product;
			return this;
		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Auth, quota and billing code are dereferenced directly and must hold a section here.
			// Pod is skipped when null.
			this.Auth.AppendXml(builder);

			this.Quota.AppendXml(builder);

			this.BillingCode.AppendXml(builder);

			this.Pod?.AppendXml(builder);

			// The product is wrapped in its own device element, written after all four sections.
			builder.BeginElement("device");
			builder.WriteField("product", this.Product);
			builder.EndElement("device");
		}

	}

	/// <summary>
	/// Closed set of product codes. The private constructor lets instances come only from this
	/// class, which defines the three below, each carrying its short code in Value.
	/// </summary>
	public sealed class WesRicohNXDeviceProduct
	{
		private WesRicohNXDeviceProduct(string value)
		{
			this.Value = value;
		}

		public string Value { get; private set; }

		public static readonly WesRicohNXDeviceProduct ScanAndShare = new("SAS");

		public static readonly WesRicohNXDeviceProduct StreamlineNxShare = new("NX");

		public static readonly WesRicohNXDeviceProduct StreamlineNxShareG2 = new("NXG2");

		/// <summary>
		/// Converts to the code string. A null product converts to the StreamlineNxShare code
		/// instead of null, so a Product cleared to null still yields a value.
		/// </summary>
		public static implicit operator string(WesRicohNXDeviceProduct prod) => prod?.Value ?? WesRicohNXDeviceProduct.StreamlineNxShare.Value;

	}
}
