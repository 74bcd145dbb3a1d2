/*
 * Extracts job metadata like the WD parser, but through the WPF packaging and System.Printing
 * APIs. Extract opens the package via NETPackageFactory, wraps it in a WPF XpsDocument and reads
 * the print ticket of the fixed document sequence. It then starts one job page per paginated page.
 * Print-ticket values become both "$XPS_PRINT_TICKET_*" metadata strings and job fields such as
 * DefaultFormat, DPI, copies, duplex and stapling.
 */
using System;
using System.IO.Packaging;
using System.Printing;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using Renvolia.Diagnostics;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public class XpsMetadataExtractorWPFParsing
		: XpsMetadataExtractor
	{
		#region SiouxSink

		private static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsMetadataExtractorWPFParsing");

		#endregion

		public XpsMetadataExtractorWPFParsing(JobDocument jobDocument)
			: base(jobDocument)
		{

		}

		/// <summary>
		/// Any exception is logged when error logging is enabled, and the method still returns
		/// true.
		/// </summary>
		public override bool Extract(Stream stream)
		{
			var isColorFound = false;

			try
			{
				string packageName = NETPackageFactory.GetOrDefineNETPackageName(m_jobDocument);
				Package package = NETPackageFactory.GetOrOpenNETPackage(m_jobDocument, stream);
				var xpsDocument = new System.Windows.Xps.Packaging.XpsDocument(package, CompressionOption.Maximum, packageName);

				FixedDocumentSequence fixedDocumentSequence = xpsDocument.GetFixedDocumentSequence();
				// The whole sequence is treated as one document, so only $XPS_DOC_1_PAGES is
				// written, holding the paginator's page count for the entire sequence.
				int documentsReferenceCount = 1;
				m_jobDocument.MetaSetInt64("$XPS_DOC_COUNT", documentsReferenceCount);

				for (var j = 0; j < documentsReferenceCount; ++j)
				{
					// Called before pagination so the defaults it sets are used by every
					// StartNewPage below.
					HandlePrintTicket(fixedDocumentSequence);

					DocumentPaginator documentPaginator = fixedDocumentSequence.DocumentPaginator;
					int pagesContentCount = documentPaginator.PageCount;

					m_jobDocument.MetaSetInt64($"$XPS_DOC_{j + 1}_PAGES", pagesContentCount);
					for (var k = 0; k < pagesContentCount; ++k)
					{
						DocumentPage xpsFixedPage = documentPaginator.GetPage(k);

						m_jobDocument.StartNewPage("XPS", m_jobDocument.DefaultFormat, m_jobDocument.DefaultXDPI, m_jobDocument.DefaultYDPI);
					}
				}

				if (isColorFound && !m_jobDocument.BlackForced)
				{
					m_jobDocument.ColorFound = true;
				}
			}
			catch (Exception exception)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Error during metadata extraction", exception);
				}
			}

			return true;
		}

		private void HandlePrintTicket(FixedDocumentSequence fixedDocumentSequence)
		{
			// PrintTicket on the sequence is typed as object. The as-cast yields null when no
			// ticket is attached, and then nothing is recorded.
			var printTicket = fixedDocumentSequence.PrintTicket as PrintTicket;
			if (printTicket == null)
			{
				return;
			}

			if (printTicket.PageMediaSize != null)
			{
				// Every setting below, resolution and copies included, is read only inside this
				// block, so a ticket without a media size name records nothing.
				if (printTicket.PageMediaSize.PageMediaSizeName.HasValue)
				{
					PageMediaSizeName pageMediaSizeName = printTicket.PageMediaSize.PageMediaSizeName.GetValueOrDefault(PageMediaSizeName.Unknown);
					m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_PAGE_MEDIA_SIZE", pageMediaSizeName.ToString());

					if (printTicket.PageOrientation.HasValue)
					{
						System.Printing.PageOrientation pageOrientation = printTicket.PageOrientation.GetValueOrDefault(System.Printing.PageOrientation.Unknown);
						Watchdoc.PDL.PageOrientation pdlPageOrientation;
						// The System.Printing name is matched case-insensitively against the PDL
						// enum; any name the PDL enum lacks falls back to Portrait.
						if (!Enum.TryParse(pageOrientation.ToString(), true, out pdlPageOrientation))
						{
							pdlPageOrientation = Watchdoc.PDL.PageOrientation.Portrait;
						}

						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_PAGE_ORIENTATION", pdlPageOrientation.ToString());
						// DefaultFormat changes only when the ticket carries both a media size
						// name and an orientation.
						m_jobDocument.DefaultFormat = PageFormat.FromName(pageMediaSizeName.ToString(), pdlPageOrientation);
					}

					if (printTicket.PageResolution != null)
					{
						// A missing X or Y becomes 0 through GetValueOrDefault and is still
						// written. A 600 x 600 ticket gives XDPI "600" and DefaultXDPI 600.
						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_XDPI",
									printTicket.PageResolution.X.GetValueOrDefault().ToString());
						m_jobDocument.DefaultXDPI = printTicket.PageResolution.X.GetValueOrDefault();

						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_YDPI",
									printTicket.PageResolution.Y.GetValueOrDefault().ToString());
						m_jobDocument.DefaultYDPI = printTicket.PageResolution.Y.GetValueOrDefault();

						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_PAGE_RESOLUTION",
									printTicket.PageResolution.ToString());
					}

					if (printTicket.CopyCount.HasValue)
					{
						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_COPY_COUNT",
									printTicket.CopyCount.GetValueOrDefault().ToString());
						m_jobDocument.NbCopies = printTicket.CopyCount.GetValueOrDefault();
					}

					if (printTicket.PagesPerSheet.HasValue)
					{
						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_PAGES_PER_SHEET",
									printTicket.PagesPerSheet.GetValueOrDefault().ToString());
					}

					if (printTicket.OutputColor.HasValue)
					{
						OutputColor outputColor = printTicket.OutputColor.GetValueOrDefault(OutputColor.Unknown);
						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_OUTPUT_COLOR",
									outputColor.ToString());

						// Only grayscale or monochrome sets BlackForced; other values leave any
						// earlier setting untouched.
						if (outputColor == OutputColor.Grayscale ||
							outputColor == OutputColor.Monochrome)
						{
							m_jobDocument.BlackForced = true;
						}
					}

					if (printTicket.Duplexing.HasValue)
					{
						Duplexing duplexing = printTicket.Duplexing.GetValueOrDefault(Duplexing.Unknown);
						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_DUPLEX_MODE",
									duplexing.ToString());

						// Only the two-sided modes set Duplex; one-sided or unknown leaves it as
						// it was.
						if (duplexing == Duplexing.TwoSidedLongEdge ||
							duplexing == Duplexing.TwoSidedShortEdge)
						{
							m_jobDocument.Duplex = true;
						}
					}

					if (printTicket.Stapling.HasValue)
					{
						Stapling stapling = printTicket.Stapling.GetValueOrDefault(Stapling.Unknown);
						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_STAPLING_MODE",
									stapling.ToString());

						// Any stapling value other than Unknown or None marks the job as stapled.
						switch (stapling)
						{
							case Stapling.Unknown:
							case Stapling.None:
								break;
							default:
								m_jobDocument.Stapled = true;
								break;
						}
					}

					if (printTicket.PageMediaType.HasValue)
					{
						PageMediaType pageMediaType = printTicket.PageMediaType.GetValueOrDefault(PageMediaType.Unknown);
						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_PAGE_MEDIA_TYPE",
									pageMediaType.ToString());
						m_jobDocument.Paper = pageMediaType.ToString();
					}

					if (printTicket.InputBin.HasValue)
					{
						InputBin inputBin = printTicket.InputBin.GetValueOrDefault(InputBin.Unknown);
						// The input bin name is stored both as metadata and as the job's Tray.
						m_jobDocument.MetaSetString("$XPS_PRINT_TICKET_JOB_OUTPUT_BIN", inputBin.ToString());
						m_jobDocument.Tray = inputBin.ToString();
					}
				}
			}
		}
	}
}
