using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Watchdoc.PDL.HP.PCL5.Convert;

namespace Renvolia.Watchdoc.PDL.HP.PCL5.Parse
{
	using System.IO;
	using Renvolia.IO;
	using Renvolia.Tools;

	#region Main Parser Class: PCL5Parser

	/// <summary>Parser abstrait du language PCL5, destiné à déclencher des handlers à chaque commande ou chaine rencontrée.</summary>
	public abstract class PCL5Parser : IDisposable
	{

		/// <summary>Dans le cas ou le stream contient plusieurs job, c'est possible de positionner le mode en UEL, pour détecter le début et la fin de ces parties d'un même stream (session UEL)</summary>
		internal bool m_UEL;
		/// <summary>Tant que le PCL5Parser détecte des commandes HPGL2, ce flag est à true. Dès qu'il recontre une commande EnterPCl, ce flag passe à false.</summary>
		internal bool m_HPGL2;
		/// <summary>Lorsque le job est en pur HPGL2 on entre directement en mode HPGL2 sans passer par une commande EnterHPGL2</summary>
		internal bool m_RawHPGL2;
		/// <summary>Si le mode caractères multi bytes est actif (scripais), le test du caractère spécial X (0x80) est différent</summary>
		internal bool m_charCodeMultiByte;

		#region Private Vars

		private const int PCL_BUFFERSIZE = 512;
		private const int TXT_BUFFERSIZE = 1024;
		private const int HPGL2_BUFFERSIZE = 512;
		//
		private char[] m_pcl;
		private char[] m_txt;
		private int m_ptxt;
		private char[] m_val;
		private int m_pval;

		private int m_spcl = PCL_BUFFERSIZE;
		private int m_stxt = TXT_BUFFERSIZE;
		private int m_sval = HPGL2_BUFFERSIZE;

		private static readonly SiouxSink Sioux = new SiouxSink("PCL5", "PCL5Parser");
		#endregion

		#region Public Properties

		/// <summary>Indique si le parser est capable/autorisé de passer lui même les parties variables (ie raster data) pour détecter le Job End</summary>
		public virtual bool IsDataProcessed { get { return false; } }

		#endregion

		#region Public Methods

		/// <summary>Exécute un flux PCL5 dans son integralité</summary>
		/// <param name="stream">Steam PCL5 à parcourir jusqu'à la fin</param>
		/// <returns>True ssi le stream a été complètement exécuté, et False, si l'exécution c'est arrétée en cours de route</returns>
		public bool Exec(BufferedBinaryStream stream)
		{
			return Exec(stream, -1L, -1L);
		}

		/// <summary>Exécute un flux PCL5 sur une tranche interne</summary>
		/// <param name="stream">stream PCL5 à exécuté</param>
		/// <param name="start">Position absolue à laquelle commencer l'exécution.</param>
		/// <param name="end">Position absolue du point d'arrêt. La position réele d'arrêt peut être légérement supérieure.</param>
		/// <returns>True ssi l'exécution s'est déroulé normalement jusqu'à la position de fin</returns>
		/// <example>exec(stream, 123, 456) exécute les commandes présentes dans la position 123 à 456 du stream.</example>
		public bool Exec(BufferedBinaryStream stream, long start, long end)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			// A start of 0 or less parses from the current position. An end below start means
			// "until end of stream".
			if (start > 0) stream.Seek(start, SeekOrigin.Begin);
			if (end < start) end = -1;

			if (!Start(stream))
				return false;
			if (!Run(stream, end))
				return false;
			if (!End(stream))
				return false;
			return true;
		}


		/// <summary>Routine appelé au début de l'exécution du stream</summary>
		/// <param name="stream">Stream PCL5 que l'on s'apprête à analysé</param>
		public virtual bool Start(BufferedBinaryStream stream)
		{
			return true;
		}

		/// <summary>Routine appelé à la fin de l'exécution du stream</summary>
		public virtual bool End(BufferedBinaryStream stream)
		{
			return true;
		}

