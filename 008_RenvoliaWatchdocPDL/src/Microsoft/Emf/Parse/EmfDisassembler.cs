using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Emf.Parse
{
	/// <summary>Writes the records of an enhanced metafile as lines of text, one a record</summary>
	public sealed class EmfDisassembler : EmfParser
	{
		private readonly TextWriter m_output;

		public EmfDisassembler(TextWriter output)
		{
			m_output = output;
		}

		public override bool ProcessEmfRecord(EmfRecord record, long position)
		{
			m_output.WriteLine("\tEMR_" + record.Type + "(" + record.Size + "); // 0x" + position.ToString("X"));
			return true;
		}
	}
}
