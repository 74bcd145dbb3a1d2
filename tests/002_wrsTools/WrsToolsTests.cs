using System;
using System.IO;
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
				typeof(WrsSetup).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "report", "UPLOAD" } });
				Assert.Equal(-1, Environment.ExitCode);
			}
			finally
			{
				Environment.ExitCode = 0;
				Console.SetIn(input);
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
			File.WriteAllText(unsigned, "SGVsbG8gV1JT");

			Assert.Contains("License WatchdocRS was not found (" + missing + ")", Upload(reports, missing));
			string steps = Upload(reports, unsigned);
			Assert.Contains("Step 1/5 : Bad license file (", steps);
			Assert.DoesNotContain("Step 2/5", steps);
		}

		/// <summary>Opens the setup window, runs its upload and returns the steps it showed.</summary>
		private static string Upload(string reports, string licence)
		{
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
				Assert.True(setup.upload.Enabled);
				return setup.steps.Text;
			}
		}
	}
}
