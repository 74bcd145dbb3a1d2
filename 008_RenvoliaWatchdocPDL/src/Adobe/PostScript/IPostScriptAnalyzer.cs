/*
 * Declares a PostScript analyzer: setup, the per-document start, process and end calls, and
 * details of the last error.
 */
using Renvolia.IO;

namespace Renvolia.Watchdoc.PDL.Adobe.PostScript
{

	internal interface IPostScriptAnalyzer
	{

		void Init();

		void StartDoc(JobDocument document, BufferedBinaryStream stream);

		void EndDoc();

		bool ProcessDoc();

		long LastErrorLine { get; }

		long LastErrorPos { get; }

		long LastErrorCode { get; }

		string LastError { get; }

	}

}
