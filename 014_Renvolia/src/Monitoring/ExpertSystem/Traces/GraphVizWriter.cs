/*
 * Writes rule execution data as Graphviz dot text into rotating files named Prefix_Id.viz under
 * one root directory. The constructor creates that directory and scans the existing .viz files. It
 * deletes the ones whose names do not parse and records, per prefix, the id of the most recently
 * written file. WriteGraphViz builds the dot text, advances that prefix's id modulo NbFilesPerType
 * through ImmutableHelpers.Publish on the shared map, and then overwrites the file for the new id.
 * Each prefix therefore cycles through at most NbFilesPerType files, and after a restart it
 * resumes after the newest file.
 */
using System.Threading.Tasks;

namespace Renvolia.Monitoring.ExpertSystem.Traces
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.IO;
	using System.Text;
	using System.Threading;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.ExpertSystem;
	using NodaTime;

	public class GraphvizWriter
	{ // assume le format des fichiers *.viz: FileKey_Id.viz
		public const int DefaultNbFiles = 5;

		private CancellationToken m_ct;

		/// <summary>
		/// Maps each file prefix to the last id used; it is replaced as a whole, never mutated in
		/// place.
		/// </summary>
		private ImmutableDictionary<string, int> m_currentFileIds;

		public string HostRootPath { get; }

		public int NbFilesPerType { get; }

		/// <summary>
		/// Gets the last file id for each FileKey: kvp.Value is the current id (0 based) of kvp.Key file.
		/// </summary>
		public ImmutableDictionary<string, int> CurrentFileIds
		{
			get => m_currentFileIds;
			private set => m_currentFileIds = value;
		}

		public IClock Clock { get; }

		public GraphvizWriter(string rootPath, CancellationToken ct, int? nbFilesPerType = null, IClock clock = null)
		{
			Contract.NotNull(rootPath, nameof(rootPath));
			_ = Directory.CreateDirectory(path: rootPath);

			this.HostRootPath = rootPath;

			this.Clock = clock ?? SystemClock.Instance;
			m_ct = ct;
			this.NbFilesPerType = nbFilesPerType ?? DefaultNbFiles;

			var currentFilesBuilder = ImmutableDictionary.CreateBuilder<string, int>();
			var lastTime = new Dictionary<string, long>();

			foreach (var filePath in Directory.EnumerateFiles(path: this.HostRootPath, searchPattern: "*.viz"))
			{
				if (!string.IsNullOrEmpty(value: filePath))
				{
					long lastWriteTimeTick = File.GetLastWriteTime(path: filePath).Ticks;
					// Splitting on both '_' and '.' turns "rules_2.viz" into three parts; any
					// extra underscore or dot yields more parts, and the file is deleted.
					string[] split = Path.GetFileName(path: filePath).Split('_', '.');
					//splitted file_str : { FileKey, FileIdStr, Extension }
					if (split.Length != 3 || !int.TryParse(s: split[1], result: out int fileId))
					{
						File.Delete(path: filePath);
					}
					else
					{
						string fileKey = split[0];
						// select "newest" as "currents"
						bool shouldUpdateCurrent = true;

						if (lastTime.TryGetValue(key: fileKey, out long lastKnownTime))
						{
							// When a prefix has several files, the latest write time wins; on
							// equal times the first file seen is kept.
							shouldUpdateCurrent = lastWriteTimeTick > lastKnownTime;
						}

						if (shouldUpdateCurrent)
						{
							lastTime[fileKey] = lastWriteTimeTick;
							currentFilesBuilder[fileKey] = fileId;// update current FileId for "fileKey"
						}
					}
				}
			}
			this.CurrentFileIds = currentFilesBuilder.ToImmutable();
		}

		public Task WriteGraphViz(string filePrefix, IDictionary<string, RuleExecutionInfos> data)
		{
			Contract.NotNullOrEmpty(value: filePrefix, parameterName: nameof(filePrefix));
			Contract.NotNull(value: data, parameterName: nameof(data));

			// Empty data writes no file and leaves the id counter unchanged.
			if (data.Count == 0) { return Task.CompletedTask; }
			
			m_ct.ThrowIfCancellationRequested();
			
			// Unix ticks divided by ticks per millisecond gives epoch milliseconds, stored as a
			// comment line at the top of the dot text.
			long snapshot = Clock.GetCurrentInstant().ToUnixTimeTicks() / TimeSpan.TicksPerMillisecond;
			var sbDot = new StringBuilder();
			sbDot.Append(value: $"//dateMs={snapshot}\n");
			sbDot.Append(value: "digraph G{\n\tgraph [rankstep=0]\n\t");
			foreach (var info in data.Values)
			{
				info.DumpDotString(sb: sbDot, flagged: false);
			}
			sbDot.Append(value: "}\n");

			// Underscores become '-' so that the generated name splits back into exactly three
			// parts when the constructor scans the directory.
			if (filePrefix.IndexOf(value: '_') >= 0)
			{
				filePrefix = filePrefix.Replace(oldChar: '_', newChar: '-');
			}

			string fileName = null;
			ImmutableHelpers.Publish(
				root: ref m_currentFileIds,
				ct: m_ct,
				update: (dico) =>
				{
					if (!dico.TryGetValue(key: filePrefix, value: out int lastFileId))
					{
						lastFileId = -1;
					}
					// The increment happens before the modulo: with 5 files and a last id of 4, 5
					// % 5 gives 0, so the rotation wraps to _0; an unknown prefix starts at -1 and
					// gets 0.
					int newFileId = ++lastFileId % NbFilesPerType;
					fileName = $"{filePrefix}_{newFileId}.viz";
					return dico.SetItem(key: filePrefix, value: newFileId);
				}
			);

			string fullFilePath = Path.Combine(path1: HostRootPath, path2: fileName);
			// The rotation slot is reused, so the old file is deleted before the new content is
			// written.
			if (File.Exists(path: fullFilePath))
			{
				File.Delete(path: fullFilePath);
			}
			File.WriteAllText(path: fullFilePath, contents: sbDot.ToString());

			// All of the work is synchronous, so the returned task has already completed.
			return Task.CompletedTask;
		}
	}

}