		/// <summary>Main Routine, parse le stream, en décode les commandes, ... </summary>
		public bool Run(BufferedBinaryStream stream, long end)
		{
			// These flags are reset on each run. m_RawHPGL2 and m_charCodeMultiByte keep their
			// values.
			m_UEL = false;
			m_HPGL2 = false;

			long position = stream.Position;
			if (end == -1 || position < end)
			{
				// A leading "!R!" block is skipped to just after ";EXIT;", whose 6 characters are
				// added to the found offset. The skip only happens if the terminator lies within 8
				// KiB. Otherwise parsing starts at the block.
				if (stream.CheckMagic("!R!CRES;"))
				{
					int pos = stream.FindNext(";EXIT;", 1024 * 8);
					if (pos > 0) stream.Seek(pos + 6, SeekOrigin.Current);
				}

				int ch;

				// In raw mode, the plotter mode starts only if the first byte is an uppercase
				// letter.
				if (m_RawHPGL2)
				{
					ch = stream.PeekByte();
					if (ch >= 'A' && ch <= 'Z')
						m_HPGL2 = true;      // PJL a généralement déjà positionné ce flag...
				}

				while ((ch = stream.ReadByte()) != -1)
				{
					if (ch == 27) // ESC
					{
						ProcessESC(stream, position);
						if (m_UEL) break;
					}
					else if (m_HPGL2 && (ch >= 65 && ch <= 90 || ch >= 97 && ch <= 122 || ch == 32 || ch == 13 || ch == 10
						|| ch == 9 || ch >= '0' && ch <= '9' || ch == ',' || ch == ';' || ch == '.' || ch == '-' || ch == '+'))
					{

						// Spaces, CR, LF, tabs, parameter characters and separators are dropped
						// between plotter commands. Lowercase mnemonics are folded to uppercase by
						// subtracting 32.
						if (ch >= 65)
						{
							if (ch >= 97) ch -= 32;

							ProcessHPGL2(stream, (char)ch);
						}
					}
					else if (ch == 12)
					{
						SpecialCode((char)ch, position);
					}
					else
					{
						ResetTextBuffer();
						m_txt[m_ptxt++] = (char)ch;
						int previousChar = ch;
						while ((ch = stream.PeekByte()) != -1)
						{
							// In multi-byte mode, an ESC or FF that follows 0x80 is kept as text,
							// because it belongs to a two-byte character.
							if ((ch == 27 || ch == 12) && (!m_charCodeMultiByte || previousChar != 128))
								break;
							stream.SkipByte();
							if (m_ptxt >= m_stxt) GrowTextBuffer();
							m_txt[m_ptxt++] = (char)ch;
							previousChar = ch;
						}
						Text(m_txt, m_ptxt, position);
					}
					position = stream.Position;
					// The end bound is checked only after a whole element, so parsing can stop
					// past end.
					if (end != -1 && position >= end) break;
				}
			}
			return true;
		}

		protected static string GetPCLValue(char[] buffer, int count)
		{
			// Empty input gives "0" here, while GetHPGLValue returns null.
			if (buffer == null || count == 0)
				// par defaut ...
				return "0";
			return new string(buffer, 0, count);
		}

		protected static float GetPCLValueFloat(char[] buffer, int count)
		{
			if (buffer == null || count == 0)
				// par defaut ...
				return 0.0f;
			return StringConverters.ToSingle(new string(buffer, 0, count), 0f, CultureInfo.InvariantCulture);
		}

		protected static int GetPCLValueInt(char[] buffer, int count)
		{
			// Empty input gives 0, as does input that does not start with a sign or digit. A lone
			// sign also gives 0.
			if (buffer == null || count == 0) return 0;

			char c = buffer[0];
			switch (c)
			{
				case '+':
				case '-':
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
					{
						break;
					}
				default:
					{
						return 0;
					}
			}

			bool neg = false;
			int p = 1;

			if (c == '+' || c == '-')
			{
				neg = (c == '-');
				if (count == 1) return 0;
				c = buffer[p++];
			}

			int val = c - '0';

			if (count == p) return neg ? -val : val;

			for (int i = p; i < count; i++)
			{
				c = buffer[i];
				// par défaut ...
				if (c < '0' || c > '9') break;
				val = (val * 10) + (c - '0');
			}

			if (neg) return -val;

			return val;
		}

