/*
 * Base builders for WES instance XML. WesInstanceBuilder writes the instance element with its
 * common attributes and fields, then calls the abstract AppendXmlCore, so each concrete builder
 * adds only its own sections inside the same element. WesInstanceOldBuilder is one such layer: it
 * writes device, printer, authentication and session fields plus nested timeout, beep and checkout
 * sections. WesInstanceOldAuthMode and WesInstanceOldAuthParamName are closed sets of named string
 * values, converted implicitly to string when written.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>
	/// TBuilder is the concrete builder type, so the fluent methods can return it by casting this.
	/// </summary>
	public abstract class WesInstanceBuilder<TBuilder> : InstanceBuilder<TBuilder>
		where TBuilder : WesInstanceBuilder<TBuilder>
	{

		/// <summary>
		/// The default of -1, like any value at or below zero, suppresses the wesversion attribute;
		/// a subclass returning 3 gets wesversion="3".
		/// </summary>
		public virtual int WesVersion { get; } = -1;

		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

		public string ImagesPath { get; set; }

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out string error)) throw new InvalidOperationException($"The configuration template for {this.GetType().Name} '{this.Id}' is not valid: {error}");

			builder.OpenElement(TypeName);						//The tag is determined by the type
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("type", this.Type);
			if (this.WesVersion > 0) builder.WriteAttribute("wesversion", this.WesVersion);
			builder.WriteAttribute("enabled", this.Enabled);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("instance-name", this.Name);
			builder.WriteField("lang-code", this.LangCode);
			builder.WriteField("is-global", this.ItemGlobal);
			// Null or empty ImagesPath drops the field; WesXeroxEIPBuilder also writes a
			// customimagespath field from its own separate CustomImagesPath property.
			if (!string.IsNullOrEmpty(this.ImagesPath)) builder.WriteField("customimagespath", this.ImagesPath);
			// Subclass sections go after the common fields and before the element is closed, so
			// they become children of this instance element.
			this.AppendXmlCore(builder);
			builder.EndElement(TypeName);
		}

		/// <summary>
		/// WithCulture and WithImages accept any value, null included, with no contract check.
		/// </summary>
		public TBuilder WithCulture(string langCode)
		{
			this.LangCode = langCode;
			return (TBuilder) this;
		}

		public TBuilder WithImages(string imagePath)
		{
			this.ImagesPath = imagePath;
			return (TBuilder) this;
		}

	}

	/// <summary>
	/// Passes WesInstanceOldBuilder&lt;TBuilder&gt; as its base's type argument, so inherited
	/// fluent methods such as WithCulture return WesInstanceOldBuilder&lt;TBuilder&gt;, while the
	/// methods declared here cast to TBuilder.
	/// </summary>
	public abstract class WesInstanceOldBuilder<TBuilder> : WesInstanceBuilder<WesInstanceOldBuilder<TBuilder>>
		where TBuilder : WesInstanceOldBuilder<TBuilder>
	{

		public virtual string DeviceType { get; set; }

		public string Title { get; set; }

		public string PrinterType { get; set; } = "MFP_GENERIC";

		public WesInstanceOldAuthMode AuthMode { get; set; }

		public string AuthType { get; set; }

		/// <summary>
		/// Pairs are written as auth-param elements in list order; duplicate names are kept and
		/// written twice.
		/// </summary>
		public List<(WesInstanceOldAuthParamName, string)> AuthParams { get; set; }

		public WesInstanceOldAuthSelfReg AuthSelfReg { get; set; }

		public string Domain { get; set; }

		public string SessionMode { get; set; } = "UNBLOCKALL_THEN_COPY";

		public bool CardStop { get; set; } = true;

		public TimeoutSectionBuilder Timeouts { get; set; } = new TimeoutSectionBuilder();

		public BeepSectionBuilder Beeps { get; set; } = new BeepSectionBuilder();

		public InstanceCheckoutSectionBuilder Checkout { get; set; } = new InstanceCheckoutSectionBuilder();

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("device-type", this.DeviceType);
			builder.WriteField("printer-type", this.PrinterType);
			// The explicit string casts go through the implicit conversions below, which turn a
			// null AuthMode or name into the empty string.
			builder.WriteField("auth-mode", (string) this.AuthMode);
			builder.WriteField("auth-type", this.AuthType);
			// A null list and an empty list are treated alike.
			if ((this.AuthParams?.Count ?? 0) > 0)
			{
				builder.BeginElement("auth-params");
				foreach(var (name, value) in this.AuthParams)
				{
					builder.OpenElement("auth-param");
					builder.WriteAttribute("name", (string) name);
					builder.WriteAttribute("value", value);
					builder.EndElement();
				}
				builder.EndElement("auth-params");
			}
			else
			{	//WesInstance doesn't like not having a value => setting an empty node
				builder.OpenElement("auth-params");
				builder.EndElement();
			}
			builder.WriteField("domain", this.Domain);
			// AuthSelfReg is written by its ToString name.
			builder.WriteField("auth-self-reg", this.AuthSelfReg.ToString());
			builder.WriteField("session-mode", this.SessionMode);
			builder.WriteField("card-stop", this.CardStop);

			// Null nested sections are skipped and produce no element.
			this.Timeouts?.AppendXml(builder);

			this.Beeps?.AppendXml(builder);

			this.Checkout?.AppendXml(builder);

		}

		public TBuilder AddAuthParam(WesInstanceOldAuthParamName name, string value)
		{
			// The name is checked through its string conversion, so a null name reaches the check
			// as the empty string, the same as Empty.
			Contract.NotNullOrEmpty((string) name);
			Contract.NotNullOrEmpty(value);

			// The list is created lazily, so parameters added here are appended to any already set
			// by WithAuthentication.
			if (this.AuthParams == null) this.AuthParams = new List<(WesInstanceOldAuthParamName, string)>();

			this.AuthParams.Add((name, value));
			return (TBuilder) this;
		}

		public TBuilder WithTimeouts(TimeoutSectionBuilder timeout)
		{
			Contract.NotNull(timeout);
			this.Timeouts = timeout;
			return (TBuilder) this;
		}

		/// <summary>
		/// Configure methods edit the existing nested builder in place and create one only if it
		/// was set to null; the With methods swap in another instance after a null check.
		/// </summary>
		public TBuilder ConfigureTimeouts(Action<TimeoutSectionBuilder> configure)
		{
			if (this.Timeouts == null) this.Timeouts = new TimeoutSectionBuilder();
			configure(this.Timeouts);
			return (TBuilder) this;
		}

		public TBuilder WithBeeps(BeepSectionBuilder beeps)
		{
			Contract.NotNull(beeps);
			this.Beeps = beeps;
			return (TBuilder) this;
		}

		public TBuilder ConfigureBeeps(Action<BeepSectionBuilder> configure)
		{
			if (this.Beeps == null) this.Beeps = new BeepSectionBuilder();
			configure(this.Beeps);
			return (TBuilder) this;
		}

		public TBuilder WithCheckout(InstanceCheckoutSectionBuilder checkout)
		{
			Contract.NotNull(checkout);
			this.Checkout = checkout;
			return (TBuilder) this;
		}

		public TBuilder ConfigureCheckout(Action<InstanceCheckoutSectionBuilder> configure)
		{
			if (this.Checkout == null) this.Checkout = new InstanceCheckoutSectionBuilder();
			configure(this.Checkout);
			return (TBuilder) this;
		}

		/// <summary>
		/// Both optional arguments are additive: a null selfreg leaves AuthSelfReg unchanged, and a
		/// null or empty array keeps the current AuthParams. A non-empty array replaces the whole
		/// list, so after AddAuthParam(Min, "4"), passing two pairs leaves just those two.
		/// </summary>
		public TBuilder WithAuthentication(WesInstanceOldAuthMode mode, string type, WesInstanceOldAuthSelfReg? selfreg = null, (WesInstanceOldAuthParamName, string)[] parameters = null)
		{
			this.AuthMode = mode;
			this.AuthType = type;
			if (selfreg != null) this.AuthSelfReg = selfreg.Value;
			if (parameters != null && parameters.Length > 0) this.AuthParams = new List<(WesInstanceOldAuthParamName, string)>(parameters);
			return (TBuilder) this;
		}

		public TBuilder WithDeviceType(string deviceType)
		{
			Contract.NotNullOrEmpty(deviceType);
			this.DeviceType = deviceType;
			return (TBuilder) this;
		}

		public TBuilder WithDomain(string domain)
		{
			Contract.NotNullOrEmpty(domain);
			this.Domain = domain;
			return (TBuilder) this;
		}

		public TBuilder WithPrinterType(string printerType)
		{
			Contract.NotNullOrEmpty(printerType);
			this.PrinterType = printerType;
			return (TBuilder) this;
		}

		public TBuilder WithSessionMode(string sessionMode)
		{
			Contract.NotNullOrEmpty(sessionMode);
			this.SessionMode = sessionMode;
			return (TBuilder) this;
		}

	}

	/// <summary>
	/// Fixed set of auth-mode strings; the private constructor limits the values to these four
	/// instances.
	/// </summary>
	public sealed class WesInstanceOldAuthMode
	{
		public static readonly WesInstanceOldAuthMode Empty = new WesInstanceOldAuthMode(string.Empty);
		public static readonly WesInstanceOldAuthMode Key = new WesInstanceOldAuthMode("KEY");
		public static readonly WesInstanceOldAuthMode Card = new WesInstanceOldAuthMode("CARD");
		public static readonly WesInstanceOldAuthMode Misc = new WesInstanceOldAuthMode("MISC");

		private WesInstanceOldAuthMode(string value)
		{
			this.Value = value;
		}

		public string Value { get; private set; }

		/// <summary>
		/// Null converts to the empty string, the same as Empty, so an unset AuthMode writes an
		/// empty auth-mode field.
		/// </summary>
		public static implicit operator string(WesInstanceOldAuthMode authmode)
		{
			return authmode?.Value ?? Empty.Value;
		}

	}

	/// <summary>
	/// Fixed set of auth-param names, limited to these instances by the private constructor; it
	/// converts to its lower-case name string, and null converts to the empty string.
	/// </summary>
	public sealed class WesInstanceOldAuthParamName
	{
		public static readonly WesInstanceOldAuthParamName Empty = new WesInstanceOldAuthParamName(string.Empty);
		public static readonly WesInstanceOldAuthParamName Mode = new WesInstanceOldAuthParamName("mode");
		public static readonly WesInstanceOldAuthParamName Min = new WesInstanceOldAuthParamName("min");
		public static readonly WesInstanceOldAuthParamName Max = new WesInstanceOldAuthParamName("max");
		public static readonly WesInstanceOldAuthParamName PasswordMax = new WesInstanceOldAuthParamName("pwdmax");
		public static readonly WesInstanceOldAuthParamName Port = new WesInstanceOldAuthParamName("port");
		public static readonly WesInstanceOldAuthParamName Track = new WesInstanceOldAuthParamName("track");
		public static readonly WesInstanceOldAuthParamName Login = new WesInstanceOldAuthParamName("login");
		public static readonly WesInstanceOldAuthParamName Format = new WesInstanceOldAuthParamName("format");

		private WesInstanceOldAuthParamName(string value)
		{
			this.Value = value;
		}

		public string Value { get; private set; }

		public static implicit operator string(WesInstanceOldAuthParamName param)
		{
			return param?.Value ?? Empty.Value;
		}

	}

}
