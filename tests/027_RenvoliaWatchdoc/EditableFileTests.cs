/*
 * Edits a spool through MappedWritableFile, whose reads, searches and deletes all use offsets in
 * the edited view while the file on disk keeps its bytes. Its edits can be saved with
 * ToSerializable, streamed, and laid again over the same path.
 */
using System.IO;
using System.Text;
using Renvolia.HAL.FileAccess;
using Xunit;

namespace Renvolia.Tests.Watchdoc.HAL
{
	/// <summary>A spool is edited (its finishing changed) without rewriting its file</summary>
	public class EditableFileTests
	{
		/// <summary>
		/// Reads from offset 0 for the current Length, so the text shows every insertion and
		/// deletion made so far.
		/// </summary>
		private static string ReadAll(NoWriteEditableFile file)
		{
			file.ReadString(0, file.Length, Encoding.ASCII, out string text);
			return text;
		}

		[Fact]
		public void Edits_Read_Through_The_Edited_View_Survive_Saving_And_Leave_The_File_Untouched()
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllText(path, "@PJL SET COPIES=1\nDATA!", Encoding.ASCII);
				SerializableNWE saved;
				using (var spool = new MappedWritableFile(path))
				{
					Assert.False(spool.IsEdited);
					// The text is ASCII, so byte and character offsets match: "@PJL SET COPIES="
					// fills 0 to 15 and the '1' sits at 16.
					Assert.Equal(16, spool.Search((byte) '1', 0, spool.Length));

					// Replaces the one byte from 16 up to 17 with two bytes, so the view grows by
					// one.
					spool.WriteBytes(16, 17, Encoding.ASCII.GetBytes("12"));
					Assert.Equal("@PJL SET COPIES=12\nDATA!", ReadAll(spool));
					spool.Delete(0, 5);
					Assert.Equal("SET COPIES=12\nDATA!", ReadAll(spool));
					Assert.True(spool.IsEdited);
					// Removing the 5 bytes "@PJL " moved '!' from 23 to 18: searches report
					// offsets in the edited view.
					Assert.Equal(18, spool.Search((byte) '!', 0, spool.Length));
					saved = spool.ToSerializable();
				}

				var stream = new MemoryStream();
				saved.SerializeTo(stream);
				stream.Position = 0;
				using (var reopened = new MappedWritableFile(SerializableNWE.Deserialize(stream), path))
				{
					Assert.Equal("SET COPIES=12\nDATA!", ReadAll(reopened));
				}
				Assert.Equal("@PJL SET COPIES=1\nDATA!", File.ReadAllText(path, Encoding.ASCII));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void Searches_In_An_Edited_Spool_Cross_The_Edits_Stay_In_Their_Range_And_Report_Missing_Patterns()
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllText(path, "@PJL SET COPIES=1\r\n@PJL ENTER\r\nDATA!", Encoding.ASCII);
				using (var spool = new MappedWritableFile(path))
				{
					// Starting at 1 skips the "@PJL" at 0, and the one at 19 would need byte 22,
					// which this range leaves out, so nothing is found.
					Assert.Equal(-1, spool.Search(Pattern("@PJL"), 1, 22));

					spool.WriteBytes(16, 17, Encoding.ASCII.GetBytes("12"));
					// The match at 17 joins the inserted "2" with the original CRLF; it is the
					// only one, so both directions find it.
					Assert.Equal(17, spool.Search(Pattern("2\r\n"), 0, spool.Length));
					Assert.Equal(17, spool.ReverseSearch(Pattern("2\r\n"), 0, spool.Length));

					var crlf = Pattern("\r\n");
					Assert.Equal("@PJL SET COPIES=12\r\n", spool.GetLineContaining(Pattern("COPIES"), crlf, 0, spool.Length, Encoding.ASCII, out _, out _, false, TokenInclusion.IncludeLast));
					Assert.Equal("DATA!", spool.GetLineContaining(Pattern("!"), crlf, 0, spool.Length, Encoding.ASCII, out _, out _, false));

					Assert.Equal(-1, spool.SearchAndDelete(Pattern("@PJL EOJ"), 0, spool.Length));
					Assert.Equal("@PJL SET COPIES=12\r\n@PJL ENTER\r\nDATA!", ReadAll(spool));
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		private static SearchPattern Pattern(string text)
		{
			var bytes = Encoding.ASCII.GetBytes(text);
			return new SearchPattern { Pattern = bytes, Length = bytes.Length };
		}
	}
}
