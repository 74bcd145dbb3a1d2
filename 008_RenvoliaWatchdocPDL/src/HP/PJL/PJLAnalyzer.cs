/*
 * Reads a PJL prolog one line at a time and copies the job properties it finds into the shared
 * JobDocument, as metadata entries and as typed properties such as title, user, station, copies
 * and finishing. The owning parser calls ProcessLine for each line, with the stream already
 * positioned after that line. When a line switches language through ENTER LANGUAGE, PS:MBT or a
 * PostScript header, ProcessLine hands the rest of the same stream to another language parser and
 * records where the PJL header ends and the footer starts. XCPT lines are collected across calls
 * in m_xcptBuffer until the line that closes the XPIF block arrives, and ProcessXPIF then parses
 * the whole XML at once. When both fact tables are supplied, each handled directive is also
 * matched against them, and the line position of any edition fact found is recorded. A false
 * result always leaves at least one message in ParseError.
 */
using System;
using System.Collections.Generic;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.PJL;
using Renvolia.Text;
using Renvolia.Tools;
using Renvolia.Serialization;
using Renvolia.Collections;
using System.Xml;
using System.Text;
using Renvolia.IO;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.PDL.HP.PJL
{
	/// <summary>Languages Analyser.</summary>
	/// <remarks>
	/// Partial analyser of the PJL Language.
	/// <p/>
	/// PJL = Printer Job Language (Hewlett Packard)
	/// <p/>
	/// The goal is to to detect and skip binary data sections, and extract
	/// the DSC comments
	/// <p/>
	/// Please see Software Developer Documentation:
	/// PJL (Printer Job Language) Technical Reference, 1st
	/// Edition, 2004-2006
	/// </remarks>
	internal sealed class PJLAnalyzer
	{

		/// <summary>
		/// Keyed by the upper-cased directive name. Each trie matches a run of the tokens that
		/// follow the directive to a PJLEditionFact, and the tries are only consulted when
		/// m_profileSpool is true.
		/// </summary>
		private readonly Dictionary<string, Trie<List<string>, string, PJLEditionFact>> m_classicPjlEditionFacts;
		/// <summary>
		/// Facts checked against whole XCPT lines by substring: the first fact in list order whose
		/// Parameters[0] occurs in the line is the one recorded.
		/// </summary>
		private readonly List<PJLEditionFact> m_xcptEditionFacts;

		/// <summary>Creates a new PJLAnalyzer</summary>
		/// <param name="document">Document that will receive the analysis results</param>
		/// <param name="parser">Reference to the parser of the language</param>
		/// <param name="editionFacts">Registered Edition Facts supported by this language.</param>
		/// <param name="xcptFacts">Registered Edition Facts found in XCPT lines.</param>
		public PJLAnalyzer(JobDocument document, ILanguageParser parser, Dictionary<string, Trie<List<string>, string, PJLEditionFact>> editionFacts = null, List<PJLEditionFact> xcptFacts = null)
		{
			this.m_document = document;
			this.m_parser = parser;
			this.m_classicPjlEditionFacts = editionFacts;
			this.m_xcptEditionFacts = xcptFacts;
			// Profiling needs both tables. If either argument is null, no edition facts are
			// recorded at all, even when the other table is filled.
			this.m_profileSpool = this.m_classicPjlEditionFacts != null && this.m_xcptEditionFacts != null;
		}

		private readonly bool m_profileSpool;
		private readonly JobDocument m_document;
		private readonly ILanguageParser m_parser;
		/// <summary>
		/// Null between XPIF blocks. It is created by the first XCPT line of a block and reset to
		/// null once the closing line has been handled, whether or not the XML parsed.
		/// </summary>
		private System.IO.MemoryStream m_xcptBuffer;

		/// <summary>
		/// Runs the rest of the stream through the PostScript parser, from the current position.
		/// The PJL header end is recorded before the switch and the footer start after it. Returns
		/// false when no PostScript parser is registered or when its analysis fails.
		/// </summary>
		private bool SwitchToPostScript(string line, BufferedBinaryStream stream)
		{
			var languageParser = LanguageFactory.GetParser("POSTSCRIPT");
			if (languageParser == null)
			{ // PS:MBT in PJL prolog! STOP IT!
				m_document.ParseError.AddMessage(true, JobParseErrorCode.NotSupportedError, "@PJL SET PS:MBT failed, because no valid PostScript interpretor was found to handle it, at : " + line, null, stream.RealPosition, m_parser.LanguageClass);
				return false;
			}

			// jump to postscript
			m_document.MetaSetInt64("$PJL_HEADER_END", stream.Position);
			// Counts language switches for this document. The stored count defaults to 0, so the
			// first switch stores 1 and a second ENTER in the same spool stores 2.
			m_document.MetaSetInt64("$PJL_ENTER_COUNT", m_document.MetaGetInt64("$PJL_ENTER_COUNT", 0) + 1);

			// The sub-parser consumes the stream itself, so when it returns, stream.Position is
			// where any trailing PJL begins.
			if (!languageParser.Analyse(m_document, stream))
			{
				// Keeps the rule that a false return leaves an error: a generic message is added
				// only when the sub-parser failed without reporting anything.
				if (m_document.ParseError.Count == 0)
				{
					m_document.ParseError.AddMessage(true, JobParseErrorCode.SystemError, "Internal error while branching PS:MBT", null, stream.RealPosition, m_parser.LanguageClass);
				}
				return false;
			}

			m_document.MetaSetInt64("$PJL_FOOTER_START", stream.Position);
			return true;
		}

		[SuppressMessage("ReSharper", "JoinDeclarationAndInitializer")]
		public bool ProcessLine(string line, BufferedBinaryStream stream, long position)
		{
			// A blank line between commands is not an error.
			if (line.Length == 0) return true;

			char head = line[0];

			if (head == '\x001B')
			{ // ESC sequence ...?
				// The PJL universal exit sequence, which bounds the PJL section, is accepted
				// without further action.
				if (line == "\x001B%-12345X")
				{
					// OK: End of PJL section
					return true;
				}

				// When the stream is already at its end, any escape line is accepted rather than
				// failing the whole job on trailing bytes.
				if (stream.IsEof)
				{ // some broken spools may contain dangling escapes at the end, especially those emitted by OliVIA through LPR
					return true;
				}

				// These two sequences are rewritten to a synthetic ENTER LANGUAGE=PCL5 command.
				// They then go through the @PJL path below and branch to the PCL5 parser exactly
				// as a real ENTER line would. The later '%' test reads head, which is still ESC,
				// so the rewrite cannot trigger it.
				if (line == "\x001B%0A")
				{ // weird HP ESC sequence to catch oneself...
					line = "@PJL ENTER LANGUAGE=PCL5";
				}
				else if (line == "\x001BE")
				{ // weird Samsung ESC sequence to reset the printer to a known state = ENTER LANGUAGE=PCL5
					line = "@PJL ENTER LANGUAGE=PCL5";
				}
				else
				{
					// Escape lines may carry binary data, so the text is sanitized and cut to 32
					// characters before it goes into the message. The reported position is the
					// current position minus the line length, which points near the start of the
					// offending line.
					m_document.ParseError.AddMessage(
						true,
						JobParseErrorCode.ProtocolError,
						"Invalid ESC sequence found: " + (line.Sanitize('?').Truncate(32, false) ?? ""),
						null,
						stream.RealPosition - line.Length,
						m_parser.LanguageClass
					);
					return false;
				}
			}

			if (head == '%')
			{ // maybe a PostScript ?

				// Only a "%!PS-Adobe-" prefix or an exact "%!PS" line switches language. Any other
				// line starting with '%' falls through to the @PJL test and is reported as a
				// protocol error.
				if (line.StartsWith("%!PS-Adobe-", StringComparison.Ordinal) || string.Equals(line, "%!PS", StringComparison.Ordinal))
				{ // PostScript file sent by a spooler that does not know PJL commands, or by a Brother OliVIA
					return SwitchToPostScript(line, stream);
				}
			}

			// PJL command ?
			if (!line.StartsWith("@PJL", StringComparison.Ordinal))
			{
				// A line of the form "!R!...;EXIT;" is tolerated and ignored. A "!R!" line without
				// that ending is still an error.
				if (line.StartsWith("!R!", StringComparison.Ordinal) && line.EndsWith(";EXIT;", StringComparison.Ordinal))
				{
					// odd, but learn to live with such laziness...
					return true;
				}

				m_document.ParseError.AddMessage(
					true,
					JobParseErrorCode.ProtocolError,
					"@PJL line expected, but found: " + line,
					null,
					stream.RealPosition - line.Length,
					m_parser.LanguageClass
				);
				return false;
			}

			// Only "@PJL" and "@PJL" plus one character reach this point, so Substring(5) below
			// always has text after the "@PJL " prefix and its separator.
			if (line.Length < 6)
			{ // only @PJL ?
				return true;
			}

			// The tokens exclude the "@PJL " prefix: token[0] is the directive and the following
			// tokens are its words, "=" signs and values.
			string[] token = PJLParser.Tokenize(line.Substring(5));

			int n = token.Length;
			string directive;

			// 1 token = directive name
			if (n > 0)
			{
				// Only the directive is upper-cased for matching. Most sub-token tests below
				// compare case-sensitively, so a lower-case "name" after JOB does not match
				// "NAME".
				directive = token[0].ToUpperInvariant();

				switch (directive)
				{
				case "XCPT":
				{
					// Created lazily, so a spool without XCPT lines never allocates the buffer.
					var ms = m_xcptBuffer ?? (m_xcptBuffer = new System.IO.MemoryStream(1024));

					// spools XCPT must be accumulated
					var buf = EncodingHelper.StringToRaw(line.Substring(10));
					ms.Write(buf, 0, buf.Length);

					// The block is parsed when a line contains the closing tag. The finally block
					// disposes the buffer and clears the field even if parsing fails, so the next
					// XPIF block starts from an empty buffer.
					if (line.IndexOf("</xpif>", StringComparison.Ordinal) >= 0)
					{ // its the last one!
						try
						{
							if (!this.ProcessXPIF(m_xcptBuffer, stream.Position))
							{
								return false;
							}
						}
						finally
						{
							ms.Dispose();
							m_xcptBuffer = null;
						}
					}

					break;
				}

				case "XJAUSERNAME":
				{
					// The value is expected in token[2], after the name and presumably an "="
					// token. Shorter lines are ignored, as are blank values.
					if (n <= 2) break;

					string xjaUser = PJLParser.ExtractString(token[2]);
					if (string.IsNullOrWhiteSpace(xjaUser)) break;

					m_document.MetaSetString("XEROX_XJAUSERNAME", xjaUser);
					m_document.SetUserNameOrPrincipal(xjaUser);
					break;
				}

				case "COMMENT":
				{
					if (n > 1)
					{
						// com is the first word after COMMENT, upper-cased. val is the whole
						// remaining text with the 13-character "@PJL COMMENT " prefix removed, and
						// the generic checks further down test that text.
						string com = token[1].ToUpperInvariant();

						string val = PJLParser.ExtractString(line.Substring(13));

						// AWDDATA
						if (com.StartsWith("AWDDATA", StringComparison.Ordinal))
						{
							// ajout d'une mtadonne supplmentaire
							m_document.MetaSetBool("AWDDATA_DRIVER", true);
							com = token[2].ToUpperInvariant();
							switch (com)
							{
							case "BEGIN":
								m_document.MetaSetBool("POPUP", true);
								break;

							case "TITLE":
								{
									var lib = PJLParser.ExtractString(token[3]);
									m_document.MetaSetString("AWDDATA_TITLE", lib);
									m_document.Title = lib;
									break;
								}

							case "ORIGINALTITLE":
								m_document.OriginalTitle = PJLParser.ExtractString(token[3]);
								break;

							case "STATION":
								{
									var lib = PJLParser.ExtractString(token[3]);
									m_document.MetaSetString("AWDDATA_STATION", lib);
									m_document.Station = PJLParser.ExtractString(lib);
									break;
								}

							case "DOMAIN":
								{
									var lib = PJLParser.ExtractString(token[3]);
									m_document.MetaSetString("AWDDATA_DOMAIN", lib);
									m_document.UserDomain = lib;
									break;
								}

							case "LOGIN":
								{
									var lib = PJLParser.ExtractString(token[3]);
									m_document.MetaSetString("AWDDATA_LOGIN", lib);
									m_document.SetUserNameOrPrincipal(lib);
									break;
								}

							case "PASSWORD":
								m_document.Password = PJLParser.ExtractString(token[3]);
								break;
							case "CODE":
								m_document.Code = PJLParser.ExtractString(token[3]);
								break;
							case "UNBLOCK":
								m_document.MetaSetBool("UNBLOCK", true);
								break;

							case "ARCHIVE":
								m_document.MetaSetBool("ARCHIVE", true);
								break;
							case "OS":
								{
									var os = PJLParser.ExtractString(token[3]);
									m_document.MetaSetString("AWDDATA_OS", os);
									// The comparison ignores case through ToUpperInvariant. For
									// example, "wxp" maps to WinNT5, and any name not listed
									// becomes OsClass.Other.
									m_document.StationOS = os.ToUpperInvariant() switch
									{
										"WIN32" => OsClass.Win32,
										"WIN9X" => OsClass.Win9X,
										"NT4" => OsClass.WinNT4,
										"W2K" => OsClass.WinNT5,
										"WXP" => OsClass.WinNT5,
										"VISTA" => OsClass.WinNT6,
										"SEVEN" => OsClass.WinNT6,
										"LINUX" => OsClass.Linux,
										"OS9" => OsClass.MacOS9,
										"OSX" => OsClass.MacOSX,
										"MAC" => OsClass.MacOSX,
										_ => OsClass.Other,
									};
									break;
								}
							}
							break;
						}
						else if (com.StartsWith("OID_ATT", StringComparison.Ordinal))
						{ // OID for Xerox

							// In this family the attribute name is com itself and the value is
							// token[2].
							switch (com)
							{
							case "OID_ATT_JOB_OWNER":
								{
									string owner = PJLParser.ExtractString(token[2]);
									if (!string.IsNullOrWhiteSpace(owner))
									{
										m_document.MetaSet("XEROX_OIT_ATT_JOB_OWNER", owner);
										m_document.SetUserNameOrPrincipal(owner);
									}
									break;
								}

							case "OID_ATT_JOB_NAME":
								{
									string jobName = PJLParser.ExtractString(token[2]);
									if (!string.IsNullOrWhiteSpace(jobName))
									{
										m_document.MetaSet("XEROX_OIT_ATT_JOB_NAME", jobName);
										m_document.Title = jobName;
									}
									break;
								}

							case "OID_ATT_COLOR_MODE":
								// IndexOf must be greater than zero, not zero: val starts with the
								// attribute name, so each marker is expected somewhere after it.
								// The markers are tested in order and the first one found wins.
								if (val.IndexOf("OID_VAL_COLOR_MODE_BLACK_WHITE", StringComparison.Ordinal) > 0)
								{
									m_document.MetaSetString("XEROX_OID_ATT_COLOR_MODE", "OID_VAL_COLOR_MODE_BLACK_WHITE");
									m_document.BlackForced = true;
								}
								else if (val.IndexOf("OID_VAL_COLOR_MODE_AUTOMATIC", StringComparison.Ordinal) > 0)
								{
									m_document.MetaSetString("XEROX_OID_ATT_COLOR_MODE", "OID_VAL_COLOR_MODE_AUTOMATIC");
									m_document.ColorAuto = true;
								}
								else if (val.IndexOf("OID_VAL_COLOR_MODE_FAX_FRIENDLY", StringComparison.Ordinal) > 0)
								{
									m_document.MetaSetString("XEROX_OID_ATT_COLOR_MODE", "OID_VAL_COLOR_MODE_FAX_FRIENDLY");
									m_document.BlackForced = true;
								}

								break;

							case "OID_ATT_ACCOUNTING_INFORMATION":
							{
								m_document.MetaSetBool("XEROX_JBA_INFO", true);
								string accountingInfo = PJLParser.ExtractString(token[2]);
								// Only the text after the four-character "|042" marker is kept.
								// For example, "AB|0427" gives i = 2 and Substring(6) = "7".
								// Without the marker, or with the marker at index 0, nothing is
								// stored, although the metadata flag is already set.
								int i = accountingInfo.IndexOf("|042", StringComparison.Ordinal);
								if (i > 0)
								{
									accountingInfo = accountingInfo.Substring(i + 4);
									if (!string.IsNullOrWhiteSpace(accountingInfo))
									{
										m_document.MetaSetString("XEROX_OIT_ATT_ACCOUNTING_INFORMATION", accountingInfo);
										m_document.Code = accountingInfo;
									}
								}

								break;
							}

							case "OID_ATT_ACCOUNTING_INFORMATION_AVP":
							{
								m_document.MetaSetBool("XEROX_JBA_INFO", true);
								string code = PJLParser.ExtractString(token[2]);
								// Substring(14) removes exactly the 14-character "XRX_GROUPACCT,"
								// prefix. A value without that prefix is ignored.
								if (code.StartsWith("XRX_GROUPACCT,", StringComparison.Ordinal))
								{
									string accountCode = code.Substring(14);
									if (!string.IsNullOrWhiteSpace(accountCode))
									{
										m_document.MetaSetString("OID_ATT_ACCOUNTING_INFORMATION_AVP", accountCode);
										m_document.Code = accountCode;
									}
								}

								break;
							}

							case "OID_ATT_JOB_PASSWORD":
							{
								var scrambled = PJLParser.ExtractString(token[2]);
								if (scrambled.Length > 0)
								{
									// Each character is turned into a digit by a rule chosen by
									// its index modulo 4. Indexes 0 and 2 subtract a base letter,
									// and indexes 1 and 3 subtract from a base letter. For
									// example, 'A' at index 0 gives 'A' - '@' = 1, which is '1'.
									var chars = new char[scrambled.Length];
									bool ok = true;
									for (int j = 0; j < scrambled.Length; j++)
									{
										switch (j % 4)
										{
										case 0:
											chars[j] = (char) ((scrambled[j] - '@') + '0');
											break;

										case 1:
											chars[j] = (char) (('[' - scrambled[j]) + '0');
											break;

										case 2:
											chars[j] = (char) ((scrambled[j] - 'T') + '0');
											break;

										case 3:
											chars[j] = (char) (('U' - scrambled[j]) + '0');
											break;
										}

										// One character outside '0'..'9' marks the whole value as
										// invalid, but the loop still runs to the end. Nothing is
										// stored unless every character mapped to a digit.
										if (chars[j] < '0' || chars[j] > '9')
										{
											ok = false;
										}
									}

									if (ok)
									{
										m_document.MetaSetBool("SECUREPRINT", true);

										string txt = new string(chars);
										m_document.MetaSetString("OID_ATT_JOB_PASSWORD", txt);
										m_document.Password = txt;
									}
								}

								break;
							}

							default:

							// recuperation date d'impression souhaitee (delai avant impression)
							//OID_ATT_JOB_PRINT_AFTER = 20140122 151846
							if (com == "OID_ATT_BOOKLET")
							{
								var atb = PJLParser.ExtractString(token[2]);
								m_document.MetaSetString("XEROX_OID_ATT_BOOKLET", atb);
								// The match is exact and includes the trailing semicolon. The
								// metadata above is stored whatever the value is.
								if (atb == "OID_VAL_BOOKLET_STAPLE;")
								{
									m_document.Stapled = true;

								}
							}
							else if (com == "OID_ATT_JOB_PRINT_AFTER")
							{
								var unblockDate = PJLParser.ExtractString(token[2]);
								// Only a value exactly 14 characters long is kept, and it is
								// stored as raw text without being parsed.
								if (unblockDate.Length == 14)
								{ // obligatoire
									// format attendu: YYYYMMDD hhmmss
									m_document.MetaSetString("UNBLOCK_DATE", unblockDate);
								}
							}

							break;
							}
							break;
						}
						else if (com.StartsWith("RPJL,", StringComparison.Ordinal))
						{ // RICOH/INFOPRINT (?)
							m_document.MetaSetBool("RICOH", true);
							m_document.Vendor = "RICOH";

							// com is the whole first word upper-cased, so it carries the
							// comma-separated data. WIN2000, WIN95 and ,VISTA are tested before
							// the generic ",WIN", because ",WIN" also matches ",WIN2000".
							if (com.IndexOf("WIN2000", StringComparison.Ordinal) > 0)
							{
								m_document.StationOS = OsClass.WinNT5;
							}
							else if (com.IndexOf("WIN95", StringComparison.Ordinal) > 0)
							{
								m_document.StationOS = OsClass.Win9X;
							}
							else if (com.IndexOf(",VISTA", StringComparison.Ordinal) > 0)
							{
								m_document.StationOS = OsClass.WinNT6;
							}
							else if (com.IndexOf(",WIN", StringComparison.Ordinal) > 0)
							{
								m_document.StationOS = OsClass.Win32;
							}
							break;
						}
						else if (com == "UID")
						{
							if (n <= 3) break;

							string uid;
							// With exactly four tokens the value is token[3]. With more tokens and
							// no quotes, everything after the first '=' is taken and trimmed, so
							// an unquoted value with spaces such as "a b" stays whole. Otherwise
							// token[3] is used.
							if (n == 4)
							{
								uid = PJLParser.ExtractString(token[3]);
							}
							else if (line.IndexOf('"') < 0 && line.IndexOf('=') > 0)
							{
								uid = line.Substring(line.IndexOf('=') + 1).Trim();
							}
							else
							{
								uid = PJLParser.ExtractString(token[3]);
							}

							if (string.IsNullOrWhiteSpace(uid)) break;

							m_document.MetaSetString("XEROX_UID", uid);
							m_document.SetUserNameOrPrincipal(uid);
							break;
						}
						else if (com == "UNAME")
						{
							// The vendor flag is set as soon as the keyword is seen, even when the
							// line has no usable value.
							m_document.MetaSetBool("XEROX", true);
							m_document.Vendor = "XEROX";

							if (n <= 3) break;

							string name;
							if (n == 4)
							{
								name = PJLParser.ExtractString(token[3]);
							}
							else if (line.IndexOf('"') < 0 && line.IndexOf('=') > 0)
							{
								name = line.Substring(line.IndexOf('=') + 1).Trim();
							}
							else
							{
								name = PJLParser.ExtractString(token[3]);
							}

							if (string.IsNullOrWhiteSpace(name)) break;

							m_document.MetaSetString("XEROX_UNAME", name);
							m_document.SetUserNameOrPrincipal(name);
							break;
						}
						else if (com == "HNAME")
						{
							if (n <= 3) break;

							var host = PJLParser.ExtractString(token[3]);
							if (string.IsNullOrWhiteSpace(host)) break;

							m_document.MetaSetString("XEROX_HNAME", host);
							m_document.Station = host;
							break;
						}
						else if (com == "DNAME")
						{
							// Sets the title only when the document has none yet, so an earlier
							// title source always wins over this one.
							if (!string.IsNullOrEmpty(m_document.Title)) break;

							string title;
							if (n == 4)
							{
								title = PJLParser.ExtractString(token[3]);
								if (string.IsNullOrWhiteSpace(title))
								{
									break;
								}

								m_document.MetaSetString("XEROX_DNAME", title);
								m_document.Title = title;
							}
							else if (val.StartsWith("DNAME=", StringComparison.Ordinal))
							{
								string dname = EncodingHelper.CorrectStringEncoding(PJLParser.ExtractString(val.Substring(6)));
								if (string.IsNullOrWhiteSpace(dname))
								{
									break;
								}
								m_document.MetaSet("XEROX_DNAME", dname);
								m_document.Title = dname;
							}
							break;
						}
						else if (com == "DOCNAME")
						{
							if (n != 4) break;

							// Samsung document name
							string title = EncodingHelper.CorrectStringEncoding(PJLParser.ExtractString(token[3]));
							if (string.IsNullOrWhiteSpace(title)) break;

							// The name is always kept in metadata, but it becomes the title only
							// when no other source has set one.
							m_document.MetaSet("SAMSUNG_DOCNAME", title);

							// Samsung put the application name in the DOCNAME, when it is empty, so we use this only when there is no other data
							if (!string.IsNullOrEmpty(m_document.Title)) break;

							m_document.Title = title;
							break;
						}
						else if (com == "IP")
						{
							// The address is used as the station only when no station name is
							// known yet.
							if (n <= 3 || !string.IsNullOrWhiteSpace(m_document.Station)) break;

							m_document.Station = PJLParser.ExtractString(token[3]);
							break;
						}
						else if (com == "XRXSTAPLE")
						{
							m_document.MetaSetBool("XEROX", true);
							m_document.Vendor = "XEROX";

							if (n <= 3) break;

							var staple = PJLParser.ExtractString(token[3]);
							// Any non-empty value other than "OFF" counts as stapled.
							if (!string.IsNullOrEmpty(staple) && staple != "OFF")
							{
								m_document.Stapled = true;
							}
							break;
						}
						else if (com == "DSSC" && token.Length > 3)
						{
							m_document.MetaSetBool("TOSHIBA", true);
							m_document.Vendor = "TOSHIBA";

							// The lines handled have exactly six tokens in the form "COMMENT DSSC
							// PRINT key = value", so the key is token[3] and the value token[5]. A
							// DSSC comment of three tokens or fewer does not enter this branch and
							// falls through to the later checks.
							if (token[2] != "PRINT" || token.Length != 6)
							{
								break;
							}

							if (token[3] == "RENDERMODE")
							{
								if (token[5] == "GRAYSCALE")
								{
									m_document.BlackForced = true;
								}
								else if (token[5] == "AUTO" || token[5] == "COLOR")
								{
									m_document.ColorAuto = true;
								}
								break;
							}

							if (token[3] == "STAPLING")
							{
								if (token[5] == "1")
								{
									m_document.Stapled = true;
								}
								break;
							}

							if (token[3] == "DUPLEX")
							{
								if (token[5] == "1")
								{
									m_document.Duplex = true;
								}
								break;
							}

							if (token[3] == "TONERSAVE")
							{
								if (token[5] == "1")
								{
									m_document.EconoMode = true;
								}
								break;
							}

							if (token[3] == "ORIENTATION")
							{
								if (token[5] == "1")
								{
									m_document.MetaSetBool("LANDSCAPE", true);
								}
								break;

							}

							if (token[3] == "USERLOGIN")
							{
								m_document.SetUserNameOrPrincipal(token[5]);
								break;
							}

							if (token[3] == "SUBMISSIONID")
							{
								m_document.MetaSetString("UID", token[5]);
								break;
							}

							//Affectation du poste client		 
							if (token[3] == "SUBMISSIONLOC")
							{
								// SUBMISSIONLOC fills the station only when none is known, so a
								// station set earlier is kept.
								if (!string.IsNullOrEmpty(token[5]) && string.IsNullOrEmpty(m_document.Station))
								{
									m_document.Station = token[5];
								}
							}

							break;
						}

						else if (com == "EFIPJL" && token.Length > 3)
						{
							m_document.MetaSetBool("TOSHIBA", true);

							// Needs "SET" in token[2] and at least six tokens. Each key is
							// accepted only when token[4] is the "=" sign.
							if (token[2] != "SET" || token.Length < 6)
							{
								break;
							}

							if (token[3] == "USERNAME" && token[4] == "=")
							{
								var userName = PJLParser.ExtractString(token[5]);
								m_document.MetaSetString("TOSHIBA_EFIPJL_USERNAME", userName);
								m_document.SetUserNameOrPrincipal(userName);
								break;
							}

							if (token[3] == "STAPLE" && token[4] == "=")
							{
								if (token[5].IndexOf("OFF", StringComparison.OrdinalIgnoreCase) < 0)
								{
									m_document.Stapled = true;
								}
								break;
							}

							if (token[3] == "DOCNAME" && token[4] == "=")
							{
								var tmp = PJLParser.ExtractString(token[5]);
								// The title is replaced only when it is empty or when the new name
								// is longer. For example, a title "Doc" is replaced by "Report",
								// but not by "Rep".
								if (!string.IsNullOrEmpty(m_document.Title) && tmp.Length <= m_document.Title.Length) break;
								m_document.MetaSetString("TOSHIBA_EFIPJL_DOCNAME", tmp);
								m_document.Title = tmp;
							}
							break;
						}

						else if (com == "OKI")
						{
							// Unlike the branches above, the OKI and EPSON branches do not break.
							// The generic tests on val below still run for these lines.
							m_document.MetaSetBool("OKI", true);
							m_document.Vendor = "OKI";
						}

						else if (com == "EPSON")
						{
							m_document.MetaSetBool("EPSON", true);
							m_document.Vendor = "EPSON";
						}
						// Reached by any COMMENT line that no earlier branch ended with a break,
						// including comments with unrecognised keywords.
						if (val.StartsWith("Lexmark", StringComparison.OrdinalIgnoreCase))
						{
							m_document.MetaSetBool("LEXMARK_DRIVER", true);
						}

						// AWDPRINT
						if (val.IndexOf("Os Info:", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							// The version is looked for in val. The first match
							// wins, so the order of the tests matters.
							if (val.IndexOf(" 5.1", StringComparison.Ordinal) >= 0)
							{
								m_document.StationOS = OsClass.WinNT5;
							}
							else if (val.IndexOf("5.0", StringComparison.Ordinal) >= 0)
							{
								m_document.StationOS = OsClass.WinNT5;
							}
							else if (val.IndexOf("6.", StringComparison.Ordinal) >= 0)
							{
								m_document.StationOS = OsClass.WinNT6;
							}
							else if (val.IndexOf(" 4.", StringComparison.Ordinal) >= 0)
							{
								m_document.StationOS = OsClass.Win9X;
							}
						}
						else if (val.StartsWith("Application Info:", StringComparison.Ordinal))
						{
							// Substring(18) skips "Application Info:" and one following character.
							// With three or more ';'-separated parts, the first three are taken as
							// name, description and version. Otherwise the whole text becomes the
							// application name.
							string[] tmp = val.Substring(18).Trim().Split(new char[] { ';' });
							if (tmp.Length < 3)
							{
								m_document.Application = val.Substring(18).Trim();
							}
							else
							{
								m_document.Application = tmp[0].Trim();
								m_document.MetaSetString("APPLICATION_DESCRIPTION", tmp[1].Trim());
								m_document.MetaSetString("APPLICATION_VERSION", tmp[2].Trim());
							}

						}
						else if (val.StartsWith("App Vers:", StringComparison.Ordinal))
						{
							// Substring(10) skips the nine characters of "App Vers:" and the
							// separator that follows.
							m_document.Application = val.Substring(10).Trim();
						}
						else if (val.StartsWith("APP:", StringComparison.Ordinal) && val.EndsWith(";", StringComparison.Ordinal))
						{
							// Drops "APP:" and the final ';', then keeps only the file-name part
							// of a path.
							m_document.Application = System.IO.Path.GetFileName(val.Substring(4, val.Length - 5).Trim());
						}
						else if (val.StartsWith("AppName", StringComparison.Ordinal))
						{
							//AppName=spoolsv.exe, AppVer=5.1, APT=2.7.0.1, PDE=2.7.0.0_0, Level=1
							//AppName=SPLWOW64.EXE, AppVer=22200.1, APT=2.7.0.2, PDE=2.7.0.0_0, Level=1
							// (?) is used by Canon Generic PCL Drivers ?
							string apps = null;
							// For example, with "AppName=spoolsv.exe, AppVer=5.1", index1 is 7 and
							// index2 is 19, so Substring(8, 11) gives "spoolsv.exe". Without an
							// '=' or without a following ", ", apps stays null and nothing is set.
							int index1 = val.IndexOf('=');
							int index2 = val.IndexOf(", ", index1 + 1, StringComparison.Ordinal);
							if (index1 > 0 && index2 > 0)
							{
								apps = val.Substring(index1 + 1, index2 - index1 - 1)?.Trim();
							}

							// dans certains cas, on a AppName=SPLWOW64.EXE, ce qui n'apporte rien, on prend plutÃ´t le PORTNAME notamment
							if (!string.IsNullOrWhiteSpace(apps) && !string.Equals("SPLWOW64.EXE", apps, StringComparison.Ordinal))
							{
								m_document.Application = apps;
							}
						}
						else if (val.IndexOf("WIN9X", StringComparison.OrdinalIgnoreCase) > 0)
						{
							m_document.StationOS = OsClass.Win9X;
						}
						else if (val.IndexOf("WINDOWS2000", StringComparison.OrdinalIgnoreCase) > 0)
						{
							m_document.StationOS = OsClass.WinNT5;
						}
						else if (val.IndexOf("WINDOWS NT 5.", StringComparison.OrdinalIgnoreCase) > 0)
						{
							m_document.StationOS = OsClass.WinNT5;
						}
						else if (val.IndexOf("WINDOWS NT 6.", StringComparison.OrdinalIgnoreCase) > 0 || val.IndexOf("VISTA", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							m_document.StationOS = OsClass.WinNT6;
						}
						else if (val.StartsWith("CANON XLNT Driver", StringComparison.OrdinalIgnoreCase))
						{
							m_document.MetaSetBool("CANON GENERIC", true);  // eventuellement, peut en deduire le constructeur réel de l'imprimante
						}
					}
					break;
				}

				case "PRINTLOG":
				{
					//@PJL PRINTLOG ITEM = 1,448
					//@PJL PRINTLOG ITEM = 2,448
					//@PJL PRINTLOG ITEM = 3,448
					//@PJL PRINTLOG ITEM = 4,448

					m_document.MetaSetBool("BROTHER", true);
					m_document.Vendor = "BROTHER";
					// Both branches take the value from line.Substring(23), which skips "@PJL
					// PRINTLOG ITEM = " and the two-character "3," or "4," prefix. This only works
					// with the single-space layout shown in the sample lines: "@PJL PRINTLOG ITEM
					// = 3,448" gives "448".
					if (n >= 4 && token[1] == "ITEM" && token[2] == "=")
					{
						if (token[3].StartsWith("3,", StringComparison.Ordinal))
						{
							string user = line.Substring(23);
							if (!string.IsNullOrEmpty(user))
							{
								m_document.MetaSetString("BROTHER_PRINTLOG_LOGIN", user);
								m_document.SetUserNameOrPrincipal(user);
							}
						}
						else if (token[3].StartsWith("4,", StringComparison.Ordinal))
						{
							string station = line.Substring(23);
							if (!string.IsNullOrEmpty(station))
							{
								m_document.MetaSetString("BROTHER_PRINTLOG_STATION", station);
								m_document.Station = station;
							}
						}
					}
					break;
				}

				// These directives are accepted and change nothing, so they do not raise the
				// protocol error that unknown non-@PJL lines get.
				case "INITIALIZE":
				case "RESET":
				{
					// Used by Brother
					break;
				}

				case "JOB":
				{
					// Only the form "JOB NAME = value" is read. An empty name, or a name whose
					// first character is 0xFF, leaves the title unchanged.
					if (n > 3 && token[1] == "NAME" && token[2] == "=")
					{
						string jobname = PJLParser.ExtractString(token[3]);
						if (jobname.Length <= 0) break;

						// it seems the first byte = 0xFF is used by macos to signal the end of the JOBNAME
						// If the JobName contains non ASCII characters, its format is UniCode (?)
						if (jobname[0] == 255) break;

						string natural = EncodingHelper.CorrectStringEncoding(jobname);
						m_document.MetaSetString("PJL_JOB_NAME", natural);
						m_document.Title = natural;
					}

					break;
				}

				case "ENTER":
				{
					// Each of the three checks requires the form "ENTER LANGUAGE = name". A
					// malformed ENTER stops parsing, because the data that follows could not be
					// interpreted.
					if (n < 4)
					{
						m_document.ParseError.AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid @PJL ENTER LANGUAGE found: " + line, null, stream.RealPosition - line.Length, m_parser.LanguageClass);
						return false;
					}

					if (token[1] != "LANGUAGE")
					{
						m_document.ParseError.AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid @PJL ENTER LANGUAGE found: " + line, null, stream.RealPosition - line.Length, m_parser.LanguageClass);
						return false;
					}

					if (token[2] != "=")
					{
						m_document.ParseError.AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid @PJL ENTER LANGUAGE found: " + line, null, stream.RealPosition - line.Length, m_parser.LanguageClass);
						return false;
					}

					var lang = token[3];

					/* the language names may differ between the ENTER and the branching
					 * The list is base on the one in LanguageFactory.Branching()
					 */
					lang = lang.Trim().ToUpperInvariant();
					// The raw upper-cased name is kept and passed to Branching together with the
					// normalized one.
					string the_original_spool_lang = lang;

					// Aliases are folded to the names the factory uses. For example, "pcl6"
					// becomes "PCL6" and then "PCL-XL", while an unlisted name such as "PDF"
					// passes through unchanged.
					switch (lang)
					{
					case "PCLXL": lang = "PCL-XL"; break;
					case "PCL6": lang = "PCL-XL"; break;
					case "PCL-6": lang = "PCL-XL"; break;

					case "XL2HB": //car look at brother-1184.gif  BROTHERXL2HB est suffixe'e a BROTHER-mis a jour en NEW_3_0_3_45
						m_document.MetaSetBool("BROTHERXL2HB", true);
						lang = "PCL-XL";
						break;

					case "PCL": lang = "PCL5"; break;
					case "PCL3": lang = "PCL5"; break;
					case "PCL5E": lang = "PCL5"; break;
					case "PCL5C": lang = "PCL5"; break;
					case "PCLSLEEK": lang = "PCL5"; break;
					case "PCL3GUI": lang = "PCL5"; break;
					case "HPGL2":
						m_document.MetaSetBool("HPGL2_RAW", true);
						lang = "PCL5";
						break;

					case "PS": lang = "POSTSCRIPT"; break;
					case "PS3": lang = "POSTSCRIPT"; break;

					case "ZJS": lang = "ZJ"; break;
					}

					m_document.MetaSetString("$LANGUAGE", lang);

					// The language data starts after the line break of the ENTER line, so the CRLF
					// is skipped before the sub-parser is positioned.
					if (stream.CheckMagic("\r\n"))
					{ // if the document is valid, then there is a CRLF here
						stream.Seek(2, System.IO.SeekOrigin.Current);
					}

					// Only one repeated @PJL line is consumed here. A longer run of such lines
					// would reach the sub-parser.
					if (stream.CheckMagic("@PJL "))
					{ // oops ! some broken printers output multiple PJL ENTER macros, one on each line
						stream.ReadLine();
					}

					// Recorded after the skips, so the header end is where the embedded language
					// data actually starts.
					m_document.MetaSetInt64("$PJL_HEADER_END", stream.Position);
					m_document.MetaSetInt64("$PJL_ENTER_COUNT", m_document.MetaGetInt64("$PJL_ENTER_COUNT", 0) + 1);

					var languageParser = LanguageFactory.Branching(stream, lang, "PJL", the_original_spool_lang);
					// Retried once, and only for PostScript, when no parser was found and @PJL
					// text still follows. The next "%!PS-Adobe" is searched for within 1024 bytes
					// and skipped to, and the branch is attempted again from there.
					if (languageParser == null && lang == "POSTSCRIPT" && stream.CheckMagic("@PJL "))
					{ // oops ? some broken printers (GHOSTSCRIPT KOICER, ...) build the PJL prolog in post script, between { ... }, and forgot the filler encoding (%---%9012...)
						int offset = stream.FindNext("%!PS-Adobe", 1024);
						if (offset >= 0)
						{
							// skip
							stream.SkipFast(offset);

							// try again!
							languageParser = LanguageFactory.Branching(stream, lang, "PJL", the_original_spool_lang);
						}
					}

					if (languageParser == null)
					{
						m_document.ParseError.AddMessage(true, JobParseErrorCode.NotSupportedError, "The spool language '" + lang + "' embedded inside PJL is not supported! Cannot parse the rest of the file", null, stream.RealPosition, m_parser.LanguageClass);
						return false;
					}

					if (!languageParser.Analyse(m_document, stream))
					{
						if (m_document.ParseError.Count == 0)
						{
							m_document.ParseError.AddMessage(true, JobParseErrorCode.SystemError, "Internal error while branching from PJL to " + lang, null, stream.RealPosition, m_parser.LanguageClass);
						}
						return false;
					}

					// After the embedded language has been parsed, the current position marks the
					// start of the trailing PJL.
					m_document.MetaSetInt64("$PJL_FOOTER_START", stream.Position);
					break;
				}

				case "LJOBINFO":
				{
					m_document.MetaSetBool("LEXMARK", true);
					m_document.Vendor = "LEXMARK";

					// The arguments are read as triples of key, "=" and value starting at token 1,
					// so t goes 1, 4, 7 and so on. With tokens LJOBINFO USERID = "u" HOSTID = "h",
					// the values are token[3] and token[6]. The t + 2 < n guard skips a final
					// triple that has no value.
					for (int t = 1; t < n; t += 3)
					{
						switch (token[t].ToUpperInvariant())
						{
						case "USERID":
						{
							if (t + 2 < n)
							{
								var user = PJLParser.ExtractString(token[t + 2]);
								if (!string.IsNullOrWhiteSpace(user))
								{
									m_document.MetaSetString("LEXMARK_USERID", user);
									// This assigns UserName directly, unlike most user sources in
									// this file, which go through SetUserNameOrPrincipal.
									m_document.UserName = user;
								}
							}

							break;
						}

						case "HOSTID":
						{
							if (t + 2 < n)
							{
								var station = PJLParser.ExtractString(token[t + 2]);
								if (!string.IsNullOrWhiteSpace(station))
								{
									m_document.MetaSetString("LEXMARK_HOSTID", station);
									m_document.Station = station;
								}
							}

							break;
						}

						case "ACCOUNTNUMBER":
						{
							if (t + 2 < n)
							{
								m_document.Code = PJLParser.ExtractString(token[t + 2]);
							}

							break;
						}

						case "UPN":
						{
							if (t + 2 < n)
							{
								var upn = PJLParser.ExtractString(token[t + 2]);
								if (!string.IsNullOrWhiteSpace(upn))
								{
									m_document.MetaSetString("LEXMARK_UPN", upn);
									m_document.UserPrincipalName = upn;
								}
							}

							break;
						}

						case "PORTNAME":
						{
							if (t + 2 < n)
							{
								var portName = PJLParser.ExtractString(token[t + 2]);
								if (!string.IsNullOrWhiteSpace(portName))
								{
									// The port name is written under two keys. An APPNAME later in
									// the same line overwrites the first key with the application
									// name.
									m_document.MetaSetString("LEXMARK_APPNAME", portName);
									m_document.MetaSetString("PORTNAME", portName);
								}
							}

							break;
						}

						case "APPNAME":
						{
							if (t + 2 < n)
							{
								var appName = PJLParser.ExtractString(token[t + 2]).Trim();
								if (!string.IsNullOrEmpty(appName))
								{
									m_document.MetaSetString("LEXMARK_APPNAME", appName);
									m_document.Application = appName;
								}
							}

							break;
						}
						}
					}
					break;
				}

				case "OKIAUXJOBINFO":  //@PJL OKIAUXJOBINFO DATA "ComputerName=..."
				{
					m_document.MetaSetBool("OKI", true);
					m_document.Vendor = "OKI";
					if (n >= 4 && token[1] == "DATA")
					{
						string text = PJLParser.ExtractString(token[3]);
						// The key is matched by prefix, and the value is everything after the
						// first '='. Text with any other key is ignored.
						int index = text.IndexOf("=", StringComparison.Ordinal);
						if (text.StartsWith("ComputerName=", StringComparison.Ordinal))
						{
							string host = text.Substring(index + 1);
							m_document.MetaSetString("OKI_OKIAUXJOBINFO_COMPUTERNAME", host);
							m_document.Station = host;
						}
						else if (text.StartsWith("UserName=", StringComparison.Ordinal))
						{
							string name = text.Substring(index + 1);
							m_document.MetaSetString("OKI_OKIAUXJOBINFO_USERNAME", name);
							m_document.SetUserNameOrPrincipal(name);
						}
						else if (text.StartsWith("DocumentName=", StringComparison.Ordinal))
						{
							string doc = text.Substring(index + 1);
							m_document.MetaSetString("OKI_OKIAUXJOBINFO_DOCUMENTNAME", doc);
							m_document.Title = doc;
						}
					}
					break;
				}

				case "OKISECURE": //@PJL OKISECURE PASSWORD = "0000"
				{
					// Only the exact four-token form "OKISECURE PASSWORD = value" is read.
					if (n != 4) break;
					if (token[1] != "PASSWORD") break;

					var pincode = PJLParser.ExtractString(token[3]);
					if (string.IsNullOrEmpty(pincode)) break;

					m_document.Password = pincode;
					break;
				}

				case "OKIRESOURCEWRITE": //@PJL OKIRESOURCEWRITE LOCATION = "SecureJobAccessor:write_start" PID = 7512220 SIZE = 0
				{
					// The fourth token is compared with its quotes. A match flags the job as
					// encrypted and stops parsing, because the data that follows cannot be
					// analysed.
					if (n >= 4 && token[1] == "LOCATION" && token[3] == "\"SecureJobAccessor:write_start\"")
					{
						// document is encrypted, abort!
						m_document.MetaSetBool("CRYPTED", true);
						m_document.ParseError.AddMessage(true, JobParseErrorCode.NotSupportedError, "OKI encrypted jobs are not supported", null, stream.RealPosition, m_parser.LanguageClass);
						return false;
					}

					break;
				}

				case "SET":
				{
					string msg = token[1];
					// The key is token[1] and the value token[3], from "SET KEY = VALUE". With
					// three tokens or fewer, the value is the empty string.
					string val = n > 3 ? token[3] : "";
					if (msg == "JOBATTR")
					{ // SET/JOBATTR <attribute-value>
						// For the JOBATTR form, the quoted argument carries both key and value,
						// split at '='. Only the first two pieces are used, so "K=a=b" gives key
						// "K" and value "a". Without an '=', the value becomes null.
						var a = PJLParser.ExtractString(val).Split(new char[] { '=' }); // hmm.... Anyway
						msg = a[0];
						if (a.Length > 1)
							val = a[1];
						else
							val = null;
					}

					// use the format "@PJL SET KEY = VALUE"

					msg = msg.ToUpperInvariant();
					switch (msg)
					{
					case "JOBADDITIONALINFO":
						val = PJLParser.ExtractString(val);
						if (val.StartsWith("ProcessName=", StringComparison.Ordinal))
						{
							var uname = val.Substring("ProcessName=".Length).Trim();
							// A launcher process name, or a blank name, is not used as the
							// application.
							if (uname == "splwow64.exe" || string.IsNullOrWhiteSpace(uname)) break;

							m_document.MetaSetString("JOBADDITIONALINFO_PROCESSNAME", val);
							m_document.Application = uname;
						}
						else if (val.StartsWith("UserDomain=", StringComparison.Ordinal))
						{
							var uname = val.Substring("UserDomain=".Length).Trim();
							if (string.IsNullOrWhiteSpace(uname)) break;

							m_document.MetaSetString("JOBADDITIONALINFO_USERDOMAIN", val);
							m_document.UserDomain = uname;
						}
						break;

					case "DRIVERKINDINFO":
						m_document.MetaSetString("PJL_SET_DRIVERKINDINFO", val);
						m_document.MetaSetString("$RICOH_DRIVER_KIND", val);
						break;

					case "HOSTCHARSET2":
						// The code page is stored for the later JOBNAME case, so it only takes
						// effect when HOSTCHARSET2 comes before JOBNAME in the prolog. Unmapped
						// values, which return 0, store nothing.
						var codepage = GetCodePageFromRicohCharset(val);
						if (codepage == 0)
						{
							break;
						}

						m_document.MetaSetInt64("$PJL_CODEPAGE", codepage);
						break;

					case "RESOLUTION":
						//@PJL SET RESOLUTION=600
						m_document.DefaultYDPI
							= m_document.DefaultXDPI
							= StringConverters.ToInt32(val, 600);
						break;

					case "COPIES":
						//@PJL SET COPIES = 1
						{
							var nc = StringConverters.ToInt32(val, 0);
							// Zero, negative or unparsable counts are ignored. A valid count is
							// always stored in metadata, but NbCopies is only ever raised: with
							// NbCopies at 3, COPIES = 2 stores 2 and leaves NbCopies at 3.
							if (nc <= 0) break;

							m_document.MetaSetInt64("$PJL_SET_COPIES", nc);
							if (nc < m_document.NbCopies) break;
							m_document.NbCopies = nc;
							break;
						}

					case "QTY":
						//@PJL SET QTY = 2
						{
							var nc = StringConverters.ToInt32(val, 0);
							if (nc <= 0) break;

							m_document.MetaSetInt64("$PJL_SET_QTY", nc);
							// Like COPIES, QTY only raises NbCopies, and an equal value is written
							// again. Lowering is allowed only in the single case described below.
							if (nc >= m_document.NbCopies)
							{
								m_document.NbCopies = nc;
							}
							else if (nc == 1 && m_document.MetaGetInt64("$PJL_SET_COPIES", 0) == 1)
							{ // bug found in JOB files witten by the Dell 5110 cn PCL5 laser
							  // when printing 3 copies, it outputs the following in the PJL header: "@PJL SET COPIES = 1\r\n@PJL SET QTY = 1".
							  // This looks like COPIES is supposed to be the number of copies output by the driver, and QTY should be the one selected by the user.
							  // But the driver emits the PCL commands that prints 3 copies
							  // Because of this, there is no way to detect this, except to look if both COPIES and QTY are equal to 1.
							  // => IN THIS CASE ONLY: NbCopies = QTY
								m_document.NbCopies = 1;
								m_document.MetaSetBool("DELL_SQUARED_COPIES", true);
							}
						}
						break;

					case "RENDERMODE":
						//@PJL SET RENDERMODE = COLOR
						//@PJL SET RENDERMODE = GRAYSCALE (this is an escape)
						if (string.Equals(val, "COLOR", StringComparison.OrdinalIgnoreCase))
						{
							m_document.ColorAuto = true;
						}
						else
						{
							m_document.BlackForced = true;
						}
						break;

					case "USERNAME":
					{
						val = EncodingHelper.CorrectStringEncoding(PJLParser.ExtractString(val));

						// workaround for invalid user names set by some non-official drivers
						if (string.IsNullOrEmpty(val) || string.Equals(val, "invité", StringComparison.InvariantCultureIgnoreCase) || string.Equals(val, "guest", StringComparison.OrdinalIgnoreCase)) break;

						m_document.MetaSetString("PJL_SET_USERNAME", val);
						m_document.SetUserNameOrPrincipal(val);
						break;
					}

					case "PCNAME":
						// Not a standard command
						m_document.MetaSetBool("SHARP", true);

						m_document.Vendor = "SHARP";
						// seems to be not in quotation marks, e.g.
						// @PJL SET PCNAME = WE003008
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_PCNAME", val);
						m_document.Station = val;
						break;

					case "JOBNAME":
						val = PJLParser.ExtractString(val);
						var charset = (int) m_document.MetaGetInt64("$PJL_CODEPAGE", 0);
						var isTheGoodFormat = false;
						// With a known code page, the string is turned back into raw bytes and
						// decoded with that code page. If the code page cannot be loaded or used,
						// the exception is swallowed and the value is kept as read. Without a code
						// page, the encoding correction counts as a good format only when it
						// changed the text.
						if (charset != 0)
						{
							var rawValue = EncodingHelper.StringToRaw(val);
							try
							{
								var enc = Encoding.GetEncoding(charset);
								val = enc.GetString(rawValue);
								isTheGoodFormat = true;
							}
							catch (Exception)
							{
							}
						}
						else
						{
							var natural = EncodingHelper.CorrectStringEncoding(val);
							isTheGoodFormat = val != natural;
							val = natural;
						}

						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_JOBNAME", val);
						// An existing title is replaced when the new value came out in a good
						// format or is longer. For example, a title "Report" is kept against an
						// unconverted "Rep".
						if (!string.IsNullOrEmpty(m_document.Title) && !isTheGoodFormat && val.Length <= m_document.Title.Length)
						{
							break;
						}
						m_document.Title = val;
						break;

					case "APPTYPE":
						//@PJL SET APPTYPE = "Microsoft Excel - document.xls"
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_APPTYPE", val);
						m_document.Application = val;
						break;

					case "DUPLEX":
						// @PJL SET DUPLEX = ON (REQ: Tosihba)
						m_document.MetaSetString("PJL_SET_DUPLEX", val);
						if (string.Equals(val, "ON", StringComparison.OrdinalIgnoreCase))
						{
							m_document.Duplex = true;
						}
						else if (string.Equals(val, "MANUAL", StringComparison.OrdinalIgnoreCase))
						{ // comptabiliser manual Duplex
							m_document.Duplex = true; //(?)
						}
						break;

					case "ECONOMODE":
						// @PJL SET ECONOMODE=ON|OFF
						m_document.MetaSetString("PJL_SET_ECONOMODE", val);
						if (string.Equals(val, "ON", StringComparison.OrdinalIgnoreCase))
						{
							m_document.EconoMode = true;
						}
						break;

					case "PAPER":
						// @PJL SET PAPER=A4

						var name = val.ToUpperInvariant();
						// A known paper name sets the default format and replaces the stored name
						// with the format's own name. An unknown name is stored upper-cased as
						// given.
						if (PageFormat.TryGetFormatByName(name, out var a4))
						{
							m_document.DefaultFormat = a4;
							name = a4.Name;
						}

						m_document.MetaSetString("MEDIA", name);
						break;

					case "PAPERTYPE":
						//@PJL SET PAPERTYPE = TEST
						// a defaut d'un champ type generic mais qui n'est pas 'type papier', on le barre
						if (string.Equals(val, "OFF", StringComparison.OrdinalIgnoreCase))
						{
							break;
						}

						m_document.Paper = val.ToUpper();
						break;

					case "OUTBIN":
						//@PJL SET OUTBIN =  UPPER
						m_document.MetaSetString("OUTBIN", val.ToUpperInvariant());
						break;

					case "OUTTRAY":
						//@PJL SET OUTTRAY = MAIL_BOX
						m_document.MetaSetString("OUTBIN", val.ToUpperInvariant());
						break;

					case "JOBSTAPLE":
						//@PJL SET JOBSTAPLE = TOP1
						if (string.Equals(val, "STAPLENO", StringComparison.OrdinalIgnoreCase) || string.Equals(val, "STAPLENON", StringComparison.OrdinalIgnoreCase))
						{
							break;
						}

						m_document.Stapled = true;
						break;

					case "STAPLE":
						//@PJL SET STAPLE = SDIRECTION
						if (string.Equals(val, "OFF", StringComparison.OrdinalIgnoreCase) || val.StartsWith("NO", StringComparison.OrdinalIgnoreCase))
						{
							break;
						}

						m_document.Stapled = true;
						break;

					case "JOBBOOKLET":
						//@PJL SET JOBBOOKLET=OFF
						if (string.Equals(val, "OFF", StringComparison.OrdinalIgnoreCase))
						{
							break;
						}

						m_document.MetaSetBool("BOOKLET", true);
						break;

					case "BINDING":
						// support etendu aux X5070-5550
						// @PJL SET BINDING = REDGE
						m_document.MetaSetString("BINDING", val.ToUpperInvariant());
						break;

					case "PAPERLENGTH":
						// Format du papier pour les plotters.
						// @PJL SET PAPERLENGTH = 594.0
						// unite ? ("mm" ?)
						m_document.MetaSetBool("PLOTTER", true);
						m_document.MetaSetString("PAPERLENGTH", val);
						break;

					case "PAPERWIDTH":
						// Format du papier pour les plotters.
						// @PJL SET PAPERWIDTH = 420.0
						// unite ? (idem)
						m_document.MetaSetBool("PLOTTER", true);
						m_document.MetaSetString("PAPERWIDTH", val);
						break;

					case "MEDIASOURCE":
						//@PJL SET MEDIASOURCE=TRAY1
						// c'est le bac
						if (string.Equals(val, "AUTO", StringComparison.OrdinalIgnoreCase))
						{ // non info
							break;
						}

						m_document.Tray = val.ToUpperInvariant();
						break;

					case "PS:MBT":
						//@PJL SET PS:MBT=AUTO

						if (string.Equals(val, "AUTO", StringComparison.OrdinalIgnoreCase))
						{ // PostScript Native dans fichier PJL
						  // when it is possible to find a PostScript interpretor, we must switch
						  // the document to PostScript
							return SwitchToPostScript(line, stream);
						}

						break;

					case "JOBACCT1":
						//@PJL SET JOBACCT1 = "USER"
						m_document.MetaSetBool("HP", true);
						// The vendor is recorded even when the value is empty. The value is stored
						// as read, without quote extraction, and only encoding correction is
						// applied before it becomes the user.
						m_document.Vendor = "HP";
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_JOBACCT1", val);
						m_document.SetUserNameOrPrincipal(EncodingHelper.CorrectStringEncoding(val));
						break;

					case "JOBACCT2":
						//@PJL SET JOBACCT2 = "WORKSTATION"
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_JOBACCT2", val);
						m_document.Station = val;
						break;

					case "JOBACCT3":
						//@PJL SET JOBACCT3 = "DOMAINE"
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_JOBACCT3", val);
						m_document.UserDomain = val;
						break;

					case "JOBACCT5":
						//@PJL SET JOBACCT5 = "ID"
						m_document.MetaSetString("UID", val);
						break;

					case "JOBACCT7":
						//@PJL SET JOBACCT7 = "APPLICATION"
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_JOBACCT7", val);
						m_document.Application = val;
						break;

					case "PLANESINUSE":
						//@PJL SET PLANESINUSE=1
						if (val != "1") break;
						m_document.BlackForced = true;
						break;

					case "PRINTQUALITY":
						//@PJL SET PRINTQUALITY=BEST
						if (val != "BEST") break;
						m_document.HighQuality = true;
						break;

					case "FINISH":
						// KFOLD means both stapled and folded. Any other value except empty, OFF,
						// NONE or NO, compared without case, still counts as stapled.
						if (string.Equals(val, "KFOLD", StringComparison.OrdinalIgnoreCase))
						{
							m_document.Stapled = true;
							m_document.Folded = true;
						}
						else if (string.Equals(val, "STAPLE", StringComparison.OrdinalIgnoreCase))
						{
							m_document.Stapled = true;
						}
						else if (!string.IsNullOrEmpty(val) && !string.Equals(val, "OFF", StringComparison.OrdinalIgnoreCase) && !string.Equals(val, "NONE", StringComparison.OrdinalIgnoreCase) && !string.Equals(val, "NO", StringComparison.OrdinalIgnoreCase))
						{
							m_document.Stapled = true;
						}

						break;

					case "FOLDING":
						if (!string.IsNullOrEmpty(val) && !string.Equals(val, "OFF", StringComparison.OrdinalIgnoreCase) && !string.Equals(val, "NONE", StringComparison.OrdinalIgnoreCase) && !string.Equals(val, "NO", StringComparison.OrdinalIgnoreCase))
						{
							m_document.Folded = true;
						}

						break;

					case "KCOLORPRODUCT":
						//  @PJL SET KCOLORPRODUCT = "AUTO/COLOR#ON/MONO#ON/OFF#ON/OFF#ON/OFF" EOF
						m_document.MetaSetBool("KYOCERA_MITA", true);

						m_document.Vendor = "KYOCERA_MITA";

						// Only the leading AUTO of the composite value is examined, and the rest
						// of the string is not interpreted.
						if (val.StartsWith("AUTO", StringComparison.OrdinalIgnoreCase))
						{
							m_document.ColorAuto = true;
						}

						break;

					case "KCOLORMODE":
						// @PJL SET KCOLORMODE = MONO

						// AMELIORATION POSSIBLE :#ON/OFF = 3 octets apres = RECTO VERSO !
						m_document.MetaSetBool("KYOCERA_MITA", true);
						m_document.Vendor = "KYOCERA_MITA";

						if (string.Equals(val, "MONO", StringComparison.OrdinalIgnoreCase))
						{
							m_document.BlackForced = true;
						}
						else if (string.Equals(val, "COLOR", StringComparison.OrdinalIgnoreCase))
						{
							m_document.ColorAuto = true;
						}

						break;

					case "KJOBMANAGERCODE":
						//@PJL SET KJOBMANAGERCODE="accountcode"
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;
						m_document.Code = val;
						break;

					case "DRIVERJOBID":
						//@PJL SET DRIVERJOBID = "205365990351"
						val = PJLParser.ExtractString(val);
						if (!string.IsNullOrEmpty(val))
						{
							m_document.MetaSetString("UID", val);
						}

						m_document.MetaSetBool("KONICAMINOLTA", true);
						m_document.Vendor = "KONICAMINOLTA";

						break;

					case "KMSECTIONNAME":
						// Found in PC600, PRINTSERVERLOG contains the folder/account name
						// Bizhub C351:
						//@PJL SET KMSECTIONNAME="NAME"
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;

						m_document.Code = val;
						break;

					case "LCOLORMODEL":
						// Impression couleur / noir lexmark
						// @PJL SET LCOLORMODEL=COLOR/BLACK
						m_document.MetaSetBool("LEXMARK", true);
						m_document.MetaSetString("LEXMARK_LCOLORMODEL", val);
						// Any value other than BLACK, including an empty one, selects color.
						if (string.Equals(val, "BLACK", StringComparison.OrdinalIgnoreCase))
						{
							m_document.BlackForced = true;
						}
						else
						{
							m_document.ColorAuto = true;
						}

						break;

					case "COLORMODEL":
						// Impression couleur / noir
						// @PJL SET COLORMODEL=COLOR/BLACK
						if (!string.Equals(val, "BLACK", StringComparison.OrdinalIgnoreCase))
						{
							m_document.ColorAuto = true;
						}
						else
						{
							m_document.BlackForced = true;
						}

						break;

					case "LCOLORSAVER":
						// @PJL SET LCOLORSAVER=ON/OFF
						m_document.MetaSetString("LEXMARK_LCOLORSAVER", val);
						if (string.Equals(val, "ON", StringComparison.OrdinalIgnoreCase))
						{
							m_document.EconoMode = true;
						}

						break;

					case "LSTAPLE":
						m_document.MetaSetString("LEXMARK_LSTAPLE", val);
						//@PJL SET LSTAPLE=SINGLE/OFF/0
						if (!string.Equals(val, "OFF", StringComparison.OrdinalIgnoreCase) && (val != "0"))
						{
							m_document.Stapled = true;
						}

						break;

					case "COLORMODE":
						// @PJL SET COLORMODE=MONO/BW #Black and White
						// Kyo: @PJL SET COLORMODE=COLOR/BW #Black and White
						if (string.Equals(val, "MONO", StringComparison.OrdinalIgnoreCase) || string.Equals(val, "BW", StringComparison.OrdinalIgnoreCase))
						{
							m_document.BlackForced = true;
						}
						break;

					case "OKISTAPLER":
						// @PJL SET OKISTAPLER=ON
						m_document.MetaSetBool("OKI", true);
						m_document.Vendor = "OKI";
						if (string.Equals(val, "OFF", StringComparison.OrdinalIgnoreCase))
						{
							break;
						}

						m_document.Stapled = true;
						break;

					case "OKITONERSAVEMODE":
						//@PJL SET OKITONERSAVEMODE=ON
						if (string.Equals(val, "OFF", StringComparison.OrdinalIgnoreCase))
						{
							break;
						}

						m_document.EconoMode = true;
						break;

					case "LPARM:PCL":
						//@PJL SET LPARM:PCL OKICOLORSCREEN = FINESCREEN
						if (n != 5 || token[3] != "=" || token[2] != "OKICOLORSCREEN" || token[4] != "FINESCREEN")
						{
							break;
						}

						m_document.HighQuality = true;
						break;

					// récupération des infos Xerox
					case "@LUNA":
					case "@JOAU":
						// @PJL SET @LUNA="USER@DOMAIN@NAME" EOF
						// or : @PJL SET @JOAU="ID@DOMAIN@NAME"
						if (string.IsNullOrEmpty(val)) break;
						// Both keys store under the same metadata name. Known placeholders for an
						// unknown user are emptied and ignored.
						val = val.Trim();
						m_document.MetaSetString("PJL_SET_@JOAU", val);
						if (val == @"@Utilisateur inconnu" || val == "@Unknown user")
						{
							val = string.Empty;
						}

						if (val.Length == 0) break;
						if (val.StartsWith("@", StringComparison.Ordinal))
						{
							val = val.Substring(1);
						}

						int a = val.LastIndexOf('\\');
						if (a < 0)
						{
							m_document.SetUserNameOrPrincipal(val);
							break;
						}

						m_document.Station = val.Substring(a + 1);
						string user = val.Substring(0, a);
						a = user.IndexOf('\\');
						if (a < 0)
						{
							m_document.SetUserNameOrPrincipal(user);
							break;
						}

						m_document.UserDomain = user.Substring(0, a);
						m_document.UserName = user.Substring(a + 1);
						break;

					case "@CNAM":
						// Station : => "CNAM " : Nom ordinateur
						if (val == "UnknownHost")
						{
							val = null;
						}

						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_@CNAM", val);
						m_document.Station = val;
						break;

					case "@DRDM":
						//@PJL SET @DRDM=QCIQUALITY
						if (val != "QCIQUALITY") break;
						m_document.HighQuality = true;
						break;

					case "@ISCR":
						//@PJL SET @ISCR=2
						if (val != "2") break;
						m_document.HighQuality = true;
						break;

					case "HOLDKEY":
						//@PJL SET HOLDKEY = "CODE"
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;
						m_document.MetaSetBool("SECUREPRINT", true);
						m_document.Password = val;
						break;

					// Colour printing / Black and White
					case "DATAMODE":
						//@PJL SET DATAMODE = GRAYSCALE OR COLOR
						m_document.MetaSetString("PJL_SET_DATAMODE", val);
						if (string.Equals(val, "COLOR", StringComparison.OrdinalIgnoreCase))
						{
							m_document.ColorAuto = true;
						}
						else if (string.Equals(val, "GRAYSCALE", StringComparison.OrdinalIgnoreCase))
						{
							m_document.BlackForced = true;
						}
						break;

					case "TRACKID":
						//@PJL SET TRACKID = "EEA71F96E7DB43F5B52
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_TRACKID", val);
						m_document.MetaSetString("UID", val);
						break;

					case "USERCODE":
						//@PJL SET USERCODE="3390" EOF
						val = PJLParser.ExtractString(val);
						// A "?" placeholder is not used as the account code.
						if (string.IsNullOrEmpty(val) || val == "?") break;
						m_document.Code = val;
						break;

					case "HOSTLOGINNAME":
						// Tosihba
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_HOSTLOGINNAME", val);
						// The raw value is stored in metadata even when it is a placeholder, but
						// placeholders are not assigned as the user.
						if (string.Equals(val, "Unkown LoginName", StringComparison.OrdinalIgnoreCase) || string.Equals(val, "Unknown LoginName", StringComparison.OrdinalIgnoreCase) || val == "?") break;

						m_document.SetUserNameOrPrincipal(val);
						break;

					case "HOSTNAME":
						// Tosihba
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;

						m_document.MetaSetString("PJL_SET_HOSTNAME", val);
						// Same placeholder rule as HOSTLOGINNAME, applied to the station.
						if (string.Equals(val, "Unkown Host", StringComparison.OrdinalIgnoreCase) || string.Equals(val, "Unknown Host", StringComparison.OrdinalIgnoreCase) || val == "?") break;

						m_document.Station = val;
						break;

					case "PRINTINFO":
						// HP
						val = PJLParser.ExtractString(val);
						if (string.IsNullOrEmpty(val)) break;

						// The value is a '/'-separated list. Only the item starting with "OTHER="
						// is read: its hexadecimal payload is decoded with KTL.HexDecode, and bit
						// 0x08 sets the watermark.
						var values = val.Split(new char[] { '/' });
						for (int i = 0; i < values.Length; i++)
						{
							var value = values[i];
							if (value.StartsWith("OTHER=", StringComparison.Ordinal))
							{
								var other = KTL.HexDecode(value.Substring("OTHER=".Length));
								if ((other & 0x08) != 0)
								{
									m_document.Watermark = true;
									m_document.MetaSetBool("$RICOH_WATERMARK_FLAG", true);
								}
							}
						}

						break;
					}
					break;
				}
				}

				// Runs after the directive has been handled, for every @PJL line with at least one
				// token. Lines that returned earlier, such as failed or completed language
				// switches, are never profiled.
				if (m_profileSpool)
				{
					bool hasMore = false;
					if (directive.ToUpperInvariant() == "XCPT")
					{
						// Every XCPT line of a block is checked, not only the closing one. The
						// first fact whose marker text occurs in the line records the position and
						// ends the search.
						foreach (var fact in m_xcptEditionFacts)
						{
							if (line.Contains(fact.Parameters[0]))
							{
								m_document.MetaSetInt64(fact.Id, position);
								break;
							}
						}
					}
					else if (m_classicPjlEditionFacts.TryGetValue(directive, out var trie))
					{
						// Tries each argument token as a starting point. From there, the key list
						// grows one token at a time until the trie reports a match or that no
						// longer key can match. The first starting point that yields a fact
						// records it, and the search ends.
						for (int start = 1; start < n; start++)
						{
							var keys = new List<string>();
							PJLEditionFact found = null;
							for (int end = start; end < n; end++)
							{
								keys.Add(token[end]);
								if (trie.TryGetValue(keys, ref found, ref hasMore) || !hasMore)
								{
									break;
								}
							}

							if (found != null)
							{
								// The recorded value is the position argument passed in by the
								// caller, not the stream's current position.
								m_document.MetaSetInt64(found.Id, position);
								break;
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Process XPIF header.
		/// Don't parse if XML is bad formed. It doesn't have sense.
		/// </summary>
		/// <param name="ms">Accumulated XPIF content</param>
		/// <param name="position">Position in the spool, used for error reporting</param>
		/// <returns></returns>
		public bool ProcessXPIF(System.IO.MemoryStream ms, long position)
		{
			// Nothing to parse counts as success, so an XCPT sequence without content does not
			// stop the job.
			if (ms == null || ms.Length == 0) return true;

			// The vendor is set before parsing, so it stays set even when the XML turns out to be
			// invalid.
			m_document.MetaSetBool("XEROX", true);
			m_document.Vendor = "XEROX";

			// On rembobine avant de lire:
			ms.Seek(0, System.IO.SeekOrigin.Begin);

			// Parse du xml de l'xpif
			var xmlDocument = new XmlDocument();
			// With no resolver, the parser does not fetch external DTDs or entities that the XML
			// refers to.
			xmlDocument.XmlResolver = null;

			try
			{
				xmlDocument.Load(ms);
			}
			catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
			{
				m_document.ParseError.AddMessage(true, JobParseErrorCode.CorruptionError, "Invalid XPIF header: " + ex.Message, null, position, m_parser.LanguageClass);
				return false;
			}

			// Obtention des attributs:
			var jobName = KTL.GetTag(xmlDocument, "/xpif/xpif-operation-attributes/job-name", null);

			// Attribut: requesting-user-name:
			var reqUserName = KTL.GetTag(xmlDocument, "/xpif/xpif-operation-attributes/requesting-user-name", null);

			// Nouvel attribut: job-originating-user-domain
			var userDomain = KTL.GetTag(xmlDocument, "/xpif/xpif-operation-attributes/job-originating-user-domain", null);

			// Attributs concernant le processus d'impression:
			var copies = KTL.GetTagLong(xmlDocument, "/xpif/job-template-attributes/copies", 1);
			// sides is read from the first path. When that path gives nothing, the
			// job-template-attributes path is used, and after that "one-sided". Any value other
			// than "one-sided", such as "two-sided-long-edge", counts as duplex.
			var xpifSide = KTL.GetTag(
				xmlDocument, 
				"/xpif/job-template/attributes/sides", 
				KTL.GetTag(xmlDocument, "/xpif/job-template-attributes/sides", "one-sided")
			);
			var duplex = xpifSide != "one-sided";

			// Attribut account ID.
			var jobAccountId = KTL.GetTag(xmlDocument, "/xpif/job-template-attributes/job-account-id", null);

			// Nouvel attribut: job-message-to-operator:
			var msgOperator = KTL.GetTag(xmlDocument, "/xpif/job-template-attributes/job-message-to-operator", null);

			// Nouvel attribut: color-effects-type:
			var colorMode = KTL.GetTag(xmlDocument, "/xpif/job-template-attributes/color-effects-type", null);

			// Nouvel attribut: creator-name-pdl:
			var creatorNamePDL = KTL.GetTag(xmlDocument, "/xpif/xpif-operation-attributes/creator-name-pdl", null);

			if (!string.IsNullOrEmpty(jobName))
			{
				m_document.MetaSetString("XPIF_JOB_NAME", jobName);
				m_document.Title = jobName;
			}

			if (!string.IsNullOrEmpty(reqUserName))
			{
				m_document.MetaSetString("XPIF_REQUESTING_USER_NAME", reqUserName);
				m_document.SetUserNameOrPrincipal(reqUserName);
				m_document.MetaSetString("JOBOWNER", reqUserName);
			}

			if (!string.IsNullOrWhiteSpace(userDomain))
			{
				m_document.MetaSetString("XPIF_JOB_ORIGINATING_USER_DOMAIN", userDomain);
				m_document.UserDomain = userDomain.Trim();
			}

			if (!string.IsNullOrEmpty(jobAccountId))
			{
				m_document.MetaSetString("XPIF_JOB_ACCOUNT_ID", jobAccountId);
				m_document.Code = jobAccountId;
			}

			// The default of 1 and out-of-range values leave NbCopies unchanged. Only counts from
			// 2 to 99999 are applied, which also keeps the cast to int in range.
			if (copies > 1 && copies <= 99999)
			{
				m_document.MetaSetInt64("XPIF_COPIES", copies);
				m_document.NbCopies = (int) copies;
			}

			// Stored whether or not the value came from the XML, so a missing attribute is
			// recorded as "one-sided".
			m_document.MetaSetString("XPIF_SIDES", xpifSide);

			if (duplex)
			{
				m_document.Duplex = true;
			}

			if (!string.IsNullOrWhiteSpace(msgOperator))
			{
				m_document.MetaSetString("XPIF_MSGOPERATOR", msgOperator);
			}

			if (!string.IsNullOrWhiteSpace(colorMode))
			{
				m_document.MetaSetString("XPIF_COLOR_EFFECTS_TYPE", colorMode);
				// Only these two exact values set a color flag. Any other value is only kept in
				// metadata.
				if (colorMode == "color")
				{
					m_document.ColorAuto = true;
				}
				else if (colorMode == "monochrome-grayscale")
				{
					m_document.BlackForced = true;
				}
			}

			if (!string.IsNullOrWhiteSpace(creatorNamePDL))
			{
				m_document.MetaSetString("XPIF_CREATOR_NAME_PDL", creatorNamePDL);
				m_document.Application = creatorNamePDL;
			}

			return true;
		}

		/// <summary>
		/// Maps the numeric host charset value to a Windows code page number, used later to decode
		/// JOBNAME. For example, "33" gives 65001, which is UTF-8. Unlisted values return 0, and
		/// the caller treats 0 as "no code page" and stores nothing.
		/// </summary>
		private static int GetCodePageFromRicohCharset(string val)
		{
			switch (val)
			{
			case "1": return 932; //Shift_JIS
			case "2": return 1252; // ISO 8859-1, Multilingual (Latin 1)???? utilise' pour l'Anglais mais on tombe svt sur Francais (Iso Latin 9)
			case "3": return 28592; // ISO 8859-2, Central European; Central European (ISO) De plus sur Code page is not installed
			case "4": return 1253; // ?
			case "5": return 1251;
			case "8": return 936;
			case "9": return 950;
			case "10": return 1255;
			case "11": return 1256;
			case "12": return 874;
			case "13": return 1361;
			case "33": return 65001; // UTF-8; Unicode (UTF-8) Utilisé au moins par le Ricoh MP 2352
			default: return 0; // error
			}
		}
	}
}
