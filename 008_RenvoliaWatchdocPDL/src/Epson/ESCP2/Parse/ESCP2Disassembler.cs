/*
 * Prints a readable listing of an ESC/P2, ESC/Page or EJL print stream by overriding the parser's
 * callbacks, writing one or more lines to the given TextWriter for each callback. Each override
 * writes its line first and then returns the base implementation's result, so the listing follows
 * the parser's own order and any decision to stop parsing stays with the base class. Payloads are
 * shown as hex in one of three sizes: on one line, wrapped in a tab-indented block, or left out
 * with only the byte count printed.
 */
using System;
using System.Globalization;
using System.IO;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL.Epson.ESCPage;

namespace Renvolia.Watchdoc.PDL.Epson.ESCP2.Parse
{
	internal sealed class ESCP2Disassembler : ESCP2Parser
	{
		private readonly TextWriter m_output;

		public ESCP2Disassembler(TextWriter output)
		{
			m_output = output;
			// Turns on the inherited m_parseText flag at construction, before any stream is
			// parsed.
			m_parseText = true;
		}

		public override bool Start(BufferedBinaryStream stream)
		{
			m_output.WriteLine(String.Format("# Start of ESC/P2 or ESC/Page Stream at 0x{0:X}", stream.Position));
			return true;
		}

		public override bool End(BufferedBinaryStream stream)
		{
			m_output.WriteLine(String.Format("# End of ESC/P2 or ESC/Page Stream at 0x{0:X}", stream.Position));
			return true;
		}

		protected override bool CommandESCP2(BufferedBinaryStream stream, ESCP2Operator command, byte[] data, long position)
		{
			if (data == null || data.Length == 0)
			{
				m_output.WriteLine(command.ToString());
			}
			else
			{
				// A count above 1024 prints only the size, a count below 32 prints on one line,
				// and anything from 32 to 1024 (for example 40 bytes) is wrapped into a block
				// between braces on separate lines.
				int count = data.Length;
				if (count > 1024)
				{
					m_output.WriteLine(String.Format("{0} [{1}] {{ ... }};", command, count));
				}
				else if (count < 32)
				{
					m_output.WriteLine(String.Format("{0} [{1}] {{ {2} }}", command, count, KTL.HexEncode(data, 0, count, 0, " ")));
				}
				else
				{
					m_output.WriteLine(String.Format("{0} [{1}] {{{2}\t{3}{2}}}", command, count, Environment.NewLine, KTL.HexEncode(data, 0, count, 32, " ", Environment.NewLine + "\t")));
				}
			}
			return base.CommandESCP2(stream, command, data, position);
		}

		protected override bool CommandEJL(string command, BufferedBinaryStream stream)
		{
			m_output.WriteLine(command);
			return base.CommandEJL(command, stream);
		}

		protected override bool CommandESCPage(ESCPageOperator command, DoubleStack values, BufferedBinaryStream stream)
		{
			// Stays empty when there are no values. Otherwise the values are joined with ';' using
			// the invariant culture, so 1 and 2.5 give "[1;2.5]" whatever the machine's locale is.
			var s = "";
			if (values.Count > 0)
			{
				s = "[";
				bool comma = false;
				for (int i = 0; i < values.Count; i++)
				{
					s += (comma ? ";" : "") + values[i].ToString(CultureInfo.InvariantCulture);
					comma = true;
				}
				s += "]";
			}
			// Prints the operator's numeric value formatted as 16 hex digits and passed through
			// KTL.HexUnescape, followed by the enum name and the bracketed values.
			m_output.WriteLine(string.Format("> {0}: {1} {2}", KTL.HexUnescape(((long)command).ToString("X16")), command, s));

			if (command == ESCPageOperator.ECe)
			{
				// Buffers up to 64 KiB ahead so the search that follows can look over that window,
				// then reports its result as an estimated size at the current position.
				stream.EnsureRemaining(65536, false);
				int index = stream.SpecialFindEpsonEce(65536);
				m_output.WriteLine(string.Format("# at 0x{0:X} of estimated size {1}", stream.Position, index));
			}

			if (IsESCPageStreamOperator(command))
			{
				// The payload length comes from the first value, and the payload is printed with
				// the same three size tiers that CommandESCP2 uses. A length of zero or less
				// prints a placeholder line instead of data.
				var length = values.GetInt(0);
				if (length > 0)
				{
					if (length > 1024)
					{
						m_output.WriteLine(String.Format("DATA [{0}] {{ ... }};", length));
					}
					else
					{
						var data = stream.PeekBytes(length);
						if (length < 32) m_output.WriteLine(String.Format("DATA [{0}] {{ {1} }}", length, KTL.HexEncode(data, 0, length, 0, " ")));
						else m_output.WriteLine(String.Format("DATA [{0}] {{{1}\t{2}{1}}}", length, Environment.NewLine, KTL.HexEncode(data, 0, length, 32, " ", Environment.NewLine + "\t")));
					}
				}
				else
				{
					m_output.WriteLine(String.Format("DATA <{0}> ?????;", length));
				}
			}

			return base.CommandESCPage(command, values, stream);
		}

		public override bool Special(BufferedBinaryStream stream, int command, long position)
		{
			switch (command)
			{
				case 0x0C: // FF
					m_output.WriteLine("!FormFeed");
					break;
				case 0x0D: // CR
					m_output.WriteLine("!CarriageReturn");
					break;
				default:
					// Any byte other than FF or CR is printed as two hex digits, for example 0x1B
					// gives "!0x1B".
					m_output.WriteLine("!0x" + KTL.Hex(command, 2));
					break;
			}
			return base.Special(stream, command, position);
		}

		public override bool Text(char[] buffer, int count, long position)
		{
			// A null buffer prints "<no_data>". Otherwise the first count characters are wrapped
			// in double quotes without any escaping.
			string Text = buffer != null ? new String(buffer, 0, count) : "<no_data>";
			m_output.WriteLine("\"" + Text + "\"");

			return base.Text(buffer, count, position);
		}

	}
}
