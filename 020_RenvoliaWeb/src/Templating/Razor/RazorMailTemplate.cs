/*
 * Base for Razor templates that render an e-mail body for a model of type TModel while filling in
 * the MailMessage being built. Setup must run before Execute. It supplies the engine, model,
 * service provider, message, culture and OEM codes and cancellation token that the Wml, Culture
 * and Html helpers read. Those helpers are created on first access and then cached, so they keep
 * the culture and content provider seen at that moment.
 */
namespace Renvolia.Web.Templating.Razor
{
	using System;
	using System.IO;
	using System.Net.Mail;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Views;
	using Renvolia.Injection;
	using Renvolia.Globalization.Wml;
	using NodaTime;

	public abstract class RazorMailTemplate<TModel> : RazorTemplateBase
	{
		private ReportHtmlHelper m_htmlHelper;
		protected TextWriter m_output;

		private string? m_cultureCode;
		private string? m_oemCode;

		public override TextWriter Output
		{
			get { return m_output; }
			internal set { m_output = value; }
		}

		public CancellationToken Cancellation { get; private set; }

		public IServiceProvider Services { get; private set; }

		public IDspContentProvider ContentProvider { get; private set; }

		private WmlHelper? m_wmlHelper;

		/// <summary>Helper to access customizable translations</summary>
		public WmlHelper Wml
		{
			get
			{
				return m_wmlHelper ??= GetLanguagePack();
			}
		}

		/// <summary>Récupère le code de la culture active</summary>
		protected virtual string? GetCultureCode()
		{
			return m_cultureCode ?? WmlMessages.DefaultCultureCode;
		}

		/// <summary>Récupère le code du client active</summary>
		protected virtual string? GetOemCode()
		{
			return m_oemCode ?? "renvolia";
		}

		/// <summary>Charge le language pack pour la culture active</summary>
		/// <remarks>Cette méthode peut être overridée pour étendre les textes dans le code</remarks>
		protected virtual WmlHelper GetLanguagePack()
		{
			// When no current application is set, lngPack is null and the helper is built without
			// a language pack.
			string culture = GetCultureCode() ?? WmlMessages.DefaultCultureCode;
			var lngPack = WmlMessages.CurrentApplication?.GetLanguagePack(culture, false);
			return new WmlHelper(culture, lngPack);
		}

		private CultureHelper? m_cultureHelper;

		public CultureHelper Culture
		{
			get
			{
				return m_cultureHelper ??= GetCultureHelper();
			}
		}

		protected virtual CultureHelper GetCultureHelper()
		{
			return new CultureHelper(GetCultureCode());
		}

		/// <summary>
		/// A null mail becomes a new MailMessage, and an unresolved content provider becomes
		/// NullContentProvider.Instance, so Mail and ContentProvider are non-null after this call.
		/// Null culture and OEM codes fall back to defaults in GetCultureCode and GetOemCode.
		/// </summary>
		internal void Setup(RazorEngine engine, TModel model, IServiceProvider provider, MailMessage mail, string? culture, string? oemCode, CancellationToken ct)
		{
			this.Engine = engine;
			this.Model = model;
			this.Services = provider;
			this.Mail = mail ?? new MailMessage();
			this.ContentProvider = provider.Resolve<IDspContentProvider>() ?? NullContentProvider.Instance;
			this.Cancellation = ct;

			m_cultureCode = culture;
			m_oemCode = oemCode;
		}

		public RazorEngine Engine { get; private set; }

		public TModel Model { get; private set; }

		public MailMessage Mail { get; private set; }

		public string Subject
		{
			get
			{
				return this.Mail.Subject;
			}
			set
			{
				this.Mail.Subject = value;
			}
		}

		public void AddAttachment(Stream stream, string name, string mediaType)
		{
			var a = new Attachment(stream, name, mediaType);
			this.Mail.Attachments.Add(a);
		}

		public void AddAttachment(byte[] data, string name, string mediaType)
		{
			var a = new MemoryStream(data);
			AddAttachment(a, name, mediaType);
		}

		/// <summary>
		/// Redirects Output to writer while Execute runs, so every Write call from the template
		/// goes there, then puts the previous writer back.
		/// </summary>
		internal override void ExecutePageHierarchy(TextWriter writer, CancellationToken ct)
		{
			var ot = this.Output;
			Output = writer;
			this.Execute();
			Output = ot;
		}

		/// <summary>Releases any resources (usually buffers) held by this template instance</summary>
		/// <param name="disposing">True if called from Dispose(), false if called from the finalizer</param>
		protected override void Dispose(bool disposing)
		{
			this.m_output = null;
			base.Dispose(disposing);
		}

		public ReportHtmlHelper Html
		{
			get
			{
				// Built once with this template's engine, content provider, services and culture,
				// the stored OEM code as given rather than GetOemCode's default, and UTC as time
				// zone. Scripts and Styles return this same instance.
				return m_htmlHelper ?? (m_htmlHelper = new ReportHtmlHelper(this.Engine, this.ContentProvider, this.Services, this.Culture, "service", m_oemCode, DateTimeZone.Utc, "", this.Cancellation));
			}
		}

		public IScriptsHelper Scripts
		{
			get { return this.Html; }
		}

		public IStylesHelper Styles
		{
			get { return this.Html; }
		}

	}

}
