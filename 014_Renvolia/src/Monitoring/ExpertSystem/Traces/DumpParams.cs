/*
 * Carries the dump settings: the root path, flags for the step2, step3 and monitoring dumps, and
 * how many files to keep per type.
 */
namespace Renvolia.Monitoring.ExpertSystem.Traces
{
	using System.Threading;

	public sealed class DumpParams
	{
		private string m_rootPath;

		public DumpParams(string rootPath, bool step2, bool step3, bool monitoring)
			: this(rootPath: rootPath, step2: step2, step3: step3, monitoring: monitoring, nbFiles: GraphvizWriter.DefaultNbFiles)
		{ }

		public DumpParams(string rootPath, bool step2, bool step3, bool monitoring, int? nbFiles)
		{
			m_rootPath = rootPath;
			this.DumpStep2 = step2;
			this.DumpStep3 = step3;
			this.DumpMonitoring = monitoring;
			// A null count falls back to GraphvizWriter.DefaultNbFiles (5), the same value the
			// shorter constructor passes.
			this.NbFilesPerType = nbFiles ?? GraphvizWriter.DefaultNbFiles;
		}

		public bool DumpStep2 { get; set; }

		public bool DumpStep3 { get; set; }

		public bool DumpMonitoring { get; set; }

		public int NbFilesPerType { get; set; }

		public string RootPath
		{
			get => m_rootPath;
			// Only the root path is swapped through Interlocked; the other properties are plain
			// auto-properties.
			set => Interlocked.Exchange(location1: ref m_rootPath, value: value);
		}
	}
}
