/*
 * Command-line and setup-window tool that renders per-user print reports on a SQL Server Reporting
 * Services server, mails them, and deploys report definitions to that server. Main either opens
 * the WrsSetup window or parses the arguments into the static Options parser, which several
 * helpers below read directly, so Options must be assigned before they run. EXTRACTREPORTS goes
 * through StartRapport. It logs in to the server behind Proxy61 and reads its SMTP and
 * statistics-database settings, then probes Reporting Services and SQL. It then builds a recipient
 * table from SQL, a CSV file, a single user or the server's role filters, and renders, saves,
 * mails and stamps each row. UPLOAD goes through UploadRapport, which checks a license file,
 * creates the report folder and data source, runs a SQL script and uploads each .rdl after
 * patching it. The shared NS manager binds the awd prefix used by the XPath queries over server
 * replies.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Linq;
using System.Xml;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using Renvolia.Tools;
using Renvolia.Watchdoc.Licensing;
using Renvolia.Watchdoc.Crystal;
using Renvolia.Licensing;
using Renvolia.Diagnostics;
using log4net;
using wrsTools.ReportService;
using System.Web.Services.Protocols;
using System.Net.Mail;
using Renvolia.Authentication;
using Renvolia.Web;
using System.Data.OleDb;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Security.Principal;
using Renvolia.Serialization.Json;


namespace wrsTools
{
	/// <summary>
	/// All logic is static; the state shared between calls is Options, NS, the logger and
	/// oemVersion, and none of it is reset between commands.
	/// </summary>
	internal class Program
	{
		public const string DefaultConfigPath = @"c:\program files\renvolia\watchdoc\data\config.xml";
		/// <summary>
		/// Path relative to the current working directory, not to the executable; UploadRapport
		/// reads it as UTF-16 (Encoding.Unicode) and splits it into batches on GO lines.
		/// </summary>
		public const string SqlScriptFile = @".\sql\Mssql_Wrstools.sql";
		/// <summary>Object name used to connect to the Watchdoc Remoting host</summary>
		public static readonly string DefaultRemotingObjectName = "Watchdoc";
		/// <summary>Program version</summary>
		public static string m_version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

		/// <summary>Default port used for the remoting interface</summary>
		public static readonly int DefaultRemotingPort = 5744;
		/// <summary>
		/// Logger named after Program; it has no output until XmlConfigurator.Configure in Main has
		/// loaded the configuration.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(Program));


		/// <summary>
		/// Namespace URI that the static constructor binds to the awd prefix; server replies must
		/// use it for awd: XPath steps to match.
		/// </summary>
		private const string N = "http://www.renvolia.com/XML/Watchdoc/1.1";
		/// <summary>
		/// One manager for the whole process, filled once in the static constructor and passed to
		/// SelectNodes, SelectSingleNode and KTL.GetTag wherever an XPath uses awd:. Unprefixed
		/// steps such as config or filter in those same paths still match only elements that have
		/// no namespace.
		/// </summary>
		public static readonly XmlNamespaceManager NS = new XmlNamespaceManager(new NameTable());
		/// <summary>Options</summary>
		public static RenvoliaToolOptionParser Options;
		/// <summary>User Agent</summary>
		public static readonly string UserAgent = "WRSTOOLS/" + KTL.GetAssemblyFileVersion(typeof(Program)).ToString();
		/// <summary>
		/// Read from the appSettings key Oemversion; the null-conditional chain falls back to the
		/// default brand text when the section or key is missing. Main and UploadRapport compare it
		/// with a second brand string to change log and message text.
		/// </summary>
		public static string oemVersion = System.Configuration.ConfigurationManager.AppSettings?.Get("Oemversion")?.ToString() ?? "Renvolia";

		/// <summary>
		/// Runs before any static member is first used, so NS already holds the awd prefix when
		/// Main or a helper queries XML.
		/// </summary>
		static Program()
		{
			NS.AddNamespace("awd", N);
		}

		/// <summary>
		/// Windows Forms needs a single-threaded apartment for the setup window and for the message
		/// boxes and dialogs shown by UploadRapport and ShowDialog.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			// Stays true unless a bare command word is found, in which case the tool runs headless
			// instead of opening the setup window.
			bool isNoCommand = true;
			if (args != null)
			{
				for (int i = 0, m = args.Length; i < m; i++)
				{
					string line = args[i];
					// The two tests are equal only when the argument starts with neither '/' nor
					// '-', so only bare words such as extractreports or upload can switch off the
					// window; prefixed switches like /go are ignored by this scan.
					if (line.StartsWith("/") == line.StartsWith("-"))
					{
						// Upper-casing makes the command word case-insensitive: upload, Upload and
						// UPLOAD all match.
						line = line.ToUpper();
						switch (line)
						{
							case "EXTRACTREPORTS":
								isNoCommand = false;
								break;
							case "UPLOAD":
								isNoCommand = false;
								break;
						}
					}
				}
			}

			// Relative to the current working directory, so running the tool from another folder
			// creates Logs there.
			string dirPath = @".\Logs";
			if (!Directory.Exists(dirPath)) { Directory.CreateDirectory(dirPath); }
			string message = null;
			if (oemVersion == "Galdabex") { message = "Galdabex Print RS "; }
			else { message = "WRS "; }

			// Must run before the first log call below; it loads the log4net settings from the
			// application configuration file.
			log4net.Config.XmlConfigurator.Configure();

			// No command word: the setup window runs on this thread until it is closed, after
			// which control falls through to the ENTER prompt at the end.
			if (isNoCommand)
			{
				log.Info("-====New SESSION [" + Environment.UserDomainName + "\\" + Environment.UserName + "] using " + message + m_version + "  with guid ====-");
				Application.EnableVisualStyles();
				Application.DoEvents();
				Application.Run(new WrsSetup());

			}


			else
			{
				// Options is assigned only on this branch; StartRapport, EnvoiMail, CheckDbTable,
				// SetDateonSQL and GetTagListFromWatchdoc all read it.
				Options = new RenvoliaToolOptionParser(args);

				//Check options
				if (Options.Values == 0)
				{
					// No positional value means there is no command to run; the exit code marks
					// the failure and the ENTER prompt still follows.
					Environment.ExitCode = -1;
				}
				else
				{
					// The first positional value selects the command; invariant upper-casing
					// avoids culture-specific casing rules.
					string CheckCmd = Options.GetValue(0).ToUpperInvariant();


					log.Info("-====New SESSION [" + Environment.UserDomainName + "\\" + Environment.UserName + "] using " + message + m_version + "  with the command [" + CheckCmd + "]====-");


					try
					{

						switch (CheckCmd)
						{
							// Returning here leaves Main before the ENTER prompt, so an
							// EXTRACTREPORTS run that does not throw exits without waiting for
							// input.
							case "EXTRACTREPORTS": StartRapport(); return;
							case "UPLOAD":

								// These defaults apply when a switch is absent; the three values
								// reach UploadRapport as the print-server host, its maintenance
								// password and its port.
								string server = Options.GetParamAsString("wdserver", "localhost");
								string password = Options.GetParamAsString("wdpassword", "change");
								int port = Options.GetParamAsInt("wdport", DefaultRemotingPort);

								string rsServer = Options.GetParamAsString("rsserver", "localhost");
								string rsInstance = Options.GetParamAsString("rsinstance", "SQL2012");
								string rsLogin = Options.GetParamAsString("rslogin");
								string rsPassword = Options.GetParamAsString("rspassword");;

								string reportsPath = Options.GetParamAsString("reportpath", @".\reports");
								string wrsPath = Options.GetParamAsString("wrslicenceName");
								string wrsLicense = Options.GetParamAsString("wrslicenceKey");
								bool forced = Options.GetParamAsBool("forced", true);
								// Called with isgui false, so UploadRapport prints its banner,
								// waits for a key and returns without uploading; the wrslicenceKey
								// value is passed in the license-file-path position.
								UploadRapport(server, password, port, rsServer, rsInstance, rsLogin, rsPassword, reportsPath, wrsLicense, false, forced, language: "UK English");
								return;

							// HELP returns before the prompt with the failure exit code.
							case "HELP":
								Environment.ExitCode = -1;
								return;
							// An unknown command sets the failure code and falls through to the
							// ENTER prompt.
							default:
								Environment.ExitCode = -1;
								break;

						}

					}
					catch (Exception x)
					{

						// Any exception escaping a command lands here, including mail failures
						// rethrown by EnvoiMail in the middle of a batch; the command and the full
						// command line are logged at Fatal level.
						log.Fatal("An error occured while executing command " + CheckCmd);
						log.Fatal("Command Line: " + Environment.CommandLine);

						// An InvalidOperationException prints only its message; any other type
						// prints the full exception text with its stack trace.
						if (x is System.InvalidOperationException)
							Console.Error.WriteLine(x.Message);
						else
							Console.Error.WriteLine(x.ToString());

						Environment.ExitCode = -1;
					}
				}

			}
			// Reached after the setup window closes, after an empty or unknown command and after a
			// caught failure; it blocks until a line is read from standard input.
			Console.WriteLine("[PRESS ENTER TO EXIT]");
			Console.ReadLine();
		}

		public static string ComputeServerUri(string server, int port = 0)
		{
			// server can be any combination of host name, IP and url

			if (port == 0) port = DefaultRemotingPort;

			Uri result;

			if (Uri.TryCreate(server, UriKind.Absolute, out result))
			{ // this is a valid url
				// For the https server endpoint the port in the URL is discarded; the result
				// always uses the port argument, or the default when it was 0.
				if (result.Scheme == "https" && result.LocalPath == "/watchdoc/server")
				{ // https://server/watchdoc/server => tcp://server:port/Watchdoc
					return "tcp://" + result.Host + ":" + port.ToString() + "/" + DefaultRemotingObjectName;
				}

				// A tcp URI keeps its own host and port through Authority and only gets the object
				// name as its path, so the port argument is not used here.
				if (result.Scheme == "tcp" && (result.LocalPath == "/" || result.LocalPath == "/ServerProxy"))
				{ // tcp://server/ => tcp://server/Watchdoc
					// tcp://server/ServerProxy => tcp://server/Watchdoc
					return "tcp://" + result.Authority + "/" + DefaultRemotingObjectName;
				}
				// Any other absolute URI, including a tcp URI that already names some other path,
				// is returned as Uri normalised it.
				return result.AbsoluteUri;
			}
			else
			{ // not a valid url, assume a simple hostname or ip

				// Text that is not an absolute URI is split at its last colon: the part after it
				// becomes the port and the rest the host, so a value ending in :6000 connects on
				// 6000; a non-numeric suffix makes Convert.ToInt32 throw FormatException.
				int p = server.LastIndexOf(':');
				if (p >= 0)
				{
					port = Convert.ToInt32(server.Substring(p + 1));
					server = server.Substring(0, p);
				}
				return String.Format(@"tcp://{0}:{1}/{2}", server, port, DefaultRemotingObjectName);

			}
		}




		/// <summary>
		/// Sends one report mail. With isPDF the file at pj is attached under a fixed body;
		/// otherwise pj must be an MHTML file whose HTML section becomes the body through
		/// MhtToBody. The subject depends on the m6 option and on direction, where ALL selects the
		/// summary subject. Send failures are logged and rethrown.
		/// </summary>
		private static void EnvoiMail(string smtpAddress, string emailTo, string pj, string direction, string emailFrom, string emailReply, int smtpPort, string smtpLogin, string smtpPassword, bool isSmtpSsl, bool isPDF = false)
		{
			//create the mail message
			using (SmtpClient smtp = new SmtpClient())
			{
				// Explicit credentials are set only when a login is given; otherwise the client's
				// default credential settings apply.
				if (!String.IsNullOrWhiteSpace(smtpLogin))
				{
					smtp.UseDefaultCredentials = false;
					smtp.Credentials = new NetworkCredential(smtpLogin, smtpPassword);
				}
				smtp.Port = smtpPort;
				smtp.Host = smtpAddress;
				if (isSmtpSsl)
				{
					smtp.EnableSsl = isSmtpSsl;
				}

				using (System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage())
				{
					mail.From = new MailAddress(emailFrom);
					mail.ReplyToList.Add(new MailAddress(emailReply));

					// MailAddressCollection.Add accepts a comma-separated list, so a;b becomes a,b
					// and both recipients are added.
					if (emailTo.Contains(";")) emailTo = emailTo.Replace(";", ",");
					mail.To.Add(emailTo);

					// direction carries the row's login or role name; with m6 a role row gets the
					// per-department alert subject and the ALL row gets the summary subject.
					if (Options.ParamIsDefined("m6") && direction != "ALL")
					{ mail.Subject = "Alerte consommation couleur [" + direction + "]"; }
					else if (Options.ParamIsDefined("m6") && direction == "ALL")
					{ mail.Subject = "Synthese des alertes couleur VELROREX"; }
					else { mail.Subject = "Rapport d'impression"; }

					if (isPDF)
					{
						mail.Body = "Veuillez trouver ci joint le rapport d'impression.";
						mail.Attachments.Add(new Attachment(pj));
					}
					else
					{
						// The HTML body and its embedded images travel as an alternate view with
						// linked resources rather than as an attachment.
						mail.IsBodyHtml = true;
						AlternateView alternateView = MhtToBody(pj);
						mail.AlternateViews.Add(alternateView);
					}

					//now attempt to send the mail message out
					try
					{
						smtp.Send(mail);
						log.Info("Mail to " + emailTo + " has been send");
					}
					catch (Exception exc)
					{
						log.Error("Failed to send email '" + mail.Subject + "' to " + emailTo + ": " + exc.Message);
						Console.Error.WriteLine("Failed to send email '" + mail.Subject + "' to " + emailTo + ": " + exc.Message);
						// Rethrown after logging; StartRapport has no try around its EnvoiMail
						// calls, so the loop stops and later rows are neither mailed nor stamped.
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Mails the administrator an HTML status table for the three prerequisites. A key present
		/// in statusserver (sql, rs or wd) marks that row KO and puts the key's value in the
		/// details cell; an absent key shows OK with an empty cell. The placeholders are plain text
		/// replacements and none is a substring of another, so their order does not matter.
		/// </summary>
		private static void sendStatusMail(string smtpAddress, string emailTo, string emailFrom, string emailReply, int smtpPort, string smtpLogin, string smtpPassword, bool isSmtpSsl, string wdAdminName, bool iscritical, Dictionary<string, string> statusserver)
		{
			//create the mail message
			string hmlMessage = @"
Bonjour @Name,<br>
<br>
Le logiciel d'envoi de mail sur l'activité d'impression (WRSTOOLS) <b>a rencontré une anomalie bloquante.</b><br>
<br>Il a été lancé le @date sur le serveur @server et necessite la verification des composants suivants : <br><br>
<table border=""1"">
   <tr>
	<th>Pré requis</th>
	<th>Etat</th>
	<th>Détails</th>
   </tr>
  <tr>
	<td>SQL</td>
	<td>@sql</td>
	<td>@reasonsql</td>
  </tr>
  <tr>
	<td>Reporting Service</td>
	<td>@rs</td>
	<td>@reasonrs</td>
  </tr>
  <tr>
	<td>Watchdoc</td>
	<td>@wd</td>
	<td>@reasonwd</td>
  </tr>
</table>
<br>
<br>
Cordialement,
<br>
<br>
WrsTools";


			string customizedHml = hmlMessage.Replace("@Name", wdAdminName);

			customizedHml = customizedHml.Replace("@sql", statusserver.ContainsKey("sql") ? " <b><font color='red'>KO</b></font> " : " OK ");
			customizedHml = customizedHml.Replace("@rs", statusserver.ContainsKey("rs") ? " <b><font color='red'>KO</b></font> " : " OK ");
			customizedHml = customizedHml.Replace("@wd", statusserver.ContainsKey("wd") ? " <b><font color='red'>KO</b></font> " : " OK ");


			customizedHml = customizedHml.Replace("@reasonsql", statusserver.ContainsKey("sql") ? " " + statusserver["sql"] + " " : "");
			customizedHml = customizedHml.Replace("@reasonrs", statusserver.ContainsKey("rs") ? " " + statusserver["rs"] + " " : "");
			customizedHml = customizedHml.Replace("@reasonwd", statusserver.ContainsKey("wd") ? " " + statusserver["wd"] + " " : "");

			// DateTime.Now.ToString() uses the current culture's default format, so the date text
			// follows the machine's regional settings.
			customizedHml = customizedHml.Replace("@date", DateTime.Now.ToString());
			customizedHml = customizedHml.Replace("@server", Environment.MachineName);

			using (SmtpClient smtp = new SmtpClient())
			{
				if (!String.IsNullOrWhiteSpace(smtpLogin))
				{
					smtp.UseDefaultCredentials = false;
					smtp.Credentials = new NetworkCredential(smtpLogin, smtpPassword);
				}
				smtp.Port = smtpPort;
				smtp.Host = smtpAddress;
				if (isSmtpSsl)
				{
					smtp.EnableSsl = isSmtpSsl;
				}

				// StartRapport always passes iscritical true, so from there the subject starts
				// with the anomaly prefix.
				string subjecttitle = iscritical ? "ANOMALIE DETECTEE  : " : "INFORMATION : ";

				using (System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage())
				{
					mail.From = new MailAddress(emailFrom);
					mail.ReplyToList.Add(new MailAddress(emailReply));

					// Unlike EnvoiMail, semicolons are not converted here, so the admin address
					// must be a single address or a comma-separated list.
					mail.To.Add(emailTo);
					mail.Subject = subjecttitle + " Logiciel de gestion d'envoi des rapports d'impression";
					mail.IsBodyHtml = true;
					mail.Body = customizedHml;

					//now attempt to send the mail message out
					try
					{
						smtp.Send(mail);
						log.Info("Mail to " + emailTo + " has been send");
					}
					catch (Exception exc)
					{
						log.Error("Failed to send email '" + mail.Subject + "' to " + emailTo + ": " + exc.Message);
						Console.Error.WriteLine("Failed to send email '" + mail.Subject + "' to " + emailTo + ": " + exc.Message);
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Reads a CSV file through the Jet text driver: the folder is the data source and the file
		/// name is the table, so SELECT * FROM [name.csv] returns every row. HDR=Yes makes the
		/// first line the column names. StartRapport reads the columns by position, so the file's
		/// first column must hold the mail and the second the login.
		/// </summary>
		public static DataTable GetTagListFromCsv(string path, bool isFirstRowHeader)
		{
			string header = isFirstRowHeader ? "Yes" : "No";
			string pathOnly = Path.GetDirectoryName(path);
			string fileName = Path.GetFileName(path);

			string sql = @"SELECT * FROM [" + fileName + "]";

			using (OleDbConnection connection = new OleDbConnection(
					  @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + pathOnly + ";Extended Properties=\"Text;HDR=" + header + "\""))
			using (OleDbCommand command = new OleDbCommand(sql, connection))
			using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
			{
				DataTable dataTable = new DataTable();
				// Locale controls string comparison and sorting inside the returned table and
				// follows the current culture.
				dataTable.Locale = CultureInfo.CurrentCulture;
				adapter.Fill(dataTable);
				return dataTable;
			}
		}

		/// <summary>
		/// Runs myCommand and loads its rows into a new DataTable, opening the connection if needed
		/// and leaving it open for the caller's later updates. Unless notInsertUsers is true, it
		/// first runs InsertNewUser to add recent document users missing from the user table; db
		/// picks that command's text, and only the exact value users selects the alternate one.
		/// </summary>
		public static DataTable GetTagListFromSQL(SqlConnection connection, string myCommand, string db = null, bool notInsertUsers = false)
		{
			if (!notInsertUsers)
			{ // Insert New Users if there are in documents table
				using (SqlCommand commandInsertUser = InsertNewUser(connection, db))
				{
					if (connection.State != ConnectionState.Open)
					{
						connection.Open();
					}
					commandInsertUser.ExecuteNonQuery();
				}
			}

			using (SqlCommand myCommandSql = new SqlCommand(myCommand, connection))
			{
				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}

				DataTable dt = new DataTable();
				using (var reader = myCommandSql.ExecuteReader())
				{
					dt.Load(reader);
				}
				// The column order of the result comes from the query; StartRapport expects the
				// mail first and the login second.
				return dt;
			}
		}

		/// <summary>
		/// Returns true when the user table exists in the connected database, checked through
		/// INFORMATION_SCHEMA. The table is wbeusers, or Users with the oldDB option. Opening
		/// happens outside the try, so a connection failure propagates, while a failing query is
		/// logged and yields false.
		/// </summary>
		public static bool CheckDbTable(SqlConnection connection)
		{
			bool tableFind = false;
			string db = "wbeusers";
			if (Options.ParamIsDefined("oldDB")) { db = "Users"; }

			if (connection.State != ConnectionState.Open)
			{
				connection.Open();
			}
			try
			{
				SqlCommand myChecktable = new SqlCommand("select case when exists((select * from [INFORMATION_SCHEMA].[TABLES] where TABLE_NAME = '" + db + "')) then 1 else 0 end", connection);
				// The CASE expression yields an int, so the unboxing cast to int holds; 1 means
				// the table exists.
				tableFind = (int)myChecktable.ExecuteScalar() == 1 ? true : false;
				return tableFind;
			}
			catch (Exception e)
			{
				log.Error("Probleme d'acces à la base : " + e.Message);
				return tableFind;
			}
		}

		/// <summary>
		/// Builds the recipient table from the server's role filters. Outside m6, each filter whose
		/// id starts with ROLE_ and whose contact mail is set becomes a row. With m6, only roles
		/// whose quota account has fallen below 20% of its reset value qualify, and on Fridays, or
		/// with forcereportall, an extra ALL row addressed to the payment mailbox is appended.
		/// </summary>
		public static DataTable GetTagListFromWatchdoc(Proxy61 proxy, string sessionId)
		{
			string xmlRolesFilters = proxy.AdminFilterList(sessionId);

			XmlDocument Rolefilters = new XmlDocument();
			Rolefilters.LoadXml(xmlRolesFilters);

			string xmlPMVList = proxy.AdminPMVListCodes(sessionId);
			XmlDocument PMVList = new XmlDocument();
			PMVList.LoadXml(xmlPMVList);
			Dictionary<string, string> dictionaryPMV = new Dictionary<string, string>();


			XmlDocument account_rules = new XmlDocument();
			// The notifications configuration fetched here is used at the end, for the
			// mail-payment recipient of the ALL row.
			string xmlnotification = proxy.AdminServiceGetConfig(sessionId, "notifications");
			XmlDocument xmlnotificationDocument = new XmlDocument();
			xmlnotificationDocument.LoadXml(xmlnotification);




			if (Options.ParamIsDefined("m6"))
			{
				// Each account-code condition yields a "filter,type" pair: the filter id and the
				// id of the account rule that holds its reset value.
				List<string> Listvalue = (from XmlNode node in PMVList.SelectNodes("//awd:crystal/awd:account-codes/awd:account-code/groups/conditions/condition", NS) select KTL.GetAttribute(node, "filter", null) + "," + KTL.GetAttribute(node, "type", null)).Where(id => id != null).ToList();



				foreach (string id in Listvalue)
				{
					if (id.Contains(","))
					{
						// Fetches the accounts and account rules attached to the filter; the reply
						// is reloaded into the same account_rules document on every pass.
						string SelectedPMV = proxy.AdminPMVListAccounts(sessionId, "$WATCHDOC", id.Split(',')[0], null, null, null, 0, 1000, null);
						account_rules.LoadXml(SelectedPMV);
						// reset-value comes from the rule whose id equals the condition's type;
						// the first account's value is the current balance, with the reset value
						// passed as its fallback.
						string value = KTL.GetAttribute(account_rules.SelectSingleNode("awd:crystal/awd:account-rules/awd:account-rule[@id=\"" + id.Split(',')[1].ToString() + "\"]", NS), "reset-value", null);

						string current = KTL.GetAttribute(account_rules.SelectSingleNode("awd:crystal/awd:accounts/awd:account", NS), "value", value);

						int accountrulesid = KTL.GetAttributeInt(account_rules.SelectSingleNode("awd:crystal/awd:accounts/awd:account", NS), "id");

						double ratio = Convert.ToDouble(current) / Convert.ToDouble(value);
						if (ratio < 0.2)
						{ // Send alert if account rule balance is lower than 20%
							// Stored as "accountId,resetValue" keyed by filter id and split apart
							// again when the role row is built; a second condition for the same
							// filter id makes Add throw ArgumentException, which leaves the
							// method.
							dictionaryPMV.Add(id.Split(',')[0], Convert.ToString(accountrulesid) + "," + value);
							log.Info("The filter : " + id.Split(',')[0].ToString() + " has been selected because it is lower than 20 % : " + current + "p/" + value + "p (" + Convert.ToDouble(ratio).ToString("#0.##%") + ")");
						}
						else
						{ log.Info("The filter : " + id.Split(',')[0].ToString() + " hasn't been selected because it is upper than 20 % : " + current + "p/" + value + "p (" + Convert.ToDouble(ratio).ToString("#0.##%") + ")"); }

					}
				}
			}

			// The column order is a contract: StartRapport reads index 0 as the mail, 1 as the
			// login, 2 as the account id and 4 as the reset value.
			System.Data.DataTable dt = new System.Data.DataTable();
			System.Data.DataColumn dc;

		
			dc = new System.Data.DataColumn();
			dc.DataType = System.Type.GetType("System.String");
			dc.ColumnName = "mail";

			dt.Columns.Add(dc);

			dc = new System.Data.DataColumn();
			dc.DataType = System.Type.GetType("System.String");
			dc.ColumnName = "role";

			dt.Columns.Add(dc);

			dc = new System.Data.DataColumn();
			dc.DataType = System.Type.GetType("System.Int32");
			dc.ColumnName = "roleId";

			dt.Columns.Add(dc);

			dc = new System.Data.DataColumn();
			dc.DataType = System.Type.GetType("System.String");
			dc.ColumnName = "level";

			dt.Columns.Add(dc);

			dc = new System.Data.DataColumn();
			dc.DataType = System.Type.GetType("System.Double");
			dc.ColumnName = "reload";


			dt.Columns.Add(dc);
			int numbertotal = 0;
			int numberrole = 0;

			// Search only Roles and if the PMV is
			// defined for this role
			foreach (var roleFilterId in (from XmlNode node in Rolefilters.SelectNodes("awd:crystal/awd:filters/awd:filter", NS) select KTL.GetAttribute(node, "id", null)).Where(id => id != null && (dictionaryPMV.ContainsKey(id) || !Options.ParamIsDefined("m6")) && id.StartsWith("ROLE_")).ToList())
			{
				// Only ids starting with ROLE_ reach this body, and with m6 only those present in
				// dictionaryPMV; numbertotal counts them all, while numberrole counts the rows
				// actually added.
				numbertotal++;
				try
				{
					// A failure for one role, such as an unreadable reply, is written to standard
					// error and the loop moves on to the next role.
					string xmlDir = proxy.AdminFilterGetInfo(sessionId, roleFilterId);
					XmlDocument dirInfo = new XmlDocument();
					dirInfo.LoadXml(xmlDir);
					XmlNode userNode = dirInfo.SelectSingleNode("/awd:crystal/filter", NS);
					// A role without contact-mail is skipped, because that address is what
					// StartRapport uses as the recipient.
					if (!String.IsNullOrEmpty(KTL.GetTag(userNode, "contact-mail", null)))
					{
						DataRow row = dt.NewRow();
						row["role"] = KTL.GetTag(userNode, "filter-name", "test");
						log.Debug("insert name: " + KTL.GetTag(userNode, "filter-name", "test") + " ");
						row["mail"] = KTL.GetTag(userNode, "contact-mail", "tes@test.com");
						log.Debug("insert mail: " + KTL.GetTag(userNode, "contact-mail", "test") + " ");
						log.Info("The filter " + KTL.GetTag(userNode, "filter-name", "N/A") + " has been added ");
						row["level"] = KTL.GetTag(userNode, "filter-description", "");

						if (Options.ParamIsDefined("m6"))
						{
							// The dictionary value is split back into the account id for roleId
							// and the reset value for reload; outside m6 both columns stay DBNull.
							row["roleId"] = Convert.ToInt32(dictionaryPMV.FirstOrDefault(x => x.Key == roleFilterId).Value.Split(',')[0]);
							row["reload"] = Convert.ToDouble(dictionaryPMV.FirstOrDefault(x => x.Key == roleFilterId).Value.Split(',')[1]);
						}
						log.Debug("insert level : " + KTL.GetTag(userNode, "filter-description", "") + " ");
						dt.Rows.Add(row);
						numberrole++;
					}
					else { log.Info("The filter " + KTL.GetTag(userNode, "filter-name", "N/A") + " has not been added because the MAIL field in Watchdoc is empty"); }
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("[ERROR] Failed to find role :" + roleFilterId + " : " + e.Message);
				}

			}

			log.Info("[" + numberrole + "]/[" + numbertotal + "] roles has recorded to create report");

			XmlNode notificationNode = xmlnotificationDocument.SelectSingleNode("/awd:crystal/config/notifications/config", NS);
			if (Options.ParamIsDefined("m6"))
			{ // Server Quotas
				// The ALL row needs a mail-payment address and a Friday, unless forcereportall
				// overrides both checks.
				if ((!String.IsNullOrEmpty(KTL.GetTag(notificationNode, "mail-payment")) && DateTime.Now.DayOfWeek == DayOfWeek.Friday) || Options.ParamIsDefined("forcereportall"))
				{
					log.Info("We are friday morning, report ALL department will be send !");

					DataRow row = dt.NewRow();
					row["role"] = "ALL";
					log.Debug("insert name: ALL ");
					row["mail"] = KTL.GetTag(notificationNode, "mail-payment");
					log.Debug("insert mail: " + KTL.GetTag(notificationNode, "mail-payment") + " ");
					dt.Rows.Add(row);
					log.Info("The filter ALL has been added ");
					// The row is already in the table, so setting level after Rows.Add still
					// updates it; roleId and reload stay DBNull because StartRapport handles the
					// ALL row without reading them.
					row["level"] = 1;
					numberrole++;
				}

				else
				{
					if (DateTime.Now.DayOfWeek != DayOfWeek.Friday) { log.Info("The report for ALL QUOTA will be send only friday morning"); }
					if (String.IsNullOrEmpty(KTL.GetTag(notificationNode, "mail-payment"))) { log.Info("The filter ALL has not been added because the MAIL field [Quotas Recepients is empty in notification configuration] in Watchdoc is empty"); }
				}
			}

			return dt;
		}

		/// <summary>
		/// Returns a server session id. It first tries NTLM as the current Windows user and keeps
		/// that session only if it is valid and administrative. Otherwise it logs in with the form
		/// method as root in the $MAINTENANCE domain using maintenancePassword. Errors are printed,
		/// and "-1" is returned when that second login throws; callers treat "0" and "-1" as
		/// failure.
		/// </summary>
		public static string LoginToServerAsRoot(Proxy61 proxy, string maintenancePassword)
		{
			//Login with the current Windows account
			string user = WindowsIdentity.GetCurrent().Name;
			try
			{
				// DOMAIN\name is reduced to name, because the login call receives the account name
				// alone.
				if (user.IndexOf('\\') > -1) user = user.Split('\\')[1];
				string sessionId = proxy.Login("$admin", "NTLM", user, null, null, null, null, null, "127.0.0.1", UserAgent, null);

				bool isAdmin = proxy.CheckTokenIsAdmin(sessionId);
				// An NTLM session that is valid but not administrative is not returned; execution
				// continues with the maintenance login.
				if (Program.isValidSessionId(sessionId) & isAdmin != false)
				{
					return sessionId;
				}
			}
			catch (System.Net.Sockets.SocketException)
			{
				Console.WriteLine("Failed to establish connection with the server at '{0}'.", proxy.ServerURI);
			}
			catch (System.Security.SecurityException)
			{
				Console.WriteLine("Invalid Login or Password for server at {0}", proxy.ServerURI);
			}
			catch (Exception e) when (!Renvolia.Tools.ExceptionExtensions.IsFatalError(e))
			{
				// The filter lets errors that IsFatalError reports as fatal propagate; any other
				// error is printed and the maintenance login is tried next.
				Console.WriteLine("Connection problem with the server at '{0}' :\r\n{1}", proxy.ServerURI, e.ToString());
			}

			//Login as root/local:$MAINTENANCE
			try
			{
				// The maintenance token is returned without the validity and admin checks that
				// were applied to the NTLM session.
				return proxy.Login("$admin", "FORM", "root", "$MAINTENANCE", maintenancePassword, null, null, null, "127.0.0.1", UserAgent, null);
			}
			catch (System.Net.Sockets.SocketException)
			{
				Console.WriteLine("Failed to establish connection with the server at '{0}'.", proxy.ServerURI);
				return "-1";
			}
			catch (System.Security.SecurityException)
			{
				Console.WriteLine("Invalid Login or Password for server at {0}", proxy.ServerURI);
				return "-1";
			}
			catch (Exception e) when (!Renvolia.Tools.ExceptionExtensions.IsFatalError(e))
			{
				Console.WriteLine("Connection problem with the server at '{0}' :\r\n{1}", proxy.ServerURI, e.ToString());
				return "-1";
			}
		}


		/// <summary>
		/// Converts a saved MHTML file into an HTML AlternateView. The text before the first blank
		/// line is the MIME header block. Its folded lines are joined and each header parsed;
		/// Content-Type and MIME-Version must both be present or the dictionary indexer throws
		/// KeyNotFoundException. Section 0 becomes the HTML body and each later section a
		/// LinkedResource, so images referenced by cid: in the HTML display inline.
		/// </summary>
		public static AlternateView MhtToBody(string pj)
		{
			//Extract Mht to Body
			string fileMht = File.ReadAllText(pj);
			// A file with no blank line gives -1 here, and Substring then throws
			// ArgumentOutOfRangeException.
			int headersEnd = fileMht.IndexOf("\r\n\r\n");
			// CRs are dropped first so that a newline followed by a tab, which marks a folded
			// header line, can be joined with a space into one header.
			string mimeHeaders = fileMht.Substring(0, headersEnd).Replace("\r", "").Replace("\n\t", " ");
			string mimeBody = fileMht.Substring(headersEnd + 4);
			// Lines the parser rejects are dropped; ToDictionary throws if the same header name
			// appears twice, compared without case.
			var headers = mimeHeaders.Split("\n".ToCharArray())
				.Select(header =>
				{
					if (HttpParser.ParseHeader(header, out string name, out string value))
					{ // we need to parse manually
						return new HttpHeader(name, value);
					}
					return null;
				})
				.Where(header => header != null)
				.ToDictionary(header => header.Name, header => header, StringComparer.OrdinalIgnoreCase);
			HttpHeader contentType = headers["Content-Type"];
			HttpHeader mimeVersion = headers["MIME-Version"];
			// The body is re-encoded as UTF-8 bytes for the multipart parser; the text itself was
			// read with File.ReadAllText's encoding detection.
			HttpMimeMultipartMessage msg = new HttpMimeMultipartMessage(Encoding.UTF8.GetBytes(mimeBody), contentType, mimeVersion);
			AlternateView alternate = AlternateView.CreateAlternateViewFromString(Encoding.UTF8.GetString(msg.GetSectionBody(0)), Encoding.UTF8, "text/html");
			for (int i = 1; i < msg.Count; i++)
			{
				byte[] part = msg.GetSectionBody(i);
				String partId = msg.GetSectionContentId(i);
				String partType = msg.GetSectionContentType(i);
				var resource = new LinkedResource(new MemoryStream(part), partType);
				// Content-ID values carry angle brackets, but LinkedResource.ContentId must be the
				// bare id for cid: links in the HTML to resolve.
				resource.ContentId = partId.Replace("<", "").Replace(">", "");
				alternate.LinkedResources.Add(resource);
			}
			return alternate;
		}

		public static void SetDateonSQL(SqlConnection connection, string user, string mail = "")
		{
			string myCommandText = @"update users SET dateLastreport= GETDATE() WHERE Login=@USER";
			if (Options.ParamIsDefined("m6")) { myCommandText = @"if (select COUNT(*) from pmvreport where rPMVID = @USER and rValue<=0) > 0 BEGIN update pmvreport set rDATELOCKED=getdate(), rISLOCKED=1 FROM pmvreport where rPMVID = @USER END ELSE BEGIN update pmvreport set rDATELOW=getdate(), set rISLOW=1 FROM pmvreport  where rPMVID = @USER END"; }
			else if (Options.ParamIsDefined("users") && mail.Contains("@")) { myCommandText = @"update wbeusers SET usrdateLastreport= GETDATE(), usrMail=@MAIL WHERE usrLogin=@USER"; }
			else if (Options.ParamIsDefined("users")) { myCommandText = @"update wbeusers SET usrdateLastreport= GETDATE() WHERE usrLogin=@USER"; }
			// oldDB maps to the older schema: wbeusers is replaced first, then every usr is
			// removed, so wbeusers SET usrdateLastreport becomes Users SET dateLastreport; the
			// capital U in Users is untouched because Replace is case-sensitive.
			if (Options.ParamIsDefined("oldDB")) { myCommandText = myCommandText.Replace("wbeusers", "Users").Replace("usr", ""); }

			using (SqlCommand myUpdate = new SqlCommand(myCommandText, connection))
			{
				myUpdate.CommandTimeout = 300;
				myUpdate.Parameters.Add("@USER", SqlDbType.NVarChar).Value = user;
				// @MAIL is added only when the address contains @, the same condition under which
				// the users statement references it.
				if (mail.Contains("@")) { myUpdate.Parameters.Add("@MAIL", SqlDbType.NVarChar).Value = mail; }

				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}
				try
				{
					myUpdate.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					log.Error("[Step 4/4] Error to set date on SQL users tables : " + e.Message);
				}
			}
		}

		public static void SetDateonSQLcustom(SqlConnection connection, int user, double reset)
		{
			// For an existing row, the flag updates compare the stored rValue with the current
			// pmvvalue (NULL counts as 1) before rValue is overwritten, so their order matters,
			// and today's date is written when the account crosses zero or the relevant date is
			// still empty. A new row is inserted, filled from pmv and given today's low or locked
			// date, which makes the following Checkifsend return true.
			string myCommandText = @"UPDATE PMV set pmvNEXTRESET = cast(DATEADD(d, 1, EOMONTH(getdate())) as datetime) + cast('12:00:00' as datetime) where pmvmode='SUB'
DELETE from pmvreport where rDATELOCKED < DATEADD(mm, DATEDIFF(mm,0,getdate()),0) or rDATELOW < DATEADD(mm, DATEDIFF(mm,0,getdate()),0)
IF (select COUNT(*) from pmvreport where rPMVID = @USER) > 0
BEGIN
update pmvreport set rDATELOCKED = getdate(),rISLOCKED=0,rISLOW=0,rDATELOW = null FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID and rValue>0 and isnull(pmvvalue,1)<=0
update pmvreport set rISLOCKED=1,rISLOW=0,rDATELOW = null FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID and rValue<=0 and isnull(pmvvalue,1)<=0

update pmvreport set rDATELOCKED = null, rISLOCKED=0, rISLOW=1 FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID and isnull(pmvvalue,1)>0 and isnull(rValue,1)>0
update pmvreport set rDATELOW= getdate(), rDATELOCKED = null, rISLOCKED=0, rISLOW=1 FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID and isnull(pmvvalue,1)>0 and isnull(rValue,1)<0 and isnull(pmvvalue,1) > 0

update pmvreport set rValue= isnull(pmvvalue,1) FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID
update pmvreport set rDATELOW = getdate() FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID and rDATELOW is null and rISLOCKED=0 and isnull(pmvvalue,1) > 0
update pmvreport set rDATELOCKED = getdate() FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID and rDATELOCKED is null and rISLOCKED=0 and isnull(pmvvalue,1)<=0
END
else
BEGIN
insert into pmvreport (rPMVID) values  (@USER)
update pmvreport set rValue= isnull(pmvvalue,1), rPMVFULLNAME=pmvFULLNAME, rRESETVALUE=@RESET,RDATELOW = getdate(),rISLOW=1 FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID and isnull(pmvvalue,1)>0
update pmvreport set rValue= isnull(pmvvalue,1), rPMVFULLNAME=pmvFULLNAME, rRESETVALUE=@RESET,RDATELOCKED = getdate(),rISLOCKED=0 FROM pmvreport, pmv WHERE rPMVID=@USER and rPMVID = pmvID and isnull(pmvvalue,1)<=0
END";


			using (SqlCommand myUpdate = new SqlCommand(myCommandText, connection))
			{
				myUpdate.CommandTimeout = 300;
				// BigInt parameter fed from the int account id; @RESET is read only by the
				// statements that fill a newly inserted row.
				myUpdate.Parameters.Add("@USER", SqlDbType.BigInt).Value = user;
				myUpdate.Parameters.Add("@RESET", SqlDbType.Float).Value = reset;

				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}
				try
				{
					myUpdate.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					// Errors are logged and the run continues; Checkifsend then sees whatever
					// state the table already held.
					log.Error("VELROREX request failed [SetDateonSQLcustom] to update pmv status __ stack : " + e.Message);
				}
			}
		}
		/// <summary>
		/// Runs on the first day of a month or with forceresetpmv: negative SUB balances are set to
		/// 0, and pmvNEXTRESET of SUB accounts is moved to five minutes from now.
		/// </summary>
		public static void SetCustomReset(SqlConnection connection)
		{
			string myCommandText = @"UPDATE PMV set pmvvalue=0 where pmvvalue <0 and pmvmode='SUB'
UPDATE PMV set pmvNEXTRESET = dateadd(MINUTE,5,getdate()) where pmvmode='SUB'";

			using (SqlCommand myUpdate = new SqlCommand(myCommandText, connection))
			{
				myUpdate.CommandTimeout = 300;


				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}
				try
				{
					myUpdate.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					log.Error("VELROREX request failed [SetCustomReset] to reset pmv __ stack : " + e.Message);
				}
			}
		}

		/// <summary>
		/// Deletes every PMV row whose mode is ADD; StartRapport calls it at the end of each m6
		/// run, after mailing.
		/// </summary>
		public static void SetUserReset(SqlConnection connection)
		{
			string myCommandText = @"DELETE FROM PMV where pmvmode='ADD'";

			using (SqlCommand myUpdate = new SqlCommand(myCommandText, connection))
			{
				myUpdate.CommandTimeout = 300;


				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}
				try
				{
					myUpdate.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					log.Error("VELROREX request failed [SetUserReset] to reset pmv __ stack : " + e.Message);
				}
			}
		}

		/// <summary>
		/// Returns true when the account's relevant pmvreport date is today: the low date when
		/// pmvValue (NULL counts as 1) is positive, else the locked date. CONVERT style 120 cut to
		/// CHAR(10) gives yyyy-mm-dd, which is compared with today in the same format. Because
		/// SetDateonSQLcustom writes today's date only for a new row or a state change, an account
		/// alerted on an earlier day returns false.
		/// </summary>
		public static bool Checkifsend(SqlConnection connection, int user)
		{
			string datesend = "";

			String myCheckCommandText = @"IF ((select isnull(pmvValue,1) from pmv where pmvID = @USER) > 0)
BEGIN
Select max(CONVERT(CHAR(10),rDATELOW, 120)) as lastdatesend from pmvreport where rPMVID=@USER
END
ELSE
BEGIN
Select max(CONVERT(CHAR(10),rDATELOCKED, 120)) as lastdatesend from pmvreport where rPMVID=@USER
END";

			using (SqlCommand myCheck = new SqlCommand(myCheckCommandText, connection))
			{
				string datereturn = "KO";
				myCheck.CommandTimeout = 300;
				myCheck.Parameters.Add("@USER", SqlDbType.BigInt).Value = user;

				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}

				DataTable dt = new DataTable();
				using (var reader = myCheck.ExecuteReader())
				{
					dt.Load(reader);
				}

				// MAX returns a single row; a NULL maximum gives empty text, which counts as not
				// to send.
				foreach (DataRow row in dt.Rows)
				{
					datesend = row.ItemArray[0].ToString();

					if (!string.IsNullOrEmpty(datesend))
					{
						if (datesend == DateTime.Today.ToString("yyyy-MM-dd"))
						{
							datereturn = "First Time :" + datesend;
							log.Debug("Check if the report has been already send for :" + user + " statut : " + datereturn);
							return true;
						}
					}
					else { datereturn = "Already sent"; log.Debug("Check if the report has been already send for :" + user + " statut : " + datereturn); }

				}
				return false;
			}


		}


		/// <summary>
		/// Builds, but neither runs nor disposes, the command that inserts users who appear in
		/// documents during the last two months but are missing from the user table;
		/// GetTagListFromSQL executes and disposes it.
		/// </summary>
		public static SqlCommand InsertNewUser(SqlConnection cnx, string db = null)
		{
			SqlCommand cmd = cnx.CreateCommand();
			if (db == "users")
			{
				cmd.CommandText = @"INSERT INTO dbo.[users] (usrLogin, usrDisplayName, [usrCode], usrManager)
				SELECT D.docUSER,max(D.fn),max(D.code),(select max(w.usrManager) from dbo.[users] w where w.usrCode COLLATE French_CI_AI = max(D.code))
				from (select docUSER as docUSER,max(docFULLNAME) as fn,max(docCODE) as code from  where docDATEOPERATION > DATEADD(m,-2,GETDATE()) group by docUSER) as D LEFT join dbo.[users] u on u.usrLogin COLLATE French_CI_AI = docUSER
				where usrLogin is null
				group by docUSER";
			}
			else
			{
				// Each new login gets the highest full name and code from its documents, and the
				// manager of any existing user with the same code; COLLATE French_CI_AI compares
				// without case or accents, so a login already present with different case or
				// accents is not inserted again.
				cmd.CommandText = @"INSERT INTO dbo.[wbeusers] (usrLogin, usrDisplayName, [usrCode], usrManager)
				SELECT D.docUSER,max(D.fn),max(D.code),(select max(w.usrManager) from dbo.[wbeusers] w where w.usrCode COLLATE French_CI_AI = max(D.code))
				from (select docUSER as docUSER,max(docFULLNAME) as fn,max(docCODE) as code from documents where docDATEOPERATION > DATEADD(m,-2,GETDATE()) group by docUSER) as D LEFT join dbo.[wbeusers] u on u.usrLogin COLLATE French_CI_AI = docUSER
				where usrLogin is null
				group by docUSER";
			}

			return cmd;
		}

		public static SqlCommand CheckAssets(SqlConnection cnx)
		{
			SqlCommand cmd = cnx.CreateCommand();
			cmd.CommandText = @"";

			return cmd;
		}


		/// <summary>
		/// Looks up a login in the server's user directory and returns its mail attribute, or null
		/// when the reply is not valid XML; the login is trimmed and lower-cased first.
		/// StartRapport checks the result with IsValidEmail.
		/// </summary>
		public static string SearchMail(string login, Proxy61 proxy)
		{
			//Search Mail on Watchdoc server

			login = login.Trim().ToLowerInvariant();

			string MailRequest = proxy.AdminDirectoryUserExist("0", "", login, null);
			XmlDocument xmlMailRequest = new XmlDocument();
			try
			{
				xmlMailRequest.LoadXml(MailRequest);
			}
			catch (XmlException ex)
			{
				Console.Error.WriteLine("Error to search login : " + login + " in watchdoc directory " + ex.Message);
				log.Error("Error to search login : " + login + " in watchdoc directory " + ex.Message);
				return null;
			}
			string findmail = KTL.GetTag(xmlMailRequest, NS, "/awd:crystal/awd:search/awd:user/@mail", null);

			return findmail;
		}


		/// <summary>
		/// Runs the EXTRACTREPORTS command in three stages. It first checks the prerequisites: the
		/// server login and its notification settings, the Reporting Services endpoint and, for
		/// SQL-based sources, the statistics database, recording each failure in Statusserver. When
		/// all pass, it builds the recipient table and, per row, renders the report, writes it
		/// under lastreports, mails it and stamps the user in SQL. Any failed prerequisite instead
		/// sends the administrator a status mail listing the KO items.
		/// </summary>
		public static void StartRapport()
		{
			#region Options
			string server = Options.GetParamAsString("wdserver", "localhost");
			string password = Options.GetParamAsString("wdpassword", "changeme");
			int port = Options.GetParamAsInt("wdport", DefaultRemotingPort);


			bool isHttps = Options.ParamIsDefined("https");
			string rsReportName = Options.GetParamAsString("rsreportname", "");
			// Relative to the working directory; each report file in it is overwritten by the next
			// run for the same login.
			string pathLastReports = @".\lastreports";

			bool importUsers = Options.ParamIsDefined("importusers");

			System.IO.Directory.CreateDirectory(pathLastReports);
			// Used only as the Reporting Services folder name in report paths, not as a mail
			// address.
			string smtpReplyMail = "Watchdoc for Reporting Service";
			string smtp = null;
			int smtpPort = 25;
			string smtpLogin = null;
			string smtpPassword = null;
			bool smptssl = false;
			string smtpFrom = null;
			bool isReady = true;
			bool checksql = true;
			bool SendmailReport = true;
			string wdAdminmail = null;
			string wdAdminName = "Administrator";

			#endregion



			// The keys sql, rs and wd record failed prerequisites, and sendStatusMail turns each
			// present key into a KO row; each key is added at most once per run, since Add would
			// throw on a duplicate.
			Dictionary<string, string> Statusserver = new Dictionary<string, string>();

			// is Watchdoc OK ?
			var proxy = new Proxy61 { ServerURI = ComputeServerUri(server, port) };
			string sessionId = LoginToServerAsRoot(proxy, password);

			// LoginToServerAsRoot signals failure with "-1"; SendmailReport false also skips the
			// SQL probe and the whole mailing stage.
			if (sessionId == "0" || sessionId == "-1")
			{
				Console.WriteLine("Connexion error with watchdoc");
				log.Error("Connexion error with watchdoc");
				Statusserver.Add("wd", "Connexion error with watchdoc server :" + server);
				SendmailReport = false;
			}
			else
			{
				log.Info("We are connected to Watchdoc. We looking something about notifications and smtp");
				string xmlnotification = proxy.AdminServiceGetConfig(sessionId, "notifications");
				XmlDocument xmlnotificationDocument = new XmlDocument();
				xmlnotificationDocument.LoadXml(xmlnotification);
				XmlNode notificationNode = xmlnotificationDocument.SelectSingleNode("/awd:crystal/awd:server", NS);
				// Command-line admin-name and admin-mail take precedence over the server's
				// notification settings.
				wdAdminName = Options.GetParamAsString("admin-name", KTL.GetTag(notificationNode, "admin-name", "Administrator"));
				wdAdminmail = Options.GetParamAsString("admin-mail", KTL.GetTag(notificationNode, "admin-mail"));
				XmlNode notificationNodeconf = xmlnotificationDocument.SelectSingleNode("/awd:crystal/config/notifications/config", NS);
				bool emailSending = KTL.GetTagBool(notificationNodeconf, "mail-enabled", false);
				// With server mail disabled, the method returns at once, before the Reporting
				// Services and SQL checks and without sending a status mail.
				if (emailSending == false)
				{
					Console.WriteLine("Failed to extract notification from Watchdoc server. Please Setup it.");
					log.Error("Failed to extract notification from Watchdoc server. Please Setup it.");
					return;
				}

				if (KTL.GetTagBool(notificationNodeconf, "mail-enabled", false) || Options.ParamIsDefined("smtp"))
				{
					// A loopback SMTP host in the server settings refers to the server itself, so
					// it is replaced with the server name this tool connected to.
					string serversmtp = KTL.GetTag(notificationNodeconf, "smtp-server");
					if (string.Compare(serversmtp, "localhost", true) == 0
						 || string.Compare(serversmtp, "127.0.0.1", true) == 0)
						serversmtp = server;
					// Each SMTP value can be overridden on the command line (smtp, smtpport,
					// smtplogin, smtppassword, smtpssl, smtpfrom); credentials are read only when
					// the server has SMTP authentication enabled or smtplogin is given.
					smtp = Options.GetParamAsString("smtp", serversmtp);
					smtpPort = Options.GetParamAsInt("smtpport", KTL.GetTagInt(notificationNodeconf, "smtp-port", 25));
					if (KTL.GetTagBool(notificationNodeconf, "smtp-auth-enabled", false) || Options.ParamIsDefined("smtplogin"))
					{
						smtpLogin = Options.GetParamAsString("smtplogin", KTL.GetTag(notificationNodeconf, "smtp-login"));
						smtpPassword = Options.GetParamAsString("smtppassword", KTL.GetTag(notificationNodeconf, "smtp-password"));
					}
					smptssl = Options.GetParamAsBool("smtpssl", KTL.GetTagBool(notificationNodeconf, "smtp-ssl", false));
					smtpFrom = Options.GetParamAsString("smtpfrom", KTL.GetTag(notificationNodeconf, "mail-from"));
					string serevr = KTL.GetTag(notificationNodeconf, "smtp-server");

					log.Info(string.Format("Ready to send mail : smtpfrom {0}, login{1}, ssl {2}, smtp port {3}, smtp server {4}", smtpFrom, smtpLogin, smptssl, smtpPort, smtp));
				}
				else
				{
					log.Error("To send mail, please set the SMTP on Watchdoc or write /smtp /smtplogin /smtppassword on your command line.");
					Console.WriteLine("To send mail, Please set the SMTP on Watchdoc or write /smtp /smtplogin /smtppassword on your command line.");
				}
			}

			string rsLogin = "admin";
			string rsPassword = "12345";

			// Is Reporting Service Server is OK
			wrsTools.ReportExecution.ReportExecutionService _serverRenderProxy = new wrsTools.ReportExecution.ReportExecutionService();
			_serverRenderProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;

			_serverRenderProxy.Url = @"http://reportserver.example/Reportserver_SQL2012/ReportExecution2005.asmx";

			string _url = "";
			if (Options.GetParamAsString("rsserver", "localhost").StartsWith("http")) { _url = Options.GetParamAsString("rsserver", "localhost"); }
			else
			{
				string _protocol = "http://";
				if (isHttps) { _protocol = "https://"; };
				_url = _protocol +
					(Options.ParamIsDefined("rsserver") ? Options.GetParamAsString("rsserver") : "localhost") +
					"/reportserver" +
					(Options.ParamIsDefined("rsinstance") ? "_" + Options.GetParamAsString("rsinstance") : "") +
					"/ReportExecution2005.asmx";
			}



			// urlexists below probes this URL with the rslogin credentials; a failure records rs
			// and blocks mailing, but the SQL check still runs, so the status mail can report
			// both.
			_serverRenderProxy.Url = _url;

			// Check URL

			if (!urlexists(_url, Options.GetParamAsString("rslogin"), Options.GetParamAsString("rspassword")))
			{
				log.Error("Please check your Reporting Service url : " + _url + ". Don't forget to add /rsinstance if exists");
				Console.WriteLine("Please check your Reporting Service url: " + _url + ". Don't forget to add /rsinstance if exists");
				Statusserver.Add("rs", "Please check your Reporting Service url: " + _url + ". Don't forget to add /rsinstance if exists");
				isReady = false;
			}

			log.Info("connecting to " + _url + "...");


			// Without rslogin, the proxy keeps the Windows credentials of the running account set
			// above; with it, NTLM credentials are registered for this exact URL.
			if (Options.ParamIsDefined("rslogin"))
			{
				_serverRenderProxy.UseDefaultCredentials = false;
				_serverRenderProxy.PreAuthenticate = true;
				NetworkCredential networkCred = new NetworkCredential(Options.GetParamAsString("rslogin", rsLogin), Options.GetParamAsString("rspassword", rsPassword));

				CredentialCache credCache = new CredentialCache();
				credCache.Add(new Uri(_url), "NTLM", networkCred);

				_serverRenderProxy.Credentials = credCache;
			}



			log.Info("connected to " + _url + "...");
			SqlConnection con = null;
			// Default database name, replaced from the server's stats configuration when a
			// SQL-based source is used.
			string db = "watchdocstats";

			//Get Config Stats
			if (Options.ParamIsDefined("sql") || Options.ParamIsDefined("sqlfilter") || Options.ParamIsDefined("users") || Options.ParamIsDefined("user") || Options.ParamIsDefined("m6"))
			{

				// The SQL settings come from the server's stats configuration, so they are read
				// only when the login succeeded and one of sql, sqlfilter, users, user or m6 is
				// given.
				if (SendmailReport)
				{

					string xmlstats = proxy.AdminServiceGetConfig(sessionId, "stats");
					XmlDocument xmlstatsDocument = new XmlDocument();
					xmlstatsDocument.LoadXml(xmlstats);
					string SqlLogin = "sa";
					string SqlPassword = "<sql-password>";
					string SqlServer = "localhost";

					XmlNode statsNode = xmlstatsDocument.SelectSingleNode("/awd:crystal/config/stats", NS);
					// With replication enabled, the remote SQL target is used; otherwise the local
					// statistics database settings apply.
					if (KTL.GetTagBool(statsNode, "export/replication-enabled", false))
					{
						SqlServer = KTL.GetTag(statsNode, "export/replication/remotesql/server", "localhost");
						SqlLogin = KTL.GetTag(statsNode, "export/replication/remotesql/login", "localhost");
						SqlPassword = KTL.GetTag(statsNode, "export/replication/remotesql/password", "localhost");
						db = KTL.GetTag(statsNode, "export/replication/remotesql/database", "localhost");
					}
					else
					{
						SqlServer = KTL.GetTag(statsNode, "stats-config/statssql/server", "localhost");
						SqlLogin = KTL.GetTag(statsNode, "stats-config/statssql/login", "localhost");
						SqlPassword = KTL.GetTag(statsNode, "stats-config/statssql/password", "localhost");
						db = KTL.GetTag(statsNode, "stats-config/statssql/database", "localhost");
					}

					if (Options.ParamIsDefined("sqlpassword")) { SqlPassword = Options.GetParamAsString("sqlpassword", SqlPassword); }
					// sqlsso connects with Windows integrated security and does not use the SQL
					// login or password.
					if (Options.ParamIsDefined("sqlsso"))
					{
						con = new SqlConnection(@"server=" + SqlServer + "; Integrated Security=True;database=" + db + "; connection timeout=300");
						// Reading one row from documents proves both the connection and the
						// presence of the statistics table; any error marks sql as KO.
						string mySelectQuery = "select top 1 docID from documents";
						string user = WindowsIdentity.GetCurrent().Name;
						if (user.IndexOf('\\') > -1) user = user.Split('\\')[1];
						log.Info("Trying to connect on  " + db + " with sql sso  " + user + " on server " + SqlServer);
						using (SqlCommand myCommand = new SqlCommand(mySelectQuery, con))
						{
							try
							{
								if (con.State != ConnectionState.Open)
								{
									con.Open();
								}


								DataTable dt = new DataTable();
								using (var reader = myCommand.ExecuteReader())
								{
									dt.Load(reader);
								}
							}
							catch (Exception e)
							{
								checksql = false;
								Statusserver.Add("sql", "Connexion error with sql server :" + e.Message);
								log.Info("Connexion error with sql server :" + e.Message);

							}
						}

					}
					else
					{

						con = new SqlConnection(@"user id=" + SqlLogin + ";password=" + SqlPassword + ";server=" + SqlServer + ";Trusted_Connection=false;database=" + db + "; connection timeout=300");
						string mySelectQuery = "select top 1 docID from documents";
						log.Info("Trying to connect on  " + db + " with account " + SqlLogin + " on server " + SqlServer);
						using (SqlCommand myCommand = new SqlCommand(mySelectQuery, con))
						{
							try
							{
								if (con.State != ConnectionState.Open)
								{
									con.Open();
								}


								DataTable dt = new DataTable();
								using (var reader = myCommand.ExecuteReader())
								{
									dt.Load(reader);
								}
							}
							catch (Exception e)
							{
								checksql = false;
								Statusserver.Add("sql", "Connexion error with sql server :" + e.Message);
								log.Info("Connexion error with sql server :" + e.Message);
							}
						}
					}
				}
			}

			// All three prerequisites must hold; any failure skips this block, and the status mail
			// is sent at the end instead.
			if (isReady && SendmailReport != false && checksql == true)
			{
				DataTable myRapportList = null;
				if (Options.ParamIsDefined("sql") || Options.ParamIsDefined("sqlfilter") || Options.ParamIsDefined("users"))
				{
					// With only the sql switch, its value must be an existing file path or the
					// word custom1; otherwise the run stops without mailing.
					if (!System.IO.File.Exists(Options.GetParamAsString("sql")) && !Options.ParamIsDefined("users") && !Options.ParamIsDefined("sqlfilter") && Options.GetParamAsString("sql") != "custom1")
					{
						Console.WriteLine("Check your path :" + Options.GetParamAsString("sql"));
						log.Error("Check your path :" + Options.GetParamAsString("sql"));
						return;
					}

					// sqlfilter without a value defaults to *, which matches everyone; without the
					// switch the filter is empty and adds no condition.
					string sqlFilter = Options.ParamIsDefined("sqlfilter") ? Options.GetParamAsString("sqlfilter", "*") : "";

					// Clean Filter: remove ' and set as an array
					string[] myArray = Regex.Replace(sqlFilter, "[^0-9A-Za-z\\-\\,\\*]+", "").Split(',');
					// The regex keeps only letters, digits, '-', ',' and '*', so quotes cannot
					// reach the SQL literals built below.
					int Count = myArray.Count();

					// Adding ',' for clean Filter
					string SqlUsrCode = "";
					// Builds an AND ( ... ) clause with one OR term per non-empty entry, matching
					// on organisation code or login, where * becomes the SQL wildcard %. Example:
					// DIR1,AB* gives AND (usrCode_Organisation = 'DIR1' or usrLogin = 'DIR1' OR
					// usrCode_Organisation LIKE 'AB%' or usrLogin LIKE 'AB%' ).
					for (int i = 0; i < Count; i++)
					{
						if (myArray[i].Contains("*"))
						{
							if (String.IsNullOrEmpty(SqlUsrCode))
							{
								SqlUsrCode = SqlUsrCode + " AND (";
							}
							else
							{
								SqlUsrCode = SqlUsrCode + " OR ";
							}
							SqlUsrCode = SqlUsrCode + "usrCode_Organisation LIKE '" + myArray[i].Replace("*", "%") + "' or usrLogin LIKE '" + myArray[i].Replace("*", "%") + "' ";
						}

						else if (!string.IsNullOrEmpty(myArray[i]))
						{
							if (String.IsNullOrEmpty(SqlUsrCode))
							{
								SqlUsrCode = SqlUsrCode + " AND (";
							}
							else
							{
								SqlUsrCode = SqlUsrCode + " OR ";
							}
							SqlUsrCode = SqlUsrCode + "usrCode_Organisation = '" + myArray[i] + "' or usrLogin = '" + myArray[i] + "' ";
						}
					}
					if (!String.IsNullOrEmpty(SqlUsrCode)) { SqlUsrCode = SqlUsrCode + ")"; }


					//Get Tags from Sql Query
					string myCommand = "";
					if (Options.ParamIsDefined("direction"))
					{
						// direction mode gives one row per document code printed last month, with
						// the manager of the users holding that code as recipient and the code in
						// the login column. Month and year both come from dateadd(m,-1,GETDATE()),
						// so a run in January selects December of the previous year.
						myCommand = @"SELECT max(u.usrManager) as mail, D.login as login FROM(select docCODE as 'login' FROM documents where docCACHEMONTH = month(dateadd(m, -1, GETDATE())) and docCACHEYEAR = YEAR(dateadd(m, -1, GETDATE())) and docPRINTED = 1 group by docCODE) d INNER JOIN [wbeusers] u on d.login = u.[usrCode] COLLATE French_CI_AI WHERE(u.usrdateLastreport < DateAdd(Month, DateDiff(Month, 0, GetDate()), 0) OR u.usrdateLastreport IS NULL) and u.usrManager is NOT NULL group by D.login";

					}
					else if (importUsers)
					{
						log.Info("Import new users in wbeusers");

						// importusers first inserts last month's printing users missing from
						// wbeusers with their login only; their mail is therefore empty and is
						// looked up per row later, and then the same selection as the default
						// query runs.
						myCommand = @"insert into[wbeusers] ([usrLogin])
						(select docUSER
						FROM documents
						where docCACHEMONTH = month(dateadd(m, -1, GETDATE()))
						and docCACHEYEAR = YEAR(dateadd(m, -1, GETDATE()))
						and docPRINTED = 1
						and docUSER not in (select usrLogin COLLATE French_CI_AI  from wbeusers)
						group by docUSER)
							
						SELECT u.usrMail as mail,u.usrLogin as login 
						FROM (select docUSER as 'login' 
								FROM documents 
								where docCACHEMONTH=month(dateadd(m,-1,GETDATE())) and docCACHEYEAR=YEAR(dateadd(m,-1,GETDATE())) and docPRINTED=1 group by docUSER
						) d INNER JOIN [wbeusers] u on d.login = u.usrLogin COLLATE French_CI_AI 
						WHERE (u.usrdateLastreport<DateAdd(Month, DateDiff(Month, 0, GetDate()), 0) OR u.usrdateLastreport IS NULL) " + SqlUsrCode + " ";
					}
					else
					{
						log.Info("Import new users in wbeusers");
						// Selects users who printed last month and have not been stamped since the
						// first day of the current month (DateAdd of DateDiff from month 0 gives
						// that midnight), so a rerun in the same month skips users already mailed
						// and stamped.
						myCommand = @"SELECT u.usrMail as mail,u.usrLogin as login FROM (select docUSER as 'login' FROM documents where docCACHEMONTH=month(dateadd(m,-1,GETDATE())) and docCACHEYEAR=YEAR(dateadd(m,-1,GETDATE())) and docPRINTED=1 group by docUSER) d INNER JOIN [wbeusers] u on d.login = u.usrLogin COLLATE French_CI_AI WHERE (u.usrdateLastreport<DateAdd(Month, DateDiff(Month, 0, GetDate()), 0) OR u.usrdateLastreport IS NULL) " + SqlUsrCode + " ";
					}

					string dbwbeusers = "wbeusers";
					// oldDB rewrites the query for the older schema in the same way as
					// SetDateonSQL, and dbwbeusers changes to match.
					if (Options.ParamIsDefined("oldDB"))
					{
						// Compatibility 5.3 and older versions --> replace table name with Users
						myCommand = myCommand.Replace("wbeusers", "Users").Replace("usr", "");
						dbwbeusers = "users";
					}


					log.Debug("SQL Request  : " + myCommand);
					// GetTagListFromSQL skips the user insert when oldDB is set; otherwise recent
					// users missing from the table are added before the query runs.
					if (CheckDbTable(con))
					{
						log.Info("SQL connected " + con.ConnectionString + " on " + dbwbeusers + "...");
						myRapportList = GetTagListFromSQL(con, myCommand, dbwbeusers, Options.ParamIsDefined("oldDB"));
					}
					else
					{
						Console.WriteLine("Please Check on database [" + db + "] if SQL table : " + dbwbeusers + " exists");
						log.Error("Please Check on database [" + db + "] if SQL table : " + dbwbeusers + " exists"); return;
					}
				}
				// Option User
				else if (Options.ParamIsDefined("user"))
				{
					// user mode: a single row with the emailto address, possibly empty, as the
					// mail and the user switch as the login.
					myRapportList = new DataTable();
					myRapportList.Clear();
					myRapportList.Columns.Add("Mail");
					myRapportList.Columns.Add("Login");
					DataRow row = myRapportList.NewRow();
					row["Mail"] = Options.GetParamAsString("emailto", "");
					row["Login"] = Options.GetParamAsString("user", "");
					myRapportList.Rows.Add(row);
				}
				else if (Options.ParamIsDefined("csv") || Options.ParamIsDefined("BDF"))
				{
					// BDF also reads from the csv path; later it suppresses mailing while files
					// are still written.
					myRapportList = GetTagListFromCsv(Options.GetParamAsString("csv"), true);
				}
				else if (Options.ParamIsDefined("m6"))
				{
					myRapportList = GetTagListFromWatchdoc(proxy, sessionId);
				}
				else if (Options.ParamIsDefined("roles"))
				{
					myRapportList = GetTagListFromWatchdoc(proxy, sessionId);
				}
				else
				{
					Console.WriteLine("Please choose your input data (-SQL,-CSV,-ROLE,-USERS)");
					log.Error("Please choose your input data (-SQL,-CSV,-ROLE,-USERS)");
					return;
				}


				#region Get parameter (--go --date --emailto)

				// go sends each report to its own recipient; without it, emailto redirects every
				// report to one test address.
				bool allmail = Options.ParamIsDefined("go");
				string userstest = Options.GetParamAsString("emailto");
				if (allmail)
				{
					log.Info("Parameter -GO detected : Sending mail to user");
				}
				else if (Options.ParamIsDefined("emailto"))
				{
					log.Info("Parameter -GO not detected : Sending all mail to " + userstest);
				}
				#endregion
				#region Send mail and create PDF
				int envoimail = 0;
				int numberextract = 0;
				string date = Options.GetParamAsString("date", DateTime.Now.Date.ToString("yyyy-MM-dd"));
				// DateTime.Parse uses the current culture; the value only feeds the date parameter
				// of reports driven by the user parameter.
				DateTime dateforrequest = DateTime.Parse(date);



				foreach (DataRow row in myRapportList.Rows)
				{
					// Columns are read by position: index 0 is the recipient, and index 1 is the
					// login, role or code.
					string mailuser = row.ItemArray[0].ToString();
					string login = row.ItemArray[1].ToString();
					// With emailto set, the row's own address does not matter, so no lookup
					// happens.
					if (!Options.ParamIsDefined("emailto"))
					{
						if (!IsValidEmail(mailuser)) // No mail for this user. Searching on Watchdoc server with mail
						{
							log.Info("No email found for user [" + login + "]. Trying to connect to Watchdoc directory");
							// suffixmail builds the address by appending the suffix to the login,
							// which skips both the directory lookup and its validation.
							if (Options.ParamIsDefined("suffixmail"))
							{ //Custom mail : login + suffix (ex : user+@company.com)
								mailuser = login + Options.GetParamAsString("suffixmail");
							}
							else
							{
								mailuser = Program.SearchMail(login, proxy); log.Info("Watchdoc has found an email : " + mailuser + " for " + login);

								// A row with no usable address is skipped without rendering or
								// stamping.
								if (!IsValidEmail(mailuser))
								{
									log.Error("Email for the login [" + login + "] was not foud, check with Watchdocbillingtools or try with parameter : /suffixmail=@company.com (only if login@company.com works for you) to solve it");
									continue;
								}
							}
						}
					}
					// Recipient for this row: the emailto address when given, else the row's mail.
					userstest = Options.GetParamAsString("emailto", mailuser);
					// Rendering and mailing need a sender address and either go or emailto;
					// otherwise the row is skipped without a stamp.
					if ((allmail && !String.IsNullOrWhiteSpace(smtpFrom)) || (Options.ParamIsDefined("emailto") && !String.IsNullOrWhiteSpace(smtpFrom)))
					{

						DateTime today = DateTime.Today;
						DateTime dr = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
						// m6 sends nothing on the first or last day of the month; such rows pass
						// on to the update step without a report.
						if (Options.ParamIsDefined("m6"))
						{

							// Don't send when its the last day of the month
							if (DateTime.Now.Day == DateTime.DaysInMonth(today.Year, today.Month) || DateTime.Now.Day == 1)
							{
								log.Info("No mail send because we are the last/first day of month");
							}
							else
							{
								// The ALL row from GetTagListFromWatchdoc is rendered and mailed
								// whenever it is present, without the pmvreport bookkeeping.
								if (row.ItemArray[1].ToString() == "ALL") // Server Quotas
								{
									log.Info("Report creation for login : " + login + " with mail : " + mailuser);
									Byte[] results = null;
									string reportPathM6 = "/" + smtpReplyMail + "/" + rsReportName;
									string rsformat = Options.GetParamAsString("rsformat", "MHTML");
									string historyID = null;
									string DeviceInfo = @"<DeviceInfo><Toolbar>False</Toolbar><OutlookCompat>True</OutlookCompat><JavaScript>False</JavaScript></DeviceInfo>";

									wrsTools.ReportExecution.ParameterValue[] _parameters = new wrsTools.ReportExecution.ParameterValue[] { new wrsTools.ReportExecution.ParameterValue() };
									string rsinputuser = Options.GetParamAsString("rsinputuser", "user");
									_parameters[0].Name = rsinputuser;
									_parameters[0].Value = login;

									wrsTools.ReportExecution.Warning[] warnings = null;
									string[] streamIDs = null;
									wrsTools.ReportExecution.ExecutionInfo _execInfo = new wrsTools.ReportExecution.ExecutionInfo();
									wrsTools.ReportExecution.ExecutionHeader _execHeader = new wrsTools.ReportExecution.ExecutionHeader();
									_serverRenderProxy.ExecutionHeaderValue = _execHeader;
									// LoadReport fills ExecutionHeaderValue with a new execution
									// id, which the following calls send back so that they act on
									// the same execution.
									_execInfo = _serverRenderProxy.LoadReport(reportPathM6, historyID);
									_serverRenderProxy.SetExecutionParameters(_parameters, "fr-fr");
									_serverRenderProxy.ResetExecution();
									string SessionIDM6 = _serverRenderProxy.ExecutionHeaderValue.ExecutionID;

									try
									{
										string encoding;
										string extension;
										string mimeType;

										// A SoapException from Render skips the row; exceptions
										// raised by LoadReport or SetExecutionParameters above are
										// outside this try and propagate out of StartRapport.
										results = _serverRenderProxy.Render(rsformat, DeviceInfo, out extension, out encoding, out mimeType, out warnings, out streamIDs);
										_execInfo = _serverRenderProxy.GetExecutionInfo();
										log.Debug("Execution date and time: " + _execInfo.ExecutionDateTime + " with SessionID: " + _serverRenderProxy.ExecutionHeaderValue.ExecutionID);
									}
									catch (SoapException e)
									{
										log.Error("Render Error : " + e.Detail.OuterXml);
										continue;
									}

									// One file per login, overwritten on each run.
									String rpm6_file = pathLastReports + "\\report_" + KTL.SanitizeFileName(login) + ".mhtm";
									try
									{
										FileStream fs = File.Create(rpm6_file, results.Length);
										fs.Write(results, 0, results.Length);
										fs.Close();
										log.Debug("File : " + rpm6_file + " has been created.");
										numberextract++;
									}
									catch (Exception e) { log.Error("File : " + rpm6_file + " has been failed." + e.Message); continue; }

									// login is passed as direction, so ALL selects the summary
									// subject; the m6 branches always send MHTML inline, never as
									// PDF.
									EnvoiMail(smtp, userstest, rpm6_file, login, smtpFrom, smtpFrom, smtpPort, smtpLogin, smtpPassword, smptssl, false);
									envoimail++;

								}


								else
								{


									// Check Date and Last send
									SetDateonSQLcustom(con, Convert.ToInt32(row.ItemArray[2].ToString()), Convert.ToDouble(row.ItemArray[4]));
									// SetDateonSQLcustom has to run first: it records the
									// account's state in pmvreport and writes today's date for a
									// new or changed account, which is what Checkifsend looks for.
									// Index 2 holds the account id and index 4 the reset value
									// from GetTagListFromWatchdoc.
									bool Check = Checkifsend(con, Convert.ToInt32(row.ItemArray[2].ToString()));
									if (Check)
									{
										log.Info("Report creation for login : " + login + " with mail : " + mailuser);
										Byte[] results = null;
										string reportPathM6 = "/" + smtpReplyMail + "/" + rsReportName;
										string rsformat = Options.GetParamAsString("rsformat", "MHTML");
										string historyID = null;
										string DeviceInfo = @"<DeviceInfo><Toolbar>False</Toolbar><OutlookCompat>True</OutlookCompat><JavaScript>False</JavaScript></DeviceInfo>";

										wrsTools.ReportExecution.ParameterValue[] _parameters = new wrsTools.ReportExecution.ParameterValue[] { new wrsTools.ReportExecution.ParameterValue() };
										string rsinputuser = Options.GetParamAsString("rsinputuser", "user");
										_parameters[0].Name = rsinputuser;
										_parameters[0].Value = login;

										wrsTools.ReportExecution.Warning[] warnings = null;
										string[] streamIDs = null;
										wrsTools.ReportExecution.ExecutionInfo _execInfo = new wrsTools.ReportExecution.ExecutionInfo();
										wrsTools.ReportExecution.ExecutionHeader _execHeader = new wrsTools.ReportExecution.ExecutionHeader();
										_serverRenderProxy.ExecutionHeaderValue = _execHeader;
										_execInfo = _serverRenderProxy.LoadReport(reportPathM6, historyID);
										_serverRenderProxy.SetExecutionParameters(_parameters, "fr-fr");
										_serverRenderProxy.ResetExecution();
										string SessionIDM6 = _serverRenderProxy.ExecutionHeaderValue.ExecutionID;

										try
										{
											string encoding;
											string extension;
											string mimeType;
											results = _serverRenderProxy.Render(rsformat, DeviceInfo, out extension, out encoding, out mimeType, out warnings, out streamIDs);
											_execInfo = _serverRenderProxy.GetExecutionInfo();
											log.Debug("Execution date and time: " + _execInfo.ExecutionDateTime + " with SessionID: " + _serverRenderProxy.ExecutionHeaderValue.ExecutionID);
										}
										catch (SoapException e)
										{
											log.Error("Render Error : " + e.Detail.OuterXml);
											continue;
										}

										String rpm6_file = pathLastReports + "\\report_" + KTL.SanitizeFileName(login) + ".mhtm";
										try
										{
											File.WriteAllBytes(rpm6_file, results);
											log.Debug("File : " + rpm6_file + " has been created.");
											numberextract++;
										}
										catch (Exception e) { log.Error("File : " + rpm6_file + " has been failed." + e.Message); continue; }

										EnvoiMail(smtp, userstest, rpm6_file, login, smtpFrom, smtpFrom, smtpPort, smtpLogin, smtpPassword, smptssl, false);
										envoimail++;
									}
									else
									{ log.Info("The service : " + row.ItemArray[1].ToString() + " have already received a first alert"); }
								}

							}

						}

						else
						{
							string rsinputuser = Options.GetParamAsString("rsinputuser", "user");
							// direction rows carry a document code, so the report parameter
							// becomes code; otherwise rsinputuser defaults to user.
							if (Options.ParamIsDefined("direction"))
							{ rsinputuser = "code"; log.Info("[Step 1/4] Report creation for direction : " + login + " with mail : " + userstest); }
							else { log.Info("[Step 1/4] Report creation for login : " + login + " with mail : " + userstest); }
							Byte[] results = null;
							string reportPath = "/" + smtpReplyMail + "/" + rsReportName;
							string rsformat = Options.GetParamAsString("rsformat", "MHTML");
							string historyID = null;
							string DeviceInfo = @"<DeviceInfo><Toolbar>False</Toolbar><OutlookCompat>True</OutlookCompat><JavaScript>False</JavaScript></DeviceInfo>";

							wrsTools.ReportExecution.ParameterValue[] _parameters = new wrsTools.ReportExecution.ParameterValue[] { new wrsTools.ReportExecution.ParameterValue() };

							// Reports driven by user also receive a date parameter, as round-trip
							// ISO 8601 text from the date option; any other parameter name gets
							// only the login.
							if (rsinputuser == "user")
							{
								_parameters = new wrsTools.ReportExecution.ParameterValue[] { new wrsTools.ReportExecution.ParameterValue(), new wrsTools.ReportExecution.ParameterValue() };
								_parameters[0].Name = rsinputuser;
								_parameters[0].Value = login;
								_parameters[1].Name = "date";
								_parameters[1].Value = dateforrequest.ToString("O");
							}
							else
							{
								_parameters[0].Name = rsinputuser;
								_parameters[0].Value = login;
								log.Info("[Step 1/4] Report creation for login : Custom Parameter detected: " + rsinputuser);
							}

							wrsTools.ReportExecution.Warning[] warnings = null;
							string[] streamIDs = null;
							wrsTools.ReportExecution.ExecutionInfo _execInfo = new wrsTools.ReportExecution.ExecutionInfo();
							wrsTools.ReportExecution.ExecutionHeader _execHeader = new wrsTools.ReportExecution.ExecutionHeader();
							_serverRenderProxy.ExecutionHeaderValue = _execHeader;

							try
							{
								// Any SoapException from loading, parameters, reset or rendering
								// skips the row; other exception types propagate out of
								// StartRapport.
								_execInfo = _serverRenderProxy.LoadReport(reportPath, historyID);
								_serverRenderProxy.SetExecutionParameters(_parameters, "fr-fr");
								_serverRenderProxy.ResetExecution();
								log.Info("[Step 1/4] Report creation for login : Custom Parameter detected: " + rsinputuser);

								string SessionID = _serverRenderProxy.ExecutionHeaderValue.ExecutionID;

								string encoding;
								string extension;
								string mimeType;
								results = _serverRenderProxy.Render(rsformat, DeviceInfo, out extension, out encoding, out mimeType, out warnings, out streamIDs);
								_execInfo = _serverRenderProxy.GetExecutionInfo();
								log.Debug("Execution date and time: " + _execInfo.ExecutionDateTime + " with SessionID: " + _serverRenderProxy.ExecutionHeaderValue.ExecutionID);
							}
							catch (SoapException e)
							{
								log.Error("Render Error : " + e.Detail.OuterXml);
								// A failed load or render skips the file, the mail and the SQL stamp. The
								// user therefore stays eligible and is retried on the next run.
								continue;
							}
							// create File
							string extensionreport = ".mhtm";
							bool isPDF = false;
							// PDF, compared without case, switches both the file extension and
							// EnvoiMail's attachment mode; every other format is treated as MHTML
							// and sent inline.
							if (String.Compare(Options.GetParamAsString("rsformat", "MHTML"), "PDF", true) == 0) { extensionreport = ".pdf"; isPDF = true; }
							String rp_file = pathLastReports + "\\report_" + KTL.SanitizeFileName(login) + extensionreport;
							try
							{
								FileStream fs = File.Create(rp_file, results.Length);
								fs.Write(results, 0, results.Length);
								fs.Close();
								log.Info("[STEP 2/4] File : " + rp_file + " has been created.");
								numberextract++;
							}
							catch (Exception e) { log.Error("[STEP 2/4] File : " + rp_file + " has been failed." + e.Message); continue; }

							// Envoi

							if (!Options.ParamIsDefined("BDF"))
							{
								// BDF suppresses the mail, yet envoimail is still incremented
								// below, so the summary count includes files that were not sent.
								EnvoiMail(smtp, userstest, rp_file, login, smtpFrom, smtpFrom, smtpPort, smtpLogin, smtpPassword, smptssl, isPDF);
								log.Info("[STEP 3/4]  : Report has been send to " + userstest);
							}
							envoimail++;

						}

					}
					else
					{
						log.Info("No mail send because (-go or -emailfrom --production--) or (-emailfrom/-emailto --preprod--) are not defined as parameter");
						continue;
					}
					// Update 
					log.Info("[STEP 4/4]  : Users updating");
					// Stamping applies only to SQL-based sources, only with go and not in
					// direction mode; test runs through emailto leave users unstamped, so the real
					// run still selects them.
					if (Options.ParamIsDefined("sql") || Options.ParamIsDefined("sqlfilter") || Options.ParamIsDefined("users"))
					{
						if (!Options.ParamIsDefined("direction") && allmail)
						{
							SetDateonSQL(con, login, userstest);
							log.Info("[STEP 4/4]  : Users updated");
						}
					}
				}

				#endregion
				// The total is the row count of the recipient table, including rows skipped for a
				// missing mail or sender.
				log.Info("This script has generated : [" + numberextract + "]/[" + myRapportList.Rows.Count + "] Reports in " + pathLastReports + " and sent [" + envoimail + "] emails");

				// m6 post-processing: directories whose authority is SQLPROXYAUTH or LDAPAUTH are
				// reset on the server, then the quota tables are adjusted.
				if (Options.ParamIsDefined("m6")) // Reset service
				{
					log.Info("VELROREX Reseting cache ...");

					string DirList = proxy.AdminDirectoryList(sessionId);
					XmlDocument xmlDirList = new XmlDocument();
					xmlDirList.LoadXml(DirList);
					XmlNodeList DirNodes = xmlDirList.SelectNodes("//awd:crystal/awd:directories/awd:directory", NS);

					foreach (XmlNode user in DirNodes)
					{
						string idUser = KTL.GetAttribute(user, "id", null);
						string authority = KTL.GetAttribute(user, "authority", null);
						if (authority == "SQLPROXYAUTH" || authority == "LDAPAUTH")
						{

							proxy.AdminDirectoryReset(sessionId, idUser);
							log.Info("The directory :" + idUser + " has been reseted");

						}

					}
					DateTime today = DateTime.Today;
					DateTime dr = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
					// If Day = 1
					if (DateTime.Now.Day == 1 || Options.ParamIsDefined("forceresetpmv"))
					{
						// On the first day of the month, or with forceresetpmv, SetCustomReset
						// clears negative SUB balances before SetUserReset runs.
						log.Info("This is the first day on this month : users has been reseted (refresh service) and negative will set to 0");
						SetCustomReset(con);
					}
					log.Info("Reset des comptes utilisateurs");
					// SetUserReset runs on every m6 run and deletes the ADD-mode rows.
					SetUserReset(con);

				}

			}
			// Reached whether or not the mailing stage ran; the status mail goes to the admin
			// address from the server or from the admin-mail switch.
			if (!isReady || SendmailReport == false || checksql == false)
			{
				log.Info("Mail send to " + wdAdminmail + ": one or more prerequisite are down");
				sendStatusMail(smtp, wdAdminmail, smtpFrom, smtpFrom, smtpPort, smtpLogin, smtpPassword, smptssl, wdAdminName, true, Statusserver);
			}

		}


		/// <summary>
		/// Deploys the report set to Reporting Services; paramAsString and paramAsInt are the
		/// print-server host and port, and maintenancePassword is its root password. The steps run
		/// in order: validate the license file, reach the report server and create the report
		/// folder, log in to the print server to read the statistics database settings, run the SQL
		/// setup script, create the data source, then patch and upload each .rdl in reportsPath.
		/// progress receives each step message with a flag that is true for errors, and most
		/// failures end the method with a return.
		/// </summary>
		static public void UploadRapport(string paramAsString, string maintenancePassword, int paramAsInt, string rsServer, string rsInstance, string rsLogin, string rsPassword, string reportsPath, string rswLicensePath, bool isgui, bool isforced = false, Action<string, bool> progress = null, string language = "UK English")
		{

			// Without the GUI, the method prints a banner, waits for a key and returns, so the
			// steps below run only when isgui is true.
			if (!isgui)
			{ Console.WriteLine("-== Uploading task starting...  ==-"); Console.ReadKey(); return; }
			else { log.Info("-== Uploading task starting...  ==-"); }

			string wdType = "Watchdoc";
			if (oemVersion == "Galdabex") { wdType = "Galdabex"; }

			string rsWatchdocVersion = "WD40";


			// A blank reportsPath falls back to .\reports relative to the working directory.
			string reportPath = @".\reports";
			if (!String.IsNullOrWhiteSpace(reportsPath)) reportPath = reportsPath;

			if (!System.IO.File.Exists(rswLicensePath))
			{
				if (!isgui) { Console.WriteLine("License " + wdType + "RS was not found (" + rswLicensePath + "). Please check it"); Console.ReadKey(); }
				else
				{
					System.Windows.Forms.MessageBox.Show("License " + wdType + "RS was not found (" + rswLicensePath + "). Please check it");
					if (progress == null) { } else progress("Step1 : License " + wdType + "RS was not found (" + rswLicensePath + "). Please check it", true);
					log.Error("License " + wdType + "RS was not found (" + rswLicensePath + "). Please check it");
				}

			}
			else
			{

				// Validate with throwOnError false leaves the outcome in StatusCode;
				// WrsLicenseContext supplies the machine identity and the product code,
				// environment and version that the check compares against.
				Renvolia.Licensing.CBSLL.ServerLicense wrsServerLicense = Renvolia.Licensing.CBSLL.ServerLicense.ReadFromTextFile(rswLicensePath);
				WrsLicenseContext context = new WrsLicenseContext();
				// It's important to set throwOnError to false not to throw an exception
				wrsServerLicense.Validate(context, false);

				if (wrsServerLicense.StatusCode != LicenseStatusCode.OK)
				{
					if (!isgui)
					{
						Console.WriteLine("License " + wdType + "RS not OK (" + wrsServerLicense.StatusCode.ToString() + "). Please check parameter :");
						Console.WriteLine("Key : " + wrsServerLicense.SerialNumber);
						Console.WriteLine("Customer Name : " + wrsServerLicense.Data["Customer"]);
						Console.ReadKey();
					}
					else
					{
						System.Windows.Forms.MessageBox.Show("Bad license file (" + wrsServerLicense.StatusCode.ToString() + "). Please check your Licence");
						log.Error("Bad license file (" + wrsServerLicense.StatusCode.ToString() + "). Please check your Licence");
						if (progress == null) { } else progress("Step 1/5 : Bad license file (" + wrsServerLicense.StatusCode.ToString() + "). Please check your License", true);
					}



				}
				else
				{
					if (!isgui)
					{
						Console.WriteLine("License " + wdType + " for Reporting Service OK");
					}
					else
					{
						if (progress == null) { } else progress("Step 2/5 : Connecting to reporting server...", false);
						log.Info("Step 2/5 : Connecting to reporting server...");
					}

					string reportfolder = "Watchdoc for Reporting Service";
					// The OEM variable inside the license, not oemVersion, decides the alternate
					// folder name and brand used for the rest of the upload.
					string whitelabel = wrsServerLicense.Data["Variables"]["OEM"].ToString();
					if (whitelabel.Contains("GALDABEX")) { wdType = "GaldabexPrint"; reportfolder = "Galdabex Print Professional Reports"; }

					// Creating the folder when missing means GetFiles below finds an empty folder
					// and the upload step reports that no .rdl files were found.
					if (!Directory.Exists(reportPath)) { Directory.CreateDirectory(reportPath); }

					// Reporting Service connection
					wrsTools.ReportService.ReportingService2005 rs = new wrsTools.ReportService.ReportingService2005();
					rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

					rs.Url = @"http://reportserver.example/Reportserver_SQL2012/Reportservice2005.asmx";

					string _url = "http://localhost/reports_watchdoc";
					if (rsServer.Contains("http://")) { _url = rsServer; }
					else
					{
						_url = "http://" +
					rsServer +
					"/reportserver" +
					(string.IsNullOrEmpty(rsInstance) ? "" : "_" + rsInstance) +
					"/Reportservice2005.asmx";
					}

					log.Debug("rs url to connect : " + _url);

					rs.Url = _url;
					string _siteUrl = _url.Replace("Reportservice2005.asmx", "").Replace("reportserver", "reports");

					if (!string.IsNullOrWhiteSpace(rsLogin))
					{// Advanced Authentication Login:password  
						rs.UseDefaultCredentials = false;
						rs.PreAuthenticate = true;
						CredentialCache credCache = new CredentialCache();
						credCache.Add(new Uri(rs.Url), "NTLM", new NetworkCredential(rsLogin, rsPassword));
						rs.Credentials = credCache;
					}
					try
					{
						// ListChildren on the root serves as a connection probe; the response
						// fills ServerInfoHeaderValue with the server version and edition that are
						// logged.
						rs.ServerInfoHeaderValue = new wrsTools.ReportService.ServerInfoHeader();
						rs.ListChildren(@"/", false);
						log.Info("Connected on SQL version : [" + rs.ServerInfoHeaderValue.ReportServerVersion + "]");
						log.Info("SQL edition : [" + rs.ServerInfoHeaderValue.ReportServerEdition + "]");
						log.Info("SQL version Number :   [" + rs.ServerInfoHeaderValue.ReportServerVersionNumber + "]");
					}
					catch (SoapException e)
					{
						log.Warn("Folder '" + reportfolder + "' already exists? " + e.Message);
					}
					catch (WebException webException)
					{
						// HTTP errors: Unauthorized points to the credentials, 404 to the server
						// or instance, and any other status returns without a message; a DNS
						// failure points to the server name.
						if (webException.Status == WebExceptionStatus.ProtocolError)
						{
							if (((HttpWebResponse)webException.Response).StatusDescription == "Unauthorized")
							{
								System.Windows.Forms.MessageBox.Show("ERROR !!! Please check your credentials to connect to reporting service website");
								log.Error("Step 2/5 : ERROR Please check your credential fields to connect to reporting service website");
								if (progress == null) { } else progress("Step 2/5 : ERROR Please check your credential fields to connect to reporting service website", true);
								return;
							}
							else if (((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.NotFound)
							{
								System.Windows.Forms.MessageBox.Show("ERROR !!! Please check the reporting service server and instance. url to connect : " + _siteUrl);
								log.Error("ERROR !!! Please check the reporting service server and instance. url to connect : " + _siteUrl);
								if (progress == null) { } else progress("Step 2/5 : Please check the reporting service server and instance. url to connect : " + _siteUrl, true);
								return;
							}
							return;
						}
						else if (webException.Status == WebExceptionStatus.NameResolutionFailure)
						{
							System.Windows.Forms.MessageBox.Show("ERROR !!! Please check the reporting service server : " + rsServer);
							log.Error("ERROR !!! Please check the reporting service server : " + rsServer);
							if (progress == null) { } else progress("Step 2/5 : Please check the reporting service server : " + rsServer, true);
							return;
						}
						else
						{
							System.Windows.Forms.MessageBox.Show("ERROR !!! Please check the reporting service server and instance. url to connect : " + _siteUrl);
							log.Error("ERROR !!! Please check the reporting service server and instance. url to connect : " + _siteUrl);
							if (progress == null) { } else progress("Step 2/5 : Please check the reporting service server and instance. url to connect : " + _siteUrl, true);
							return;
						}
					}
					catch (Exception exc)
					{
						log.Error("--ERROR-- Error to connect reporting service website : " + _siteUrl);
						log.Error(exc.Message);

						// Other exceptions end the method only in GUI mode.
						if (isgui)
						{
							System.Windows.Forms.MessageBox.Show("ERROR !!! to connect to reporting service website.\n Check your reporting service server and instance. \n" +
								"Please check this URL works fine in a browser : " + _siteUrl + "\n" +
								"Error :" + exc.Message);
							if (progress == null) { } else progress("Step 2/5 : Error to connect to reporting service website.\n Check your reporting service server and instance. \nPlease check this URL works fine in a browser : " + _siteUrl + "\n" + " Error :" + exc.Message, true);
							return;
						}
					}

					try
					{ rs.CreateFolder(reportfolder, "/", null); log.Info("Folder '" + reportfolder + "' has been created"); if (progress == null) { } else progress("Step 2/5 : Folder " + reportfolder + " has been created", false); }
					catch (SoapException e)
					{
						// Access denied ends the upload; any other SOAP fault, such as an existing
						// folder, is ignored, and the upload continues into that folder.
						if (e.Detail.InnerText.StartsWith("rsAccessDenied"))

						{
							log.Error("Folder '" + reportfolder + "' hasn't been created. Please Check your rights to create it on " + _siteUrl);
							if (!isgui) { Console.WriteLine("ERROR : Folder '" + reportfolder + "' hasn't been created. Please Check your rights to create it on " + _siteUrl); }
							else
							{
								if (progress == null) { } else progress("Folder '" + reportfolder + "' hasn't been created. Please Check your rights to create it on " + _siteUrl, false);
							}
							return;
						}
					}

					//Wd Server
					if (!isgui)
					{ log.Error("--INFO-- Step 3 : Connecting to " + wdType + " ..."); return; }
					else { if (progress == null) { } else progress("Step 3/5 : Connecting to " + wdType + " ...", false); }



					// The print-server login is needed only to learn where the statistics database
					// lives, for the data source and the SQL script.
					var proxy = new Proxy61 { ServerURI = ComputeServerUri(paramAsString, paramAsInt) };
					string sessionId = LoginToServerAsRoot(proxy, maintenancePassword);
					if (sessionId == "0" || sessionId == "-1")
					{
						System.Windows.Forms.MessageBox.Show("ERROR !!! : " + wdType + " server (or root password) is probably invalid!", "Login Watchdoc Failed");
						if (progress == null) { } else progress("Step 3/5 :  " + wdType + " server (or root password) is probably invalid! /n Check if your password works : http://" + paramAsString + "/watchdoc/admin", true);
						return;
					}
					else
					{
						string xmlstats = proxy.AdminServiceGetConfig(sessionId, "stats");
						XmlDocument xmlstatsDocument = new XmlDocument();
						xmlstatsDocument.LoadXml(xmlstats);
						string SqlLogin = "sa";
						string SqlPassword = "<sql-password>";
						string db = "watchdocstats";
						string SqlServer = "localhost";

						XmlNode statsNode = xmlstatsDocument.SelectSingleNode("/awd:crystal/config/stats", NS);
						if (KTL.GetTagBool(statsNode, "export/replication-enabled", false))
						{
							SqlServer = KTL.GetTag(statsNode, "export/replication/remotesql/server", "localhost");
							SqlLogin = KTL.GetTag(statsNode, "export/replication/remotesql/login", "localhost");
							SqlPassword = KTL.GetTag(statsNode, "export/replication/remotesql/password", "localhost");
							db = KTL.GetTag(statsNode, "export/replication/remotesql/database", "localhost");
						}
						else
						{
							SqlServer = KTL.GetTag(statsNode, "stats-config/statssql/server", "localhost");
							SqlLogin = KTL.GetTag(statsNode, "stats-config/statssql/login", "localhost");
							SqlPassword = KTL.GetTag(statsNode, "stats-config/statssql/password", "localhost");
							db = KTL.GetTag(statsNode, "stats-config/statssql/database", "localhost");
						}



						SqlConnection connection = null;
						bool AssetsStatus = true;
						string msg = string.Format("Enter below the password for the SQL account : {0}", SqlLogin);

						// A password that comes back as eight asterisks is treated as masked, so
						// the user is asked for it in a dialog; closing the dialog without
						// confirming yields an empty password.
						if (SqlPassword == "********")
						{
							SqlPassword = ShowDialog(msg, "SQL Password not found");
						}

						// The data source is resolved on the report server, where localhost would
						// mean that machine, so it is replaced with the print-server host; the
						// whole name is lower-cased as part of the replacement.
						if (SqlServer.ToLower().Contains("localhost"))
						{
							SqlServer = SqlServer.ToLower().Replace("localhost", paramAsString);
						}

						// Stored credentials: the SQL login and password are saved in the data
						// source, so reports run without prompting.
						wrsTools.ReportService.DataSourceDefinition myDS = new wrsTools.ReportService.DataSourceDefinition()
						{
							CredentialRetrieval = wrsTools.ReportService.CredentialRetrievalEnum.Store,						
							ConnectString = @"data source=" + SqlServer + ";initial catalog=" + db,
							Enabled = true,
							EnabledSpecified = true,
							Extension = "SQL",
							ImpersonateUserSpecified = true,
							Prompt = null,
							Password = SqlPassword,
							UserName = SqlLogin
						};

						// Short 10-second timeout; this connection is used only to run the setup
						// script.
						connection = new SqlConnection(@"user id=" + SqlLogin + ";password=" + SqlPassword + ";server=" + SqlServer + ";Trusted_Connection=false;database=" + db + "; connection timeout=10");
						string myCreatetables = null;
						string mycheck = null;
						try
						{
							// The script must be saved as UTF-16; a missing file leaves
							// myCreatetables null, marks AssetsStatus false and skips the data
							// source and upload steps.
							myCreatetables = System.IO.File.ReadAllText(SqlScriptFile, System.Text.Encoding.Unicode);

						}
						catch (Exception ex)
						{
							mycheck = ex.Message;
						}
						if (myCreatetables == null)
						{
							log.Error("--ERROR-- Error to load SQL script in .\\sql\\Mssql_Wrstools.sql " + mycheck);
							AssetsStatus = false;
							if (isgui) { if (progress == null) { } else progress("--ERROR-- Error to load SQL script in .\\sql\\Mssql_Wrstools.sql " + mycheck, true); }
						}
						else
						{
							// GO is a client-side batch separator rather than T-SQL, so the script
							// is split on lines holding only GO (any case, surrounding whitespace
							// allowed) and each batch runs on its own; Multiline lets ^ and $
							// match at each line.
							IEnumerable<string> commandStrings = Regex.Split(myCreatetables, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);


							foreach (string commandString in commandStrings)
							{
								log.Debug("Step 3 : Running SQL Script " + commandString);

								if (commandString.Trim() != "")
								{
									using (var command = new SqlCommand(commandString, connection))
									{

										try
										{
											if (connection.State != ConnectionState.Open)
											{
												connection.Open();
											}
											command.ExecuteNonQuery();
										}
										catch (SqlException Sqlex)
										{
											log.Error("--ERROR-- Error to execute SQL script on " + SqlServer + " : " + commandString + " " + Sqlex.Message);
											// A failing batch is logged and sets AssetsStatus
											// false, but the remaining batches and steps still
											// run; the final message then reminds the user to run
											// the script.
											AssetsStatus = false;
											if (isgui) { if (progress == null) { } else progress("--ERROR-- Error to check Assets table on SQL " + SqlServer + " : " + Sqlex.Message + "\n Please check BI", true); }
										}


									}



								}



							}


							if (!isgui)
							{ log.Info("--INFO-- Step 4 : Creating Datasource on reporting Service : " + _siteUrl); }
							else
							{
								if (progress == null) { } else progress("Step 4/5 : Creating Datasource on reporting Service", false);
							}
							try
							{
								// The data source is created in the report folder and overwritten
								// only when isforced is true; a SOAP fault is taken to mean it
								// already exists.
								rs.CreateDataSource(rsWatchdocVersion, "/" + reportfolder, isforced, myDS, null);
								log.Info("DataSource " + rsWatchdocVersion + " has been created");
							}
							catch (SoapException)
							{
								log.Warn("DataSource " + rsWatchdocVersion + " already exists ");
							}
							catch (Exception dataSourceError)
							{
								if (isgui)
								{
									System.Windows.Forms.MessageBox.Show("ERROR !!! to connect to reporting service website : " + _siteUrl + "\nDetail :" + dataSourceError.Message);
									if (progress == null) { } else progress("Error to connect to reporting service website : " + _siteUrl + "\nError :" + dataSourceError.Message, true);
								}
								log.Error("--ERROR-- Error to connect to reporting service website : " + _siteUrl);
								log.Error(dataSourceError.Message);
								return;
							}

							Byte[] definition = null;

							System.IO.FileInfo[] rsFiles = null;
							// Only *.rdl files directly inside reportPath are uploaded; an error
							// while listing them is logged and rethrown to the caller.
							try { rsFiles = new System.IO.DirectoryInfo(reportPath).GetFiles("*.rdl"); }
							catch (Exception)
							{
								log.Warn("The directory : " + reportPath + " doesn't exists or check if you have rdl files inside"
									);
								throw;
							}


							log.Info("--INFO-- Step 5 : Uploading... Report files on reporting Service : " + _siteUrl);
							if (isgui) { if (progress == null) { } else progress("Step 5/5 : Uploading... Report files on reporting Service : " + _siteUrl, false); }
							if (rsFiles.ToList().Count == 0) { log.Warn("ERROR !!! They are no .rdl files in your path : " + reportsPath + ". Please check this folder"); if (isgui) { if (progress == null) { } else progress("Step 5/5 : Error. They are no .rdl files in your path : " + reportsPath + ". Please check this folder", true); } }
							else
							{
								foreach (System.IO.FileInfo rsFile in rsFiles)
								{
									string name = rsFile.FullName;
									XmlDocument XML = new XmlDocument();

									// One prefix per report definition schema generation (2005,
									// 2008, 2010, 2016) plus the designer namespace, so the
									// lookups below work whichever schema the file uses.
									XmlNamespaceManager namespaceManager = new XmlNamespaceManager(XML.NameTable);
									namespaceManager.AddNamespace("rdef", @"http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition");
									namespaceManager.AddNamespace("rdef2010", @"http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition");
									namespaceManager.AddNamespace("rdsg", @"http://schemas.microsoft.com/SQLServer/reporting/reportdesigner");
									namespaceManager.AddNamespace("rdef2005", @"http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition");
									namespaceManager.AddNamespace("rdef2016", @"http://schemas.microsoft.com/sqlserver/reporting/2016/01/reportdefinition");

									XML.Load(rsFile.FullName);

									//set Licence
									string myLicenceExpD = wrsServerLicense.ExpirationDate.ToString("yyyy-MM-dd");
									// The expiry is moved one day later so the report keeps
									// working through its last licensed day, so a license ending
									// on day D is checked against D+1. Year 9999 is skipped
									// because adding a day there could pass DateTime.MaxValue.
									if (wrsServerLicense.ExpirationDate.Year < 9999)
									{
										myLicenceExpD = wrsServerLicense.ExpirationDate.AddDays(1).ToString("yyyy-MM-dd");
									}
									
									// VB code placed in the report's Code block; it throws when
									// the expiry is earlier than Now, and the message names the
									// reseller from the license data.
									string CheckLicense = "  If CDate(\"" + myLicenceExpD + "\") < Now() Then" + Environment.NewLine +
										"    throw new Exception (\"License Watchdoc has expired [until " + myLicenceExpD + "], please contact your Watchdoc partner " + wrsServerLicense.Data["Reseller"].ToString() + "\")" + Environment.NewLine +
										" End If ";

                                    XmlNode xmlExistingCodeNode;
                                    // The first schema namespace with a Report/Code element wins;
                                    // the last fallback matches a file with no namespace.
                                    if (XML.SelectSingleNode("rdef2005:Report/rdef2005:Code", namespaceManager) != null)
                                    {
                                        xmlExistingCodeNode = XML.SelectSingleNode("rdef2005:Report/rdef2005:Code", namespaceManager);
                                    }
                                    else if (XML.SelectSingleNode("rdef2010:Report/rdef2010:Code", namespaceManager) != null)
                                    {
                                        xmlExistingCodeNode = XML.SelectSingleNode("rdef2010:Report/rdef2010:Code", namespaceManager);
                                    }
                                    else if (XML.SelectSingleNode("rdef2016:Report/rdef2016:Code", namespaceManager) != null)
                                    {
                                        xmlExistingCodeNode = XML.SelectSingleNode("rdef2016:Report/rdef2016:Code", namespaceManager);

                                    }
                                    else if (XML.SelectSingleNode("rdef:Report/rdef:Code", namespaceManager) != null)
                                    {
                                        xmlExistingCodeNode = XML.SelectSingleNode("rdef:Report/rdef:Code", namespaceManager);

                                    }
                                    else
                                    {
                                        xmlExistingCodeNode = XML.SelectSingleNode("/Report/Code", namespaceManager);
                                    }

                                    // Creating Code with an empty namespace serializes it with
                                    // xmlns="", which is stripped from the final text, so the
                                    // element falls into the report's default namespace when the
                                    // server parses it.
                                    if (xmlExistingCodeNode == null) // (If file code is empty we create a new node Code) We insert License in the newly created code.
                                    {
                                        xmlExistingCodeNode = XML.CreateElement("Code", "");
										xmlExistingCodeNode.InnerText = CheckLicense;
										XML.DocumentElement.AppendChild(xmlExistingCodeNode);
									}
									else // if we found "<Code>"
									{ // if Protected Overrides Sub OnInit() has been found, the license placeholder is replaced by the license check
										// Only a Code block containing an OnInit override has its
										// placeholder exception replaced by the license check;
										// other Code blocks keep their content.
										if(xmlExistingCodeNode.InnerXml.Contains("Protected Overrides Sub OnInit()"))
                                        {
											xmlExistingCodeNode.InnerText = xmlExistingCodeNode.InnerText.Replace("throw new Exception(\"invalid license error\")", CheckLicense);
										}										 
										// AppendChild on a node already in the document moves it,
										// so an existing Code element ends up as the last child of
										// Report.
										XML.DocumentElement.AppendChild(xmlExistingCodeNode);
									}



									//find Languages Paramter
									if (System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) == "Statement")
									{
										// Only the report named Statement gets the default of its
										// language parameter rewritten.
										XmlNode rspNodes;

										if (XML.SelectSingleNode("rdef2005:Report/rdef2005:ReportParameters", namespaceManager) != null)
										{
											rspNodes = XML.SelectSingleNode("rdef2005:Report/rdef2005:ReportParameters", namespaceManager);
										}
										else if (XML.SelectSingleNode("rdef2010:Report/rdef2010:ReportParameters", namespaceManager) != null)
										{
											rspNodes = XML.SelectSingleNode("rdef2010:Report/rdef2010:ReportParameters", namespaceManager);
										}
										else if (XML.SelectSingleNode("rdef2016:Report/rdef2016:ReportParameters", namespaceManager) != null)
										{
											rspNodes = XML.SelectSingleNode("rdef2016:Report/rdef2016:ReportParameters", namespaceManager);

										}
										else if (XML.SelectSingleNode("rdef:Report/rdef:ReportParameters", namespaceManager) != null)
										{
											rspNodes = XML.SelectSingleNode("rdef:Report/rdef:ReportParameters", namespaceManager);
										}
										else
										{
											rspNodes = XML.SelectSingleNode("/Report/ReportParameters", namespaceManager);
										}

										string languageParameter = "language";
										XmlNode languageNode = null;
										string languageExpression = language;

										// Maps the setup window's language label to an RDL
										// expression such as ="en-GB"; an unknown label is written
										// as given.
										switch (languageExpression)
										{
											case "FR Francais":
												languageExpression = "=\"fr-FR\"";
												break;
											case "UK English":
												languageExpression = "=\"en-GB\"";
												break;
											case "US English":
												languageExpression = "=\"en-US\"";
												break;
											case "DE Deutsch":
												languageExpression = "=\"de-DE\"";
												break;
											case "RU Pусский":
												languageExpression = "=\"ru-RU\"";
												break;
										}
										// Same namespace order as for Code; the default value of
										// the parameter named language is replaced when that
										// parameter exists.
										if (XML.SelectSingleNode("rdef2005:Report/rdef2005:ReportParameters", namespaceManager) != null)
										{
											rspNodes = XML.SelectSingleNode("rdef2005:Report/rdef2005:ReportParameters", namespaceManager);
											languageNode = rspNodes.SelectSingleNode("rdef2005:ReportParameter[@Name=\"" + languageParameter + "\"]", namespaceManager);

											if (languageNode != null)
											{

												languageNode.SelectSingleNode("rdef2005:DefaultValue/rdef2005:Values/rdef2005:Value", namespaceManager).InnerText = languageExpression;
											}

										}
										else if (XML.SelectSingleNode("rdef2010:Report/rdef2010:ReportParameters", namespaceManager) != null)
										{
											rspNodes = XML.SelectSingleNode("rdef2010:Report/rdef2010:ReportParameters", namespaceManager);
											languageNode = rspNodes.SelectSingleNode("rdef2010:ReportParameter[@Name=\"" + languageParameter + "\"]", namespaceManager);

											if (languageNode != null)
											{

												languageNode.SelectSingleNode("rdef2010:DefaultValue/rdef2010:Values/rdef2010:Value", namespaceManager).InnerText = languageExpression;
											}
										}
										else if (XML.SelectSingleNode("rdef2016:Report/rdef2016:ReportParameters", namespaceManager) != null)
										{
											rspNodes = XML.SelectSingleNode("rdef2016:Report/rdef2016:ReportParameters", namespaceManager);
											languageNode = rspNodes.SelectSingleNode("rdef2016:ReportParameter[@Name=\"" + languageParameter + "\"]", namespaceManager);

											if (languageNode != null)
											{

												languageNode.SelectSingleNode("rdef2016:DefaultValue/rdef2016:Values/rdef2016:Value", namespaceManager).InnerText = languageExpression;
											}

										}
										else if (XML.SelectSingleNode("rdef:Report/rdef:ReportParameters", namespaceManager) != null)
										{
											rspNodes = XML.SelectSingleNode("rdef:Report/rdef:ReportParameters", namespaceManager);
											languageNode = rspNodes.SelectSingleNode("rdef:ReportParameter[@Name=\"" + languageParameter + "\"]", namespaceManager);
											if (languageNode != null)
											{

												languageNode.SelectSingleNode("rdef:DefaultValue/rdef:Values/rdef:Value", namespaceManager).InnerText = languageExpression;
											}
										}
										else
										{
											rspNodes = XML.SelectSingleNode("/Report/ReportParameters", namespaceManager);
											languageNode = rspNodes.SelectSingleNode("ReportParameter[@Name=\"" + languageParameter + "\"]", namespaceManager);
											if (languageNode != null)
											{

												languageNode.SelectSingleNode("rdef2010:DefaultValue/rdef2010:Values/rdef2010:Value", namespaceManager).InnerText = languageExpression;
											}
										}
										// With the alternate OEM license, the default brand
										// literal in expressions is replaced by the alternate one;
										// in every case the xmlns="" left by newly created
										// elements is removed.
										if (whitelabel.Contains("GALDABEX"))
										{
											definition = Encoding.UTF8.GetBytes(XML.InnerXml.Replace("xmlns=\"\"", "").Replace("=\"RENVOLIA\"<", " =\"GALDABEX\"<"));
										}
										else
										{
											definition = Encoding.UTF8.GetBytes(XML.InnerXml.Replace("xmlns=\"\"", ""));
										}
									}
									else
									{
										definition = Encoding.UTF8.GetBytes(XML.InnerXml.Replace("xmlns=\"\"", ""));
									}



									try
									{


										// The report name is the file name without its extension;
										// isforced lets CreateReport overwrite an existing report.
										rs.CreateReport(System.IO.Path.GetFileNameWithoutExtension(rsFile.Name), @"/" + reportfolder, isforced, definition, null);
										log.Info("Rapport : " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " has been created");
										if (isgui) { if (progress == null) { } else progress("Step 5/5 : Uploading ... the report " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " has been uploaded on " + _siteUrl, false); }
									}
									catch (SoapException e)
									{
										// An existing report without isforced stops the whole
										// upload, and files later in the list are not uploaded.
										if (e.Detail.InnerText.StartsWith("rsItemAlreadyExists"))
										{
											log.Warn("The rapport : " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " already exists. Please delete it you want to replace it");
											if (isgui)
											{
												System.Windows.Forms.MessageBox.Show("The rapport : " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " already exists.  Please delete it or check 'Overwrite Existing Reports' <= Advanced mode ");
												if (progress == null) { } else progress("Step 5/5 : the report " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + "already exists. Please delete it or check Overwrite Existing Reports <= Advanced mode " + e.Message, false);
											}
											return;
										}
										else
										{
											log.Error("The rapport : " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " can't be upload. Please Check your rdl :" + e.Message);
											if (isgui)
											{
												System.Windows.Forms.MessageBox.Show("The rapport : " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " can't be upload. Please Check your rdl");
												if (progress == null) { } else progress("The rapport : " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " can't be upload. Please Check your rdl" + e.Message, false);
											}
											return;
										}

									}
									catch (Exception uploadError)
									{
										log.Error("Failed To create the rapport : " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name));
										log.Error("Stack : " + uploadError.Message);
										if (isgui)
										{
											System.Windows.Forms.MessageBox.Show("Failed to upload the report " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " on " + _siteUrl + "\nError :" + uploadError.Message);
											if (progress == null) { } else progress("Step 5/5 : Failed to upload the report " + System.IO.Path.GetFileNameWithoutExtension(rsFile.Name) + " on " + _siteUrl + "Error :" + uploadError.Message, true);
										}
										// Any other exception likewise ends the upload at this
										// file.
										return;
									}
								}

								// The success message appears only in GUI mode; AssetsStatus false
								// adds a reminder to run the SQL script on the database read from
								// the server.
								if (isgui)
								{
									string sprocerr = "";
									if (!AssetsStatus) { sprocerr = "Don't forget to execute the SQL stored procedure : .\\sql\\Mssql_Wrstools.sql\n SQL server : " + SqlServer + ". Database : " + db; }
									System.Windows.Forms.MessageBox.Show("!!! Congratulation !!! \n " + wdType + "RS has been successfully installed on " + _siteUrl + "\n" + sprocerr);
									// Folder name URL-encoded with + for spaces, used in the link
									// passed to progress.
									string eewfolder = whitelabel.Contains("GALDABEX") ? "Galdabex+Print+Professional+Reports" : "Watchdoc+for+Reporting+Service";
									if (progress == null) { } else progress("Step 5/5 : !!! Congratulation !!! \n " + wdType + "RS has been successfully installed on " + _siteUrl + "/Pages/Folder.aspx?ItemPath=%2f" + eewfolder + " \n" + sprocerr, false);
								}
							}
						}
					}
				}

			}
		}

		/// <summary>
		/// Modal prompt that returns the typed text when confirmed with the button or Enter, and an
		/// empty string when the window is closed any other way.
		/// </summary>
		public static string ShowDialog(string text, string caption)
		{
			Form prompt = new Form()
			{
				Width = 500,
				Height = 150,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				Text = caption,
				StartPosition = FormStartPosition.CenterScreen
			};
			Label textLabel = new Label() { Left = 50, Top = 20, Text = text };
			TextBox textBox = new TextBox() { Left = 50, Top = 50, Width = 400 };
			// DialogResult OK on the button makes ShowDialog return OK, and AcceptButton maps
			// Enter to the same button.
			Button confirmation = new Button() { Text = "Add", Left = 350, Width = 100, Top = 70, DialogResult = DialogResult.OK };
			confirmation.Click += (sender, e) => { prompt.Close(); };
			prompt.Controls.Add(textBox);
			prompt.Controls.Add(confirmation);
			prompt.Controls.Add(textLabel);
			prompt.AcceptButton = confirmation;

			return prompt.ShowDialog() == DialogResult.OK ? textBox.Text : "";
		}
		public static void subscribe()
		{
			wrsTools.ReportService.ReportingService2005 rs = new wrsTools.ReportService.ReportingService2005();
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;
			// Define subscription parameters
			string myReport = "/SampleReports/Employee Sales Summary";
			string myDescription = "Send email to anyone@microsoft.com";
			string myEventType = "TimedSubscription";
			string myScheduleXml = "<ScheduleDefinition><StartDateTime>2003-02-24T09:00:00-08:00</StartDateTime><WeeklyRecurrence><WeeksInterval>1</WeeksInterval><DaysOfWeek><Monday>True</Monday></DaysOfWeek></WeeklyRecurrence></ScheduleDefinition>";

			// Specify parameters
			wrsTools.ReportService.ParameterValue[] myParameters = new wrsTools.ReportService.ParameterValue[8];
			myParameters[0] = new wrsTools.ReportService.ParameterValue();
			myParameters[0].Name = "TO";
			myParameters[0].Value = "dank@adventure-works.com";
			myParameters[1] = new wrsTools.ReportService.ParameterValue();
			myParameters[1].Name = "ReplyTo";
			myParameters[1].Value = "reporting@adventure-works.com";
			myParameters[2] = new wrsTools.ReportService.ParameterValue();
			myParameters[2].Name = "IncludeReport";
			myParameters[2].Value = "True";
			myParameters[3] = new wrsTools.ReportService.ParameterValue();
			myParameters[3].Name = "RenderFormat";
			myParameters[3].Value = "MHTML";
			myParameters[4] = new wrsTools.ReportService.ParameterValue();
			myParameters[4].Name = "Subject";
			myParameters[4].Value = "@ReportName was executed at @ExecutionTime";

			myParameters[5] = new wrsTools.ReportService.ParameterValue();
			myParameters[5].Name = "Comment";
			myParameters[5].Value = "Here is your daily sales report for Michael.";
			myParameters[6] = new wrsTools.ReportService.ParameterValue();
			myParameters[6].Name = "IncludeLink";
			myParameters[6].Value = "True";
			myParameters[7] = new wrsTools.ReportService.ParameterValue();
			myParameters[7].Name = "Priority";
			myParameters[7].Value = "NORMAL";

			// Assign subscription values
			string scheduleDefinition = myScheduleXml;
			wrsTools.ReportService.ExtensionSettings extSettings = new wrsTools.ReportService.ExtensionSettings()
			{
				Extension = "Report Server Email",
				ParameterValues = myParameters
			};

			// Create a subscription that includes parameter values
			// and an enhanced schedule.
			try
			{
				rs.CreateSubscription(myReport, extSettings, myDescription,
				   myEventType, scheduleDefinition, null);
			}
			catch (SoapException e)
			{
				Console.WriteLine(e.Detail.InnerXml.ToString());
			}
		}

		/// <summary>
		/// Accepts an address only when MailAddress parses it and its Address part equals the input
		/// exactly, so display-name forms with angle brackets are rejected; for a ;-separated list
		/// the result is decided by the first entry that parses.
		/// </summary>
		public static bool IsValidEmail(string email)
		{
			if (String.IsNullOrEmpty(email)) return false;
			bool ValidEmail;
			if (email.Contains(";"))
			{
				ValidEmail = true;
				foreach (string multimails in email.Split(';'))
				{
					MailAddress m;
					try
					{
						m = new MailAddress(multimails);
					}
					catch
					{
						ValidEmail = false;
						continue;
					}
					return (m.Address == multimails);
				}
				return ValidEmail;
			}
			else
			{
				try
				{
					MailAddress m = new MailAddress(email);
					return (m.Address == email);
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// A session id is valid when it is non-empty and equals neither Token.KEY_INVALID nor
		/// Token.KEY_UNAUTHORIZED.
		/// </summary>
		public static bool isValidSessionId(string sessionID)
		{
			if (!String.IsNullOrEmpty(sessionID) &&
				(sessionID != Token.KEY_INVALID &&
				 sessionID != Token.KEY_UNAUTHORIZED))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// GETs the Reporting Services endpoint with the running Windows account or, when rsLogin
		/// is set, with NTLM credentials for that URL; it returns true for an OK or Unauthorized
		/// status and false when a WebException is thrown.
		/// </summary>
		public static bool urlexists(string url, string rsLogin, string rsPassword)
		{
			try
			{
				HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
				request.UseDefaultCredentials = true;
				if (!string.IsNullOrWhiteSpace(rsLogin))
				{// Advanced Authentication Login:password  
					request.UseDefaultCredentials = false;
					request.PreAuthenticate = true;
					NetworkCredential networkCred = new NetworkCredential(rsLogin, rsPassword);
					CredentialCache credCache = new CredentialCache();
					credCache.Add(new Uri(url), "NTLM", networkCred);
					request.Credentials = credCache;
				}

				request.Method = "GET";
				HttpWebResponse httpresponse = request.GetResponse() as HttpWebResponse;
				log.Info("GET on " + url + ": " + httpresponse.StatusCode.ToString());
				return httpresponse.StatusCode == HttpStatusCode.OK || httpresponse.StatusCode == HttpStatusCode.Unauthorized;
			}
			catch (WebException ex)
			{
				log.Info("GET on " + url + ": " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// License context passed to ServerLicense.Validate: it reports this machine's name, DNS
		/// name and MAC addresses, and limits acceptance to product code WRS, environment SELFHOST
		/// and version 4.6.
		/// </summary>
		sealed class WrsLicenseContext : ILicenseContext
		{
			public string ServerName
			{
				get
				{
					return Environment.MachineName;
				}
			}

			public string FullyQualifiedDnsName
			{
				get { return HardwareInfo.GetComputerNameDnsFullyQualified(); }
			}

			/// <summary>
			/// GUID returns the machine name, the same value as ServerName.
			/// </summary>
			public string GUID
			{
				get { return Environment.MachineName; }
			}

			/// <summary>
			/// Only ROOT_CERTIFICATES is answered, with the server root certificates; any other
			/// name yields null.
			/// </summary>
			public object GetMetaData(string name)
			{
				switch (name)
				{
					case "ROOT_CERTIFICATES":
						return Renvolia.Watchdoc.Licensing.WatchdocServerCertificates.GetRootCertificates();
					default:
						return null;
				}
			}

			public string[] ProductCode
			{
				get { return new string[] { "WRS" }; }
			}

			public IReadOnlyCollection<string> GetProductCodes() => ProductCode.ToList().AsReadOnly();

			public string[] Environments
			{
				get { return new string[] { "SELFHOST" }; }
			}

			public bool AcceptProductCode(string code)
			{
				// if ProductCode is empty, accept any code,
				// else return true if the code is found in the list
				return ProductCode.Length == 0 || ProductCode.Contains(code ?? string.Empty, StringComparer.OrdinalIgnoreCase);
			}
			public bool AcceptEnvironment(string env)
			{
				return Environments.Length == 0 || Environments.Contains(env ?? string.Empty, StringComparer.OrdinalIgnoreCase);
			}

			public IReadOnlyCollection<string> GetEnvironments() => new[] { "SELFHOST" };

			/// <summary>
			/// UPGVersion is -1, so the version is the two-part 4.6.
			/// </summary>
			public Version GetVersion() => this.UPGVersion >= 0 ? new Version(this.MajorVersion, this.MinorVersion, this.UPGVersion) : new Version(this.MajorVersion, this.MinorVersion);

			/// <summary>
			/// Accepts when the text Major.Minor.UPG, here 4.6.-1, matches the pattern ver through
			/// KTL.Like ignoring case, or for the 5.4.* pattern when the version is 5.5.
			/// </summary>
			public bool AcceptVersion(string ver)
			{
				return ver == "5.4.*" && MajorVersion == 5 && MinorVersion == 5 || KTL.Like(string.Format("{0}.{1}.{2}", MajorVersion, MinorVersion, UPGVersion), ver, true);
			}

			/// <summary>
			/// This context never reports a key as revoked.
			/// </summary>
			public bool IsRevokedKey(string key)
			{
				return false;
			}
			/// <summary>
			/// One entry per adapter; an adapter whose MAC is missing or not six bytes gives a null
			/// entry, and no adapters gives null rather than an empty array.
			/// </summary>
			public string[] MACAddresses
			{
				get {
					var nics = HardwareInfo.EnumNetworkAdapters();
					if (nics == null || nics.Length == 0) return null;

					var infos = new string[nics.Length];
					for (int i = 0; i < nics.Length; i++)
					{
						byte[] mac = nics[i].MAC;
						infos[i] = (mac != null && mac.Length == 6) ? Renvolia.Networking.IPAddressHelpers.MACAddressToString(mac) : null;
					}
					return infos;
				}
			}

			public int MajorVersion
			{
				get { return 4; }
			}


			public int MinorVersion
			{
				get { return 6; }
			}


			public int UPGVersion
			{
				get { return -1; }
			}
		}
	}
}
