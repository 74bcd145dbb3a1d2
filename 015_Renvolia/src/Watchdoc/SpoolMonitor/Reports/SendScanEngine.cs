/*
 * Sends scan results by e-mail through a MailEngine that this object creates on demand, owns and
 * disposes. The profile-based overload resolves the user from a token and picks recipients from
 * the scan profile destination. It can swap the body for a localized template, applies keywords to
 * the body, subject and attachment names, and passes everything to the overload that fills a
 * ScanMailModel. The token-and-message overload and the simple UserModel overload send with a
 * fixed subject. Every send ends in MailEngine.SendMailAsync with the "ScanMail" template and
 * returns its task.
 */
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.Reports.Models;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using NodaTime;
using Renvolia.Authentication;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;

namespace Renvolia.Watchdoc.SpoolMonitor.Reports
{
	public class SendScanEngine : IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "SendScanEngine");

		public WatchdocContext Context { get; }
		/// <summary>
		/// Created on first access and cached, so all sends share one engine; once disposed, any
		/// access throws, which makes every public method here fail.
		/// </summary>
		public MailEngine MailEngine
		{
			get
			{
				if (m_disposed)
					throw new ObjectDisposedException("SendScanEngine");
				return m_mailEngine ?? (m_mailEngine = new MailEngine(this.Context));
			}
		}

		public SendScanEngine(WatchdocContext context)
		{
			this.Context = context;
		}

		public Task SendScanNotification(Token token, string message, List<Attachment> scans, Action<MailMessage, Exception, object> callback, string culture, CancellationToken ct)
		{
			var userModel = this.MailEngine.GetUserModel(token);
			if (userModel == null)
			{
				// The failure is logged only when error logging is enabled, but it is always
				// thrown.
				if (Sioux.IsError)
				{
					Sioux.Error("Unexpected error: Failed to retrieve user from token [Domain[" + token.Domain + "] Account[" + token.Account + "] Email[" + token.EMail + "]]");
				}
				throw new Exception("Unexpected error: Failed to retrieve user from token [Domain["+token.Domain+"] Account["+token.Account+"] Email["+token.EMail+"]]");
			}

			return SendScanNotification(userModel, message, scans, callback, culture, ct);
		}

		public Task SendScanNotification(string queueId, Token token, SelectedScanProfileDestination profileDestination, List<Attachment> scans, List<string> uris, Action<MailMessage, Exception, object> callback, string culture, CancellationToken ct, int? fileNb = null, int? nbFiles = null)
		{
			//1st, get the user model from the token
			var userModel = this.MailEngine.GetUserModel(token);
			if (userModel == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Unexpected error: Failed to retrieve user from token [Domain[" + token.Domain + "] Account[" + token.Account + "] Email[" + token.EMail + "]]");
				}
				throw new Exception("Unexpected error: Failed to retrieve user from token [Domain["+token.Domain+"] Account["+token.Account+"] Email["+token.EMail+"]]");
			}

			// Checked before any field of Mail is read below.
			if (profileDestination.Mail == null)
			{
				Sioux.Error("Could not send Scan. Mail informations are missing.");
				throw new Exception("Unexpected error, failed to retrieve mail informations");
			}

			// MyMail uses the user model's address. Otherwise any ToMails entry containing "$USER"
			// in any case is replaced entirely by the token's e-mail. A null ToMails gives a null
			// list, and the send overload then leaves SendTo unset.
			var sendTo = (profileDestination.SelectedDestinationType == DestinationType.MyMail) 
							? new List<string>() { userModel.Mail } 
							: profileDestination.Mail.ToMails?.ToList(r => r.ToString().ToUpper().Contains("$USER") ? token.EMail : r.ToString());
			var message = (string) profileDestination.Mail.BodyMessage;
			var subject = (string) profileDestination.Mail.MailObject;
			// Appended only when both are given: fileNb 2 and nbFiles 5 add "(2 / 5)" with no
			// leading space.
			if (nbFiles != null && fileNb != null) subject += $"({fileNb} / {nbFiles})";

			//If the body message match a key in the scan profile email templates, replace the mail body with
			var userFullName = userModel.User;
			var userName = userFullName;
			var indexOfAntislachs = userFullName.IndexOf('\\');
			if (indexOfAntislachs != -1)
			{
				userName = userFullName.Substring(indexOfAntislachs + 1);
			}
			else
			{
				indexOfAntislachs = userFullName.IndexOf('/');
				if (indexOfAntislachs != -1)
				{
					userName = userFullName.Substring(indexOfAntislachs + 1);
				}
			}

			userName = userName.Trim();
			
			// A null culture falls back to the application's default culture.
			var languagePack = WmlMessages.GetResolver("service").GetLanguagePack(culture ?? WmlMessages.CurrentApplication.DefaultCulture, false);
			var isKey = false;
			// A body without spaces is tried as a template key with CR/LF trimmed, so
			// "Welcome\r\n" looks up "notifications/mails/scan/Welcome/body". The "-1" default
			// marks a miss and keeps the original text. A hit sets isKey, which the send overload
			// receives as isHtml.
			if (!message.Contains(" "))
			{
				var trimmedKey = message.Trim('\n', '\r');

				var key = "notifications/mails/scan/" + trimmedKey + "/body";

				var body = languagePack.GetMessage(key, "-1");
				if (body != "-1")
				{
					message = body;
					isKey = true;
				}
			}
			// Keywords are applied after the template swap, so template text can carry keywords
			// too.
			message = ScanFileSender.ApplyKeywords(message, queueId, token);
			subject = ScanFileSender.ApplyKeywords(subject, queueId, token);

			if (scans != null)
			{
				foreach (var scan in scans)
				{
					// Attachment names are changed in place on the caller's list.
					scan.Name = ScanFileSender.ApplyKeywords(scan.Name, queueId, token);
				}	
			}
			

			// A null CopyMails becomes an empty copy list.
			return SendScanNotification(userModel, message, isKey, subject, sendTo, profileDestination.Mail.CopyMails?.ToList(m => (string)m) ?? new List<string>(), (bool)profileDestination.Mail.AddMeInCopy, (bool)profileDestination.Mail.FromMe, scans, uris, callback, ct);
		}

		public Task SendScanNotification(UserModel user, string message, bool isHtml, string subject, List<string> recipients, List<string> copys, bool addMeInCopy, bool fromMe, List<Attachment> scans, List<string> fileUris, Action<MailMessage, Exception, object> callback, CancellationToken ct)
		{
			var model = this.MailEngine.GetMailModel<ScanMailModel>(user);
			model.Subject = subject;
			model.Message = message;
			model.IsHtml = isHtml;
			model.Attachements = scans;

			// Recipients are comma-joined; a null or empty list leaves SendTo as GetMailModel set
			// it.
			if (recipients != null && recipients.Count > 0) model.SendTo = string.Join(",", recipients);
			model.FileUris = fileUris;

			model.LinkText = "Télécharger le fichier";

			// fromMe both sets the sender address here and is passed on to SendMailAsync.
			if (fromMe)
			{
				model.From = user.Mail;
			}

			return this.MailEngine.SendMailAsync(model, "ScanMail", callback, ct, copys, addMeInCopy, fromMe);
		}

		public Task SendScanNotification(UserModel user, string message, List<Attachment> scans, Action<MailMessage, Exception, object> callback, string culuture, CancellationToken ct)
		{
			var model = this.MailEngine.GetMailModel<ScanMailModel>(user);
			// Fixed subject; no recipients, copies or HTML flag are set, so the values from
			// GetMailModel are kept.
			model.Subject = "Voici votre scan!";
			model.Message = message;
			model.Attachements = scans;

			return this.MailEngine.SendMailAsync(model, "ScanMail", callback, ct);
		}

		public UserModel GetUserModel(string domain, string user, List<string> authorizedGroups)
		{
			return this.MailEngine.GetUserInfos(domain, user, authorizedGroups);
		}

		#region IDisposable Members

		private bool m_disposed;
		private MailEngine m_mailEngine;

		/// <summary>
		/// Repeated calls are harmless: the engine is disposed and cleared only once, and the flag
		/// makes later MailEngine access throw.
		/// </summary>
		public void Dispose()
		{
			if (!m_disposed)
			{
				// actual cleanup
				if (m_mailEngine != null)
				{
					m_mailEngine.Dispose();
					m_mailEngine = null;
				}
			}
			m_disposed = true;
		}

		#endregion
	}
}
