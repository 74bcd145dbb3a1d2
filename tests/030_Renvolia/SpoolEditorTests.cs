using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.HAL.FileAccess;
using Renvolia.IO;
using Renvolia.FinishingEdition;
using Renvolia.FinishingEdition.SpoolEdition;
using Renvolia.Watchdoc.PDL;
using Xunit;

namespace Renvolia.Tests.SpoolEditing
{
	/// <summary>A held PJL job edited before its release, as the finishing editor asks the spool editor</summary>
	public class SpoolEditorTests : System.IDisposable
	{
		/// <summary>A PJL job holding two pages of PCL 5, printed once, simplex</summary>
		private const string PjlJob = "\x1B%-12345X@PJL JOB NAME=\"report\"\r\n@PJL SET COPIES=1\r\n@PJL SET DUPLEX=OFF\r\n@PJL ENTER LANGUAGE=PCL\r\n"
			+ "\x1B" + "E\x1B&l26AHello\fWorld\f\x1B" + "E\x1B%-12345X@PJL EOJ\r\n\x1B%-12345X";

		private static JobDocument Analyse(byte[] spool)
		{
			var stream = new BufferedBinaryStream(new MemoryStream(spool));
			var parser = LanguageFactory.AutoDetect(stream);
			var document = new JobDocument("pjl");
			Assert.True(parser.Analyse(document, stream));
			return document;
		}

		/// <summary>Writes the spool to a file, edits it as the finishing editor asks, and reads the edited spool back</summary>
		private static async Task<byte[]> Edit(byte[] bytes, JobDocument job, List<FinishingModification> modifications)
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(path, bytes);
				using (var editor = new SpoolEditor())
				using (var spool = new MappedWritableFile(path))
				{
					await editor.EditSpool(spool, job, modifications, null, CancellationToken.None);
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
	}
}
