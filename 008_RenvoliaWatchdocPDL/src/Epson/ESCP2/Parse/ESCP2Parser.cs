using Renvolia;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL.Epson.ESCPage;
using System;
using System.Globalization;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Epson.ESCP2.Parse
{
	/// <summary>
	/// Parser for a byte stream that mixes ESC-prefixed operators, GS-prefixed page commands,
	/// job-control lines starting with '@', control bytes and text. Each item goes to a virtual
	/// hook, and returning false from a hook stops the parse.
	/// </summary>
	internal class ESCP2Parser
	{
		/// <summary>
		/// Fixed count of parameter bytes that follow a one-byte operator. Codes not listed here
		/// read no parameters.
		/// </summary>
		public static int OperatorHasParams(int command)
		{
			// Return the number of params of command constant
			switch (command)
			{
				case 0x19: return 1;
				case 0x40: return 0;
				case 0x55: return 1;
				case 0x24: return 2;
				case 0x5c: return 2;
				case 0x72: return 1;
				case 0x52: return 1;
				case 0x74: return 1;
				case 0x2e: return 6;
				case 0x69: return 7;
				case 0x6a: return 1;
				case 0x4a: return 1;
				default: return 0;
			}
		}

		private static readonly SiouxSink Sioux = new SiouxSink("EPSON", "ESCP2Parser");
		protected static readonly byte[] EndOfECToken = { 0xF0, 0x1D };
		protected static readonly byte[] EndOfECToken2 = { 0xF0, 0x0C, 0x1D };

		private readonly DoubleStack m_escPageStack = new DoubleStack();
		protected bool m_parseText = false;

		public ESCP2Parser() {}

		public bool Exec(BufferedBinaryStream stream)
		{
			return this.Exec(stream, -1L, -1L);
		}

		/// <summary>
		/// A start of 0 or less leaves the stream where it is. An end below start becomes -1, which
		/// means no limit.
		/// </summary>
		public bool Exec(BufferedBinaryStream stream, long start, long end)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			if (start > 0) stream.Seek(start, SeekOrigin.Begin);
			if (end < start) end = -1;

			if (!this.Start(stream)) return false;
			if (!this.Run(stream, end)) return false;
			if (!this.End(stream)) return false;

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
			int data;
			var position = stream.Position;

			// The end bound is only checked between items, so the last item may extend past it.
			if (end == -1L || position < end)
			{
				if (stream.CheckMagic("\0\0\0\u001B\u0001@EJL"))
				{
					// Skips only the three leading zero bytes, so the following ESC 0x01 is read
					// as an operator and handed to ProcessEJL.
					stream.Seek(3, SeekOrigin.Current);
					position = stream.Position;
					if (end != -1L && position >= end) return true;
				}

				// buffer used to store text
				var textBuffer = m_parseText
					? new char[1024]
					: null;

				while ((data = stream.ReadByte()) != -1)
				{
					// ESCP2 operator //
					if (data == 0x1B)
					{
						if (!this.ProcessESCP2(stream, position)) return false;
					}
					// ESCPage command //
					else if (data == 0x1D)
					{
						if (!this.ProcessESCPage(stream, stream.Position)) return false;
					}
					// EOF ? //
					else if (data == 0)
					{
						// Spooled (Emulation)
						if (stream.CheckMagic("\0\0\u001B"))
						{
							// The first zero byte is already consumed; skipping two more leaves
							// the ESC as the next byte to read.
							stream.Seek(2, SeekOrigin.Current);
						}
					}
					// special character (not text) ?
					else if (data < 0x20)
					{
						this.Special(stream, data, position);
					}
					// EJL ?
					else if (data == '@' && stream.CheckMagic("EJL"))
					{
						// backup 1 char, because we also expect a leading @
						stream.Seek(-1L, SeekOrigin.Current);
						// ProcessEJL loops only while the next byte is '@', so the '@' already
						// read must be put back first.
						position--;
						if (!this.ProcessEJL(stream, position)) return false;
					}
					// ordinary text ?
					else
					{
						// Without text parsing only the length is counted, and Text receives a
						// null buffer.
						int count = 0;
						if (m_parseText)
						{
							textBuffer[count++] = (char)data;
						}
						else
						{
							count++;
						}

						// collect next bytes while we have text
						while ((data = stream.PeekByte()) >= 32)
						{
							data = stream.ReadByte(); // <=> data, but also increments position
							if (m_parseText)
							{
								if (count >= textBuffer.Length)
								{
									// The message is not fatal: it repeats at every doubling past
									// 64K chars, and the text is still collected.
									if (textBuffer.Length > 65536)
									{
										// the buffer is way too large, assume it is corrupted ?
										AddMessage(false, JobParseErrorCode.CorruptionError, "Text segment larger than 64KB", position);
									}
									Array.Resize(ref textBuffer, textBuffer.Length * 2);
								}
								textBuffer[count++] = (char)data;
							}
							else
							{
								++count;
							}
						}

						this.Text(textBuffer, count, position);
					}

					position = stream.Position;
					if (end != -1L && position >= end)
					{
						break;
					}
				}
			}

			return true;
		}

		public virtual bool Text(char[] buffer, int count, long position)
		{
			return true;
		}

		public virtual bool Special(BufferedBinaryStream stream, int command, long position)
		{
			return true;
		}

		public virtual void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{
		}

		protected bool ProcessESCP2(BufferedBinaryStream stream, long position)
		{
			int data;
			data = stream.ReadByte();
			if (data == -1) return false;
			int X, BC;
			byte[] parameters;
			ESCP2Operator oper;
			X = data;
			BC = 0;
			parameters = null;
			// Length is a 16-bit word read from the stream. Trailing zero bytes are padding and
			// are skipped so they are not taken as zero commands.
			if (data == 0x00)
			{
				// [Ec]NUL nL nH (n data)
				int length = stream.ReadWord();
				if (length > 0)
				{
					parameters = new byte[length];
					if (stream.Read(parameters, 0, length) != length)
					{
						AddMessage(true, JobParseErrorCode.IOError, String.Format("EOF reached while reading [Ec]NUL command ({0}) !", length), position);
						return false;
					}
				}
				// padding
				if (stream.PeekByte() == 0)
				{
					// The index of the first non-zero byte equals the number of padding zeros.
					int count = stream.FindFirstNot(0x00);
					if (count > 0) stream.Seek(count, SeekOrigin.Current);
				}
			}
			else if (data == 0x01)
			{
				return ProcessEJL(stream, (int)stream.Position);
			}
			else if (data == 0x28)
			{
				// [Ec](X BC0 BC1 <var>)
				X = stream.ReadByte();
				if (X == -1)
				{
					AddMessage(true, JobParseErrorCode.ProtocolError, "Broken [Ec]( command! EOF reached before X!", position);
					return false;
				}
				// BC is the 16-bit parameter length. Only its low byte reaches the operator code.
				BC = stream.ReadWord();
				if (BC > 0)
				{
					parameters = new byte[BC];
					if (stream.Read(parameters, 0, BC) != BC)
					{
						AddMessage(true, JobParseErrorCode.IOError, "Broken [Ec]( command! EOF reached while reading PARAMS!", position);
						return false;
					}
				}
			}
			else if (data == 0x2A)
			{
				// [Ec]* m nL nH <data>
				int n = stream.ReadByte();  // raster mode
				int ln = stream.ReadWord(); // raster data length (WORD, little endian)
				parameters = ln > 0 ? stream.ReadBuffer(ln) : null;
				// Forces the code to 0x032A so this operator never shares a code with a plain
				// 0x2A.
				BC = 3;
			}
			else
			{
				// [Ec]{X}
				int count = ESCP2Parser.OperatorHasParams(data);
				if (count > 0)
				{
					parameters = new byte[count];
					if (stream.Read(parameters, 0, count) != count)
					{
						AddMessage(true, JobParseErrorCode.IOError, "Broken [Ec] command! EOF reached while reading PARAMS!", position);
						return false;
					}
				}
			}

			oper = GetESCP2OperatorCode(X, BC);

			try
			{
				// Any exception from a handler ends the parse with false instead of propagating.
				if (!this.CommandESCP2(stream, oper, parameters, position)) return false;
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		protected virtual bool CommandESCP2(BufferedBinaryStream stream, ESCP2Operator command, byte[] data, long position)
		{
			// first, handle some special commands
			switch (command)
			{
				case ESCP2Operator.RasterCompressed:
					// [Ec].   c v1 v0 n <length> <raster data>
					//    c = compression method (0=none, 1=RLE)
					//    v = vertical pixel count
					//    n = dots per line
					if (data == null || data.Length < 6)
					{
						this.AddMessage(true, JobParseErrorCode.ProtocolError, "Broken raster command! Not enough PARAMS!", position);
						return false;
					}
					var c = data[0];
					// Example: v = 24 and n = 100 dots give 24 * ((100 + 7) >> 3) = 24 * 13 = 312
					// bytes to skip.
					var n = data[4] + (data[5] << 8);
					var v = (int)data[3];
					int bytesPerLine = v * ((n + 7) >> 3);
					switch (c)
					{
						case 0x00:
							stream.Seek(bytesPerLine, SeekOrigin.Current);
							break;
						case 0x01:
							this.RLESkip(stream, bytesPerLine, position);
							break;
						default:
							this.AddMessage(true, JobParseErrorCode.NotSupportedError, "Unsupported raster compression mode '" + c + "' !", position);
							return false;
					}
					return true;

				case ESCP2Operator.RasterColor: // ESC (R
					if (data == null || data.Length < 7)
					{
						this.AddMessage(true, JobParseErrorCode.ProtocolError, "Broken [Ec](R command! Not enough PARAMS!", position);
						return false;
					}
					int CMD = data[1];
					var M = data[3] + (data[4] << 8);
					var N = data[5] + (data[6] << 8);
					// M and N are little-endian words. Example: M = 2 and N = 1440 give 2880
					// bytes, either raw or as the RLE-decoded length.
					var S = N * M;
					switch (CMD)
					{
						case 0x00: // raw data
							stream.Seek(S, SeekOrigin.Current);
							break;
						case 0x01: // RLE Data
							this.RLESkip(stream, S, position);
							break;
						default:
							this.AddMessage(true, JobParseErrorCode.NotSupportedError, "Unsupported raster compression mode '" + CMD + "' !", position);
							return false;
					}
					return true;

				case ESCP2Operator.RemoteEnter:
					this.AddMessage(true, JobParseErrorCode.ProtocolError, "ESC/P-R spool format is not supported", position);
					return false;
			}

			return true;
		}

		protected bool ProcessESCPage(BufferedBinaryStream stream, long position)
		{
			long cmd = 0;
			// The stack is reused across commands; Reset clears it without freeing its buffers.
			m_escPageStack.Reset();
			int data = stream.ReadByte();
			while (data != -1)
			{
				// Digits, '.' and '-' build the current parameter, and ';' closes it. Example:
				// "10;20ab" yields values 10 and 20 and command bytes 'a','b' = 0x6162.
				if ((data >= '0' && data <= '9') || data == '.' || data == '-')
				{
					// number (literal or arg)
					m_escPageStack.AddChar((char)data);
					data = stream.ReadByte();
				}
				else if (data == ';')
				{
					m_escPageStack.Next();
					data = stream.ReadByte();
				}
				else
				{
					// end of param, this should be the command
					m_escPageStack.Next();
					while (data >= 'a' && data <= 'z' || data == '{')
					{
						// command
						cmd = (cmd << 8) + data;
						data = stream.ReadByte();
					}
					if (data != -1)
					{
						if (Char.IsUpper((char)data) || stream.CheckMagic('\u001D'))
						{
							// cmd is expended with an upper char (or 1D)
							cmd = (cmd << 8) + data;
						}
					}

					return this.CommandESCPage((ESCPageOperator)(cmd == 0 ? 0L : cmd), m_escPageStack, stream);
				}
			}
			// End of stream inside the parameters returns without calling CommandESCPage.
			return true;
		}

		protected virtual bool CommandESCPage(ESCPageOperator command, DoubleStack values, BufferedBinaryStream stream)
		{
			// Stream Operate ? //
			if (IsESCPageStreamOperator(command))
			{
				var length = values.GetInt(0);
				// Operators whose second-lowest byte is '{' carry their payload length in the
				// first value, and that many bytes are skipped.
				if (length > 0) stream.Seek(length, SeekOrigin.Current);
			}
			else if (command == ESCPageOperator.ECe) // End of Cache, skip it
			{
				// if we don't find the trailer within the next 64KB, we will scan for the next 1MB. If it can't be found there, we give up
				stream.EnsureRemaining(65536, false);
				int index = stream.SpecialFindEpsonEce(65536);
				if (index < 0)
				{ // we didn't find the end marker !
					long pos = stream.Position;
					// Probe windows are 1.5 steps wide, so each window overlaps the next. Example:
					// a BufferSize of 64KB gives 32KB steps and 48KB windows, so a trailer lying
					// across a step boundary is still found.
					int maxStepSize = stream.BufferSize/2;
					int itrStepSize = maxStepSize + maxStepSize/2;
					long probePosition = pos;
					while (stream.Position - pos < 1048576L)
					{
						stream.Seek(probePosition, SeekOrigin.Begin);
						// Stops when the seek cannot reach the probe position, i.e. past the data.
						if (stream.IsEof || stream.Position != probePosition) break;
						stream.EnsureRemaining(itrStepSize, false);
						index = stream.SpecialFindEpsonEce(itrStepSize);
						if (index >= 0) break;
						probePosition += maxStepSize;
					}
					if (index >= 0)
					{
						// Moves just past the byte at the index returned by the search.
						stream.Seek(probePosition + index + 1,SeekOrigin.Begin);
					}
					else
					{
						stream.Seek(pos, SeekOrigin.Begin);
						if (Sioux.IsDebug)  Sioux.Warning("[GS]ecE at 0x" + stream.Position.ToString("X") + ": trailer F0 1D not found after scanning next 1MB ! The parser will not be able to continue");
						// The position is restored before throwing. ProcessESCPage has no catch,
						// so this escapes Run and Exec.
						throw new InvalidOperationException("ESC-Page parsing error: [Gs]ecE segment too big!");
					}
				}
				else
				{
					stream.Seek(index + 1, SeekOrigin.Current);
				}
			}

			return true;
		}

		protected bool ProcessEJL(BufferedBinaryStream stream, long position)
		{
			// Reads consecutive '@' lines and returns to Run at the first line not starting with
			// '@'. Empty lines are not passed on.
			while (!stream.IsEof && stream.PeekByte() == '@')
			{
				var line = stream.ReadLine();
				if (!String.IsNullOrEmpty(line))
				{
					if (!this.CommandEJL(line, stream)) return false;
				}
			}
			return true;
		}

		protected virtual bool CommandEJL(string command, BufferedBinaryStream stream)
		{
			return true;
		}

		/// <summary>
		/// Code = (BC &amp; 0xFF) &lt;&lt; 8 | X. Example: X = 0x52 and BC = 8 give 0x0852.
		/// One-byte operators keep BC = 0, so the code equals X.
		/// </summary>
		public static ESCP2Operator GetESCP2OperatorCode(int X, int BC)
		{
			//note : X is supposed to be positive
			return (ESCP2Operator)(((BC & 0xFF) << 8) + (X & 0xFF));
		}

		public bool RLESkip(Stream stream, long size, long position)
		{
			int count = 0;
			while (count < size)
			{
				int c = stream.ReadByte();
				if (c == -1) // ASSERT
				{
					AddMessage(true, JobParseErrorCode.IOError, "Reached EOF while skipping RLE data starting at 0x" + position.ToString("X") + " !", stream.Position);
					return false;
				}

				// A count byte of 0x80 or less is followed by c + 1 literal bytes. A larger count
				// is followed by one byte repeated 0x101 - c times, e.g. 0xFF gives 2 and 0x81
				// gives 128.
				if (c <= 0x80)
				{
					stream.Seek(c + 1, SeekOrigin.Current);
					count += c + 1;
				}
				else
				{
					if (stream.ReadByte() == -1) // ASSERT
					{
						AddMessage(true, JobParseErrorCode.IOError, "Reached EOF while skipping RLE data starting at 0x" + position.ToString("X") + " !", stream.Position);
						return false;
					}
					count += 0x101 - c;
				}
			}
			return true;
		}

		/// <summary>Decode a RLE stream</summary>
		public byte[] RLEDecode(BufferedBinaryStream stream, long size, long position)
		{
			var output = new byte[size];
			int count = 0;
			while (count < size)
			{
				int c = stream.ReadByte();
				if (c == -1) // ASSERT
				{
					AddMessage(true, JobParseErrorCode.IOError, "Reached EOF while decoding RLE Tiff image starting at 0x" + position.ToString("X") + " !", stream.Position);
					return null;
				}

				if (c <= 0x80)
				{
					int read = stream.Read(output, count, c + 1);
					if (read < c + 1) // ASSERT
					{
						AddMessage(true, JobParseErrorCode.IOError, "Reached EOF while decoding RLE Tiff image starting at 0x" + position.ToString("X") + " !", stream.Position);
						return null;
					}
					count += c + 1;
				}
				else
				{
					int b = stream.ReadByte();
					if (b == -1) // ASSERT
					{
						AddMessage(true, JobParseErrorCode.IOError, "Reached EOF while decoding RLE Tiff image starting at 0x" + position.ToString("X") + " !", stream.Position);
						return null;
					}
					c = 0x101 - c;
					var value = (byte)b;
					while (c-- > 0) output[count++] = value;
				}
			}
			return output;
		}

		#region Protected Methods...

		protected static bool IsESCPageStreamOperator(ESCPageOperator oper)
		{
			return (oper & (ESCPageOperator)0xFF00) == (ESCPageOperator)0x7b00;
		}

		protected static bool Is_InPage_ESCPageOperator(ESCPageOperator oper)
		{
			switch (oper)
			{
				case ESCPageOperator.ColorDataBlock:
				case ESCPageOperator.DataBlock:
				case ESCPageOperator.Raster:
				case ESCPageOperator.ColorRaster:
				case ESCPageOperator.ColorRasterPages03:
				case ESCPageOperator.CUi:
				case ESCPageOperator.SCRi:
				case ESCPageOperator.X:
				case ESCPageOperator.H:
				case ESCPageOperator.Offset:
				case ESCPageOperator.ECe:
				case ESCPageOperator.MovePoint:
				case ESCPageOperator.LineTo:
				case ESCPageOperator.CurveTo:
				case ESCPageOperator.ClosePath:
				case ESCPageOperator.DoRectangle:
				case ESCPageOperator.Rectangle:
				case ESCPageOperator.BeginPath:
				case ESCPageOperator.EndPath:
				case ESCPageOperator.ClippingAdd:
				case ESCPageOperator.DrawPath:
				case ESCPageOperator.PolygonDraw:
					return true;
			}
			return false;
		}

		#endregion

		#region class DoubleStack

		/// <summary>
		/// Parameter list for one command. All entries share one char buffer, and each entry keeps
		/// an offset and a length into it. Count covers only entries closed by Next.
		/// </summary>
		protected class DoubleStack
		{
			private const int DEFAULT_SIZE = 2048;
			private const int DEFAULT_COUNT = 256;

			private char[] m_buffer = new char[DEFAULT_SIZE];
			private int[] m_offsets = new int[DEFAULT_COUNT];
			private int[] m_sizes = new int[DEFAULT_COUNT];
			private int m_pos = 0;
			private int m_count = 0;

			#region Public Methods...

			public void Reset()
			{
				// Only entry 0 needs clearing, because Next zeroes each new entry.
				m_offsets[0] = m_sizes[0] = m_pos = m_count = 0;
			}

			public void AddChar(char c)
			{
				if (m_pos >= m_buffer.Length) GrowBuffer();
				m_buffer[m_pos++] = c;
				++m_sizes[m_count];
			}

			public void Next()
			{
				m_count++;
				if (m_count >= m_offsets.Length) GrowPositions();
				m_offsets[m_count] = m_pos;
				m_sizes[m_count] = 0;
			}

			#endregion

			#region Public Properties...

			public int Count
			{
				get { return m_count; }
			}

			public double this[int index]
			{
				get
				{
					// Indexes outside the closed entries, including the one still open, read as 0.
					if (index < 0 || index >= m_count) return 0;
					return new string(m_buffer, m_offsets[index], m_sizes[index]).ToDouble(0, CultureInfo.InvariantCulture);
				}
			}

			public int GetInt(int index)
			{
				if (index < 0 || index >= m_count) return 0;
				return new string(m_buffer, m_offsets[index], m_sizes[index]).ToInt32(0);
			}

			#endregion

			#region Private Methods...

			private void GrowBuffer()
			{
				var tmp = new char[m_buffer.Length * 2];
				Array.Copy(m_buffer, tmp, m_buffer.Length);
				m_buffer = tmp;
			}

			private void GrowPositions()
			{
				var tmp = new int[m_offsets.Length * 2];
				Array.Copy(m_offsets, tmp, m_offsets.Length);
				m_offsets = tmp;
				tmp = new int[m_sizes.Length * 2];
				Array.Copy(m_sizes, tmp, m_sizes.Length);
				m_sizes = tmp;
			}

			#endregion
		}
		#endregion
	}
}
