using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvolia.Collections;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL.Adobe.PDF;
using Renvolia.Watchdoc.PDL.Adobe.PostScript;
using Renvolia.Watchdoc.PDL.Canon.CPCA;
using Renvolia.Watchdoc.PDL.Epson.ESCP2;
using Renvolia.Watchdoc.PDL.HP.PCL5;
using Renvolia.Watchdoc.PDL.HP.PCLXL;
using Renvolia.Watchdoc.PDL.HP.PJL;
using Renvolia.Watchdoc.PDL.JSPF;
using Renvolia.Watchdoc.PDL.Microsoft.Emf;
using Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;
using Renvolia.Watchdoc.PDL.PJL;
using Renvolia.Watchdoc.PDL.Zeno.Zj;
using Renvolia.Watchdoc.PDL.Zeno.Zx;

namespace Renvolia.Watchdoc.PDL
{
	/// <summary>Centralizes the register and the activation of the different parsers.</summary>
	public static class LanguageFactory
	{
		static readonly Renvolia.Diagnostics.SiouxSink Sioux = new("PDL", "LanguageFactory");

		private static List<ILanguageParser> s_parsers = [ ];
		private static readonly Dictionary<string, ILanguageParser> s_parsersByClass = new Dictionary<string, ILanguageParser>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Register a new parser with the LanguageFactory class, so that it can be used when required.</summary>
		/// <param name="parser">instance of ILanguageParser to register.</param>
		/// <exception cref="ArgumentException">if <paramref name="parser"/> is null.</exception>
		/// <exception cref="ArgumentException">if a parser with the same class as the parameter is already defined.</exception>
		public static void RegisterParser([NotNull] ILanguageParser parser)
		{
			if (parser == null) throw new ArgumentException("parser");
			// The class lookup ignores case, so "pdf" and "PDF" count as the same class.
			if (s_parsersByClass.ContainsKey(parser.LanguageClass)) throw new ArgumentException("A parser with the same class is already defined", "parser");

			s_parsers.Add(parser);
			s_parsersByClass[parser.LanguageClass] = parser;
			if (Sioux.IsProfile) Sioux.Profile("Registered parser " + parser.LanguageName + " (" + parser.LanguageClass + ")");
		}

		/// <summary>Load all the registered parsers, by instanciating the parser wrappers.</summary>
		/// <remarks>To register more parsers use RegisterParser before.</remarks>
		public static void LoadDefaultParsers()
		{
			if (Sioux.IsDebug) Sioux.Debug("Initializing default spool parsers...");

			// Clearing drops every parser registered before this call, so extra parsers have to be
			// registered afterwards.
			s_parsers.Clear();
			s_parsersByClass.Clear();

			// Builds one trie per PJL command, keyed by its parameter list and compared
			// case-insensitively. GroupBy makes the keys unique, so ToDictionary cannot hit a
			// duplicate. Command lookup uses the default, case-sensitive comparer.
			Dictionary<string, Trie<List<string>, string, PJLEditionFact>> pjlClassicalFacts = PJLFactsInit.GetClassicalFacts()
				.GroupBy(fact => fact.Command)
				.Select(ig =>
				{
					var trieBuilder = new TrieBuilder<List<string>, string, PJLEditionFact>(w => w, StringComparer.OrdinalIgnoreCase);
					trieBuilder.AddRange(from x in ig select Renvolia.Collections.KeyValuePair.Create(x.Parameters.ToList(), x));
					return Renvolia.Collections.KeyValuePair.Create<string, Trie<List<string>, string, PJLEditionFact>>(ig.Key, new Trie<List<string>, string, PJLEditionFact>(trieBuilder, StringComparer.OrdinalIgnoreCase));
				})
				.ToDictionary(default(IEqualityComparer<string>));
			
			// This order is the tie-break order used by AutoDetect.
			RegisterParser(new EmfManager());
			RegisterParser(new JspfParser());
			RegisterParser(new PJLManager(pjlClassicalFacts, PJLFactsInit.GetXcptFacts()));
			RegisterParser(new PSManager());
			RegisterParser(new PCLXLManager());
			RegisterParser(new PdfManager());
			RegisterParser(new PCL5Manager());
			RegisterParser(new CPCAManager());
			RegisterParser(new XpsManager());
			RegisterParser(new ESCP2Manager());
			RegisterParser(new ZjStreamManager());
			RegisterParser(new ZxStreamManager());
		}

