/*
 * Reads an XPS package through the package layer and records page counts, per-document page
 * totals, print-ticket settings and color use on the job document. Extract opens the package with
 * XpsPackageFactory and applies the print ticket first. It then starts one job page per readable
 * fixed page in every referenced document, and any exception is logged and swallowed.
 */
using System;
using Renvolia.Diagnostics;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public class XpsMetadataExtractorWDParsing
		: XpsMetadataExtractor
	{
		#region SiouxSink

		private static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsMetadataExtractorWDParsing");

		#endregion

		public XpsMetadataExtractorWDParsing(JobDocument jobDocument)
			: base(jobDocument)
		{

		}

		/// <summary>
		/// Returns false only when the package has no fixed document sequence. Every other outcome,
		/// including a caught exception, returns true and keeps whatever metadata was written
		/// before the failure.
		/// </summary>
		public override bool Extract(Stream stream)
		{
			var isColorFound = false;

			try
			{
				using (XpsPackage xpsPackage = XpsPackageFactory.Open(m_jobDocument, stream))
				{
					XpsDocument xpsDocument = xpsPackage.XpsDocument;

					XpsFixedDocumentSequence xpsFixedDocumentSequence = xpsDocument.XpsFixedDocumentSequence;
					if (xpsFixedDocumentSequence == null)
					{
						return false;
					}

					// Runs before the page loop so any defaults it writes are already in place
					// when StartNewPage reads DefaultFormat and the DPI values.
					HandlePrintTicket(xpsFixedDocumentSequence);

					m_jobDocument.MetaSetBool("XPS", true);
					int documentsReferenceCount = xpsFixedDocumentSequence.DocumentsReferenceCount;
					m_jobDocument.MetaSetInt64("$XPS_DOC_COUNT", documentsReferenceCount);
					for (var j = 0; j < documentsReferenceCount; ++j)
					{
						XpsFixedDocument xpsFixedDocument;
						if (xpsFixedDocumentSequence.TryGetFixedDocument(j, out xpsFixedDocument))
						{
							int pagesContentCount = xpsFixedDocument.PagesContentCount;
							// Keys are 1-based: documents of 3 and 5 pages give $XPS_DOC_1_PAGES=3
							// and $XPS_DOC_2_PAGES=5, and eight job pages if every page opens. A
							// page that fails TryGetFixedPage is counted here but starts no job
							// page.
							m_jobDocument.MetaSetInt64($"$XPS_DOC_{j + 1}_PAGES", pagesContentCount);
							for (var k = 0; k < pagesContentCount; ++k)
							{
								XpsFixedPage xpsFixedPage;
								if (xpsFixedDocument.TryGetFixedPage(k, out xpsFixedPage))
								{
									m_jobDocument.StartNewPage("XPS", m_jobDocument.DefaultFormat, m_jobDocument.DefaultXDPI, m_jobDocument.DefaultYDPI);

									if (xpsFixedPage.HaveColor)
									{
										isColorFound = true;
										m_jobDocument.CurrentPage.ColorFound = true;
									}
								}
							}
						}
					}

					if (isColorFound)
					{
						m_jobDocument.ColorFound = true;
					}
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

		private void HandlePrintTicket(XpsFixedDocumentSequence xpsFixedDocumentSequence)
		{
			XpsPrintTicket xpsPrintTicket;
			if (!xpsFixedDocumentSequence.TryGetPrintTicket(out xpsPrintTicket))
			{
				return;
			}

			XpsPrintTicketAnalyser xpsPrintTicketAnalyser = XpsPrintTicketAnalyserChooser.Choose(xpsPrintTicket);
			xpsPrintTicketAnalyser.ExtractDataTo(m_jobDocument, xpsPrintTicket);
		}
	}
}
