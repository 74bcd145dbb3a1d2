using System.Security.Cryptography;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Base class for PDF Page Description Streams and Font Program Code parsers.</summary>
	public abstract class PdfPageParser
	{

		/// <summary>Creates a new PDF Page or Font Program parser</summary>
		/// <param name="page">Parent page object</param>
		protected PdfPageParser(PdfPage page)
		{
			this.Page = page;
			this.Document = page.Document;
		}

		/// <summary>Document that contains the parent page</summary>
		public PdfDocument Document { get; }

		/// <summary>Parent page</summary>
		public PdfPage Page { get; }

		#region Handlers ...

		/// <summary>Called once before any stream is processed</summary>
		protected virtual void OnPageStart()
		{ }

		/// <summary>Called once after all streams have been processed</summary>
		protected virtual void OnPageEnd()
		{ }

		/// <summary>Called before a content stream gets decoded</summary>
		protected virtual void OnStreamStart(PdfStream stream)
		{ }

		/// <summary>Called after a content stream got fully decoded</summary>
		protected virtual void OnStreamEnd(PdfStream stream)
		{ }

		/// <summary>Called every time an operator is found in the page description stream</summary>
		/// <returns><c>true</c> to continue parsing. <c>false</c> to stop right away.</returns>
		protected abstract bool OnCommand(PdfTokenStack stack, PdfOperator cmd);

		#endregion

		/// <summary>Parse the page</summary>
		public void Parse()
		{
			OnPageStart();

			var streams = this.Page.GetContentStreams();

			// One stack is shared by all content streams. It is cleared only when an operator is
			// seen, so operands left at the end of one stream carry into the next.
			using (var stack = new PdfTokenStack())
			{
				int p = 0, opCount = 0;
				foreach (var contentStream in streams)
				{
					OnStreamStart(contentStream);

					var content = this.Document.DecodeStreamContent(contentStream);
					var lexer = new PdfLexer(new MemoryDocumentReader(content), 0);
					while (lexer.ReadToken(out var token))
					{
						++p;
						if (token.Symbol == PdfSymbol.Command)
						{
							++opCount;

							// Unrecognized operators are skipped together with their operands,
							// since the stack is cleared either way.
							var cmd = PdfParser.TryDecodeWellKnownOperator(token.Value);
							if (cmd != null)
							{
								if (!OnCommand(stack, cmd))
								{
									// Stopping early skips OnStreamEnd and OnPageEnd; the stack is
									// still disposed by the using block.
									return;
								}
							}

							stack.Clear();
						}
						else
						{
							stack.Enqueue(in token);
						}
					}

					OnStreamEnd(contentStream);
				}
			}

			OnPageEnd();
		}

	}

}
