/*
 * Builds and sends report and scan notification mails rendered from Razor templates stored as
 * embedded resources. GetUserInfos logs a user in to get a Token and turns it into a UserModel
 * through GetUserModel, which can filter by group. GetMailModel wraps that user in a mail model
 * filled from the notification settings. SendMailAsync then builds the MailMessage, renders the
 * template into it and hands it to the notification mail queue. The Razor engine is created on
 * first render, wired to the template lookup, resolve and validate callbacks, and disposed with
 * the instance.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Reports
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net.Mail;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Serialization.Csv;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Templating.Razor;
	using Renvolia.Watchdoc.SpoolMonitor.Reports.Models;

	public class MailEngine : IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("MAIL", "MailEngine");

		[NotNull]
		public WatchdocContext Context { get; }

		[NotNull]
		public string OemCode { get; }

		/// <summary>
		/// Stays null until the Engine getter first runs, so Dispose only disposes an engine that
		/// was actually created.
		/// </summary>
		private RazorEngine _engine = null;

		private bool disposedValue;

		[NotNull]
		private RazorEngine Engine
		{
			get
			{
				// Created on the first render and reused for every later mail sent through this
				// instance.
				if (_engine == null)
				{
					_engine = this.CreateMailEngine();
				}
				return _engine;
			}
		}

		public MailEngine([NotNull] WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));
			this.Context = context;
			// Read once at construction and passed to every render.
			this.OemCode = Oem.Code;
		}

		/// <summary>
		/// Produces a sample recipient import file: an Account/Mail header and two example rows,
		/// written for Excel in ISO-8859-1.
		/// </summary>
		public static byte[] GetRecipientCsvExample()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (StreamWriter writer = new StreamWriter(stream, Encoding.GetEncoding("ISO-8859-1")))
				{
					using (CsvStreamWriter csvWriter = new CsvStreamWriter(CsvTarget.Excel, writer, false))
					{
						csvWriter.SetHeaders(new[] { "Account", "Mail" });

						csvWriter.Start();
						csvWriter.Add("myaccount");
						csvWriter.Add("myaccount@mydomain.com");
						csvWriter.Commit();

						csvWriter.Add("doe");
						csvWriter.Add("johndoe@foobar.com");
						csvWriter.Commit();
					}
					// The StreamWriter may still hold buffered bytes after the CSV writer is
					// disposed, so it is flushed before the MemoryStream is copied out.
					writer.Flush();
					return stream.ToArray();
				}
			}
		}

		/// <summary>
		/// Builds a new provider on every access, reading files under the SiteRoot resource prefix
		/// of the assembly that holds ReportsCommunicatorHelper.
		/// </summary>
		private IDspContentProvider ContentProvider
		{
			get
			{
				return new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.Reports.SiteRoot", typeof(ReportsCommunicatorHelper).Assembly, null, null);
			}
		}

		private bool TryFindMailTemplate([NotNull] RazorTemplateLookup context, CancellationToken ct)
		{

			// Names containing UserReport map to the Reports views. Otherwise only names
			// containing Scan are offered, under the Scan views. Example: "ScanNotification" is
			// offered as ~/Views/Scan/ScanNotification.cshtml, and a name containing neither word
			// is rejected without calling Accept.
			if(context.Name.Contains("UserReport"))
			{
				return context.Accept("~/Views/Reports/" + context.Name + ".cshtml");
			}
			else
			{
				return context.Name.Contains("Scan") && context.Accept("~/Views/Scan/" + context.Name + ".cshtml");
			}
		}

		/// <summary>
		/// Opens the template path that TryFindMailTemplate accepted and returns a reader that
		/// honours any byte order mark.
		/// </summary>
		private TextReader ResolveMailTemplate([NotNull] string name, [NotNull] string viewPath, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();



			try
			{
				var meta = this.ContentProvider.GetContent(viewPath, ct);
				if (meta == null)
				{
					throw new ArgumentException("Could not find template for mail '" + name + "' under '" + viewPath + "'", nameof(name));
				}

				var content = meta.Open(ct);
				if (!content.CanRead)
				{
					throw new InvalidOperationException("The specified view template source does not appear to be readable");
				}

				return new StreamReader(content, detectEncodingFromByteOrderMarks: true);
			}
			catch (Exception e)
			{
				// Any failure, including a missing or unreadable template, is logged here and then
				// rethrown to the engine.
				if (Sioux.IsError) Sioux.Error(e.ToString());
				throw;
			}

		}

		private bool ValidateCachedMailTemplate([NotNull] string name, [NotNull] string path, DateTime timeUtc, CancellationToken ct)
		{
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(path, nameof(path));
			return true;
		}


		/// <summary>
		/// Wires the callbacks above into a new engine, renders against the RazorMailTemplate base
		/// type and imports System.Net.Mail into every template.
		/// </summary>
		private RazorEngine CreateMailEngine()
		{
			var engine = new RazorEngine
			{
				Finder = TryFindMailTemplate,
				Resolver = ResolveMailTemplate,
				Validator = ValidateCachedMailTemplate,
				TemplateTypeName = "Renvolia.Web.Templating.Razor.RazorMailTemplate",
			};

			engine.Namespaces.Add("System.Net.Mail");

			// Post-build hook
			engine.OnSourceCodeGenerated = (template, code) =>
			{
				return null;
			};

			engine.OnTemplateCompiled = (template) =>
			{
				if (Sioux.IsDebug) Sioux.Debug($"Mail template {template} compiled");
			};

			return engine;
		}

		public T GetMailModel<T>(UserModel user, string forcedRecipient = null) where T : ReportMailModelBase, new ()
		{
			IDspServerEndPoint endpoint = null;

			// Uses the first non-secure HTTP endpoint for the DSP web link; if every endpoint is
			// secure, null is passed to GetExternalUrl.
			foreach(var e in this.Context.HttpServer.EndPoints)
			{
				if (!e.Secure)
				{
					endpoint = e;
					break;
				}
			}

			// Custom logo
			bool hasCustomLogo = false;
			// HasCustomLogo is true only when the default theme names a logo path and that file
			// exists on disk.
			string customLogoPath = this.Context.ConfigNotifications.GetString("config/themes/theme[@id=\"default\"]/custom-logo-path", "");
			if(!string.IsNullOrEmpty(customLogoPath))
			{
				var fi = new FileInfo(customLogoPath);
				hasCustomLogo = fi.Exists;
			}
			// A non-empty forcedRecipient replaces the user's own address as SendTo.
			T model = new T()
			{
				User = user,
				SubjectPrefix = this.Context.Notifications.MailSubjectPrefix,
				UrlWebClient = this.Context.Notifications.UrlWebClient,
				SendTo = string.IsNullOrEmpty(forcedRecipient) ? user.Mail : forcedRecipient,
				Priority = MailPriority.Normal,
				From = this.Context.Notifications.MailFrom,
				Theme = this.Context.Notifications.GetCurrentTheme(),
				UrlDspWeb = this.Context.HttpServer.GetExternalUrl(this.Context.HttpServer.ServerName, "/dsp/", endpoint),
				AdminMail = this.Context.Notifications.MailAdmin,
				HasCustomLogo = hasCustomLogo,
				AdminPhone = this.Context.Server.AdminPhone
			};
			return model;
		}

		/// <summary>
		/// Returns null instead of throwing in these cases: domain or user is empty, the login
		/// fails or yields no e-mail address, or the login throws a non-fatal exception. Fatal
		/// errors propagate. After a successful login the result can still be null because of the
		/// group filter in GetUserModel.
		/// </summary>
		public UserModel GetUserInfos(string domain, string user, List<string> authorizedGroups = null)
		{
			if (string.IsNullOrEmpty(domain))
			{
				return null;
			}
			if (string.IsNullOrEmpty(user))
			{
				return null;
			}

			var login = Token.Create(null);
			try
			{
				var status = this.Context.Authentication.Login(login, LoginOptions.None, user, domain, null);
				if (status != true)
				{
					if (Sioux.IsWarning) Sioux.Warning("Could not find '" + domain + "/" + user + "' this user won't receive the UserReport");
					return null;
				}
				if (string.IsNullOrEmpty(login.EMail))
				{
					if (Sioux.IsWarning) Sioux.Warning("Could not find the email for '" + domain + "/" + user + "' this user won't receive the UserReport.");

					return null;
				}
			}
			catch(Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("An error occured while trying to log the user '" + domain + "/" + user + "'. Error is:", e);
				return null;
			}



			return this.GetUserModel(login, authorizedGroups);
		}

		public UserModel GetUserModel(Token token, List<string> authorizedGroups = null)
		{
			// A null group list means no filtering, but a non-null empty list rejects every user
			// because no group can match.
			if (authorizedGroups != null)
			{
				// Verifie si le user fait partie d'au moins un groupe des authorized groups
				if (!this.IsUserInGroup(token, authorizedGroups))
				{
					return null;
				}
			}

			UserModel user = new UserModel()
			{
				Domain = token.Domain,
				User = token.Name,
				Mail = token.EMail,
				FullName = token.FullName,
				NickName = token.NickName,
				Culture = token.Culture
			};


			return user;
		}

		/// <summary>
		/// Matches group names exactly, using List.Contains with the default case-sensitive string
		/// comparison.
		/// </summary>
		private bool IsUserInGroup(Token token, List<string> authorizedGroups)
		{
			foreach (var group in token.Groups)
			{
				if (authorizedGroups.Contains(group))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Steps run in a set order: addresses, subject and headers are set first, the template
		/// then renders into the same MailMessage, and only the finished message is queued. The
		/// callback is passed to the queue and is not invoked here.
		/// </summary>
		public async Task SendMailAsync<TModel>(
			TModel model,
			string mailTemplate,
			Action<MailMessage, Exception, object> callback,
			CancellationToken ct,
			List<string> forcedCopys = null,
			bool addMeInCopy = false,
			bool fromMe = false)
			where TModel : ReportMailModelBase
		{
			ct.ThrowIfCancellationRequested();
			if (Sioux.IsDebug) Sioux.Debug("Sending '" + mailTemplate +"' mail to : " + model.SendTo);

			model.SendTo = model.SendTo.Replace(';', ',');
			MailMessage mail = new MailMessage(@from: model.From, to: model.SendTo)
			{
				BodyEncoding = Encoding.UTF8
			};

			if (!string.IsNullOrEmpty(model.ReplyTo))
			{
				mail.ReplyTo = new MailAddress(model.ReplyTo);
			}

			if (fromMe)
			{
				mail.Sender = new MailAddress(model.SendTo);
			}

			if (addMeInCopy) mail.CC.Add(model.SendTo);

			if (forcedCopys != null && forcedCopys.Count > 0)
			{
				foreach (var sendTo in forcedCopys)
				{
					if (!string.IsNullOrEmpty(sendTo))
					{
						// Any copy entry containing $USER, in any case, is replaced by the main
						// recipient instead of being added as written.
						if (sendTo.ToUpper().Contains("$USER"))
						{
							mail.CC.Add(model.SendTo);
							continue;
						}
						mail.CC.Add(sendTo);
					}
				}
			}

			if (model.Attachements != null)
			{
				foreach (var attachment in model.Attachements)
				{
					mail.Attachments.Add(attachment);
				}
			}

			mail.Subject = model.SubjectPrefix + model.Subject;

			//  Expiration date
			var days = this.Context.ConfigNotifications.GetInt("expiration/days", 2);
			var hours = this.Context.ConfigNotifications.GetInt("expiration/hours", 0);
			var minutes = this.Context.ConfigNotifications.GetInt("expiration/minutes", 0);
			var expirationDate = DateTime.Now.AddDays(days).AddHours(hours).AddMinutes(minutes).ToUniversalTime().ToString("R");
			mail.Headers.Add("Expiry-Date", expirationDate);
			mail.Headers.Add("Expires", expirationDate);
			if (Sioux.IsDebug) Sioux.Debug("Launching RenderMailAsync for " + mailTemplate);
			try
			{
				var resolver = DependencyResolver.Default;
				// Rendering completes the message built above; a render error is logged and
				// rethrown, so nothing is queued.
				this.Engine.RenderMail(mailTemplate, model, resolver, mail, null, this.OemCode, ct);
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error(e.ToString());
				throw;
			}

			this.Context.Notifications.Mails.QueueMail(mail, callback, null, ct);
		}

		public static bool IsValidEmail(string email)
		{

			try
			{
				var address = new MailAddress(email);
				return address.Address == email;
			}
			catch
			{
				return false;
			}

		}




		#region IDisposable
		/// <summary>
		/// Guarded by disposedValue so repeated calls do nothing; the engine is disposed only when
		/// called with disposing true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					_engine?.Dispose();
				}

				disposedValue = true;
			}
		}


		public void Dispose()
		{
			// Ne changez pas ce code. Placez le code de nettoyage dans la méthode 'Dispose(bool disposing)'
			this.Dispose(disposing: true);
		}
		#endregion
	}
}
