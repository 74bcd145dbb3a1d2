using System.Collections.Generic;
using System.Linq;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Watchdoc.SpoolMonitor.WES.Sharp;
using Renvolia.Watchdoc.SpoolMonitor.WES.Xerox;
using Renvolia.WES.Xerox.Scan.Models;
using Renvolia.WES.Scan;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class ScanConstraintTests
	{
		// The rules of a device's scan settings, as its scan controller builds them
		private static ConstraintSet SharpRules() => new ConstraintSet(SharpConstraintsHelper.GetSharpConstraints().Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));

		private static List<string> Failing(ConstraintSet rules, JsonObject settings) => rules.Evaluate(settings).Select(c => c.Id).OrderBy(id => id).ToList();

		[Fact]
		public void Scan_Settings_Are_Checked_Against_The_Rules_That_Their_Values_Bring_In()
		{
			var rules = SharpRules();

			// A colour scan to PDF breaks no rule
			Assert.Empty(Failing(rules, new JsonObject { ["color-mode"] = "FULL_COLOR", ["file-format"] = "PDF", ["compression"] = "JPEG", ["compression-ratio"] = "MIDDLE" }));

			// A long original must be scanned in monochrome, simplex, without preview
			var failing = Failing(rules, new JsonObject { ["original-size"] = "LONG", ["color-mode"] = "FULL_COLOR", ["file-format"] = "PDF", ["compression"] = "JPEG", ["compression-ratio"] = "MIDDLE", ["duplex-mode"] = "DUPLEX", ["preview"] = true, ["special-mode"] = "NONE" });
			Assert.Equal(new[] { "OriginalSizeLongImposeCompression", "OriginalSizeLongImposeMonochrome", "OriginalSizeLongImposeNoPreview", "OriginalSizeLongImposeSimplex" }, failing);

			// Set in monochrome, the same scan is held to the monochrome rules instead of the colour ones
			failing = Failing(rules, new JsonObject { ["original-size"] = "LONG", ["color-mode"] = "MONOCHROME", ["file-format"] = "JPEG", ["compression"] = "MMR", ["duplex-mode"] = "SIMPLEX", ["preview"] = false, ["special-mode"] = "NONE" });
			Assert.Equal(new[] { "MonochromeImposeFileFormat" }, failing);
		}

		[Fact]
		public void Konica_Minolta_Scan_Settings_Hold_Jpeg_To_One_Page_Per_File()
		{
			var rules = new ConstraintSet(Renvolia.WES.KonicaMinolta.KmConstraintsHelper.GetKmConstraints().Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
			var jpeg = rules.Values.First(c => c.Id == "JpegImpliesPageSettings");

			// The settings hold the device's numbers: file type 3 is JPEG, page setting 2 is one page per file
			Assert.Equal(ConstraintResult.Fail, jpeg.Evaluates(new JsonObject { ["OutFileType"] = 3, ["OutPageSettings"] = 1 }));
			Assert.Equal(ConstraintResult.Pass, jpeg.Evaluates(new JsonObject { ["OutFileType"] = 3, ["OutPageSettings"] = 2 }));
			Assert.Equal(ConstraintResult.NotApplicable, jpeg.Evaluates(new JsonObject { ["OutFileType"] = 1, ["OutPageSettings"] = 1 }));
		}

		[Fact]
		public void Xerox_Scan_Settings_Are_Held_To_The_Rules_Of_Their_Format_And_Contrast()
		{
			var rules = new ConstraintSet(XeroxConstraintsHelper.GetXeroxConstraints().Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
			JsonObject Settings(object values) => JsonObject.FromObject(values);

			// colour mode auto needs a PDF, and text recognition a low resolution and the document's languages
			Assert.Equal(new[] { "ColorModeAutoRequiresPDF", "OCRRequiresLowResolution", "OCRRequiresSourceDocumentLanguage" },
				Failing(rules, Settings(new { ColorMode = ColorMode.Auto, DocumentFormat = DocumentFormat.Xps, SearchableText = SearchableText.SearchableImage, Resolution = Resolution.R600X600 })));
			Assert.Empty(Failing(rules, Settings(new { ColorMode = ColorMode.Auto, DocumentFormat = DocumentFormat.Pdf, SearchableText = SearchableText.SearchableImage, Resolution = Resolution.R300X300, SourceDocumentLanguages = "fr" })));

			// a manual contrast, read under the name the device and the scan ticket give it, needs its value
			Assert.Equal(new[] { "ContrastManualRequiresManualValue" }, Failing(rules, Settings(new { ContrastType = ContrastType.Manual, DocumentFormat = DocumentFormat.Pdf, SearchableText = SearchableText.SearchableImage, SourceDocumentLanguages = "fr" })));
		}

		[Fact]
		public void A_Rule_Written_As_A_Lambda_Reads_Back_From_Its_Text_And_Skips_When_Its_Condition_Is_Not_Met()
		{
			var rule = Constraint.Make<SharpConstraintsHelper.SharpScanModel>("R", x => x.ExposureLevel.NoneOf(null, 0), x => x.ExposureMode != null);
			Assert.Equal("exposure-level", rule.Setting);
			// The lambda and the text of the same rule give the same conditions
			Assert.Equal(rule.Check, Condition.Parse(rule.Check.Serialize()));
			Assert.Equal(rule.When, Condition.Parse(rule.When.Serialize()));

			Assert.Equal(ConstraintResult.NotApplicable, rule.Evaluates(new JsonObject { ["exposure-level"] = 0 }));
			Assert.Equal(ConstraintResult.Fail, rule.Evaluates(new JsonObject { ["exposure-mode"] = "AUTO", ["exposure-level"] = 0 }));
			Assert.Equal(ConstraintResult.Pass, rule.Evaluates(new JsonObject { ["exposure-mode"] = "AUTO", ["exposure-level"] = 3 }));

			// A check that reads two settings names no single setting: it is refused
			Assert.Throws<System.ArgumentException>(() => Constraint.Make<SharpConstraintsHelper.SharpScanModel>("Bad", x => x.ColorMode == x.FileFormat));
		}
	}
}
