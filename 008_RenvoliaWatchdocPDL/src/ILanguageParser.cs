using System.Drawing;
using Renvolia.Watchdoc.PDL;
using Renvolia.IO;
using System.IO;

namespace Renvolia.Watchdoc.PDL
{

	/// <summary>Predefined Parser Properties</summary>
	public enum LanguageParserProperty
	{

		#region 0 - none

		/// <summary>No property specified</summary>
		none = 0,

		#endregion

		#region 1 - Meta Data

		/// <summary>Meta data: Extract the number of pages in the job.</summary>
		metaPages = 1,

		/// <summary>Meta data: Extract the copy counter from the job.</summary>
		metaCopies,

		/// <summary>Meta data: Extract the paper formats.</summary>
		metaPaper,

		/// <summary>Meta data: Extract the colors information from the job.</summary>
		metaColor,

		/// <summary>Meta data: Extract the page orientation from the job.</summary>
		metaOrientation,

		/// <summary>Meta data: Coverage information</summary>
		metaCoverage,

		/// <summary>Meta data: Extract the full job content as text?</summary>
		/// <remarks>Used to do full text search later on.</remarks>
		metaFullText,

		#endregion

		#region 8 - Jobs Capabilities

		/// <summary>Job Capability: Job can be previewed?</summary>
		jobPreview = 8,

		/// <summary>Job Capability: Job can be partially printed?</summary>
		jobPartialPrint,

		/// <summary>Job Capability: Job can be processed and re-generated?</summary>
		/// <remarks>Includes capabilities like: duplex, collate, page selection, etc...</remarks>
		jobProcessing,

		#endregion

		#region 11 - Language Features

		/// <summary>Language Feature: Can be choosed based on file content?</summary>
		langAutoDetect = 11,

		/// <summary>Language Feature: Support embedded sub languages?</summary>
		/// <remarks>For instance: Language is PJL, with embedded streams like PCL, PS, ZJS...</remarks>
		langBranching,

		#endregion

		#region 13 - Debug/Profiling Features

		/// <summary>Debug Properties: (Debug) Dump detailed info about parsing process?</summary>
		debugTest = 13,

		/// <summary>Debug Properties: Profiling supported?</summary>
		/// <remarks>see http://en.wikipedia.org/wiki/Profiling_%28computing%29</remarks>
		debugProfiling,

		/// <summary>Debug Properties: Dump</summary>
		debugDump,

		#endregion
	}

	#region Enum LanguageParserConfidence

	/// <summary>Language Parser Confidence Levels</summary>
	/// <remarks>
	/// These values are made so that they can be directly summed between parsers.
	/// When multiple parsers are executed on the same stream, their confidence is
	/// summed, then compared to the overal confidences of other parsers. Only the
	/// most confident is picked at the end.
	/// </remarks>
	public enum LanguageParserConfidence
	{

		/// <summary>My brain exploded...</summary>
		HoustonWeHaveAProblem = -1,

		/// <summary>This is definitively NOT the language you're looking for...</summary>
		HonestlyItsNotMine = 0,

		/// <summary>Think default stream must be used...</summary>
		ICantSay = 1,

		/// <summary>Hummm... more or less sure...</summary>
		SoFarSoGood = 16,

		/// <summary>I'm who I'm, I'm positive you know...</summary>
		/// <remarks>Once assigned, no further confidence can override this level</remarks>
		ItsMineAndOthersAreLiars = 32,

	}

	#endregion

	/// <summary>Provides a basis for Language Parser implementations</summary>
	/// <remarks>Language Parsers are not meant to be implemented from here, only for Coded Stream Parsers.</remarks>
	public interface ILanguageParser
	{

		/// <summary>Verbose language name</summary>
		/// <example>Hewlett-Packard Printer Command Language Extended</example>
		string LanguageName { get; }

		/// <summary>Language Abbreviation</summary>
		/// <remarks>For instance: PJL, PS, PCL, PCL-XL...</remarks>
		string LanguageClass { get; }

		/// <summary>Checks if the parser supports a certain capability</summary>
		/// <param name="property">Capability to check</param>
		/// <returns>True if parser supports the specified capability; false if it does not.</returns>
		bool IsSupported(LanguageParserProperty property);

		/// <summary>Heuristic detection of file content</summary>
		/// <param name="stream">Direct stream</param>
		/// <returns>A confidence level determining likeliness of content.</returns>
		/// <remarks>
		/// This method is called once on a parser to check whether the parser is able to understand the
		/// remaining content of the stream. Direct stream is used independently from the container.
		/// 
		/// It must never throw an exception.
		/// </remarks>
		LanguageParserConfidence AutoDetect(BufferedBinaryStream stream);

		/// <summary>Used to perform document analysis</summary>
		/// <param name="document">Document to update with new properties</param>
		/// <param name="stream">Actual stream to analyse, positioned at the start of the stream.</param>
		/// <returns>True if analysis succeeded with success; False if errors occured during analysis.</returns>
		/// <remarks>
		/// This method is called on a Parser Instance to perform full document analysis:
		/// 
		/// * Updates document information
		/// * Tries to extract the total number of page
		/// * Tries to extract the total number of copies
		/// * Extraction of any specified paper format
		/// * Who knows what else...
		/// 
		/// Results are discarded if method returns false.
		/// 
		/// Document instance must be locked during modification to ensure proper thread
		/// synchronisation.
		/// 
		/// Method must ignore all properties already found in the document unless you
		/// mean to override it by your guess.
		/// 
		/// It must never throw an exception.
		/// </remarks>
		bool Analyse(JobDocument document, BufferedBinaryStream stream);

		/// <summary>This method is called on a Parser Instance to perform a text dump of the content without actual analysis.</summary>
		/// <param name="stream">Document stream</param>
		/// <param name="output">Output stream</param>
		/// <returns>True if process finished with success</returns>
		/// <remarks>
		/// <para>It can be used to perform language conversion, so it cannot be used on a single-stream basis.
		/// The actual document content must be read from an external stream.
		/// </para>
		/// <para>
		/// If an exception is thrown, the error must be caught and its message will be added to the reports
		/// as a parsing error.
		/// </para>
		/// </remarks>
		bool Dump(BufferedBinaryStream stream, TextWriter output);

		/// <summary>
		/// Renders one page into an image of width by height at the given resolution. A parser that
		/// cannot render throws NotSupportedException, as JspfParser does, so callers must be ready
		/// for it.
		/// </summary>
		Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpxY, bool keepRatio, bool showMargins, PageRenderingQuality quality);

		/// <summary>This method is called on a Parser Instance to extract image data from the source format.</summary>
		/// <param name="document">Document being analysed</param>
		/// <param name="stream">Document stream</param>
		/// <param name="program">Processing sequence</param>
		/// <param name="output">Destination of new stream</param>
		/// <returns>True if process finished with success</returns>
		/// <remarks>
		/// <para>It can be used to perform language conversion, so it cannot be used on a single-stream basis.
		/// The actual document content must be read from an external stream.
		/// </para>
		/// <para>
		/// If an exception is thrown, the error must be caught and its message will be added to the reports
		/// as a parsing error.
		/// </para>
		/// </remarks>
		void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output);
	}

}
