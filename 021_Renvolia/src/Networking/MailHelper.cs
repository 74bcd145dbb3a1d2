using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Networking
{
	/// <summary>
	/// Static helpers. While the virtual box is on, every SendMail overload queues a copy of the
	/// mail and never contacts the SMTP server.
	/// </summary>
	public static class MailHelper
	{

		private static readonly SiouxSink Sioux = new SiouxSink("NET", "MailHelper");

		#region SendMail...

		public static string LastSendMailErrorMessage { get; private set; }

		public static DateTime LastSendMailError { get; private set; }

		/// <summary>
		/// Same signature as the first SendMail overload, so the fire-and-forget SendMailAsync
		/// overloads can run it through BeginInvoke.
		/// </summary>
		private delegate void SendMailDelegate(string from, string replyTo, string to, string subject, string body, bool html, string filePath, bool important, MailSettings smtpSettings, bool ignoreErrors, DateTime? expires);

		private static bool s_virtualBoxEnabled = false;

		/// <summary>Contient les mails en attent de retrait</summary>
		internal static Queue<MailMessage> VirtualBox { get; private set; }

		/// <summary>Activation/Désactivation de la boite aux lettres virtuelle</summary>
		internal static bool SendToVirtualBox
		{
			get { return s_virtualBoxEnabled; }
			set
			{
				s_virtualBoxEnabled = value;
				// Turning the box on always starts with an empty queue. Turning it off drops the
				// queue, along with any mail not yet read.
				VirtualBox = value ? new Queue<MailMessage>() : null;
			}
		}

		/// <summary>Vide la boite aux lettres virtuelle</summary>
		internal static void SendMailClearVirtualBox()
		{
			// The property is read once, so a toggle on another thread cannot swap the queue
			// between the null check and Clear.
			var vbox = VirtualBox;
			vbox?.Clear();
		}

		/// <summary>Attend l'arrivée d'un mail dans la boite aux lettres virtuelle</summary>
		/// <param name="timeout">Temps mamixum d'attente</param>
		/// <returns>Mail le plus ancien (ou null si aucun)</returns>
		internal static MailMessage SendMailWaitForIncoming(TimeSpan timeout)
		{
			var vbox = VirtualBox;
			if (vbox == null) return null;
			if (vbox.Count == 0)
			{
				// Waits on the queue's own monitor, which SendMail pulses after each enqueue.
				// Returns null if nothing arrives before the timeout.
				lock (vbox)
				{
					if (!Monitor.Wait(vbox, timeout))
					{ // timeout
						return null;
					}
				}
			}
			return vbox.Dequeue();
		}

		/// <summary>Send an HTML Text Mail</summary>
		/// <param name="from">Expéditeur du mail</param>
		/// <param name="replyTo">Adresse où envoyer la réponse de l'envoyeur (ou null si identique)</param>
		/// <param name="to">Destinataire du mail</param>
		/// <param name="subject">Sujet du mail</param>
		/// <param name="body">Corps du mail</param>
		/// <param name="html">If true means that the mail is HTML</param>
		/// <param name="important">True, means that the mail is flagged as important</param>
		/// <param name="smtpSettings">SMTP Connection Parameters</param>
		/// <param name="ignoreErrors">If true, no error will be thrown and the error will be logged instead</param>
		/// <param name="expires">Si non null, indique quand le mail expire.</param>
		public static void SendMail(string from, string replyTo, string to, string subject, string body, bool html, string filePath, bool important, MailSettings smtpSettings, bool ignoreErrors, DateTime? expires  = default(DateTime?))
		{
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose(string.Format("Sending mail '{0}' to {1} via {2}", subject, to, smtpSettings));
			}
			// Disposing the message also disposes its attachments, so the file named by filePath
			// is released once the send returns or throws.
			using (var message = new MailMessage(from, to))
			{
				message.Subject = subject;
				message.IsBodyHtml = html;
				message.Body = body;

				if (!String.IsNullOrEmpty(replyTo))
				{
					message.ReplyToList.Add(new MailAddress(replyTo));
				}

				if (important)
				{
					message.Priority = MailPriority.High;
				}

				if (!String.IsNullOrEmpty(filePath))
				{
					message.Attachments.Add(new Attachment(filePath));
				}

				if (expires != null)
				{
					// Format "R" always writes the time as GMT, which is why the value is
					// converted to UTC first. The same string goes into both headers.
					string exp = expires.Value.ToUniversalTime().ToString("R");
					message.Headers.Add("Expiry-Date", exp);
					message.Headers.Add("Expires", exp);
				}

				// CancellationToken.None cannot be cancelled, so the inner overload takes the
				// plain client.Send path.
				SendMail(message, smtpSettings, ignoreErrors, CancellationToken.None);
			}

			//note: destructions des ressources automatiques!
		}

		public static void SendMail(MailMessage mail, MailSettings smtpSettings, bool ignoreErrors, CancellationToken ct)
		{
			Contract.NotNull(mail, nameof(mail));
			Contract.NotNull(smtpSettings, nameof(smtpSettings));
			ct.ThrowIfCancellationRequested();

			// In test mode the mail is cloned because the caller may dispose the original right
			// after this returns, as the overload above does.
			if (s_virtualBoxEnabled)
			{
				// Enqueue and Pulse must both run under the lock that SendMailWaitForIncoming
				// waits on. Pulse wakes a single waiter.
				lock (VirtualBox)
				{
					var mailClone = CloneMessage(mail);
					VirtualBox.Enqueue(mailClone);
					Monitor.Pulse(VirtualBox);
				}
				return;
			}

			using(var client = smtpSettings.GetSmtpClient())
			{
				try
				{
					// Only a token that can actually be cancelled pays for the callback
					// registration.
					if (ct.CanBeCanceled)
					{
						SendWithCancellation(client, mail, ct);
					}
					else
					{
						client.Send(mail);
					}
				}
				catch (Exception e)
				{
					LastSendMailError = DateTime.Now;
					// This path keeps only the inner exception's message when there is one. The
					// async overload stores the full ToString instead.
					if (e.InnerException != null)
					{
						LastSendMailErrorMessage = e.InnerException.Message;
					}
					else
					{
						LastSendMailErrorMessage = e.Message;
					}
					// With ignoreErrors the failure is only logged and recorded in the
					// LastSendMailError properties, so callers must read those to notice it.
					if (ignoreErrors)
					{
						Sioux.Error(e.Message);
					}
					else
					{
						throw;
					}
				}
			} //note: destructions des ressources automatiques!
		}

		public static async Task SendMailAsync(MailMessage mail, MailSettings smtpSettings, bool ignoreErrors, CancellationToken ct)
		{
			Contract.NotNull(mail, nameof(mail));
			Contract.NotNull(smtpSettings, nameof(smtpSettings));
			ct.ThrowIfCancellationRequested();

			if (s_virtualBoxEnabled)
			{
				lock (VirtualBox)
				{
					var mailClone = CloneMessage(mail);
					VirtualBox.Enqueue(mailClone);
					Monitor.Pulse(VirtualBox);
				}
				return;
			}

			using (var client = smtpSettings.GetSmtpClient())
			{
				try
				{
					if (ct.CanBeCanceled)
					{
						await SendWithCancellationAsync(client, mail, ct);
					}
					else
					{
						await client.SendMailAsync(mail);
					}
				}
				catch (Exception e)
				{
					LastSendMailError = DateTime.Now;
					LastSendMailErrorMessage = e.ToString(); //note: inclus maintenant le innerException automatiquement
					if (ignoreErrors)
					{
						Sioux.Error(e.Message);
					}
					else
					{
						throw;
					}
				}
			} //note: destructions des ressources automatiques!
		}

		/// <summary>
		/// Cancellation works by disposing the client from the token callback to interrupt Send.
		/// The callback swallows its own errors so that Cancel does not throw them. Disposing the
		/// registration after Send stops a late cancel from touching the client.
		/// </summary>
		private static void SendWithCancellation(SmtpClient client, MailMessage mail, CancellationToken ct)
		{
			// Register on a token that is already cancelled runs the callback at once, so this
			// check avoids disposing the client before Send starts.
			ct.ThrowIfCancellationRequested();

			using(ct.Register((s) =>
			{
				try
				{
					((SmtpClient) s).Dispose();
				}
				catch (Exception)
				{
					// ignore
				}
			}, client))
			{
				client.Send(mail);

			}
		}

		private static async Task SendWithCancellationAsync(SmtpClient client, MailMessage mail, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			using (ct.Register((s) =>
			{
				try
				{
					((SmtpClient) s).Dispose();
				}
				catch (Exception)
				{
					// ignore
				}
			}, client))
			{
				await client.SendMailAsync(mail).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Addresses and headers are copied. Alternate views are the same instances as in the
		/// original. Attachments are buffered into new streams, so the clone does not depend on the
		/// original's attachments.
		/// </summary>
		public static MailMessage CloneMessage(MailMessage mail)
		{
			var msg = new MailMessage
			{
				From = mail.From,
				DeliveryNotificationOptions = mail.DeliveryNotificationOptions,
				Priority = mail.Priority,
				HeadersEncoding = mail.HeadersEncoding,
				Subject = mail.Subject,
				SubjectEncoding = mail.SubjectEncoding,
				Body = mail.Body,
				BodyEncoding = mail.BodyEncoding,
				BodyTransferEncoding = mail.BodyTransferEncoding,
				IsBodyHtml = mail.IsBodyHtml,
			};
			foreach (var addr in mail.To)
			{
				msg.To.Add(addr);
			}
			foreach (var addr in mail.ReplyToList)
			{
				msg.ReplyToList.Add(addr);
			}
			foreach (var addr in mail.CC)
			{
				msg.CC.Add(addr);
			}
			foreach (var addr in mail.Bcc)
			{
				msg.Bcc.Add(addr);
			}
			// NameValueCollection.Get joins the values of a repeated key with commas, and Set
			// stores that joined string as a single value.
			foreach (var key in mail.Headers.AllKeys)
			{
				msg.Headers.Set(key, mail.Headers.Get(key));
			}
			foreach (var view in mail.AlternateViews)
			{
				msg.AlternateViews.Add(view);
			}
			foreach (var att in mail.Attachments)
			{
				msg.Attachments.Add(CloneAttachment(att));
			}

			return msg;
		}

		/// <summary>
		/// Copies from the source stream's current position to its end into memory and leaves the
		/// source stream at its end.
		/// </summary>
		public static Attachment CloneAttachment(Attachment att)
		{
			var ms = new MemoryStream();
			att.ContentStream.CopyTo(ms);
			// Rewound so the attachment is read from its start when the mail is sent.
			ms.Position = 0;
			var clone = new Attachment(ms, att.ContentType)
			{
				Name = att.Name,
				NameEncoding = att.NameEncoding,
				ContentId = att.ContentId,
				TransferEncoding = att.TransferEncoding,
			};
			return clone;
		}

		public static string EncodeMailAddress(string address)
		{
			return address;
		}

		#region Asynchronous

		/// <summary>Send an HTML Text Mail in Asynchronous Mode</summary>
		/// <param name="from">Expéditeur du mail</param>
		/// <param name="to">Destinataire du mail</param>
		/// <param name="replyTo">Adresse où envoyer la réponse de l'envoyeur (ou null si identique)</param>
		/// <param name="subject">Sujet du mail</param>
		/// <param name="body">Corps du mail</param>
		/// <param name="html">If true means that the mail is HTML</param>
		/// <param name="important">True, means that the mail is flagged as important</param>
		/// <param name="smtpSettings">SMTP Connection Parameters</param>
		public static void SendMailAsync(string from, string replyTo, string to, string subject, string body, bool html, bool important, MailSettings smtpSettings)
		{
			// Runs SendMail on a thread-pool thread with ignoreErrors true, no attachment and no
			// expiry. Failures only reach the log and the LastSendMailError properties.
			var async = new SendMailDelegate(SendMail);
			async.BeginInvoke(from, replyTo, to, subject, body, html, null, important, smtpSettings, true, null, null, null);
			//note: automatic cleanup, no need to call async.EndInvoke !
		}

		/// <summary>Send an HTML Text Mail in Asynchronous Mode</summary>
		/// <param name="from">Expéditeur du mail</param>
		/// <param name="to">Destinataire du mail</param>
		/// <param name="replyTo">Adresse où envoyer la réponse de l'envoyeur (ou null si identique)</param>
		/// <param name="subject">Sujet du mail</param>
		/// <param name="body">Corps du mail</param>
		/// <param name="html">If true means that the mail is HTML</param>
		/// <param name="important">True, means that the mail is flagged as important</param>
		/// <param name="smtpSettings">SMTP Connection Parameters</param>
		public static void SendMailAsync(string from, string replyTo, string to, string subject, string body, bool html, string filePath, bool important, MailSettings smtpSettings)
		{
			var async = new SendMailDelegate(SendMail);
			async.BeginInvoke(from, replyTo, to, subject, body, html, filePath, important, smtpSettings, true, null, null, null);
			//note: automatic cleanup, no need to call async.EndInvoke !
		}

		#endregion

		#endregion

	}
}