		protected static string GetHPGLValue(char[] buffer, int count)
		{
			if (buffer == null || count == 0) return null;// par defaut ...

			return new string(buffer, 0, count);
		}
		#endregion

		#region Virtual Methods

		public virtual bool Command(PCL5Operator command, char[] val, int count, byte[] data, long position) { return true; }
		public virtual bool CommandHPGL2(HPGL2Operator command, char[] buffer, int count, long position) { return true; }
		public virtual bool SpecialCode(char code, long position) { return true; }
		public virtual bool Text(char[] text, int count, long position) { return true; }

		#endregion
		public virtual void AddMessage(bool fatal, JobParseErrorCode code, string message, long position) { }

		#region Private methods

		#region Process Escape codes

		private bool ProcessESC(BufferedBinaryStream stream, long position)
		{
			int X = stream.ReadByte();
			if (X == -1) return false;

			// Every ESC sequence is followed by at least one character from "!" (hex 21 -> printable) to "~" (hex 7E -> printable)
			if (X < 0x21 || X > 0x7E)
			{
				AddMessage(false, JobParseErrorCode.ProtocolError, "Invalid X (=" + X + ") !", position);
				return false; // je ne preocupe plus des erreurs par la suite ! :p
			}

			// si la première valeur de l'étiquette est '0' à '~' c'est une fonction paramétrée
			if (X >= 0x30 && X <= 0x7E)
			{
				try
				{
					return Command(GetPCL5OperatorCode(X, 0, 0), null, 0, null, position);
				}
				catch (Exception)
				{
					return false;
				}
			}
			// Les Autres ont une "syntaxe" plus "complexes"

			int evidentY = 0;
			int Y = stream.ReadByte();
			if (Y == -1) return false;

			// A digit or sign here means the sequence has no group character. Y becomes 0, and
			// this byte is replayed as the first parameter character by the loop below.
			if (Y >= 0x30 && Y <= 0x39  // '0' to '9'
				|| Y == 0x2D || Y == 0x2B)      // '-' or '+'
			{
				// c'est le premier paramètre de la séquence qui c'est glissé ici :
				//   l'étiquette à deux lettres est implicite
				evidentY = Y;
				Y = 0;
			}
			else if (Y >= 0x40 && Y <= 0x54)
			{
				// sequence d'étiquette simple, il n'y a pas de paramètre :
				evidentY = Y;
				Y = 0;
			}
			else if (Y < 0x60 || Y > 0x7E)   // '`' to '~'
			{
				// je ne vois pas ce que ca pourrait etre alors je retourne une erreur !
				AddMessage(false, JobParseErrorCode.LogicalError, "Invalide Parameterized ESC Sequence: invalid Y (=" + Y + ")", position);
				return false; // je ne preocupe plus des erreurs par la suite ! :p
			}

			// Encoding of Variable-Length Parameters :
			// chaque paramètre est terminé par un byte hors de l'ensemble 3Ah-3Fh (":",";","<","=",">","?")     ( source : 4.2.5 PCL5ApdTechRef.pdf )
			// ces bytes denotes le next class (dans ascii pour 0-9 et int pour >64)

			// parametre     byte apres
			//  "digits"      ':' a '?' and 0x5F
			//  incremental   generic operator
			//  reference     generic operator
			//  binary_data   next operator ???      note: cad 3Ah-3Fh 5Fh

			if (m_pcl == null)
				m_pcl = new char[m_spcl];

			// scan tous les paramètres jusqu'à en trouver un avec un lettre en minuscule
			char[] v = m_pcl;
			int l;
			int ch;
			while (true)
			{
				l = 0;

				// evidentY is consumed once, so only the first parameter can come from the byte
				// already read.
				ch = evidentY != 0 ? evidentY : stream.ReadByte();
				evidentY = 0;
				if (ch == -1) return false;

				if (ch == '-' || ch == '+')
				{
					v[l++] = (char)ch;
					ch = stream.ReadByte();
				}

				if (ch >= '0' && ch <= '9')
				{
					// The '.' is kept so the handler sees decimal values. GetPCLValueInt stops at
					// the first '.', so "12.5" reads as 12.
					while (ch >= '0' && ch <= '9' || ch == '.')
					{
						if (l >= m_spcl)
						{
							GrowPclBuffer();
							v = m_pcl;
						}
						v[l++] = (char)ch;
						ch = stream.ReadByte(); // lit le premier chiffre 0->9
					}
					if (ch == -1) return false;
				}
				else if (l > 0) v[l++] = '0';

				// Valeur finale de Z

				int Z = ch;

				//    96 = '`' == '?'     RPV
				//    97 = 'a' == '@'     RPV
				// 44-56 = ',' - '8'  NIL
				// 58-63 = ':' - '?'  TERMINATING
				//    95 = '_'        NULL valid value
				// > 126=          <space>   included

				if (Z == -1) return false;

				if (Z < 0x40 || Z == 95 || Z > 0x7E)
				{
					AddMessage(false, JobParseErrorCode.ProtocolError, "Invalid Z (=" + Z + ") !", position);
					return false; // je ne preocupe plus des erreurs par la suite ! :p
				}

				// chaine de caractéres terminée, on transforme le z
				int ZZ = Z;
				// Lowercase terminators are folded to uppercase so 'x' and 'X' give the same
				// operator, e.g. ESC*p100x200Y yields two commands with the same X, Y and Z codes.
				// The original Z is kept because only an uppercase Z ends the sequence.
				if (ZZ >= 0x60)
					ZZ -= 0x20;

				PCL5Operator cde = GetPCL5OperatorCode(X, Y, ZZ);
				byte[] data = null;
				// si la commande décrite ne contient pas de binary data, execution de la commande et retour à la lecture du stream sans toucher au parametrage du stream.
				if (OperatorHasData(cde))
				{
					int lval = (l == 0 ? 0 : GetPCLValueInt(v, l));
					// A negative byte count is clamped to 0 before it is used to read or skip
					// data.
					if (lval < 0) lval = 0;
					// ConfigureImageData always reads its bytes, even when IsDataProcessed is
					// false, so the handler receives them.
					bool processData = IsDataProcessed || cde == PCL5Operator.ConfigureImageData;
					if (processData)
					{
						// le parser est setté pour pouvoir lire la data, on passe cette dernière à la routine d'exécution
						data = ReadData(stream, lval);

					}
					else
                { // on avance le stream du nombre d'octets à passer...
						// The data is skipped so its bytes are never scanned as commands or text.
						stream.Seek(lval, SeekOrigin.Current);
					}
				}
				else
				{
					// An exit sequence sets m_UEL, which makes Run stop after this escape. When it
					// is directly followed by ESC E, it is reported as NOP and parsing goes on.
					if (cde == PCL5Operator.UniversalExitLanguage)
					{
						// si le job qui précéde est UEL aussi, c'est une erreur !!! (normalement 2 jobs ne se suivent pas directement avec le meme LP !!!!)
						if (!stream.CheckMagic("\u001BE"))
							m_UEL = true;
						else
							cde = PCL5Operator.NOP;
					}
					else if (cde == PCL5Operator.EnterHPGL2)
						m_HPGL2 = true;
					else if (cde == PCL5Operator.EnterPCL)
						m_HPGL2 = false;
				}

				try
				{
					// An exception thrown by a handler ends this escape with false, the same as a
					// handler returning false.
					if (!Command(cde, v, l, data, position)) return false;
				}
				catch (Exception)
				{
					return false;
				}

				// en fonction de la dernière lettre Z
				// on determine le comportement du parser.    ( source : sect. 4.2.5 PCL5ApdTechRef.pdf )
				if (Z >= 0x40 && Z <= 0x5E)	// FormFeed
					break;
				// Reads as Z == 'o' || (Z == 'w' && Y == 'n' && X == '&'). After these, the
				// sequence also ends when the next byte is ESC.
				if (Z == 'o' || Z == 'w' && Y == 'n' && X == '&')  // last chunk ?
				{
					if (stream.PeekByte() == 27) break;				// on check le ESC suivant si dispo... si pas de suivant on connait pas et c'est partit...
				}
			}
			return true;
		}
		#endregion

