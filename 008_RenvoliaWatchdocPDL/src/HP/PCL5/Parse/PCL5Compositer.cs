/*
 * Re-encodes parsed PCL5 escapes, HP-GL/2 instructions, text and control characters into a
 * buffered stream, merging consecutive parameterized escapes that share a prefix. A parameterized
 * escape is written without its terminator, which waits in m_lastZ with its prefix in m_lastXY;
 * the next escape either chains onto it with the lower-case terminator or closes it with the
 * upper-case one. Text, data, control-character and HP-GL/2 writes flush any waiting terminator
 * first, so it always lands before their bytes. m_hpgl2 records HP-GL/2 mode: EnterHPGL2 and
 * HP-GL/2 writes set it, and any other escape clears it.
 */
namespace Renvolia.Watchdoc.PDL.HP.PCL5.Parse
{
	using System;
	using Renvolia.Globalization;
	using Renvolia.IO;

	/// <summary>
	/// PCL5 Re-compositer with escape sequence compaction
	/// </summary>
	/// <remarks>
	/// Initialize instance with output stream.
	/// </remarks>
	public sealed class PCL5Compositer
	{
		/// <summary>Form feed (FF) character(0x0C)</summary>
		public const char FORM_FEED = '\x0C';
		/// <summary>Escape (ESC) character(0x1B)</summary>
		public const char ESC = '\x1B';

		/// <summary>
		/// Written verbatim by UniversalExitLanguage after any pending terminator is flushed.
		/// </summary>
		private static readonly char[] UEL =                          { ESC, '%', '-', '1', '2', '3', '4', '5', 'X' };

		private BufferedBinaryStream m_output;
		/// <summary>
		/// Prefix of the escape whose terminator is still pending, with the parameterized character
		/// in the high byte and the group character (or zero) in the low byte; zero means nothing
		/// is pending.
		/// </summary>
		private int m_lastXY;
		/// <summary>
		/// Upper-case terminator byte held back until the next write decides between chaining and
		/// closing.
		/// </summary>
		private byte m_lastZ;
		private bool m_hpgl2;

		/// <summary>
		/// Initialize instance with output stream.
		/// </summary>
		/// <param name="output">Output buffered stream.</param>
		public PCL5Compositer(BufferedBinaryStream output)
		{
			m_output = output;
		}

		/// <summary>
		/// Write half-opened command if all parts are not specified.
		/// </summary>
		public void FlushCommand()
		{
			// Nothing pending, so there is no terminator to write.
			if (m_lastXY == 0)
			{
				return;
			}
			m_output.WriteByte(m_lastZ);
			m_lastZ = 0;
			m_lastXY = 0;
		}

		public bool IsHalfOpened
		{
			get { return m_lastXY != 0; }
		}

		public bool IsInHPGL2
		{
			get { return m_hpgl2;  }
		}

		public void WriteESC(PCL5Operator command)
		{
			WriteESC(command, null, 0);
		}

		public void WriteESC(PCL5Operator command, string value)
		{
			// A null or empty string writes the escape with no parameter digits.
			if (value == null || value.Length == 0)
			{
				WriteESC(command, null, 0);
			}
			else
			{
				WriteESC(command, value.ToCharArray(), value.Length);
			}
		}

		public void WriteESC(PCL5Operator command, long value)
		{
			// The number becomes its decimal text as the parameter.
			string str = value.ToString();
			WriteESC(command, str.ToCharArray(), str.Length);
		}

		public void WriteESC(PCL5Operator command, char[] val, int count, byte[] data)
		{
			WriteESC(command, val, count);				
			// WriteData flushes first, so the terminator always comes before the binary block it
			// announces.
			if(data!=null)
				WriteData(data);
		}

		public void WriteESC(PCL5Operator command, byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			// The byte count becomes the parameter, e.g. a 512-byte array writes "512", the
			// terminator, then the 512 bytes.
			string str = data.Length.ToString();
			WriteESC(command, str.ToCharArray(), str.Length);
			WriteData(data);
		}

