using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using System.Windows.Forms;
using wrsTools;
using Xunit;

namespace Renvolia.Tests.WrsTools
{
	public class WrsToolsTests
	{
		[Fact]
		public void A_Command_Word_That_Is_Not_Known_Ends_With_Exit_Code_Minus_One()
		{
			TextReader input = Console.In;
			Console.SetIn(new StringReader(Environment.NewLine));
			try
			{
				// The entry point takes the arguments as one string array. "report UPLOAD" is not
				// a command it knows, so it sets exit code -1.
				typeof(WrsSetup).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "report", "UPLOAD" } });
				Assert.Equal(-1, Environment.ExitCode);
			}
			finally
			{
				// Put back, since a later test or the test host would otherwise see -1.
				Environment.ExitCode = 0;
				Console.SetIn(input);
			}
		}

		[Fact]
		public void ExtractReports_Logs_In_To_The_Server_Reads_Its_Mail_Settings_Finds_The_Report_Server_And_Asks_For_Its_Input()
		{
			const string password = "maintenance-tests";
			int port = ServerProcess.FreePort();
			using (var server = new ServerProcess(config =>
			{
				// The password that /wdpassword must match to log in.
				config.SelectSingleNode("config/general").AppendChild(config.CreateElement("maintenance-password")).InnerText = password;
				var mail = config.DocumentElement.AppendChild(config.CreateElement("notifications")).AppendChild(config.CreateElement("config"));
				mail.AppendChild(config.CreateElement("mail-enabled")).InnerText = "true";
				mail.AppendChild(config.CreateElement("smtp-server")).InnerText = "127.0.0.1";
			}))
			using (var reports = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(ServerProcess.AppFolder, "ReportServer.exe")}\" {port} \"{ServerProcess.NewFolder()}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				try
				{
					reports.StandardOutput.ReadLine(); // the stand-in listens once it says so
					// Reaching the prompt for input data, with exit code 0, shows that the login,
					// the mail settings and the report server's address all passed.
					string output = Run("EXTRACTREPORTS", "/wdserver=127.0.0.1", "/wdport=" + server.RemotingPort, "/wdpassword=" + password,
						$"/rsserver=http://127.0.0.1:{port}/reportserver/ReportExecution2005.asmx");
					Assert.Contains("Please choose your input data (-SQL,-CSV,-ROLE,-USERS)", output);
					Assert.DoesNotContain("Please check your Reporting Service url", output);
					Assert.Equal(0, Environment.ExitCode);
					// the server may also be given as host:port
					Assert.Contains("Please choose your input data", Run("EXTRACTREPORTS", "/wdserver=127.0.0.1:" + server.RemotingPort, "/wdpassword=" + password,
						$"/rsserver=http://127.0.0.1:{port}/reportserver/ReportExecution2005.asmx"));

					// A wrong password is refused with this message and exit code -1.
					Assert.Contains("Connexion error with watchdoc", Run("EXTRACTREPORTS", "/wdserver=127.0.0.1", "/wdport=" + server.RemotingPort, "/wdpassword=wrong",
						$"/rsserver=http://127.0.0.1:{port}/reportserver/ReportExecution2005.asmx"));
					Assert.Equal(-1, Environment.ExitCode);
				}
				finally
				{
					Environment.ExitCode = 0;
					reports.Kill();
					server.Stop();
				}
			}
		}

		/// <summary>Runs the command line and returns what it wrote</summary>
		private static string Run(params string[] args)
		{
			TextReader input = Console.In;
			TextWriter output = Console.Out, error = Console.Error;
			var written = new StringWriter();
			Console.SetIn(new StringReader(Environment.NewLine));
			Console.SetOut(written);
			Console.SetError(written);
			try
			{
				// Cleared first, so the code checked afterwards comes from this run.
				Environment.ExitCode = 0;
				typeof(WrsSetup).Assembly.EntryPoint.Invoke(null, new object[] { args });
				return written.ToString();
			}
			finally
			{
				Console.SetIn(input);
				Console.SetOut(output);
				Console.SetError(error);
			}
		}

		[Fact]
		public void The_Window_Opens_And_Its_Upload_Stops_At_A_Licence_File_That_Is_Missing_Or_Not_Signed()
		{
			string reports = Path.Combine(Path.GetTempPath(), "wrs-reports-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(reports);
			File.WriteAllText(Path.Combine(reports, "Statement.rdl"), "<Report/>");
			string missing = Path.Combine(reports, "missing.lic");
			string unsigned = Path.Combine(reports, "unsigned.lic");
			// The licence file has content but no signature, so the upload must stop at its first
			// step.
			File.WriteAllText(unsigned, "SGVsbG8gV1JT");

			Assert.Contains("License WatchdocRS was not found (" + missing + ")", Upload(reports, missing));
			string steps = Upload(reports, unsigned);
			Assert.Contains("Step 1/5 : Bad license file (", steps);
			Assert.DoesNotContain("Step 2/5", steps);
		}

		/// <summary>Opens the setup window, runs its upload and returns the steps it showed.</summary>
		private static string Upload(string reports, string licence)
		{
			// A WinForms timer ticks on this thread's message loop. The message box's modal loop
			// keeps that loop running, so the closer fires while the upload waits on the box.
			using (WrsSetup setup = new WrsSetup())
			using (Timer closer = new Timer { Interval = 200 })
			{
				// Closes the message box that the upload shows, as a user would.
				closer.Tick += (sender, e) => { foreach (Form form in Application.OpenForms) if (form != setup) { form.Close(); break; } };
				setup.Show();
				setup.reportsPath.Text = reports;
				setup.licensePath.Text = licence;
				closer.Start();
				setup.Upload();
				// After stopping, the upload leaves its button enabled for another try.
				Assert.True(setup.upload.Enabled);
				return setup.steps.Text;
			}
		}
	}
}