		private void GrowPclBuffer()
		{
			// Size grows by four, e.g. 512 to 2048. Callers check the index before each write.
			if (m_spcl == 0) m_spcl = PCL_BUFFERSIZE;
			else m_spcl *= 4;
			char[] tmp = new char[m_spcl];
			Array.Copy(m_pcl, 0, tmp, 0, m_pcl.Length);
			m_pcl = tmp;
		}

		private static byte[] ReadData(BufferedBinaryStream stream, int count)
		{
			// Reads in chunks of at most 64 KiB. It stops early at end of stream, so the array can
			// be shorter than count. A count of 0 gives an empty array.
			byte[] chunk = new byte[Math.Min(count, 64 * 1024)];
			using (MemoryStream ms = new MemoryStream(chunk.Length))
			{
				while (count > 0)
				{
					int n = stream.Read(chunk, 0, Math.Min(count, chunk.Length));
					if (n <= 0) break;
					ms.Write(chunk, 0, n);
					count -= n;
				}
				return ms.ToArray();
			}
		}

		private void ResetTextBuffer()
		{
			if (m_txt == null) m_txt = new char[m_stxt];
			m_ptxt = 0;
		}

		private void GrowTextBuffer()
		{
			if (m_stxt == 0) m_stxt = 512;
			else m_stxt *= 4;
			char[] tmp = new char[m_stxt];
			Array.Copy(m_txt, 0, tmp, 0, m_txt.Length);
			m_txt = tmp;
		}

