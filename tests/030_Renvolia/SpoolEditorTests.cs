using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Data.JsonDb;
using Renvolia.SpoolEditing;
using Renvolia.SpoolEditing.IppAttributes.IppAttributeComputerRules;
using Renvolia.Spooling.IPP.Transport;
using Renvolia.Watchdoc.Printing;
using Renvolia.HAL.FileAccess;
using Renvolia.IO;
using Renvolia.SpoolEditing.SpoolEdition;
using Renvolia.Tools;
using Renvolia.FinishingEdition;
using Renvolia.FinishingEdition.SpoolEdition;
using Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules;
using Renvolia.Watchdoc.PDL;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.SpoolEditing
{
	/// <summary>A held PJL job edited before its release, as the finishing editor asks the spool editor</summary>
	public class SpoolEditorTests : System.IDisposable
	{
		/// <summary>A PJL job holding two pages of PCL 5, printed once, simplex</summary>
		private const string PjlJob = "\x1B%-12345X@PJL JOB NAME=\"report\"\r\n@PJL SET COPIES=1\r\n@PJL SET DUPLEX=OFF\r\n@PJL ENTER LANGUAGE=PCL\r\n"
			+ "\x1B" + "E\x1B&l26AHello\fWorld\f\x1B" + "E\x1B%-12345X@PJL EOJ\r\n\x1B%-12345X";

		/// <summary>A page of PCL XL filled in red, for a job in colour</summary>
		private static readonly byte[] PclXlColourPage = Encoding.ASCII.GetBytes(") HP-PCL XL;2;0;Comment tests\n").Concat(new byte[]
		{
			0xD1, 0x58, 0x02, 0x58, 0x02, 0xF8, 0x89, 0xC0, 0x00, 0xF8, 0x86, 0x41,   // UnitsPerMeasure, Measure, BeginSession
			0xC0, 0x00, 0xF8, 0x28, 0xC0, 0x02, 0xF8, 0x25, 0x43,                     // Orientation, A4, BeginPage
			0xC8, 0xC0, 0x03, 0xFF, 0x00, 0x00, 0xF8, 0x0B, 0x63,                     // a red SetBrushSource
			0xE1, 0x64, 0x00, 0x64, 0x00, 0xE8, 0x03, 0xE8, 0x03, 0xF8, 0x42, 0xA0,   // BoundingBox, Rectangle
			0x44, 0x42,                                                               // EndPage, EndSession
		}).ToArray();

		private static JobDocument Analyse(byte[] spool)
		{
			var stream = new BufferedBinaryStream(new MemoryStream(spool));
			var parser = LanguageFactory.AutoDetect(stream);
			var document = new JobDocument("pjl");
			Assert.True(parser.Analyse(document, stream));
			return document;
		}

		/// <summary>Writes the spool to a file, edits it as the finishing editor asks, and reads the edited spool back</summary>
		private static async Task<byte[]> Edit(byte[] bytes, JobDocument job, List<FinishingModification> modifications, ConversionQueueParameters queueParams = null)
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(path, bytes);
				using (var editor = new SpoolEditor())
				using (var spool = new MappedWritableFile(path))
				{
					await editor.EditSpool(spool, job, modifications, queueParams, CancellationToken.None);
					var edited = new byte[spool.Length];
					spool.ReadBytes(edited, 0, spool.Length, 0);
					return edited;
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		public SpoolEditorTests()
		{
			var config = new XmlDocument();
			config.LoadXml("<config/>");
			Config.Load(config);
			LanguageFactory.LoadDefaultParsers();
		}

		public void Dispose() => Config.LoadEmpty();

		[Fact]
		public async Task Copies_And_Duplex_Are_Set_In_The_Spool_And_Read_Back()
		{
			var bytes = Encoding.GetEncoding(28591).GetBytes(PjlJob);
			var job = Analyse(bytes);
			Assert.Equal(1, job.NbCopies);
			Assert.False(job.Duplex);

			var result = Analyse(await Edit(bytes, job, new List<FinishingModification>
			{
				new FinishingModification { Type = FinishingOption.ChangeCopies, NbCopies = 3 },
				new FinishingModification { Type = FinishingOption.ToDuplexLongEdge },
			}));

			Assert.Equal(3, result.NbCopies);
			Assert.True(result.Duplex);
			Assert.Equal(2, result.NbLogicalPages);
		}

		[Fact]
		public async Task A_Duplex_Job_Is_Set_Simplex_And_Renamed_And_An_Unchanged_Copy_Count_Leaves_The_Spool_As_It_Was()
		{
			var bytes = Encoding.GetEncoding(28591).GetBytes(PjlJob.Replace("@PJL SET DUPLEX=OFF", "@PJL SET DUPLEX=ON\r\n@PJL SET JOBNAME=\"report\""));
			var job = Analyse(bytes);
			Assert.True(job.Duplex);

			var result = Analyse(await Edit(bytes, job, new List<FinishingModification>
			{
				new FinishingModification { Type = FinishingOption.ToSimplex },
				FinishingModification.ChangeJobName("invoice"),
			}));
			Assert.False(result.Duplex);
			Assert.Equal("invoice", result.Title);
			Assert.Equal(2, result.NbLogicalPages);

			// the job is printed once already: nothing to edit
			Assert.Equal(bytes, await Edit(bytes, job, new List<FinishingModification> { new FinishingModification { Type = FinishingOption.ChangeCopies, NbCopies = 1 } }));
		}

		[Fact]
		public async Task A_Printer_Model_Stored_For_A_Queue_Is_Then_Read_From_Memory_Under_The_Version_Its_Configuration_Keeps()
		{
			var path = Path.Combine(Path.GetTempPath(), "ipp-models-" + System.Guid.NewGuid().ToString("N"));
			try
			{
				using (var db = new JsonDatabase("Queues", JsonDbDiskConfiguration.FromPath(path)))
				{
					db.Open();
					var factory = new IppClientFactory((_, _) => Task.FromResult<SpoolingQueueConfig>(null), (_, _) => { });
					factory.Init(db);
					// the model of the queue's printer, computed and stored at an earlier start
					await factory.SaveIppModel("Q1", Renvolia.Serialization.Json.CrystalJson.ParseObject("{ \"Vendor\": \"sharp\", \"IppAttrCapabilities\": { \"Tray\": true }, \"ModelRulesVersion\": \""
						+ IppModelRules.RULES_VERSION + "\", \"ModelCacheVersion\": \"1234\" }"), CancellationToken.None);
					string version = null;

					// the queue starts its finishing editor, which saves the model's version in the queue's configuration
					var editor = await FinishingEditor.CreateAsync("Q1", new List<AlterFinishingMode> { AlterFinishingMode.IppAttribute }, null, null, false, factory, () => version, (v, _, _) => version = v, CancellationToken.None);
					Assert.Equal("1234", version);
					// the next computation takes the model from memory, not from the store
					await factory.ClearModelCache("Q1", CancellationToken.None);
					Assert.NotNull(await editor.IppAttributeComputer.GetPrinterModelFromCache(CancellationToken.None));
				}
			}
			finally
			{
				Directory.Delete(path, true);
			}
		}

		[Fact]
		public async Task A_Colour_Job_Is_Set_Mono_On_Its_Colour_Mode_Line()
		{
			var bytes = Encoding.ASCII.GetBytes("\x1B%-12345X@PJL JOB NAME=\"report\"\r\n@PJL SET COLORMODE=COLOR\r\n@PJL ENTER LANGUAGE=PCLXL\r\n")
				.Concat(PclXlColourPage).Concat(Encoding.ASCII.GetBytes("\x1B%-12345X@PJL EOJ\r\n\x1B%-12345X")).ToArray();
			var job = Analyse(bytes);
			Assert.True(job.ColorFound);

			var edited = Encoding.ASCII.GetString(await Edit(bytes, job, new List<FinishingModification> { new FinishingModification { Type = FinishingOption.ToMono } }));
			// the value is set, not the same text at the start of the setting's name
			Assert.Contains("\n@PJL SET COLORMODE=BW\r\n", edited);
		}

		[Fact]
		public async Task A_Mono_Job_Sent_To_A_Queue_Of_Another_Brand_Loses_The_Grayscale_Line_That_Brand_Removes()
		{
			// the spool conversions the server reads from its data folder: a mono job sent to a "lab" queue keeps all but its grayscale setting
			var config = PathEnv.MapPath(SpoolEditor.SPOOL_CONVERSION_FILE_PATH);
			Directory.CreateDirectory(Path.GetDirectoryName(config));
			File.WriteAllText(config, "{ \"lab\": { \"MonoActions\": { \"DefaultAction\": \"AsIs\", \"ToRemove\": [ \"fact.SETGRAYSCALE\" ] } } }");
			try
			{
				var bytes = Encoding.GetEncoding(28591).GetBytes(PjlJob.Replace("@PJL SET DUPLEX=OFF", "@PJL SET DUPLEX=OFF\r\n@PJL SET GRAYSCALE=OFF"));
				var job = Analyse(bytes);
				Assert.False(job.ColorFound);

				var edited = await Edit(bytes, job, new List<FinishingModification>(), new ConversionQueueParameters { QueueBrand = "lab" });
				Assert.Equal(PjlJob, Encoding.GetEncoding(28591).GetString(edited));
			}
			finally
			{
				File.Delete(config);
			}
		}

		[Fact]
		public void Page_Offsets_Are_Shifted_By_All_The_Deletions_Before_Them()
		{
			var pages = new List<KeyValuePair<long, long>> { new(100, 150), new(300, 350), new(400, 450), new(600, 650) };
			// two deletions, the pages at 300 and 400 between them
			var deleted = new List<SpoolEditionParams> { new() { Begin = 160, End = 260 }, new() { Begin = 500, End = 550 } };

			Assert.Equal(new List<KeyValuePair<long, long>> { new(100, 150), new(200, 250), new(300, 350), new(450, 500) }, DeletePagesRules.RecalcOffsets(pages, deleted));
		}

		[Fact]
		public async Task A_Printer_Reached_In_Ipp_Offers_Its_Trays_And_Gets_A_Paper_Size_In_A_Media_Collection()
		{
			// the attributes a printer answers, that names no creation attributes
			var printer = CrystalJson.ParseObject("{ \"printer-make-and-model\": \"Sharp MX-3070\", \"media-source-supported\": [ \"tray-1\", \"tray-2\" ], "
				+ "\"media-supported\": [ \"iso_a4_210x297mm\", \"iso_a3_297x420mm\" ], \"media-default\": \"iso_a4_210x297mm\" }");
			// the finishing editor's IPP computer, its rules run on them as it runs them
			var computer = new IppAttributeComputer("Q1", null, null, null);
			var runner = new IppAttributeComputerRunner(computer.Id, computer.RulesManager.GetRule, printer);

			var model = await runner.RunGraphAsync(computer.RulesManager.GetGraph(computer.ModelRules.Item2, new JsonObject(), "printerModel"), new JsonObject(), CancellationToken.None);
			Assert.True(model.Get<Dictionary<string, bool>>("IppAttrCapabilities")["Tray"]);

			var values = new JsonObject(model) { ["temp.MediaSelected"] = "iso_a3_297x420mm" };
			var media = (await runner.RunGraphAsync(computer.RulesManager.GetGraph(computer.GetAttributesRules, values, "ippAttributes"), values, CancellationToken.None)).GetObject("ippattr.JobAttributes.Media");
			Assert.Equal("media-col", media.Get<string>("Key"));
			Assert.Equal("iso_a3_297x420mm", media.GetObject("Value").GetObject("Value").GetObject("media-size-name").Get<string>("Value"));
		}
	}
}