		public static ILanguageParser GetFailSafeParser()
		{
			return FailSafeParser.Instance;
		}

		/// <summary>Get a specific parser defined by its language class.</summary>
		/// <param name="languageClass">Class of the language to parse.</param>
		/// <returns>Parser matching the language class in parameter.</returns>
		/// <exception cref="ArgumentException">if <paramref name="languageClass"/> is null.</exception>
		/// <exception cref="ArgumentException">if <paramref name="languageClass"/> is empty.</exception>
		/// <exception cref="ArgumentException">if no parser match the language class in parameter.</exception>
		public static ILanguageParser GetParser([NotNull] string languageClass)
		{
			Contract.NotNullOrEmpty(languageClass, nameof(languageClass));

			// FAILSAFE is checked before the registry, so a registered parser can never shadow it.
			if (string.Equals(languageClass, "FAILSAFE", StringComparison.OrdinalIgnoreCase))
			{
				return GetFailSafeParser();
			}

			if (!s_parsersByClass.TryGetValue(languageClass, out var parser))
			{
				// An unknown class yields null rather than an exception, so callers must check the
				// result.
				return null;
			}

			return parser;
		}

		/// <summary>Is LanguageFactory.AutoDetect activated ?</summary>
		/// <returns>True when language auto-detection is switched on , False when language auto-detection is switched off.</returns>
		public static bool IsAutoDetectEnabled => !Config.IsValid || Renvolia.Configuration.Config.GetBoolean("languages/language-autodetect", true);

		/// <summary>Is auto-branching activated ?</summary>
		/// <returns>True when auto-branching is switched on , False when auto-branching is switched off.</returns>
		public static bool IsAutoBranchingEnabled => !Config.IsValid || Renvolia.Configuration.Config.GetBoolean("languages/language-branching-auto", false);

		/// <summary>Default fail safe initial language</summary>
		/// <returns>If the Renvolia.Configuration.Config setting for "languages/language-default" exist, default fail safe initial language define. Otherwise, PJL.</returns>
		public static string DefaultInitialLanguage => !Config.IsValid ? "PJL" : Renvolia.Configuration.Config.GetString("languages/language-default", "PJL").ToUpperInvariant();

