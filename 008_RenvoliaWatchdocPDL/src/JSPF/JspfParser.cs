/*
 * Reads JSON spool files into a job document and writes them back out. JspfParser recognises the
 * format from its opening bytes. Analyse then parses the JSON, requires Version "1.0", copies the
 * Document section into the JobDocument and adds one page per Pages entry. JspfSpoolModel wraps a
 * JspfDocumentModel with its version for saving, loading or byte output. The two builders fill
 * those models through chained calls that share the same model instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Tools;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.JSPF
{
	/// <summary>
	/// Only AutoDetect and Analyse do work; Dump, RenderImage and Process throw
	/// NotSupportedException.
	/// </summary>
	public sealed class JspfParser : ILanguageParser
	{

		private static readonly SiouxSink Sioux = new SiouxSink("JSPF","JspfParser");

		public string LanguageName => @"JsonSpool";

		public string LanguageClass => @"JSPF";

		/// <summary>
		/// Seven properties answer true: four metadata kinds, auto-detection, debugTest and
		/// debugDump. All others answer false.
		/// </summary>
		public bool IsSupported(LanguageParserProperty property)
		{

			switch (property)
			{
				case LanguageParserProperty.metaPages:
				case LanguageParserProperty.metaPaper:
				case LanguageParserProperty.metaOrientation:
				case LanguageParserProperty.metaCopies:
					// Meta Data
					return true;

				case LanguageParserProperty.langAutoDetect:
					// Language Features
					return true;

				case LanguageParserProperty.debugTest:
				case LanguageParserProperty.debugDump:
					// Debug/Profiling Features
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// Checks run in order and the first match wins. The full header, or the BOM followed by
		/// '{', gives ItsMineAndOthersAreLiars (32). A '{' followed by a quote or a line break
		/// gives SoFarSoGood (16). Anything else gives HonestlyItsNotMine (0).
		/// </summary>
		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			// signature: b'/* JSON Spool File Format */'
			// or maybe just the BOM followed by '{'

			if (stream.CheckMagic("/* JSON Spool File Format */"))
			{
				return LanguageParserConfidence.ItsMineAndOthersAreLiars;
			}

			if (stream.CheckMagic("\u00EF\u00BB\u00BF{"))
			{ // can also be UTF-8 + BOM
				return LanguageParserConfidence.ItsMineAndOthersAreLiars;
			}

			if (stream.CheckMagic("{\"") || stream.CheckMagic("{\r\n") || stream.CheckMagic("{\n"))
			{
				return LanguageParserConfidence.SoFarSoGood;
			}

			return LanguageParserConfidence.HonestlyItsNotMine;
		}

		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			// The start position is kept so the finally block can report how many bytes were read.
			var started = stream.Position;
			var sw = HiPerfTimer.Ticks;
			bool success;
			try
			{
				var spool = CrystalJson.ParseObjectFrom(stream, null, true);
				// The version must equal "1.0" exactly. "1.00" or "1" throws FormatException,
				// which the catch below turns into a parse error and a false result.
				var version = spool.Get<string>(nameof(JspfSpoolModel.Version), required: true);
				if (version != @"1.0")
				{
					throw new FormatException($"Unsupported version '{version}' in JSON spool file");
				}

				var model = spool.Get<JspfDocumentModel>(nameof(JspfSpoolModel.Document), required: true);

				// Each string is copied only when it is non-empty, so a missing or blank value
				// leaves whatever the document already holds.
				if (!String.IsNullOrEmpty(model.Title))
				{
					document.Title = model.Title;
				}

				if (!String.IsNullOrEmpty(model.UserName))
				{
					document.UserName = model.UserName;
				}

				if (!String.IsNullOrEmpty(model.UserDomain))
				{
					document.UserDomain = model.UserDomain;
				}

				if (!String.IsNullOrEmpty(model.Application))
				{
					document.Application = model.Application;
				}

				if (!String.IsNullOrEmpty(model.Uuid))
				{
					document.MetaSetString("UID", model.Uuid);
				}

				// Only true is applied; false or an absent value leaves the document's Duplex
				// unchanged.
				if (model.Duplex == true)
				{
					document.Duplex = true;
				}

				// Both switches match exactly and case-sensitively. A null or unknown value falls
				// through without changing anything.
				switch (model.Quality)
				{
					case "EconoMode":
						document.EconoMode = true;
						break;
					case "HighQuality":
						document.HighQuality = true;
						break;
				}

				switch (model.ColorMode)
				{
					case "Auto":
						document.ColorAuto = true;
						break;
					case "Monochrome":
						document.BlackForced = true;
						break;
				}

				// Media falls back from the page to the document and then to "A4". Orientation
				// falls back from the page to the document and then to "Portrait".
				foreach (var page in model.Pages)
				{
					// Enum.Parse is case-sensitive here and throws on an unknown name, so a
					// lower-case "landscape" fails the whole analysis. Example: page Media null,
					// document Media "Letter" and both orientations null gives FromName("Letter",
					// Portrait).
					var format = PageFormat.FromName(
						page.Media ?? model.Media ?? "A4",
						(PageOrientation) Enum.Parse(typeof(PageOrientation), page.Orientation ?? model.Orientation ?? "Portrait")
					);

					// One page is started per Pages entry, so an empty list adds no pages.
					document.StartNewPage(LanguageClass, format, 600, 600);

					var jobPage = document.CurrentPage;

					// Null leaves the page as it is. True marks both the document and the page as
					// colour; false marks only the page as forced black.
					if (page.Color != null)
					{
						if (page.Color.Value)
						{
							document.ColorFound = true;
							jobPage.ColorFound = true;
						}
						else
						{
							jobPage.BlackForced = true;
						}
					}
				}

				success = true;
			}
			catch (Exception e)
			{
				// Any exception from parsing, the version check or Enum.Parse ends up here. Pages
				// started before the failure are not removed by this method.
				document.ParseError.AddMessage(
					true,
					JobParseErrorCode.ProtocolError,
					"Failed to parse JSON spool: " + e.Message,
					stream.Path,
					stream.Position,
					LanguageClass
				);
				success = false;
			}
			finally
			{
				// Runs on success and on failure. It reuses sw for the elapsed ticks and started
				// for the bytes consumed before logging.
				sw = HiPerfTimer.Ticks - sw;
				started = stream.Position - started;
				if (Sioux.IsInfo)
				{
					Sioux.Info($"JSPF analysis: {KTL.FormatSize(started)} in {HiPerfTimer.FormatDurationMs(sw, 1)} [{Math.Round(HiPerfTimer.BandwidthM(sw, started), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)} MBps] [i/o: {stream.ProfilingIoCount}; seek: {stream.ProfilingSeekCount}]{(document.CanPreview ? " (previewable)" : " (not previewable)")} for Job[{document.SpoolId}]");
				}
			}

			return success;
		}

		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			throw new NotSupportedException();
		}

		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpxY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			throw new NotSupportedException();
		}

		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			throw new NotSupportedException();
		}

	}

	/// <summary>
	/// Per-page overrides. Color stays null unless a page builder sets it, and in that case Analyse
	/// leaves the page's colour flags alone.
	/// </summary>
	public sealed class JspfPageModel
	{

		public string Media { get; set; }

		public string Orientation { get; set; }

		public bool? Color { get; set; }

	}

	[System.Diagnostics.DebuggerDisplay("User={UserDomain}\\{UserName}, Title={Title}, Pages={Pages.Count}")]
	public sealed class JspfDocumentModel
	{

		public string Title { get; set; }

		public string UserName{ get; set; }

		public string UserDomain { get; set; }

		public string Station { get; set; }

		public string Uuid { get; set; }

		public string Application { get; set; }

		public int? NumCopies { get; set; }

		public string ColorMode { get; set; }

		public string Media { get; set; }

		public string Orientation { get; set; }

		public string Quality { get; set; }

		public bool? Duplex { get; set; }

		public int? Nup { get; set; }

		/// <summary>
		/// Starts as an empty list so AddPage can append to it straight away.
		/// </summary>
		public List<JspfPageModel> Pages { get; set; } = new List<JspfPageModel>();

	}

	public sealed class JspfSpoolModel
	{

		public string Version { get; set; }

		public JspfDocumentModel Document { get; set; }

		/// <summary>
		/// Checks that path is non-empty and document is non-null, then always stamps version "1.0"
		/// and writes indented JSON.
		/// </summary>
		public static void SaveTo(string path, JspfDocumentModel document)
		{
			Contract.NotNullOrEmpty(path, nameof(path));
			Contract.NotNull(document, nameof(document));

			var model = new JspfSpoolModel()
			{
				Version = "1.0",
				Document = document
			};

			CrystalJson.SaveTo(path, model, CrystalJsonSettings.JsonIndented);
		}

		/// <summary>
		/// A null or empty Version throws FormatException; any value other than "1.0" throws
		/// NotSupportedException.
		/// </summary>
		public static JspfSpoolModel LoadFrom(string path)
		{
			Contract.NotNullOrEmpty(path, nameof(path));

			var model = CrystalJson.LoadFrom<JspfSpoolModel>(path);
			if (String.IsNullOrEmpty(model.Version))
			{
				throw new FormatException("Missing required 'Version' property from spool file. Is this a valid JSPF file?");
			}
			if (model.Version != "1.0")
			{
				throw new NotSupportedException("Spool file version is not supported.");
			}
			return model;
		}

		public static Slice GetBytes(JspfDocumentModel document)
		{

			var model = new JspfSpoolModel()
			{
				Version = "1.0",
				Document = document
			};

			return CrystalJson.ToBuffer(model, CrystalJsonSettings.JsonIndented);
		}

	}

	/// <summary>
	/// Every call mutates one shared model. Build returns that same instance rather than a copy, so
	/// later calls on the builder still change it.
	/// </summary>
	public sealed class JspfDocumentBuilder
	{
		internal JspfDocumentModel Model { get; }

		public JspfDocumentBuilder()
		{
			this.Model = new JspfDocumentModel();
		}

		/// <summary>
		/// The page is appended before its builder is returned, so pages keep the order of the
		/// AddPage calls. Done on the page builder returns here to continue the chain.
		/// </summary>
		public JspfPageBuilder AddPage()
		{
			var page = new JspfPageModel();
			this.Model.Pages.Add(page);
			return new JspfPageBuilder(this, page);
		}

		public JspfDocumentModel Build()
		{
			return this.Model;
		}

		/// <summary>
		/// "Auto" and "Monochrome" are the two values that Analyse maps to ColorAuto and
		/// BlackForced.
		/// </summary>
		public JspfDocumentBuilder ColorAuto()
		{
			this.Model.ColorMode = "Auto";
			return this;
		}

		public JspfDocumentBuilder BlackForced()
		{
			this.Model.ColorMode = "Monochrome";
			return this;
		}

		public JspfDocumentBuilder InDuplex()
		{
			this.Model.Duplex = true;
			return this;
		}

		public JspfDocumentBuilder InSimplex()
		{
			this.Model.Duplex = false;
			return this;
		}

		/// <summary>
		/// A null or Portrait orientation leaves any earlier Orientation in place: WithMedia("A4",
		/// Landscape) followed by WithMedia("A4", Portrait) keeps "Landscape".
		/// </summary>
		public JspfDocumentBuilder WithMedia(string media, PageOrientation? orientation = null)
		{
			this.Model.Media = media;
			if (orientation != null && orientation.Value != PageOrientation.Portrait)
			{
				this.Model.Orientation = orientation.Value.ToString();
			}
			return this;
		}

		/// <summary>
		/// Unlike the string overload, this one always overwrites Orientation. It writes null for a
		/// non-landscape format, so Analyse falls back.
		/// </summary>
		public JspfDocumentBuilder WithMedia(PageFormat format)
		{
			this.Model.Media = format.Name;
			this.Model.Orientation = format.IsLandscape ? PageOrientation.Landscape.ToString() : null;
			return this;
		}

		public JspfDocumentBuilder WithTitle(string title)
		{
			this.Model.Title = title;
			return this;
		}

		public JspfDocumentBuilder ForUser(string name, string domain = null)
		{
			this.Model.UserName = name;
			if (domain != null)
			{
				this.Model.UserDomain = domain;
			}
			return this;
		}

		public JspfDocumentBuilder ByApplication(string application)
		{
			this.Model.Application = application;
			return this;
		}

		public JspfDocumentBuilder FromStation(string station)
		{
			this.Model.Station = station;
			return this;
		}

		public JspfDocumentBuilder WithUuid(string uuid)
		{
			this.Model.Uuid = uuid;
			return this;
		}

		public JspfDocumentBuilder WithCopies(int numCopies)
		{
			this.Model.NumCopies = numCopies;
			return this;
		}

		public JspfDocumentBuilder WithNup(int nup)
		{
			this.Model.Nup = nup;
			return this;
		}
	}

	public sealed class JspfPageBuilder
	{
		internal JspfDocumentBuilder Document { get; }
		internal JspfPageModel Model { get; }

		internal JspfPageBuilder(JspfDocumentBuilder builder, JspfPageModel page)
		{
			this.Document = builder;
			this.Model = page;
		}

		public JspfDocumentBuilder Done()
		{
			return this.Document;
		}

		/// <summary>
		/// True or false here is what Analyse turns into ColorFound or BlackForced on the page.
		/// </summary>
		public JspfPageBuilder InColor()
		{
			this.Model.Color = true;
			return this;
		}

		public JspfPageBuilder InMonochrome()
		{
			this.Model.Color = false;
			return this;
		}

		public JspfPageBuilder WithMedia(string media, PageOrientation? orientation = null)
		{
			this.Model.Media = media;
			if (orientation != null && orientation.Value != PageOrientation.Portrait)
			{
				this.Model.Orientation = orientation.Value.ToString();
			}
			return this;
		}

		public JspfPageBuilder WithMedia(PageFormat format)
		{
			this.Model.Media = format.Name;
			this.Model.Orientation = format.IsLandscape ? PageOrientation.Landscape.ToString() : null;
			return this;
		}
	}

}