		private void ResetHpgl2Buffer()
		{
			if (m_val == null) m_val = new char[m_sval];
			m_pval = 0;
		}

		private void GrowHpgl2Buffer()
		{
			if (m_sval == 0) m_sval = HPGL2_BUFFERSIZE;
			else m_sval *= 4;
			char[] tmp = new char[m_sval];
			Array.Copy(m_val, 0, tmp, 0, m_val.Length);
			m_val = tmp;
		}

		private bool ProcessHPGL2(BufferedBinaryStream stream, char first)
		{
			// Position of the first mnemonic letter, which was read before this call.
			long position = stream.Position - 1;

			int second = stream.ReadByte();
			if (second == -1) return false;

			if (second < 'A' || second > 'Z')
			{
				if (second < 'a' || second > 'z')
				{
					AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid HP-GL/2 Command: " + first + (char)second, position);
					return false;
				}
			}

			if (second >= 97) second -= 32;

			// Same encoding as GetHPGL2OperatorCode, e.g. 'P','E' gives 0x5045.
			int cde = (first << 8) + second;

			int ch;
			ResetHpgl2Buffer();

			// skip whitespaces

			while (stream.PeekByte() == 32)
				stream.ReadByte();

			switch (cde)
			{
				case (('C' << 8) | 'O'):						// Comment
					{
						ch = stream.PeekByte();
						// Only a quoted comment is captured, without its quotes. A following ';'
						// is consumed.
						if (ch == '"')
						{
							ch = stream.ReadByte();
							while ((ch = stream.ReadByte()) != -1)
							{
								if (ch == '"') break;
								if (m_pval >= m_sval) GrowHpgl2Buffer();
								m_val[m_pval++] = (char)ch;
							}
							if (ch == -1)
							{
								Sioux.Warning("PCL5: Reached EOF in HPGL2 'CO' command...?");
								return false;
							}
							if (stream.PeekByte() == ';')
								stream.SkipByte();
						}
						break;
					}
				case (('P' << 8) | 'E'):						// PE (';' terminated string)
					{
						// Everything up to ';' is captured. The ';' is consumed but not stored.
						while ((ch = stream.ReadByte()) != -1)
						{
							if (ch == ';') break;
							if (m_pval >= m_sval) GrowHpgl2Buffer();
							m_val[m_pval++] = (char)ch;
						}
						if (ch == -1)
						{
							Sioux.Warning("PCL5: Reached EOF in HPGL2 'PE' command...?");
							return false;
						}
						break;
					}
				case (('L' << 8) | 'B'):						// LB (`ETX` terminated string)
					{
						// The label ends at ETX (3), which is not stored. A ';' after it is
						// consumed.
						while ((ch = stream.ReadByte()) != -1)
						{
							if (ch == 3) break;
							if (m_pval >= m_sval) GrowHpgl2Buffer();
							m_val[m_pval++] = (char)ch;
						}
						if (ch == -1)
						{
							Sioux.Warning("PCL5: Reached EOF in HPGL2 'PE' command...?");
							return false;
						}
						if (stream.PeekByte() == 59) stream.SkipByte();
						break;
					}
				case (('D' << 8) | 'T'):						// DT
					{
						// The first byte after DT is consumed without being stored.
						ch = stream.ReadByte();
						if (ch == -1)
						{
							Sioux.Warning("PCL5: Reached EOF in HPGL2 'DT' command...?");
							return false;
						}
						goto default;
					}
				// The other mnemonics take their parameters up to ';' (numbers, quoted strings, separators).
				default:
					{
						while ((ch = stream.PeekByte()) != -1)
						{
							if (ch == 44 || ch == 32 || ch == 9)
							{
								if (m_pval >= m_sval) GrowHpgl2Buffer();
								m_val[m_pval++] = (char)stream.ReadByte();
							}
							else if (ch == 34)
							{
								if (m_pval >= m_sval) GrowHpgl2Buffer();
								m_val[m_pval++] = (char)stream.ReadByte();
								while ((ch = stream.PeekByte()) != -1)
								{
									if (ch == 34)
									{
										if (m_pval >= m_sval) GrowHpgl2Buffer();
										m_val[m_pval++] = (char)stream.ReadByte();
										break;
									}
									if (m_pval >= m_sval) GrowHpgl2Buffer();
									m_val[m_pval++] = (char)stream.ReadByte();
								}
							}
							else if (ch == '-' || ch == '+' || ch >= '0' && ch <= '9')
							{
								if (m_pval >= m_sval) GrowHpgl2Buffer();
								m_val[m_pval++] = (char)stream.ReadByte();
								while ((ch = stream.PeekByte()) >= '0' && ch <= '9' || ch == '.')
								{
									if (m_pval >= m_sval) GrowHpgl2Buffer();
									m_val[m_pval++] = (char)stream.ReadByte();
								}
							}
							else if (ch == ';')
							{
								stream.ReadByte();
								break;
							}
							else
							{
								break;
							}
						}
						break;
					}
			}

			HPGL2Operator cdeHPGL2 = GetHPGL2OperatorCode(first, second);
			CommandHPGL2(cdeHPGL2, m_val, m_pval, position);
			return true;
		}


