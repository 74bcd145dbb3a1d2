/*
 * SecuredDataManager stores a file in fixed-length chunks through an AES protection provider, a
 * compression provider and a disk store, with keys from a SecuredKeysManager. The tests read files
 * whole, by range and as streams, write and edit them, and check refusal of tampered or truncated
 * files; UnsecureDataManager appends instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Renvolia.Configuration;
using Renvolia.Crypto;
using Renvolia.Memory;
using Renvolia.Web.Hosting.DataProtection;
using Xunit;

namespace Renvolia.Tests.Crypto
{
	public class SecuredDataManagerTests
	{
		private static readonly byte[] Data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 200).Select(i => $"Invoice line {i}: 3 pages, colour, duplex\n")));

		// as WatchdocContext builds the spool's manager, with its keys in an empty configuration; DPAPI, which
		// protects them in the server, and the ZStd library are Windows' own: the keys are protected as the
		// auth tickets are, and the chunks go through the server's other compressor
		private static SecuredDataManager CreateManager(string folder, int chunkLength)
		{
			// Config is global, so each manager starts from a fresh empty one.
			Config.LoadEmpty();
			var keys = new SecuredKeysManager(Config.Provider);
			keys.Init(WatchdocDataProtector.Create(Slice.FromStringUtf8("SINGLE:S1:8d4e2b61")));
			Assert.True(keys.IsReady);
			return new SecuredDataManager(keys, new SecuredFileAesDataProtectionProvider(), new FakeDataCompressionProvider(), new DiskSecuredDataStore(folder)) { ChunkLength = chunkLength };
		}

		private static Slice Read(SecuredDataManager manager, string id, long offset, int count)
		{
			using (var tracker = manager.RetrieveTracker(id))
			{
				return manager.Read(tracker, offset, count);
			}
		}

		private static string NewFolder()
		{
			var folder = Path.Combine(Path.GetTempPath(), "secured-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		[Fact]
		public void File_Is_Secured_In_Chunks_Read_Back_Whole_And_By_Range_And_Refused_Once_Tampered_Or_Truncated()
		{
			var folder = NewFolder();
			// With 2048-byte chunks the 8290 bytes make five chunks, the last holding 98.
			var manager = CreateManager(folder, 2048);
			var id = manager.Create(new MemoryStream(Data), CancellationToken.None);

			var path = ((DiskSecuredDataStore) manager.Store).GetFilePath(id);
			var stored = File.ReadAllBytes(path);
			// FileSize reports the plain length, and the first 16 plain bytes appear nowhere in
			// what is stored.
			Assert.Equal(Data.Length, manager.GetFileDescriptor(id).Value.FileSize);
			Assert.Equal(-1, stored.AsSlice().IndexOf(Data.AsSlice(0, 16)));

			Assert.Equal(Data, Read(manager, id, 0, Data.Length).GetBytes());
			// a range across the first two chunks
			Assert.Equal(Data.AsSlice(2000, 100).GetBytes(), Read(manager, id, 2000, 100).GetBytes());
			using (var stream = manager.GetReadStream(id))
			{
				var copy = new MemoryStream();
				stream.CopyTo(copy);
				Assert.Equal(Data, copy.ToArray());
			}

			// the last byte but one block of the last chunk: its padding no longer reads
			var tampered = (byte[]) stored.Clone();
			tampered[tampered.Length - 17] ^= 0x80;
			File.WriteAllBytes(path, tampered);
			Assert.ThrowsAny<CryptographicException>(() => Read(manager, id, 0, Data.Length));

			// Cutting the last 10 bytes gives an InvalidOperationException instead.
			File.WriteAllBytes(path, stored.Take(stored.Length - 10).ToArray());
			Assert.Throws<InvalidOperationException>(() => Read(manager, id, 0, Data.Length));
		}

		[Fact]
		public void Read_Stream_Seeks_Back_From_The_End_As_The_Pdf_Detection_Does()
		{
			var manager = CreateManager(NewFolder(), 2048);
			var id = manager.Create(new MemoryStream(Data), CancellationToken.None);
			using (var stream = manager.GetReadStream(id))
			{
				// Seek returns the new position, 8290 - 6 = 8284.
				Assert.Equal(Data.Length - 6, stream.Seek(-6, SeekOrigin.End));
				var tail = new byte[6];
				Assert.Equal(6, stream.Read(tail, 0, 6));
				Assert.Equal(Data.AsSlice(Data.Length - 6, 6).GetBytes(), tail);
			}
		}

		[Fact]
		public void File_Written_Through_The_Write_Stream_In_Pieces_Reads_Back()
		{
			var manager = CreateManager(NewFolder(), 1000);
			// Disposing the write stream at the end of the using completes the file that FileSize
			// then reports.
			using (var stream = manager.GetWriteStreamAsync("scan-1", CancellationToken.None).Result)
			{
				// as the scan tickets copy their pages, in pieces that do not fall on the chunks
				for (int offset = 0; offset < Data.Length; offset += 700)
				{
					// Twelve pieces, eleven of 700 and one of 590; the one from 700 to 1400
					// straddles the chunk boundary at 1000.
					stream.WriteAsync(Data, offset, Math.Min(700, Data.Length - offset), CancellationToken.None).Wait();
				}
			}

			Assert.Equal(Data.Length, manager.GetFileDescriptor("scan-1").Value.FileSize);
			Assert.Equal(Data, Read(manager, "scan-1", 0, Data.Length).GetBytes());
			// an id is secured once
			Assert.Throws<InvalidOperationException>(() => manager.CreateFromStream(new MemoryStream(Data), "scan-1", CancellationToken.None));
		}

		[Fact]
		public void Write_Stream_Flushed_By_Its_Writer_And_Then_Closed_With_It_Reads_Back()
		{
			var manager = CreateManager(NewFolder(), 1000);
			// The writer owns the stream, so its Dispose closes the write stream after Flush has
			// already pushed the data down.
			var writer = new StreamWriter(manager.GetWriteStreamAsync("scan-2", CancellationToken.None).Result, Encoding.ASCII);
			writer.Write(Encoding.ASCII.GetString(Data));
			writer.Flush();
			writer.Dispose();

			Assert.Equal(Data, Read(manager, "scan-2", 0, Data.Length).GetBytes());
		}

		[Fact]
		public void Unsecured_File_Written_Again_Through_A_Writer_Is_Appended_And_Counted()
		{
			var manager = new UnsecureDataManager(new DiskSecuredDataStore(NewFolder()));
			foreach (var part in new[] { "%PDF-1.4\n", "%%EOF\n" })
			{
				using (var writer = new StreamWriter(manager.GetWriteStreamAsync("scan-1", CancellationToken.None).Result, Encoding.ASCII))
				{
					writer.Write(part);
				}
			}

			// Asking for 100 bytes returns the 15 held, 9 from the first write and 6 from the
			// second, which TotalSize also counts.
			Assert.Equal("%PDF-1.4\n%%EOF\n", Encoding.ASCII.GetString(manager.Read("scan-1", 0, 100).GetBytes()));
			Assert.Equal(15, manager.TotalSize);
		}

		[Fact]
		public void Editable_File_Reads_Searches_And_Edits_A_Secured_File_Across_Its_Chunks()
		{
			var manager = CreateManager(NewFolder(), 1000);
			var id = manager.Create(new MemoryStream(Data), CancellationToken.None);
			var text = Encoding.ASCII.GetString(Data);

			using (var file = manager.GetEditableFile(id))
			{
				Assert.Equal(Data.Length, file.Length);
				// Bytes 900 to 1199 span the boundary between the first two 1000-byte chunks.
				file.ReadString(900, 300, Encoding.ASCII, out var range);
				Assert.Equal(text.Substring(900, 300), range);
				// The search starts at 1990 and runs over the boundary at 2000, giving the same
				// offset as the string's IndexOf.
				Assert.Equal(text.IndexOf(':', 1990), file.Search((byte) ':', 1990, Data.Length));

				// The 10 bytes from 995 up to 1005 become 8; reading 20 from 990 gives 5 original
				// bytes, the 8 new ones and 7 from original offset 1005.
				file.WriteBytes(995, 1005, Encoding.ASCII.GetBytes("<edited>"));
				file.ReadString(990, 20, Encoding.ASCII, out var edited);
				Assert.Equal(text.Substring(990, 5) + "<edited>" + text.Substring(1005, 7), edited);
			}
			// The edits stay in the view: after it is disposed the stored file reads as before.
			Assert.Equal(Data, Read(manager, id, 0, Data.Length).GetBytes());
		}

		[Fact]
		public void Offset_Table_Too_Long_For_The_Header_Goes_At_The_End_And_Reads_Back()
		{
			var folder = NewFolder();
			// 64-byte chunks turn 8290 bytes into 130 chunks, the last of 34, enough offsets to
			// push their table past the header.
			var manager = CreateManager(folder, 64);
			var id = manager.Create(new MemoryStream(Data), CancellationToken.None);

			Assert.Equal(Data.AsSlice(5000, 300).GetBytes(), Read(manager, id, 5000, 300).GetBytes());

			// without its offset table, the file does not open
			var path = ((DiskSecuredDataStore) manager.Store).GetFilePath(id);
			var stored = File.ReadAllBytes(path);
			// Dropping the last 8 bytes cuts into the table at the end.
			File.WriteAllBytes(path, stored.Take(stored.Length - 8).ToArray());
			Assert.Throws<InvalidOperationException>(() => Read(manager, id, 0, 10));
		}
	}
}