		public void WriteESC(PCL5Operator command, char[] value, int count)
		{
			if (count > 0 && (value == null))
			{
				throw new ArgumentNullException("value");
			}

			// Any escape ends the HP-GL/2 state; EnterHPGL2 sets it again at the end of this
			// method.
			if (command == PCL5Operator.EnterPCL)
			{
				m_hpgl2 = false;
			}
			else if (m_hpgl2)
			{
				m_hpgl2 = false;//HPGL2=>PCL
			}

			long csec = (long)command;
			// An operator with zero in its low 16 bits is a two-character escape: only bits 16-23
			// are emitted after ESC, and it never takes part in chaining.
			if ((csec & 0xFFFF) == 0)
			{
				FlushCommand();
				m_output.WriteByte((byte)ESC);
				m_output.WriteByte((byte)(csec >> 16));
				return;
			}

			// Bits 8-23 are the prefix and the low byte is the terminator.
			int xy = (int)(csec >> 8);
			byte z = (byte)(csec);
			if (m_lastXY != 0)
			{
				// A different prefix, or an escape without a value, cannot chain, so the pending
				// sequence is closed. Otherwise the terminator is written in lower case (+32 in
				// ASCII), e.g. two values with one prefix become ESC, prefix, value1, lower
				// terminator, value2.
				if (xy != m_lastXY || count == 0)
				{
					//Write Last z command
					m_output.WriteByte(m_lastZ);
					m_lastXY = 0;
				}
				else
				{
					//Cat Condensed 
					m_output.WriteByte((byte)(m_lastZ + 32));
				}
			}
			// True when nothing was pending or the pending sequence was just closed.
			if (m_lastXY == 0)
			{
				//Write XY
				m_output.WriteByte((byte)ESC);
				m_output.WriteByte((byte)(xy >> 8));
				byte ext = (byte)(xy);
				// A zero low byte means the prefix has no group character.
				if (ext > 0)
				{
					m_output.WriteByte(ext);
				}
			}

			//Write val if specified
			if (count > 0)
			{
				m_output.WriteBytes(value, 0, count);
			}
			// The new terminator is held back so a following escape with the same prefix can chain
			// onto it.
			m_lastXY = xy;
			m_lastZ = z;

			//flush and change mode if entering HP-GL/2
			switch (command)
			{
				case PCL5Operator.EnterHPGL2:
					// The terminator is flushed at once; otherwise HP-GL/2 output would follow an
					// open escape.
					m_hpgl2 = true;
					FlushCommand();
					break;
			}
		}

		public void WriteData(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			// Flushed even for an empty array, so a pending terminator is still written.
			FlushCommand();//half-opened command
			if (data.Length == 0)
			{
				return;
			}

			m_output.Write(data, 0, data.Length);//or binary value
		}

		public void WriteText(string text)
		{
			if (text == null)
			{
				throw new ArgumentNullException("text");
			}
			WriteText(text.ToCharArray(), text.Length);
		}

		public void WriteText(char[] text, int count)
		{
			FlushCommand();//half-opened command
			if (count == 0)
			{
				return;
			}
			if (count>0 && (text == null))
			{
				throw new ArgumentNullException("text");
			}
			// Each character is narrowed to one byte; code points above 0xFF keep only their low
			// byte.
			for (int i = 0; i < count; i++)
			{
				m_output.WriteByte((byte)text[i]);
			}
		}

		public void WriteSpecial(char code)
		{
			FlushCommand();
			m_output.WriteByte((byte)code);
		}

		public void WriteHPGL2(HPGL2Operator command, char[] buffer, int count)
		{

			if (count > 0 && (buffer == null))
			{
				throw new ArgumentNullException("buffer");
			}

			//Poped PCL mode
			if (!m_hpgl2)
			{
				// Only on the switch from PCL; while in HP-GL/2 no terminator can be pending,
				// since every escape clears the mode and EnterHPGL2 flushes.
				FlushCommand();//half-opened command
				m_hpgl2 = true;
			}

			int csec = (int)command;
			// The two-letter mnemonic is packed into the operator value, high byte first.
			m_output.WriteByte((byte)(csec >> 8));
			m_output.WriteByte((byte)(csec));
			//Write val if specified
			if (count > 0)
			{
				m_output.WriteBytes(buffer, 0, count);
				// The semicolon is written only when parameters exist, so a parameterless
				// instruction is just its two letters.
				m_output.WriteByte(';');//delimiter
			}
		}

		#region Add Frequently Used Commands

		public void UniversalExitLanguage()
		{
			FlushCommand();
			this.m_output.WriteBytes(UEL);
		}

		/// <remarks>PCL ESC:E Command. Clear PCL PageParams</remarks>
		public void PrinterReset()
		{
			WriteESC(PCL5Operator.PrinterReset, null, 0);
		}

		public void FormFeed()
		{
			FlushCommand();
			m_output.WriteByte((byte)FORM_FEED);
		}

		public void RasterResolution(int value)
		{
			WriteESC(PCL5Operator.RasterResolution, value);
		}

		public void UnitOfMeasure(int value)
		{
			WriteESC(PCL5Operator.UnitOfMeasure, value);
		}

		public void LogicalPageOrientation(PageOrientation value)
		{
			WriteESC(PCL5Operator.LogicalPageOrientation, (int)value);
		}

		public void EnterPCL()
		{
			WriteESC(PCL5Operator.EnterPCL, null, 0);
		}

		public void EnterHPGL2()
		{
			WriteESC(PCL5Operator.EnterHPGL2, null, 0);
		}

		#endregion Add Frequently Used Commands
	}
}
