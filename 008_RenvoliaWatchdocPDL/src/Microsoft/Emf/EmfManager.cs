using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.Microsoft.Emf
{
	/// <summary>
	/// Language parser for the Micosoft Windows Enhanced MetaFile (EMF, a.k.a "GDIPlus GDI print job") PDL.
	/// </summary>
	public class EmfManager : ILanguageParser
	{
		private static readonly SiouxSink Sioux = new SiouxSink("EMF", "EmfManager");

		internal const string CONFIG_XPATH = "languages/languages-config/emf";

		#region ILanguageParser Members

		/// <summary>Friendly Name of the language</summary>
		public string LanguageName
		{
			get { return "Enhanced Meta File"; }
		}
		/// <summary>Language's Unique Identifier</summary>
		public string LanguageClass
		{
			get { return "EMF"; }
		}

		/// <summary>Vérifie si le parser supporte les opérations demandées</summary>
		/// <param name="property">Propriété du parser recherchée</param>
		public bool IsSupported(LanguageParserProperty property)
		{
			switch (property)
			{
				case LanguageParserProperty.metaPages:
					return true;
				case LanguageParserProperty.metaCopies:
					return true;
				case LanguageParserProperty.metaPaper:
					return true;
				case LanguageParserProperty.metaColor:
					return true;
				case LanguageParserProperty.metaOrientation:
					return true;
				case LanguageParserProperty.metaCoverage:
					return false;
				case LanguageParserProperty.metaFullText:
					return false; // pas facile d'extraire le texte 'RAW'
				case LanguageParserProperty.jobPreview:
					// With no valid configuration, preview is on. Otherwise preview-enabled
					// decides, defaulting to true, which is the same rule Analyse and RenderImage
					// apply.
					return !Config.IsValid || Config.GetBoolean(CONFIG_XPATH + @"/preview-enabled", true);
				case LanguageParserProperty.jobProcessing:
					return false;
				case LanguageParserProperty.jobPartialPrint:
					return false;
				case LanguageParserProperty.langAutoDetect:
					return true;
				case LanguageParserProperty.langBranching:
					return true;
				case LanguageParserProperty.debugTest:
					return true;
				case LanguageParserProperty.debugDump:
					return true;
				default:
					return false;
			}
		}

		/// <summary>Détecte si ce parser sait parser ce document</summary>
		/// <returns>LanguageParserConfidence.ItsMineAndOthersAreLiars si j'en suis sûr, LanguageParserConfidence.HonestlyItsNotMine si c'est pas pour moi</returns>
		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			if (null == stream) throw new ArgumentNullException("stream");

			// The first DWORD must be the spool header signature. Anything else is rejected
			// without looking further.
			if (stream.PeekDWordAt(0) != 0x00010000)
				return LanguageParserConfidence.HonestlyItsNotMine;

			// The second DWORD is the spool header size, and the first record is expected to start
			// right after it.
			long sizeSpoolHeader = stream.PeekDWordAt(4);

			// The stream is not probed past a header larger than 256 bytes, so the signature alone
			// gives only a tentative SoFarSoGood.
			if (sizeSpoolHeader > 256)
				return LanguageParserConfidence.SoFarSoGood;

			// checks any known EMF record type

			switch ((EmfRecordType) stream.PeekAt((int) sizeSpoolHeader))
			{
				// Only these record types, found as the first record after the header, confirm the
				// stream as EMF spool.
				case EmfRecordType.MetaFileData:
				case EmfRecordType.PsJobData:
				case EmfRecordType.DeviceControl:
					// Yeah!
					return LanguageParserConfidence.ItsMineAndOthersAreLiars;
				default:
					return LanguageParserConfidence.HonestlyItsNotMine; // :(
			}
		}

		/// <summary>Pré-analyse le flux donnée, et remplit un objet document avec les méta-données.</summary>
		/// <param name="document">Document de job d'impression à remplir avec le résultat de le pré-analyse</param>
		/// <param name="stream">Flux racine contenant tout le job d'impression</param>
		/// <exception cref="ArgumentNullException">Si stream est null</exception>
		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			if (null == stream) throw new ArgumentNullException("stream");

			// on veut un parser en mode 'auto-detect'
			EmfSpoolAnalyser parser = new EmfSpoolAnalyser(document);

			// on parse les méta données du fichier!
			long startPos = stream.Position;
			long startTicks = HiPerfTimer.Ticks;
			bool res = parser.Analyse(stream, this);
			// From here these two variables hold the elapsed ticks and the bytes consumed, not
			// start values.
			startTicks = HiPerfTimer.Ticks - startTicks;
			startPos = stream.Position - startPos;
			if (Sioux.IsInfo) Sioux.Info("EMF analysis: " + KTL.FormatSize(startPos) +
			                             " in " + HiPerfTimer.FormatDurationMs(startTicks) +
			                             " [" + Math.Round(HiPerfTimer.BandwidthM(startTicks, startPos), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps] [i/o: " +
			                             stream.ProfilingIoCount + "; seek: " + stream.ProfilingSeekCount + "] for Job[" + document.SpoolId + "]");

			// mise a jour des capacites du parser
			document.CanPreview = !Config.IsValid || Config.GetBoolean(CONFIG_XPATH + @"/preview-enabled", true);
			return res;
		}

		/// <summary>Génère une image d'une page d'un document d'impression</summary>
		/// <param name="document">Document auquel appartient le job d'impression</param>
		/// <param name="stream">Flux contenant le job d'impression</param>
		/// <param name="page">Numéro de page du document ciblée</param>
		/// <param name="width">Largeur finale de l'image</param>
		/// <param name="height">Hauteur finale de l'image</param>
		/// <param name="dpiX">Résolution horizontale</param>
		/// <param name="dpiY">Résolution verticale</param>
		/// <param name="keepRatio">Préserver le ratio d'aspect?</param>
		/// <param name="showMargins">Afficher les marges de la page?</param>
		/// <param name="quality">Qualité de rendu</param>
		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			// The preview check runs before argument validation, so with preview disabled even
			// null arguments return null instead of throwing.
			if (Config.IsValid && !Config.GetBoolean(CONFIG_XPATH + @"/preview-enabled", true))
				return null;

			if (null == document) throw new ArgumentNullException("document");
			if (null == stream) throw new ArgumentNullException("stream");
			if (page < 0) throw new ArgumentException("Le numéro de page ne peut être négatif!", "page");

			// A page number the document does not know yields a null image rather than an
			// exception.
			JobPage pageInfo = document.GetPage(page);
			if (pageInfo == null)
				return null;

			// ParserParams is the EmfPageParameters set by EmfSpoolAnalyser.ProcessPage for this
			// page.
			EmfPageParameters param = (EmfPageParameters)pageInfo.ParserParams;

			long startTick = HiPerfTimer.Ticks;

			// on decide de la taille du bitmap en temps que tel
			float zoomFactor;
			PixelFormat pixFmt = PixelFormat.Format32bppArgb;
			switch (quality)
			{
				case PageRenderingQuality.UltraLowQuality:
					zoomFactor = 0.5f;
					pixFmt = PixelFormat.Format24bppRgb;
					break;
				case PageRenderingQuality.LowQuality:
					zoomFactor = 1.0f;
					pixFmt = PixelFormat.Format24bppRgb;
					break;
				case PageRenderingQuality.MediumQuality:
					zoomFactor = 1.0f;
					pixFmt = PixelFormat.Format32bppRgb;
					break;
				// PageCoverage and any unlisted quality render 1:1 in 32bpp ARGB.
				case PageRenderingQuality.PageCoverage:
				default:
					zoomFactor = 1.0f;
					break;
				case PageRenderingQuality.HighQuality:
					zoomFactor = 2.0f;
					// Starts at 2x and steps down by 0.5 until both sides fit in 2048 or the zoom
					// reaches 1. For example, width 1200 gives 2400 at 2x, which is too big, then
					// 1800 at 1.5x, so the zoom is 1.5.
					while (zoomFactor > 1.0f && (width * zoomFactor > 2048 || height * zoomFactor > 2048))
						zoomFactor -= 0.5f;
					break;
				case PageRenderingQuality.UltraHighQuality:
					zoomFactor = 4.0f;
					// Same back-off as HighQuality, from 4x down to a 4096 limit.
					while (zoomFactor > 1.0f && (width * zoomFactor > 4096 || height * zoomFactor > 4096))
						zoomFactor -= 0.5f;
					break;
				case PageRenderingQuality.UltimateQuality:
					zoomFactor = 8.0f;
					// Same back-off, from 8x down to an 8192 limit.
					while (zoomFactor > 1.0f && (width * zoomFactor > 8192 || height * zoomFactor > 8192))
						zoomFactor -= 0.5f;
					break;
			}

			// The page is drawn at the zoomed size and resampled to width x height at the end.
			int bitmapWidth = (int)(width * zoomFactor);
			int bitmapHeight = (int)(height * zoomFactor);

			Image bitmap = new Bitmap(bitmapWidth, bitmapHeight, pixFmt);
			Graphics gfx = Graphics.FromImage(bitmap);
			gfx.Clear(Color.White);

			// A missing SHD_NUP_NUMBER is read as 0 and treated as one page per sheet. Values
			// other than 2, 4, 6, 9 and 16 draw every slot over the whole bitmap.
			int nup = (int)document.MetaGetInt64("SHD_NUP_NUMBER", 0);
			if (nup == 0) nup = 1;

			// A slot with zero record size is skipped and its cell stays white.
			for (int i = 0; i < param.Count; i++)
			{
				long size = param.RecordSize[i];
				if (size != 0)
				{
					long position = param.RecordStart[i];

					// Each slot is loaded as a standalone metafile from a window of the spool
					// stream at its recorded start and size.
					using (Metafile emf = new Metafile(new PartialRealOnlyStream(stream, position, size)))
					{
						int xOffset = 0, yOffset = 0;
						int imageWidth = bitmapWidth;
						int imageHeight = bitmapHeight;

						switch (nup)
						{
							// Rotates 90 degrees about the top-right corner, so cells are laid out
							// in rotated space. Each cell is half the bitmap height wide and the
							// full bitmap width high, and slot i moves along the rotated x axis.
							case 2:
								gfx.ResetTransform();
								gfx.TranslateTransform(bitmapWidth, 0);
								gfx.RotateTransform(90);
								imageWidth = bitmapHeight / 2;
								imageHeight = bitmapWidth;
								xOffset = i * imageWidth;
								yOffset = 0;
								break;
							// 2x2 grid where bit 0 picks the column and the higher bits pick the
							// row. For example, slot 3 lands at column 1, row 1.
							case 4:
								imageWidth = bitmapWidth / 2;
								imageHeight = bitmapHeight / 2;
								xOffset = (i & 1) * imageWidth;
								yOffset = (i >> 1) * imageHeight;
								break;
							// Rotated like 2-up, with 3 columns and 2 rows in rotated space. For
							// example, slot 4 lands at column 1, row 1.
							case 6:
								gfx.ResetTransform();
								gfx.TranslateTransform(bitmapWidth, 0);
								gfx.RotateTransform(90);
								imageWidth = bitmapHeight / 3;
								imageHeight = bitmapWidth / 2;
								xOffset = (i % 3) * imageWidth;
								yOffset = (i / 3) * imageHeight;
								break;
							case 9:
								// Integer division truncates the cell size. For example, 1000 / 3
								// = 333, which leaves a 1-pixel strip unused.
								imageWidth = bitmapWidth / 3;
								imageHeight = bitmapHeight / 3;
								xOffset = (i % 3) * imageWidth;
								yOffset = (i / 3) * imageHeight;
								break;
							case 16:
								imageWidth = bitmapWidth / 4;
								imageHeight = bitmapHeight / 4;
								xOffset = (i % 4) * imageWidth;
								yOffset = (i / 4) * imageHeight;
								break;
						}

						gfx.DrawImage(emf, xOffset, yOffset, imageWidth, imageHeight);
					}
				}
			}
			// The drawing context is released before the bitmap is resampled or returned.
			gfx.Dispose();

			// Any zoom other than 1 is resampled bicubically to the requested size, and the
			// oversized bitmap is disposed. UltraLowQuality renders at half size and is enlarged
			// here.
			if (zoomFactor != 1.0)
			{ // on doit retailler l'image
				Image thumb = new Bitmap(width, height, pixFmt);
				using (Graphics extra = Graphics.FromImage(thumb))
				{
					extra.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					extra.DrawImage(bitmap, new Rectangle(0, 0, width, height));
				}
				bitmap.Dispose();
				bitmap = thumb;
			}

			startTick = HiPerfTimer.Ticks - startTick;

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("EMF RenderImage ticks: " + width.ToString() + "x" + height.ToString() + " in " + HiPerfTimer.FormatDurationMs(startTick) + " on page " + page.ToString() + " [" + quality.ToString() + "]");
			}
			return bitmap;
		}

		/// <summary>Effectue certaines modification sur un flux de job d'impression et inscrit le résultat dans un nouveau flux</summary>
		/// <param name="document">Méta données du job d'impression</param>
		/// <param name="stream">Flux contenant le job d'impression</param>
		/// <param name="program">Programme décrivant les modifications a effectuer</param>
		/// <param name="output">Flux de sortie contenant le job d'impression résultant des transformations</param>
		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			throw new NotImplementedException("La modification de documents EMF n'est pas implémentée");
		}

		/// <summary>Sérialise un job d'impression sous une forme "analysable"</summary>
		/// <param name="stream">Flux contenant le job d'impression</param>
		/// <param name="output">Flux de destination pour le texte de sortie</param>
		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			// The TextWriter constructor puts the analyser in dump mode, so no document is filled.
			EmfSpoolAnalyser parser = new EmfSpoolAnalyser(output);
			return parser.Analyse(stream, this);
		}

		#endregion
	}
}