		/// <summary>Execute AutoDetect for all the registered parsers in order to determine which parser is the most confident; if no one is, return null.</summary>
		/// <param name="stream">The stream of the file we want to recognize the language of; files will be seek to the beginning of the stream if a parser is confident, it will be seek to the beginning of the stream.</param>
		/// <returns>Parser which is the most confident about the document properties, it can be null if no parser is confident.</returns>
		/// <exception cref="ArgumentException">If <paramref name="stream"/>is null.</exception>
		/// <exception cref="InvalidOperationException">if Init was never called before.</exception>
		public static ILanguageParser AutoDetect([NotNull] BufferedBinaryStream stream)
		{
			Contract.NotNull(stream, nameof(stream));
			if (s_parsers.Count == 0) throw new InvalidOperationException("LanguageFactory.Init() must be called once before AutoDetect() !");
			// With detection off, the configured default class is used whatever the stream holds.
			// That result is null if the class is unregistered.
			if (!IsAutoDetectEnabled)
			{
				return GetParser(DefaultInitialLanguage);
			}
			// Leading zero bytes are skipped so detectors see real content. The scan is capped at
			// 1 MiB (1048576 bytes) from the starting position. A negative FindFirstNot result
			// ends detection with null.
			if (stream.PeekByte() == 0)
			{
				//strip the zero bytes
				long posStart = stream.Position;
				bool isAccept = false;

				while (stream.Position - posStart < 1048576L)
				{
					int i = stream.FindFirstNot(0);
					if (i < 0) return null;
					if (i > 0) stream.Seek(i, SeekOrigin.Current);
					if (stream.PeekByte() != 0)
					{ isAccept = true; break; }
				}
				// Skipped zeros are kept only when a non-zero byte was reached and at least 16
				// bytes were skipped. Otherwise the stream goes back to where it started, so short
				// zero runs stay in front of the detectors.
				if (!isAccept || stream.Position - posStart < 16) stream.Seek(posStart, SeekOrigin.Begin);
			}

			// Only a strictly higher confidence replaces the current pick. A parser reporting
			// HonestlyItsNotMine is never returned, and among equal confidences the
			// earlier-registered parser wins, so registration order matters.
			LanguageParserConfidence mostConfident = LanguageParserConfidence.HonestlyItsNotMine;
			ILanguageParser mostConfidentLanguageParser = null;
			long startPosition = stream.Position;
			foreach (var parser in s_parsers)
			{
				if (parser.IsSupported(LanguageParserProperty.langAutoDetect))
				{
					LanguageParserConfidence currentConfident = parser.AutoDetect(stream);
					// If the stream has not been seek to the end of header detection in The parser AutoDetect function, we need to seek to it.
					if (stream.Position != startPosition)
					{
						// Every parser must start from the same position, whatever the previous
						// detector consumed.
						stream.Seek(startPosition, SeekOrigin.Begin);
					}

					// This level ends the search at once, and later parsers are not asked.
					if (currentConfident == LanguageParserConfidence.ItsMineAndOthersAreLiars)
					{                        // this parser is the most confident
						return parser;
					}
					if ((int)currentConfident > (int)mostConfident)
					{
						mostConfident = currentConfident;
						mostConfidentLanguageParser = parser;
					}
				}
			}
			return mostConfidentLanguageParser;
		}

		/// <summary>Return the parser to execute on a language stream.</summary>
		/// <param name="stream"></param>
		/// <param name="languageFrom">Current PDL language.</param>
		/// <param name="languageTo">Branching language asked.</param>
		/// <param name="languageClass">Recommended language class to branch to.</param>
		/// <returns>The chosen parser.</returns>
		public static ILanguageParser Branching(BufferedBinaryStream stream, string languageClass, string languageFrom, string languageTo)
		{
			ILanguageParser parser;
			// A null or empty class goes straight to automatic branching.
			if (!String.IsNullOrEmpty(languageClass))
			{
				s_parsersByClass.TryGetValue(languageClass, out parser);
				if (parser != null)
				{
					if (parser.IsSupported(LanguageParserProperty.langAutoDetect))
					{
						//parser allows auto-detect
						if ((int)parser.AutoDetect(stream) >= (int)LanguageParserConfidence.SoFarSoGood)
						{
							return parser;
						}
						//ItsMaybeMineOnlyIDontHaveAnyBetter|ItsNotMineButDependsAllTheRest|ItsNotMine|HonestlyItsNotMine
						if ((languageFrom == "PJL") && (languageTo == "HPGL2"))
						{
							//HP PJL plot
							return parser;
						}
						Sioux.Warning(String.Format("Branching warning: the spool file does not seem to be {0} ({1} -> {2}), at pos 0x{3:x}",
							languageClass, languageFrom, languageTo, stream.Position));
					}
					else
					{
						// A parser that cannot auto-detect is taken on its class alone.
						return parser;
					}
				}
			}
			// Without auto-branching, a failed or missing class gives null. When the configuration
			// is invalid, auto-branching counts as enabled.
			if (!LanguageFactory.IsAutoBranchingEnabled)
			{
				Sioux.Verbose("Automatic branching not enabled! No parser found for this document. " + languageClass);
				return null;
			}
			// This throws InvalidOperationException if no parser has been registered.
			parser = AutoDetect(stream);
			if (parser == null)
			{
				return null;
			}
			if (Sioux.IsDebug) Sioux.Debug("Auto-detection of '" + languageClass + "(" + languageFrom + " -> " + languageTo + ")' into '" + parser.LanguageClass + "' for " + stream.Path);
			return parser;
		}
	}
}
