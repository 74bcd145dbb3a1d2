using System.IO;
using System.Text;
using Renvolia.HAL.FileAccess;
using Xunit;

namespace Renvolia.Tests.Watchdoc.HAL
{
	/// <summary>A spool is edited (its finishing changed) without rewriting its file</summary>
	public class EditableFileTests
	{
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
					Assert.Equal(16, spool.Search((byte) '1', 0, spool.Length));

					spool.WriteBytes(16, 17, Encoding.ASCII.GetBytes("12"));
					Assert.Equal("@PJL SET COPIES=12\nDATA!", ReadAll(spool));
					spool.Delete(0, 5);
					Assert.Equal("SET COPIES=12\nDATA!", ReadAll(spool));
					Assert.True(spool.IsEdited);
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
	}
}
