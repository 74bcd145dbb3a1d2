/*
 * Checks how EpsonHelloHelper turns an Epson job log into accounting entries and how it reads a
 * device id from a user agent. Each test builds JobLog objects or a user-agent string by hand and
 * asserts on the helper's output, with no device or server involved.
 */
using System.Linq;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Epson.Hello;
using Xunit;
using JobLog = Renvolia.WES.Epson.Hello.EpsonHelloDevice.JobLog;

namespace Renvolia.Tests.WES.Epson
{
	/// <summary>The job log that an Epson device gives after its jobs, read as the accounting of the jobs released and made there</summary>
	public class EpsonHelloTests
	{
		/// <summary>
		/// Every surface built here is A4 and two-sided; only the colour flag and the surface count
		/// vary.
		/// </summary>
		private static EpsonHelloDevice.SurfaceCount Surface(bool color, int count) => new EpsonHelloDevice.SurfaceCount { paper_size = "iso_a4_210x297mm", two_sided = true, color = color, num_surfaces = count };

		[Fact]
		public void Job_Log_Gives_The_Released_Print_And_Scans_With_Their_Users()
		{
			var jobs = new[]
			{
				new JobLog { sequential_number = 7, job_id = "p1", start_time = "2026-01-05 08:00:00", state = "done", job_type = "net_print", num_sheets = 2, num_impressions = 4,
					surfaces = new[] { Surface(true, 1), Surface(false, 3) }, print_info = new EpsonHelloDevice.PrintInformation { document_name = "report.pdf", document_username = "jdoe" } },
				new JobLog { sequential_number = 9, job_id = "c1", start_time = "2026-01-05 08:01:00", state = "aborted", job_type = "local_copy" },
				new JobLog { sequential_number = 8, job_id = "f1", sso_user_id = "asmith", start_time = "2026-01-05 08:02:00", state = "done", job_type = "local_scan",
					scan_info = new EpsonHelloDevice.ScanInformation { destination = "fax", fax_to = "0102030405" } },
			};

			// The log is not in sequence order (7, 9, 8), yet lastId comes back as 9, the highest
			// number in it, not the number of the last entry.
			var entries = EpsonHelloHelper.ReadAccounting(jobs, out int lastId).ToList();

			// the aborted job is left out, but still moves the last id read
			Assert.Equal(9, lastId);
			Assert.Equal(new[] { "p1", "f1" }, entries.Select(e => e.JobId));

			var print = entries[0];
			Assert.Equal(("print", "jdoe", "report.pdf"), (print.Type, print.User, print.Title));
			Assert.Equal(DocumentStatusCode.Printed, print.Status);
			Assert.True(print.IsPrinted && print.IsDuplex && print.IsColor);
			// Traced from the job above: num_impressions 4 gives 4 logical pages, num_sheets 2
			// gives 2 pages, and the single colour surface gives 1 colour page. The A4 paper-size
			// name gives media "a4" and a surface of 210 × 297.
			Assert.Equal((4, 2, 1, "a4", 210 * 297), (print.LogicalPages, print.Pages, print.ColorPages, print.Media, print.Surface));

			var fax = entries[1];
			// The user comes from sso_user_id and the destination from fax_to, since the scan has
			// no print info.
			Assert.Equal(("scan", "asmith", "0102030405"), (fax.Type, fax.User, fax.Destination));
			Assert.Equal(DocumentStatusCode.Sent, fax.Status);
		}

		[Fact]
		public void A_Job_With_A_Single_Surface_Entry_Keeps_Its_Duplex_Colour_And_Media()
		{
			var jobs = new[] { new JobLog { sequential_number = 1, job_id = "p2", start_time = "2026-01-05 09:00:00", state = "done", job_type = "net_print", num_sheets = 1, num_impressions = 2, surfaces = new[] { Surface(true, 2) } } };

			var print = EpsonHelloHelper.ReadAccounting(jobs, out _).Single();

			Assert.True(print.IsDuplex && print.IsColor);
			Assert.Equal(("a4", 210 * 297), (print.Media, print.Surface));
		}

		[Fact]
		public void Device_Id_Is_Read_From_The_User_Agent()
		{
			Assert.Equal("X9K2", EpsonHelloHelper.ExtractDeviceId("Mozilla/5.0 (EpsonDevice; Model: X9K2 )"));
			// Without the closing parenthesis after the model, no id is read.
			Assert.Null(EpsonHelloHelper.ExtractDeviceId("Mozilla/5.0 (EpsonDevice; Model: X9K2"));
			Assert.Null(EpsonHelloHelper.ExtractDeviceId(null));
		}
	}
}
