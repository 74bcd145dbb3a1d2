/*
 * Holds SMTP connection settings and turns them into a configured SmtpClient, with factories that
 * parse an optional port suffix or take credentials.
 */
using System;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using System.Net;
using System.Net.Mail;

namespace Renvolia.Networking
{
	[System.Diagnostics.DebuggerDisplay("SmtpServer={SmtpServer}, Login={Login}")]
	public sealed class MailSettings
	{
		public const int DefaultPort = 25;
		public const int DefaultSslPort = 465;

		public string SmtpServer { get; set; }

		public int SmtpPort { get; set; }

		public string Login { get; set; }

		public string Password { get; set; }

		public bool UseSsl { get; set; }

		public bool NeedsLogin { get { return !String.IsNullOrEmpty(Login); } }

		public TimeSpan BackOffMinDelay { get; set; } = TimeSpan.FromMilliseconds(50);

		public TimeSpan BackOffMaxDelay { get; set; } = TimeSpan.FromSeconds(2);

		public SmtpClient GetSmtpClient()
		{
			// A positive SmtpPort wins; otherwise the port follows UseSsl, so SmtpPort 0 with
			// UseSsl true connects on 465 and with UseSsl false on 25.
			var client = new SmtpClient(this.SmtpServer, this.SmtpPort > 0 ? this.SmtpPort : (this.UseSsl ? DefaultSslPort : DefaultPort));
			// Credentials are attached only when Login is non-empty; Password is passed as is.
			if (this.NeedsLogin)
			{
				client.Credentials = new NetworkCredential(this.Login, this.Password);
			}
			if (this.UseSsl)
			{ // enable Ssl mode!
				client.EnableSsl = true;
			}

			return client;
		}

		public static MailSettings Create(string smtpServer)
		{
			Contract.NotNullOrEmpty(smtpServer, nameof(smtpServer));
			var port = 0;
			// "host:587" becomes server "host" and port 587; a non-numeric suffix leaves port 0,
			// so the default port applies, and a leading colon is not split.
			if (smtpServer.IndexOf(':') > 0)
			{
				var tmp = smtpServer.Split(':');
				smtpServer = tmp.First();
				int.TryParse(tmp.Last(), out port);
			}

			return new MailSettings
			{
				SmtpServer = smtpServer,
				SmtpPort = port
			};
		}

		/// <summary>
		/// SmtpPort stays 0 here, so GetSmtpClient picks the default port.
		/// </summary>
		public static MailSettings Create(string smtpServer, string login, string password)
		{
			Contract.NotNullOrEmpty(smtpServer, nameof(smtpServer));

			return new MailSettings
			{
				SmtpServer = smtpServer,
				Login = login,
				Password = password
			};
		}

	}
}
