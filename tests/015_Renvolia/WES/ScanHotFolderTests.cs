/*
 * Checks that the hot folder watcher hands files to its callback under the server id and file id
 * its name parser reads from each name, claiming only files whose server id is its own ("S1"). A
 * claimed file is moved from the output folder into the working folder and the callback gets the
 * moved path. Files already in the working folder when it starts are handled by Start itself.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.WES.Scan.HotFolderWatcher;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class ScanHotFolderTests
	{
		[Fact]
		public void A_Post_Processed_Scan_Is_Claimed_Only_By_The_Server_That_Sent_It()
		{
			// A fresh root per test keeps runs from seeing each other's files.
			var root = Path.Combine(Path.GetTempPath(), "hotfolder-" + Guid.NewGuid().ToString("N"));
			var output = Directory.CreateDirectory(Path.Combine(root, "out")).FullName;
			var working = Path.Combine(root, "work");
			var done = new ConcurrentQueue<(string Path, string Id, string ServerId)>();
			// Names as the hot folder post-processor writes them: server id, '_', file id
			var watcher = new HotFolderWatcher("S1", output, true, working, 20,
				(path, id, serverId, ct) => { done.Enqueue((path, id, serverId)); return Task.CompletedTask; },
				name => (Path.GetFileNameWithoutExtension(name).Split('_')[0], Path.GetFileNameWithoutExtension(name).Split('_')[1]));
			try
			{
				File.WriteAllText(Path.Combine(output, "S1_42.pdf"), "ours");
				File.WriteAllText(Path.Combine(output, "S2_43.pdf"), "another server's");

				// The first Start returns true; a second Start on a running watcher returns false.
				Assert.True(watcher.Start(CancellationToken.None));
				Assert.False(watcher.Start(CancellationToken.None));
				// The output folder is scanned in the background, so this waits up to ten seconds
				// for the first callback.
				var clock = Stopwatch.StartNew();
				while (done.IsEmpty && clock.ElapsedMilliseconds < 10000) Thread.Sleep(20);

				Assert.True(done.TryDequeue(out var handled));
				Assert.Equal(("42", "S1"), (handled.Id, handled.ServerId));
				// The callback gets the file's new path in the working folder, under the same
				// name.
				Assert.Equal(Path.Combine(working, "S1_42.pdf"), handled.Path);
				Assert.Equal("ours", File.ReadAllText(handled.Path));
				Assert.True(File.Exists(Path.Combine(output, "S2_43.pdf")));
				Assert.False(File.Exists(Path.Combine(output, "S1_42.pdf")));
				// Leaves the watcher time for more passes, so a repeat claim, or a claim of S2's
				// file, would show up in the queue.
				Thread.Sleep(100);
				Assert.True(done.IsEmpty);
			}
			finally
			{
				// Stopped before the folders are deleted.
				watcher.Stop();
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void A_Scan_Left_In_The_Working_Folder_Is_Handled_Under_Its_Id_At_Start()
		{
			var root = Path.Combine(Path.GetTempPath(), "hotfolder-" + Guid.NewGuid().ToString("N"));
			var working = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
			var done = new ConcurrentQueue<(string Id, string ServerId)>();
			var watcher = new HotFolderWatcher("S1", Directory.CreateDirectory(Path.Combine(root, "out")).FullName, true, working, 20,
				(path, id, serverId, ct) => { done.Enqueue((id, serverId)); return Task.CompletedTask; },
				name => (Path.GetFileNameWithoutExtension(name).Split('_')[0], Path.GetFileNameWithoutExtension(name).Split('_')[1]));
			try
			{
				// as an earlier run left it, moved but not yet handled
				File.WriteAllText(Path.Combine(working, "S1_42.bin"), "ours");

				// No wait here: the leftover file was already handed over when Start returned, its
				// ".bin" extension dropped by the parser.
				Assert.True(watcher.Start(CancellationToken.None));

				Assert.True(done.TryDequeue(out var handled));
				Assert.Equal(("42", "S1"), handled);
			}
			finally
			{
				watcher.Stop();
				Directory.Delete(root, true);
			}
		}
	}
}