		internal static PCL5Operator GetPCL5OperatorCode(int X, int Y, int Z)
		{
			// Packs the three bytes as X<<16 | Y<<8 | Z, e.g. ESC&l1O becomes 0x266C4F.
			// Single-character escapes have Y and Z at 0.
			return (PCL5Operator)(((X & 0xFF) << 16) | ((Y & 0xFF) << 8) | (Z & 0xFF));
		}

		internal static string FormatPCL5Operator(PCL5Operator op)
		{
			int code = (int)op;
			char Z = (char)(code & 0xFF);
			char Y = (char)((code >> 8) & 0xFF);
			char X = (char)((code >> 16) & 0xFF);
			// An operator with Y and Z at 0 is shown with X only.
			if (Y != 0 || Z != 0)
				return "[Ec]" + X + Y + Z;
			return "[Ec]" + X;
		}

		internal static HPGL2Operator GetHPGL2OperatorCode(int first, int second)
		{
			return (HPGL2Operator)(((first & 0xFF) << 8) | (second & 0xFF));
		}

		internal static string FormatHPGL2Operator(HPGL2Operator op)
		{
			int code = (int)op;
			char[] enc = new char[2] { (char)(code >> 8), (char)(code & 0xFF) };
			return new string(enc);
		}

		private static bool OperatorHasData(PCL5Operator command)
		{
			switch (command)
			{
				case PCL5Operator.AppleTalkConfiguration: return true;
				case PCL5Operator.TransparentPrintData: return true;
				case PCL5Operator.DefineSymbolSet: return true;
				case PCL5Operator.CharacterDefinition: return true;
				case PCL5Operator.FontHeader: return true;
				case PCL5Operator.TransferRasterPlane: return true;
				case PCL5Operator.TransferRasterData: return true;
				case PCL5Operator.UserDefinedPattern: return true;
				case PCL5Operator.ConfigureRasterData: return true;
				case PCL5Operator.ViewingIlluminant: return true;
				case PCL5Operator.ColorLookupTables: return true;
				case PCL5Operator.DownloadDitherMatrix: return true;
				case PCL5Operator.DriverConfiguration: return true;
				case PCL5Operator.ConfigureImageData: return true;
				case PCL5Operator.MediaSelect: return true;
				case PCL5Operator.GaroRasterData: return true;
			}
			return false;
		}

