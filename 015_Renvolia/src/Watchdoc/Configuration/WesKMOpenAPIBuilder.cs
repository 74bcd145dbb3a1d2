/*
 * Describes a WES instance of type "WesKMOpenAPI" at version 4, made of a few UI fields and seven
 * section sub-builders that AppendXmlCore writes into the instance XML. Each section has a
 * Configure method and a With method. The Configure method runs a callback on the current
 * sub-builder, or on a fresh one if it was nulled, and stores it back. The With method swaps in a
 * caller-supplied builder after a null check. Both return this for chaining. ConfigureAccounting
 * is the one exception to that pattern, because it switches Enabled on before the callback runs.
 */
using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>
	/// The fields of the instance come from the AppendXmlCore override at the end of the class. The
	/// Type and WesVersion overrides are fixed values.
	/// </summary>
	[PublicAPI]
	public sealed class WesKmOpenAPIBuilder : WesInstanceBuilder<WesKmOpenAPIBuilder>
	{

		/// <inheritdoc/>
		public override string Type => "WesKMOpenAPI";

		/// <inheritdoc/>
		public override int WesVersion => 0x4;

		#region Custom

		/// <summary>
		/// Unless it is set, this holds the enum's default value. It decides whether the two fields
		/// below are written.
		/// </summary>
		public WesInstanceUiVersion InstanceUiVersion { get; set; }

		/// <summary>
		/// This is written only when InstanceUiVersion is not Prime, so setting it has no effect
		/// for Prime.
		/// </summary>
		public string ButtonColor { get; set; } = null;

		public string CustomImagesPath { get; set; } = null;

		public KmOpenAPIAuthSectionBuilder Auth { get; set; } = new KmOpenAPIAuthSectionBuilder();

		public KmOpenAPIAccountingSectionBuilder Accounting { get; set; } = new KmOpenAPIAccountingSectionBuilder();

		public KmOpenAPIPodSectionBuilder Pod { get; set; } = new KmOpenAPIPodSectionBuilder();

		public BillingCodeSectionBuilder BillingCode { get; set; } = new BillingCodeSectionBuilder();

		public GenericQuotaSectionBuilder Quota { get; set; } = new GenericQuotaSectionBuilder();

		public KmOpenAPIDeviceSectionBuilder Device { get; set; } = new KmOpenAPIDeviceSectionBuilder();

		/// <summary>
		/// Unlike the other sections, this is a public field rather than a property. It can still
		/// be replaced through ConfigureMisc and WithMisc.
		/// </summary>
		public KmOpenAPIMiscSectionBuilder Misc = new KmOpenAPIMiscSectionBuilder();


		/// <summary>Customize the KM OpenAPI authentication settings</summary>
		[ContractAnnotation("authSettings: null => stop")]
		public WesKmOpenAPIBuilder ConfigureAuth(Action<KmOpenAPIAuthSectionBuilder> configure)
		{
			// If Auth was nulled through its setter, the callback gets a new default auth builder
			// instead.
			var settings = this.Auth ?? new KmOpenAPIAuthSectionBuilder();
			configure(settings);
			this.Auth = settings;
			return this;
		}

		/// <summary>Replace the auth settings with a pre-configured instance</summary>
		[ContractAnnotation("auth: null => halt; => notnull")]
		public WesKmOpenAPIBuilder WithAuth(KmOpenAPIAuthSectionBuilder auth)
		{
			// Rejecting null here keeps an explicit replacement from silently dropping the auth
			// section from the XML.
			Contract.NotNull(auth, nameof(auth));
			this.Auth = auth;
			return this;
		}

		/// <summary>Customize the KM OpenAPI accounting settings</summary>
		[ContractAnnotation("authSettings: null => stop")]
		public WesKmOpenAPIBuilder ConfigureAccounting(Action<KmOpenAPIAccountingSectionBuilder> configure)
		{
			var settings = this.Accounting ?? new KmOpenAPIAccountingSectionBuilder();
			// Enabled is set before the callback, so the callback can still turn it back off. A
			// call with an empty callback still leaves accounting enabled, which WithAccounting
			// does not do.
			settings.Enabled = true; // we need it enabled to be able to set the options
			configure(settings);
			this.Accounting = settings;
			return this;
		}

		/// <summary>Replace the accounting settings with a pre-configured instance</summary>
		[ContractAnnotation("accounting: null => halt; => notnull")]
		public WesKmOpenAPIBuilder WithAccounting(KmOpenAPIAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting, nameof(accounting));
			this.Accounting = accounting;
			return this;
		}

		/// <summary>Customize the KM OpenAPI POD settings</summary>
		[ContractAnnotation("podSettings: null => stop")]
		public WesKmOpenAPIBuilder ConfigurePod(Action<KmOpenAPIPodSectionBuilder> configure)
		{
			var settings = this.Pod ?? new KmOpenAPIPodSectionBuilder();
			configure(settings);
			this.Pod = settings;
			return this;
		}

		/// <summary>Replace the POD settings with a pre-configured instance</summary>
		[ContractAnnotation("pod: null => halt; => notnull")]
		public WesKmOpenAPIBuilder WithPod(KmOpenAPIPodSectionBuilder pod)
		{
			Contract.NotNull(pod, nameof(pod));
			this.Pod = pod;
			return this;
		}

		/// <summary>Customize the BillingCode settings</summary>
		[ContractAnnotation("billingCodeSettings: null => stop")]
		public WesKmOpenAPIBuilder ConfigureBillingCode(Action<BillingCodeSectionBuilder> configure)
		{
			var settings = this.BillingCode ?? new BillingCodeSectionBuilder();
			configure(settings);
			this.BillingCode = settings;
			return this;
		}

		/// <summary>Replace the Billing Code settings with a pre-configured instance</summary>
		[ContractAnnotation("billingCode: null => halt; => notnull")]
		public WesKmOpenAPIBuilder WithBillingCode(BillingCodeSectionBuilder billingCode)
		{
			Contract.NotNull(billingCode, nameof(billingCode));
			this.BillingCode = billingCode;
			return this;
		}

		/// <summary>Customize the Generic Quota settings</summary>
		[ContractAnnotation("quotaSettings: null => stop")]
		public WesKmOpenAPIBuilder ConfigureQuota(Action<GenericQuotaSectionBuilder> configure)
		{
			// This uses the same null fallback as the other Configure methods, so a nulled quota
			// section comes back as a default one.
			var settings = this.Quota ?? new GenericQuotaSectionBuilder();
			configure(settings);
			this.Quota = settings;
			return this;
		}

		/// <summary>Replace the Generic Quota settings with a pre-configured instance</summary>
		[ContractAnnotation("quota: null => halt; => notnull")]
		public WesKmOpenAPIBuilder WithQuota(GenericQuotaSectionBuilder quota)
		{
			Contract.NotNull(quota, nameof(quota));
			this.Quota = quota;
			return this;
		}

		/// <summary>Customize the KM OpenAPI device settings</summary>
		[ContractAnnotation("deviceSettings: null => stop")]
		public WesKmOpenAPIBuilder ConfigureDevice(Action<KmOpenAPIDeviceSectionBuilder> configure)
		{
			var settings = this.Device ?? new KmOpenAPIDeviceSectionBuilder();
			configure(settings);
			this.Device = settings;
			return this;
		}

		/// <summary>Replace the DEVICE settings with a pre-configured instance</summary>
		[ContractAnnotation("device: null => halt; => notnull")]
		public WesKmOpenAPIBuilder WithDevice(KmOpenAPIDeviceSectionBuilder device)
		{
			Contract.NotNull(device, nameof(device));
			this.Device = device;
			return this;
		}

		/// <summary>Customize the KM OpenAPI misc settings</summary>
		[ContractAnnotation("miscSettings: null => stop")]
		public WesKmOpenAPIBuilder ConfigureMisc(Action<KmOpenAPIMiscSectionBuilder> configure)
		{
			// Misc is a field, but the fallback and store-back behave exactly as they do for the
			// property-backed sections.
			var settings = this.Misc ?? new KmOpenAPIMiscSectionBuilder();
			configure(settings);
			this.Misc = settings;
			return this;
		}

		/// <summary>Replace the misc settings with a pre-configured instance</summary>
		[ContractAnnotation("misc: null => halt; => notnull")]
		public WesKmOpenAPIBuilder WithMisc(KmOpenAPIMiscSectionBuilder misc)
		{
			Contract.NotNull(misc, nameof(misc));
			this.Misc = misc;
			return this;
		}

		#endregion

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The UI version is written by its enum member name, and it is written before any
			// section.
			builder.WriteField("instance-ui-version", this.InstanceUiVersion.ToString()); //optional
			// For example, with Prime only instance-ui-version is written; with any other value,
			// button-color and customimagespath follow it.
			if (this.InstanceUiVersion != WesInstanceUiVersion.Prime)
			{
				builder.WriteField("button-color", this.ButtonColor); //optional
				builder.WriteField("customimagespath", this.CustomImagesPath); //optional
			}

			// sections
			this.Auth?.AppendXml(builder);
			// The sections come after the UI fields, in the fixed order auth, accounting, pod,
			// billing code, quota, device, misc. A section that is called through ?. is left out
			// when its property was set to null.
			this.Accounting?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.BillingCode?.AppendXml(builder);
			this.Quota.AppendXml(builder);
			this.Device?.AppendXml(builder);
			this.Misc?.AppendXml(builder);
		}

	}

}
