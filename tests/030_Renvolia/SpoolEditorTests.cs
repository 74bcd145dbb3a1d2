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
	public class SpoolEditorTests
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

		[Fact]
		public async Task Copies_And_Duplex_Are_Set_In_The_Spool_And_Read_Back()
		{
			var config = new XmlDocument();
			config.LoadXml("<config/>");
			Config.Load(config);
			string path = Path.GetTempFileName();
			try
			{
				LanguageFactory.LoadDefaultParsers();
				var bytes = Encoding.GetEncoding(28591).GetBytes(PjlJob);
				File.WriteAllBytes(path, bytes);
				var job = Analyse(bytes);
				Assert.Equal(1, job.NbCopies);
				Assert.False(job.Duplex);

				byte[] edited;
				using (var editor = new SpoolEditor())
				using (var spool = new MappedWritableFile(path))
				{
					await editor.EditSpool(spool, job, new List<FinishingModification>
					{
						new FinishingModification { Type = FinishingOption.ChangeCopies, NbCopies = 3 },
						new FinishingModification { Type = FinishingOption.ToDuplexLongEdge },
					}, null, CancellationToken.None);
					edited = new byte[spool.Length];
					spool.ReadBytes(edited, 0, spool.Length, 0);
				}

				var result = Analyse(edited);
				Assert.Equal(3, result.NbCopies);
				Assert.True(result.Duplex);
				Assert.Equal(2, result.NbLogicalPages);
			}
			finally
			{
				File.Delete(path);
				Config.LoadEmpty();
			}
		}
	}
}