		#endregion

		/// <summary>Libère les ressources</summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Buffers are dropped. They are reallocated on next use at their grown size.
			m_pcl = null;
			m_val = null;
			m_txt = null;
		}

	}
	#endregion

	#region "Test Classes" : PCL5Disassembler PCL5StreamTranscoder
	internal sealed class PCL5Disassembler : PCL5Parser
	{
		private TextWriter m_output;

		/// <summary>
		/// Returns true so every data block is read and dumped rather than skipped.
		/// </summary>
		public override bool IsDataProcessed { get { return true; } }

		static readonly Dictionary<PCL5Operator, string> ENUM_MAP_PCL5 = PrecacheIndexByEnum(default(PCL5Operator));
		static readonly Dictionary<HPGL2Operator, string> ENUM_MAP_HPGL2 = PrecacheIndexByEnum(default(HPGL2Operator));

		private static Dictionary<T, string> PrecacheIndexByEnum<T>(T dummy)
		{
			Array values = Enum.GetValues(typeof(T));
			Dictionary<T, string> cache = new Dictionary<T, string>(values.Length);
			foreach (T value in values)
			{
				cache[value] = value.ToString();
			}
			return cache;
		}

		public PCL5Disassembler(TextWriter output)
		{
			m_output = output;
		}

		static long m_lastPosition = 0;
		static int m_formFeeds = 0;

		public override bool Start(BufferedBinaryStream stream)
		{
			m_lastPosition = stream.Position;
			m_formFeeds = 0;
			m_output.WriteLine("# Start of PCL5 Stream at 0x" + stream.Position.ToString("X") + " (0x" + stream.RealPosition.ToString("X") + ")");
			return true;
		}

		public override bool End(BufferedBinaryStream stream)
		{
			m_output.WriteLine("# End of PCL5 Stream at 0x" + stream.Position.ToString("X") + " (0x" + stream.RealPosition.ToString("X") + ")");
			return true;
		}

		public override bool Command(PCL5Operator command, char[] val, int count, byte[] data, long position)
		{
			// A position line is written when the offset crosses a 64 KiB boundary, e.g. going
			// from 0xFFF0 to 0x10004.
			if (position >> 16 != m_lastPosition >> 16)
				m_output.WriteLine("# Stream position 0x" + position.ToString("X"));
			m_lastPosition = position;

			string name;
			if (!ENUM_MAP_PCL5.TryGetValue(command, out name))
				name = FormatPCL5Operator(command);

			if (val == null || count == 0)
				m_output.WriteLine(name);
			else
				m_output.WriteLine(name + "(" + GetPCLValue(val, count) + ")");

			if (data != null)
			{
				int l = data.Length;
				// Blocks over 1024 bytes show only their first 16 bytes. Blocks under 32 bytes fit
				// on one line. Others print 32 bytes per line.
				if (l > 1024)
					m_output.WriteLine("hex_raw* [" + l + "] @ 0x" + position.ToString("X") + " = { " + data.HexEncode(0, 16, 0, " ") + " ... };");
				else if (l < 32)
					m_output.WriteLine("hex_raw* [" + l + "] @ 0x" + position.ToString("X") + " = { " + data.HexEncode(0, l, 0, " ") + " }");
				else
					m_output.WriteLine("hex_raw* [" + l + "] @ 0x" + position.ToString("X") + " = {" + Environment.NewLine + "\t" + data.HexEncode(0, l, 32, " ", Environment.NewLine + "\t") + Environment.NewLine + "}");
			}

			return true;
		}

		public override bool CommandHPGL2(HPGL2Operator command, char[] buffer, int count, long position)
		{
			if (position >> 16 != m_lastPosition >> 16)
				m_output.WriteLine("# Stream position 0x" + position.ToString("X"));
			m_lastPosition = position;

			string name;
			if (!ENUM_MAP_HPGL2.TryGetValue(command, out name))
				name = FormatHPGL2Operator(command);

			if (buffer == null || count == 0)
				m_output.WriteLine("<" + name + ">");
			else
				m_output.WriteLine("<" + name + ">(" + new string(buffer, 0, count) + ")");

			return true;
		}

		public override bool SpecialCode(char code, long position)
		{
			if (position >> 16 != m_lastPosition >> 16)
				m_output.WriteLine("# Stream position 0x" + position.ToString("X"));
			m_lastPosition = position;

			if (code == 12)
			{
				m_output.WriteLine("FormFeed(" + m_formFeeds + ") # 0x" + position.ToString("X"));
				++m_formFeeds;
			}
			else
			{
				m_output.WriteLine("SpecialCode(" + code + ")");
			}

			return true;
		}

		public override bool Text(char[] text, int count, long position)
		{
			if (count == 0) return true;
			// CR and LF are escaped so each text run stays on one output line.
			string str = GetPCLValue(text, count).Replace("\r", "\\r").Replace("\n", "\\n");
			m_output.WriteLine('"' + str + '"');
			return true;
		}
	}


	/// <summary>
	/// Transmet les commandes, textes et codes spéciaux rencontrés dans le flux PCL5
	/// à un convertisseur, qui écrit le résultat dans le compositeur de sortie.
	/// </summary>
	public sealed class PCL5StreamTranscoder : PCL5Parser
	{
		private PCL5Compositer m_output;
		private IPCL5Converter m_converter;

		/// <summary>
		/// Returns true so the converter receives the data of every data-bearing command.
		/// </summary>
		public override bool IsDataProcessed { get { return true; } }

		public PCL5StreamTranscoder(PCL5Compositer output, IPCL5Converter converter)
		{
			if (output == null) throw new ArgumentNullException("output");
			if (converter == null) throw new ArgumentNullException("converter");

			m_output = output;
			m_converter = converter;

		}

		public override bool Command(PCL5Operator command, char[] val, int count, byte[] data, long position)
		{
			// The converter's work never stops parsing, since true is always returned. An
			// exception here is caught in ProcessESC. Exceptions from the other three handlers
			// propagate out of Run.
			m_converter.ConvertPCL5(command, val, count, data, position, m_output);
			return true;
		}
		public override bool CommandHPGL2(HPGL2Operator command, char[] buffer, int count, long position)
		{
			m_converter.ConvertHPGL2(command, buffer, count, position, m_output);
			return true;
		}
		public override bool Text(char[] text, int count, long position)
		{
			m_converter.ConvertText(text, count, position, m_output);
			return true;
		}
		public override bool SpecialCode(char code, long position)
		{
			m_converter.ConvertSpecial(code, position, m_output);
			return true;
		}
	}
	#endregion
}
