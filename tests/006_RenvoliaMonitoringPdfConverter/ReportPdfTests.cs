/*
 * Tests the monitoring charts and the HTML-to-PDF conversion. A status chart is rendered to PNG
 * and checked by its pixels, then embedded as a base64 data URI in a page that PdfConverter turns
 * into a PDF. Other tests check that an empty versus chart still draws something, and that a
 * missing converter throws without leaving its temporary page behind.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Charting;
using Renvolia.Monitoring.PdfConverter;
using Xunit;

namespace Renvolia.Tests.Monitoring
{
	public class ReportPdfTests
	{
		private static GraphModel StatusModel()
		{
			// Three job values that sum to 16, of which Printed is 12, or three quarters of the
			// pie; the page values sum to 48, of which 40 are printed.
			var jobs = new GraphData(3);
			jobs.Values[0].Set("Printed", 12, "Printed");
			jobs.Values[1].Set("Deleted", 3, "Deleted");
			jobs.Values[2].Set("OverQuota", 1, "Over quota");
			var pages = new GraphData(3);
			pages.Values[0].Set("printed", 40, "Printed");
			pages.Values[1].Set("deleted", 6, "Deleted");
			pages.Values[2].Set("timeout", 2, "Timeout");
			var model = new GraphModel();
			model.GraphCollection.Add(jobs);
			model.GraphCollection.Add(pages);
			return model;
		}

		[Fact]
		public async Task A_Report_With_A_Status_Chart_Is_Made_Into_A_Pdf()
		{
			var png = GraphCustom.StatsGraphStatusImage(StatusModel(), 400, 200, "#FFFFFF");
			using (var chart = new Bitmap(new MemoryStream(png)))
			{
				Assert.Equal(400, chart.Width);
				// the printed jobs fill most of the left pie, in the warning color (orange)
				var printed = chart.GetPixel(120, 140);
				Assert.True(printed.R > printed.G && printed.G > printed.B && printed.R - printed.B > 60, printed.ToString());
			}

			var html = "<html><body><h1>Monitoring report</h1><img src=\"data:image/png;base64," + Convert.ToBase64String(png) + "\"/></body></html>";
			// the converter, %lib%/wkhtmltopdf.exe, is Debian's wkhtmltopdf that the build puts there
			var converter = new PdfConverter(null, null);
			var pdf = await converter.GenerateScheduledPdfFromHtml(new UrlProcess { Id = "status", Content = html, IsLandscape = true }, CancellationToken.None);

			// The PDF must be larger than 1000 bytes, start with the %PDF- header and hold an
			// /Image object, which shows that the chart reached the output.
			Assert.True(pdf.Count > 1000);
			Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf.GetBytes(), 0, 8));
			Assert.Contains("/Image", Encoding.ASCII.GetString(pdf.GetBytes()));
		}

		[Fact]
		public void A_Versus_Chart_Without_Jobs_Draws_An_Empty_Pie()
		{
			// a queue and the others, neither with a job in the period
			var model = new VersusGraphModel { Color = GraphColor.DarkBlue, Label = "Pages" };
			model.GraphCollection.Add(new GraphData(2));
			using (var chart = new Bitmap(new MemoryStream(GraphCustom.StatsGraphVersusOthersImage(model, 200, 200, "#FFFFFF"))))
			{
				bool drawn = false;
				// Stops at the first pixel that differs from the white background; comparing
				// ToArgb avoids Color equality, which also compares the colors' names.
				for (int x = 0; x < chart.Width && !drawn; x++)
					for (int y = 0; y < chart.Height && !drawn; y++)
						drawn = chart.GetPixel(x, y).ToArgb() != Color.White.ToArgb();
				Assert.True(drawn);
			}
		}

		[Fact]
		public async Task Without_The_Converter_No_Pdf_Is_Made()
		{
			// ToolPath points at a fresh, unique directory under the temp folder, so no converter
			// can be found there.
			var converter = new PdfConverter(null, null) { ToolPath = Path.Combine(Path.GetTempPath(), "renvolia-nolib-" + Guid.NewGuid().ToString("N")) };
			// A Guid in the content makes the leftover-page search below match only this test's
			// page.
			var content = "<p>" + Guid.NewGuid() + "</p>";
			var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => converter.GenerateScheduledPdfFromHtml(new UrlProcess { Id = "none", Content = content }, CancellationToken.None));
			Assert.EndsWith("wkhtmltopdf.exe", ex.FileName);
			// the page written for the converter is not left behind
			Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "*.html"), f => { try { return File.ReadAllText(f) == content; } catch (IOException) { return false; } });
		}
	}
}
