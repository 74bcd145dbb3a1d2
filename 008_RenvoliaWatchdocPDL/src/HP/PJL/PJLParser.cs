namespace Renvolia.Watchdoc.PDL.HP.PJL
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.IO;
	using JetBrains.Annotations;

	/// <summary>Moteur générique de parsing de stocks PJL (HP Printer Job Language)</summary>
	public abstract class PJLParser
	{

		#region Analyse d'un stream PJL...

		/// <summary>
		/// Neither bound is given, so parsing starts at the current position and has no end limit.
		/// </summary>
		public bool Exec(BufferedBinaryStream stream)
		{
			return Exec(stream, -1, -1);
		}

		public bool Exec(BufferedBinaryStream stream, long start, long end)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			// Only a positive start seeks. An end before start means no end limit.
			if (start > 0) stream.Seek(start, SeekOrigin.Begin);
			if (end < start) end = -1;

			// Start, Run and End run in this order. Each stops the sequence on false.
			if (!Start(stream))
				return false;

			if (!Run(stream, end))
				return false;

			if (!End(stream))
				return false;

			return true;
		}

		public virtual bool Start(BufferedBinaryStream stream)
		{
			return true;
		}

		public virtual bool End(BufferedBinaryStream stream)
		{
			return true;
		}

		public bool Run(BufferedBinaryStream stream, long end)
		{
			bool skipUEL = false;

			if (stream.PeekByte() != 0x1B)
			{
				if (stream.CheckMagic("!R!SEM6;EXIT;"))
				{ // apparement HP dit des conneries et utilise parfois ce code PJL in-band!
					this.CommandKPDL("!R!SEM6;EXIT;", stream.Position);
					// 13 is the length of "!R!SEM6;EXIT;".
					stream.Seek(13, SeekOrigin.Current);
				}
				else if (stream.CheckMagic("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<!DOCTYPE xpif SYSTEM \"xpif-v"))
				{ // Document XPIF
					using (var xp = new MemoryStream())
					{
						var pos = stream.Position;
						int p;
						// Collects the XPIF bytes up to and including "</xpif>", or up to an
						// injected UEL. A UEL is left in the stream for the checks that follow.
						while ((p = stream.FindNext((byte)'<', 32768)) >= 0)
						{
							if (stream.CheckMagic(HP.HPUEL.Magic))
							{ // injection d'un UEL => Stop XPIF parsing
								break;
							}
							if (p > 0) stream.Copy(p, xp);
							if (stream.CheckMagic("</xpif>"))
							{
								stream.Copy(7, xp);
								break;
							}
							// Copying the '<' itself moves the stream past it. Without this,
							// FindNext would find the same '<' again and never advance.
							stream.Copy(1, xp);
						}
						if (xp.Length > 0)
						{
							xp.Seek(0, SeekOrigin.Begin);
							this.CommandXPIF(xp, pos);

							// on peut avoir un fichier PS dangling a la fin du fichier PJL...
							if (stream.CheckMagic("%!PS-Adobe")) skipUEL = true;
						}
					}
				}
				else if (stream.CheckMagic("@PJL "))
				{ // OK on peut skipper le UEL
					// The stream starts directly with "@PJL ", so no UEL is required.
					skipUEL = true;
				}
				else
				{
					this.AddMessage(fatal: true, JobParseErrorCode.ProtocolError, "[ESC] code expected ! Does not seem to be a valid PJL stream.", stream.RealPosition);
					return false;
				}

			}

			// Universal Exit Language (HP) peut être suivi...

			if (stream.CheckMagic("\u001BE")) stream.Seek(2, SeekOrigin.Current);

			// ... d'une requête "escape exit" PCL5
			if (stream.CheckMagic("\x1B(0N")) stream.SkipFast(4);

			// Some jobs start with a PCL configuration record instead of a UEL. The PJL start is
			// searched for past it.
			if (stream.CheckMagic("\x1B*o5W")) // <- Possible PCL DriverConfiguration command!
			{  // Hack to parse OEM customized PJL jobs that add a PCL 'DriverConfiguration' at the beginning instead of having a UEL before the PJL job...

				// En général, on a :
				// 1B ESCAPE
				// 2A *
				// 6F o --> Printer Command configuration
				// 35 5 --> ?????
				// 57 W
				// 10 00
				// 00 00
				// 02 00
				// 00 00
				// 5C 00 --> taille en bytes des données
				// 00 00
				// 00 00 --> Apparemment les valeurs de stream.PeekUInt16() qu'on a à ce point déjà
				// --> data
				// 00 00
				// --> En général, une centaine octets

				// Skip tout de suite alors 16 bytes pour avoir un PeekUInt32() significatif
				stream.Seek(16, SeekOrigin.Current);

				const int MAX_DATA_RECORD = 96 * 1024; // Est réputé ne pas dépassé 96k

				// Get the next position where a possible start of PJL command is located.
				int PJLPos = stream.FindNext(27, MAX_DATA_RECORD); // ESC = 0x1B = 27

				if (PJLPos < 0)
				{ // Pas de ESC trouvé dans les x k octets? alors jeter un coup d'oeil à '@'
					PJLPos = stream.FindNext(64, MAX_DATA_RECORD); // SML=64,XL=93,SameAs@=64

					if (PJLPos < 0)
					{// Ok nothing... Retry from end of the max data record
						long originalPos = stream.Position;
						stream.Seek(0, SeekOrigin.End);
						// Retries one window further on when neither ESC nor '@' appears in the
						// first 96K.
						stream.Seek(originalPos + MAX_DATA_RECORD, SeekOrigin.Begin);

						PJLPos = stream.FindNext(27, MAX_DATA_RECORD); // ESC = 0x1B = 27
						if (PJLPos < 0)
						{
							// We restore the ptr of the stream to save an EOF
							stream.Seek(originalPos, SeekOrigin.Begin);

							this.AddMessage(true, JobParseErrorCode.ProtocolError, "Bogus PCL DriverConfiguration command found before PJL job!", stream.RealPosition);
							return false;
						}
					} // !PJLPos < 0
				} // !PJLPos < 0

				//Ok. We know where is located the PJL job
				// => get to this position
				stream.Seek(PJLPos, SeekOrigin.Current);

				// Ok, is this really a PJL job? It has to start with an ESC+"%-12345X" sequence (UEL)
				skipUEL = (!stream.CheckMagic("\x1B%-12345X"));
				// mais le firmware s'en fout =(
			}

			// Skips the 12 bytes before the UEL, so the mandatory UEL check below finds it at the
			// current position.
			if (stream.CheckMagic("\x1B%0B;\x03\x1B%0A\u001BE\x1B%-12345X@PJL"))
			{ // DEBUG
				stream.Seek(12, SeekOrigin.Current);
			}

			if (!skipUEL)
			{ // l'Universal Exit Language command doit être présent

				if (!stream.CheckMagic("\x1B%-12345X"))
				{
					this.AddMessage(true, JobParseErrorCode.ProtocolError, "[ESC]%-1235X code expected ! Does not seem to be a valid PJL stream.", stream.RealPosition);
					return false;
				}

				// On skip le code UEL, ce qui permet de commencer PJLScript 1.0 sur une ligne avec @PJL
				stream.Seek(9, SeekOrigin.Current);
			}

			// Detect PCL5 signature start command
			if (!stream.CheckMagic("@PJL") && !stream.CheckMagic("%!PS-Adobe"))
			{
				this.AddMessage(true, JobParseErrorCode.ProtocolError, "'@PJL' command expected ! Does not seem to be a valid PJL stream.", stream.RealPosition);
				return false;
			}

			// Bonne nouvelle, le texte PJL devrait suivre alors on peut lire ligne Ã  ligne

			while (!stream.IsEof)
			{
				// Taken before ReadLine so that handlers get the offset of the line start.
				long position = stream.Position;
				string line = stream.ReadLine();
				/* Si EOF ou si plusieurs cr/lf cons√©cutifs voire un caractÈre ESC */
				if (line == null || (line.Length == 0 && stream.PeekByte() == 27 && !stream.CheckMagic(HP.HPUEL.Magic) && !stream.CheckMagic("\u001BE"))) break;

				if (!this.ProcessLine(line, stream, position))
				{
					return false;
				}
			} // while (!stream.IsEof)
			return true;
		}

		/// <summary>
		/// Parse une seule ligne de text PJL.
		/// </summary>
		/// <param name="line"></param>
		/// <param name="stream"></param>
		/// <param name="position"></param>
		/// <returns>False si le parsing doit s'arrÃªter</returns>
		public bool ProcessLine(string line, BufferedBinaryStream stream, long position)
		{
			if (line.Length == 0) return true; // si vide, on ignore

			// Est-ce qu'on a une ligne uniquement composÃ©e d'un caractÃ¨re ESC seul ?
			if (line[0] == 27)
			{
				if (line == HP.HPUEL.Magic)
				{
					CommandUEL(position);
					return true;
				}
				else if (line == "\x1B%0A")
				{ // Universal Exit Language HP 5c - Enter PCL
					// Universal exit language is in fact not handled "after" PJL ;
					// it also intended to be used for "changing" current PDL style
					// It can be seen as a special command that instructs a jump from
					// PJL to PCL5C

					// So, simply change the line to reflect this.
					// This way, we can add the correct state to the PCLXLParser (in Sub-mode)
					// And still keep the history. 

					line = "@PJL ENTER LANGUAGE=PCL5";
				}
				else if (line == "\u001BE")
				{
					line = "@PJL ENTER LANGUAGE=PCL5";
				}
				else
				{
					this.AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid ESC sequence found: " + KTL.Truncate(line.Sanitize('?'), 32, includeHint: false), stream.RealPosition - line.Length);
					return false;
				}
			}

			// Est-ce la ligne de commentaire finale du script PJL ?
			if (line[0] == '%' && (line.StartsWith("%!PS-Adobe-", StringComparison.Ordinal) || string.Equals(line, "%!PS")))
			{
				// A PostScript header ends the PJL script. Returning false also makes Run and Exec
				// return false, so End is not called.
				return false;
			}

			if (!line.StartsWith("@PJL", StringComparison.Ordinal))
			{ // la plupart des commandes doivent commencer par "@PJL "
				// In-band "!R!...;EXIT;" lines are skipped without calling CommandKPDL.
				if (line.StartsWith("!R!", StringComparison.Ordinal) && line.EndsWith(";EXIT;", StringComparison.Ordinal))
				{ // apparement HP dit des conneries et utilise parfois ce code PJL in-band!
					return true;
				}
				this.AddMessage(true, JobParseErrorCode.ProtocolError, "@PJL line expected, but found: " + line, stream.RealPosition - line.Length);
				return false;
			}

			// FIX: ligne uniquement composée de "@PJL ", même chose que ligne vide
			if (line.Length < 6) return true;

			// Drops "@PJL ". For example "SET COPIES = 2" gives SET, COPIES, =, 2.
			var tokens = Tokenize(line.Substring(5));
			if (tokens.Length > 0)
			{

				// Only the command name is case-insensitive. LANGUAGE and '=' below must match
				// exactly.
				switch (tokens[0].ToUpperInvariant())
				{
					case "COMMENT": return CommandPJLCOMMENT(line, tokens, position);
					case "JOB": return CommandPJLJOB(line, tokens, position);
					case "EOJ": return CommandPJLEOJ(line, tokens, position);
					case "ENTER":
					{
						if (tokens.Length < 4)
						{
							this.AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid @PJL ENTER LANGUAGE found: " + line, stream.RealPosition - line.Length);
							return false;
						}
						if (tokens[1] != "LANGUAGE")
						{
							this.AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid @PJL ENTER LANGUAGE found: " + line, stream.RealPosition - line.Length);
							return false;
						}
						if (tokens[2] != "=")
						{
							this.AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid @PJL ENTER LANGUAGE found: " + line, stream.RealPosition - line.Length);
							return false;
						}

						// "ENTER LANGUAGE=PCL" also splits into four tokens, because '=' is a
						// delimiter.
						string language = tokens[3];
						language = language.Trim().ToUpper();
						// Aliases map to PCL-XL, PCL5 or POSTSCRIPT. An unknown name is passed on
						// unchanged.
						switch (language)
						{
							case "PCLXL": language = "PCL-XL"; break; // FIX: pour certains fichiers PCLXL, le langage envoy√© est 'PCLXL' plut√¥t que 'PCL-XL'
							case "PCL6": language = "PCL-XL"; break;
							case "PCL-6": language = "PCL-XL"; break;
							case "PCL": language = "PCL5"; break;
							case "PCL3": language = "PCL5"; break;
							case "PCL5E": language = "PCL5"; break; // FIX: pour certains fichiers PCL5E, le langage envoy√© est 'PCL5E' plut√¥t que 'PCL5C'
							case "PCL5C": language = "PCL5"; break;
							case "PCLSLEEK": language = "PCL5"; break; // d'apr√®s PJL scripting guide
							case "PCL3GUI": language = "PCL5"; break; // HPPCL5C
							case "HPGL2": language = "PCL5"; break;
							case "PS": language = "POSTSCRIPT"; break;
							case "PS3": language = "POSTSCRIPT"; break;
						}

						// An extra CR LF is skipped so the page language handler starts on its
						// data.
						if (stream.CheckMagic("\r\n")) stream.Seek(2, SeekOrigin.Current);

						// The handler reads from the same stream. Its result decides whether line
						// reading goes on afterwards.
						return CommandPJLENTER(stream, language, position);
					}

					case "SET":
					{ // analyse des paramÁtres passÈs au rendu
						return this.CommandPJLSET(line, tokens, position);
					}

					default:
						return CommandPJLOTHER(line, tokens, position);

				}
			}

			return true;
		}

		#endregion

		#region Méthodes de parsing appellées à chaque commande et devant être redéfinies par les classes dérivées.

		public virtual void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{ }

		public virtual bool CommandUEL(long position)
		{ return true; }

		public virtual bool CommandPJLSET(string line, string[] tokens, long position)
		{ return true; }

		public virtual bool CommandPJLCOMMENT(string line, string[] tokens, long position)
		{ return true; }

		public virtual bool CommandPJLENTER(BufferedBinaryStream stream, string language, long position)
		{ return true; }

		public virtual bool CommandPJLJOB(string line, string[] tokens, long position)
		{ return true; }

		public virtual bool CommandPJLEOJ(string line, string[] tokens, long position)
		{ return true; }

		public virtual bool CommandPJLOTHER(string line, string[] tokens, long position)
		{ return true; }

		public virtual bool CommandXPIF(MemoryStream xml, long position)
		{ return true; }
		
		public virtual bool CommandKPDL(string line, long position)
		{ return true; }

		#endregion

		#region Méthodes de parsing de PJL...

		/// <summary>
		/// Strips only spaces and tabs. A line of whitespace gives an empty string.
		/// </summary>
		public static string SkipSpaces(string line)
		{
			// skip whitespace
			int l = line.Length;
			for (int p = 0; p < l; p++)
			{
				char c = line[p];
				if (c != ' ' && c != '\t')
				{
					return line.Substring(p);
				}
			}
			return string.Empty;
		}

		private static readonly char[] TOKEN_DELIMITERS = "= \t\"".ToCharArray();

		/// <summary>
		/// A quoted token keeps its quotes. An unclosed quote returns the rest of the line. The
		/// search starts at 1, so the first character is always part of the token.
		/// </summary>
		public static string NextToken(string line)
		{
			if (line.Length == 0) return string.Empty;

			int p;
			char c = line[0];
			if (c == '"')
			{
				p = line.IndexOf('"', 1);
				if (p < 0) return line;
				return line.Substring(0, p + 1);
			}
			if (c == '=') return "=";

			p = line.IndexOfAny(TOKEN_DELIMITERS, 1);
			if (p < 0) return line;
			return line.Substring(0, p);
		}

		/// <summary>
		/// Must consume exactly what NextToken returned. Otherwise Tokenize would lose or repeat
		/// tokens. An unclosed quote consumes everything, which ends the loop.
		/// </summary>
		public static string SkipToken(string line)
		{
			if (line.Length == 0) return string.Empty;

			int p;
			char q = line[0];
			if (q == '"')
			{
				p = line.IndexOf('"', 1);
				if (p < 0) return string.Empty;
				return SkipSpaces(line.Substring(p + 1));
			}
			if (q == '=')
			{
				return SkipSpaces(line.Substring(1));
			}

			p = line.IndexOfAny(TOKEN_DELIMITERS, 1);
			if (p >= 0) return SkipSpaces(line.Substring(p));
			return string.Empty;
		}

		[NotNull]
		public static string[] Tokenize(string line)
		{
			line = SkipSpaces(line);
			List<string> result = new List<string>();
			while (line.Length > 0)
			{
				result.Add(NextToken(line));
				line = SkipToken(line);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Strips the surrounding quotes: "\"abc\"" gives abc, "\"abc" gives abc, and "\"\"" gives
		/// an empty string. Tokens under 2 characters come back unchanged.
		/// </summary>
		public static string ExtractString(string token)
		{
			if (token == null) return null;
			int len = token.Length;
			if (len < 2) return token;

			if (token[0] == '"')
			{
				if (token[token.Length - 1] != '"')
				{
					return token.Substring(1);
				}
				if (len == 2) return String.Empty;
				return token.Substring(1, len - 2);
			}

			return token;
		}

		#endregion

	}

}
