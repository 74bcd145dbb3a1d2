namespace Renvolia.FinishingEdition.SpoolEdition
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.ExpertSystem;
	using Renvolia.FinishingEdition.SpoolEdition.ExpertSystemTypes;
	using Renvolia.HAL.FileAccess;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;
	using NodaTime;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.PDL.HP.PJL;
	using Renvolia.FinishingEdition.SpoolEdition.FileAccess;
	using Renvolia.IO;

	public class SpoolEditionRule : ExpertSystemRule
	{
		/// <summary>
		/// Any of NUL, ESC, LF or CR ends a line. Searches for them stop MaxLineSize bytes past the
		/// line start.
		/// </summary>
		public static readonly byte[] EolChars = { 0x00, 0x1b, 0x0A, 0x0D };
		public static readonly int MaxLineSize = 2048;//PJL commands and PCLXL strings usually fit in one line

		public Func<JsonObject, NoWriteEditableFile, DetectedValue> Execution;

		/// <summary>
		/// Only a SpoolEditionRunner with a SpoolFile set can run the rule. Any other runner
		/// throws.
		/// </summary>
		public override Task<DetectedValue> Action(JsonObject param, ExpertSystemRunner runner, CancellationToken ct)
		{
			var spoolRunner = runner as SpoolEditionRunner;
			if (spoolRunner != null)
			{
				if (spoolRunner.SpoolFile == null)
					ThrowHelper.ThrowInvalidOperationException("SpoolFile is null for instance[" + runner.Id + "]");
				return Task.FromResult(this.Execution(param, spoolRunner.SpoolFile));
			}
			throw ThrowHelper.InvalidOperationException("Invalid runner type");
		}



		public static SpoolEditionParams EditTokenOnLine(NoWriteEditableFile spool, long lineBegining, int tokenPos, string newValue, Encoding encoding = null)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNull(spool, nameof(spool));
			Contract.Positive(lineBegining, nameof(lineBegining));
			////////////
			//process //
			////////////
			encoding = encoding ?? Encoding.ASCII;
			string fullLine;

			var tokens = ReadAndTokenisePJLLine(spool, lineBegining, out fullLine, encoding);

			// A negative index counts from the end, so with 4 tokens -1 becomes 3. The index
			// refers to tokens after the "@PJL " prefix.
			if (tokenPos < 0)
				tokenPos = tokens.Length + tokenPos;

			return GenerateEditionParam(fullLine, tokens, tokenPos, newValue, lineBegining, encoding);
		}

		public static SpoolEditionParams EditXcptValueOnLine(NoWriteEditableFile spool, long lineBegining, string newValue, Encoding encoding = null)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNull(spool, nameof(spool));
			Contract.Positive(lineBegining, nameof(lineBegining));
			////////////
			//process //
			////////////
			encoding = encoding ?? Encoding.ASCII;
			//find the first eol/eof occurence
			long endLine = spool.Length;
			foreach (var eolChar in EolChars)
			{
				long eol = spool.Search(eolChar, lineBegining, lineBegining + MaxLineSize);
				// Keeps the nearest terminator of the four. A hit at or below zero is ignored, and
				// with no hit the line runs to the end of the file.
				if (eol > 0 && eol < endLine)
					endLine = eol;
			}
			//read and tokenize the line
			int maxReadableLength = (int)(endLine - lineBegining);
			string fullLine;
			spool.ReadString(lineBegining, maxReadableLength, encoding, out fullLine);

			if (fullLine.Length <= 0)
				return null;
			// The value is the text between the first '>' and the next '<'. For "<X>abc</X>" the
			// range is 3..6, covering "abc". There is no edit when '>' is missing or at column 0,
			// when no '<' follows, or when the value is empty.
			var valueStart = fullLine.IndexOf('>') + 1;
			if (valueStart <= 1)
				return null;
			var valueEnd = fullLine.IndexOf('<', valueStart);
			if (valueEnd <= 0)
				return null;
			if (valueStart >= valueEnd)
				return null;
			return new SpoolEditionParams
			{
				Begin = lineBegining + valueStart,
				End = lineBegining + valueEnd,
				Edition = newValue != null ? encoding.GetBytes(newValue) : null
			};
		}

		/// <summary>
		/// The range covers the whole line including its terminator bytes, so End is one past the
		/// last removed byte.
		/// </summary>
		public static SpoolEditionParams GenerateDeleteLine(NoWriteEditableFile spool, long beginLine)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNull(spool, nameof(spool));
			Contract.Positive(beginLine, nameof(beginLine));
			////////////
			//process //
			////////////
			var endLinePositions = EolChars.Select((eolChar) => spool.Search(eolChar, beginLine, beginLine + MaxLineSize))
										   .Where(idx => idx > 0)
										   .OrderBy(idx => idx).ToList();
			// Throws when no terminator lies within MaxLineSize bytes.
			if (endLinePositions.Count == 0)
				throw new InvalidOperationException($"could not find end of line after offset {beginLine}...");
			//maybe the eol char is a ordinary data
			//<DOXDATA>\0012141\001</DOXDATA>
			//which would induce a false positive, in this case, we look for the last EOL of the line
			long endLine = -1;
			// The sorted hits hold at most one per terminator character. The first hit not
			// directly followed by another is the end. Hits at 30 and 90 give 30. CR at 120 and LF
			// at 121 are contiguous, so the last hit, 121, is used and End = 122 removes both.
			for (int i = 0; i < endLinePositions.Count - 1; i++)
			{
				var currentPos = endLinePositions[i];
				var nextPos = endLinePositions[i + 1];

				if (nextPos != currentPos + 1 && endLine == -1)
					//the next eol char is not contigu, we've found the end of line!
					endLine = currentPos;
			}
			if (endLine == -1)
				endLine = endLinePositions[endLinePositions.Count - 1];

			return new SpoolEditionParams
			{
				Begin = beginLine,
				End = endLine + 1//+1: we suppress the eol chars 
			};
		}

		/// <summary>
		/// Begin == End makes this a pure insertion before beginLineToInsert.
		/// </summary>
		public static SpoolEditionParams GenerateAddLine(NoWriteEditableFile spool, long beginLineToInsert, string lineToAdd, Encoding encoding = null)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNull(spool, nameof(spool));
			Contract.Positive(beginLineToInsert, nameof(beginLineToInsert));
			Contract.NotNullOrEmpty(lineToAdd, nameof(lineToAdd));
			////////////
			//process //
			////////////
			encoding = encoding ?? Encoding.ASCII;
			//make sure the line is ended correctly
			if (!lineToAdd.EndsWith(Environment.NewLine, StringComparison.Ordinal))
				lineToAdd += Environment.NewLine;

			return new SpoolEditionParams
			{
				Begin = beginLineToInsert,
				End = beginLineToInsert,
				Edition = encoding.GetBytes(lineToAdd)
			};
		}

		/// <summary>
		/// Finds the line end the same way as GenerateDeleteLine. The old terminator is replaced
		/// together with the line.
		/// </summary>
		public static SpoolEditionParams GenerateReplaceLine(NoWriteEditableFile spool, long beginLineToReplace, string lineToReplace, Encoding encoding = null)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNull(spool, nameof(spool));
			Contract.Positive(beginLineToReplace, nameof(beginLineToReplace));
			Contract.NotNullOrEmpty(lineToReplace, nameof(lineToReplace));
			////////////
			//process //
			////////////
			encoding = encoding ?? Encoding.ASCII;
			//make sure the line is ended correctly
			if (!lineToReplace.EndsWith(Environment.NewLine, StringComparison.Ordinal))
				lineToReplace += Environment.NewLine;
			var endLinePositions = EolChars.Select((eolChar) => spool.Search(eolChar, beginLineToReplace, beginLineToReplace + MaxLineSize))
										   .Where(idx => idx > 0)
										   .OrderBy(idx => idx).ToList();
			if (endLinePositions.Count == 0)
				throw new InvalidOperationException($"could not find end of line after offset {beginLineToReplace}...");
			//maybe the eol char is a ordinary data
			//<DOXDATA>\0012141\001</DOXDATA>
			//which would induce a false positive, in this case, we look for the last EOL of the line
			long endLine = -1;
			for (int i = 0; i < endLinePositions.Count - 1; i++)
			{
				var currentPos = endLinePositions[i];
				var nextPos = endLinePositions[i + 1];

				if (nextPos != currentPos + 1 && endLine == -1)
					//the next eol char is not contigu, we've found the end of line!
					endLine = currentPos;
			}
			if (endLine == -1)
				endLine = endLinePositions[endLinePositions.Count - 1];

			return new SpoolEditionParams
			{
				Begin = beginLineToReplace,
				End = endLine + 1,//+1: we suppress the eol chars 
				Edition = encoding.GetBytes(lineToReplace),
			};
		}

		public static SpoolEditionParams GenerateEditionParam(string fullLine, string[] tokens, int tokenPos, string newTokenValue, long lineOffset, Encoding encoding = null)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNullOrEmpty(fullLine, nameof(fullLine));
			Contract.NotNull(tokens, nameof(tokens));
			Contract.Positive(tokenPos, nameof(tokenPos));
			Contract.Positive(lineOffset, nameof(lineOffset));
			////////////
			//process //
			////////////
			var oldTokenValue = tokens[tokenPos];

			// An unchanged token yields no edit.
			if (oldTokenValue == newTokenValue)
				return null;
			//the (first) position of the token is not the right one if this token has
			//already been used before in this line. ex:
			//@PJL SET PAPER="PAPER"
			//try to find the first occurence of this string
			//		@PJL SET PAPER
			//		"PAPER"

			//1:count how many times the element has been seen
			int repetitions = 0;
			// The same text may occur inside earlier tokens. Counting those finds which occurrence
			// in fullLine is this token. Each earlier token containing the text, including an
			// identical token, is counted.
			for (int i = 0; i < tokenPos; i++)
			{
				//inclusion of the element
				if (tokens[i].IndexOf(oldTokenValue, StringComparison.Ordinal) >= 0)
					repetitions++;
			}
			int idx = 0;
			for (int i = 0; i <= repetitions; i++)
			{
				// Each search starts one token length past the previous position. The first starts
				// at oldTokenValue.Length, so a match at the very start of the line is never
				// taken.
				idx = fullLine.IndexOf(oldTokenValue, idx + oldTokenValue.Length, StringComparison.Ordinal);
			}

			encoding = encoding ?? Encoding.ASCII;

			// Encoding the prefix gives a byte offset, not a char offset, so multi-byte characters
			// before the token shift the range correctly.
			var byteLength = encoding.GetBytes(fullLine.Substring(0, idx)).Length;
			var elmtBegin = lineOffset + byteLength;

			return new SpoolEditionParams
			{
				Begin = elmtBegin,
				End = elmtBegin + encoding.GetBytes(oldTokenValue).Length,
				Edition = newTokenValue != null ? encoding.GetBytes(newTokenValue) : null
			};
		}

		public static string[] ReadAndTokenisePJLLine(NoWriteEditableFile spool, long lineBegining, out string fullLine, Encoding encoding = null)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNull(spool, nameof(spool));
			Contract.Positive(lineBegining, nameof(lineBegining));
			////////////
			//process //
			////////////
			//find the first eol/eof occurence
			long endLine = spool.Length;
			foreach (var eolChar in EolChars)
			{
				long eol = spool.Search(eolChar, lineBegining, lineBegining + MaxLineSize);
				if (eol > 0 && eol < endLine)
					endLine = eol;
			}
			//read and tokenize the line
			int maxReadableLength = (int)(endLine - lineBegining);

			if (encoding == null)
				encoding = Encoding.ASCII;

			spool.ReadString(lineBegining, maxReadableLength, encoding, out fullLine);
			//trim "@PJL "
			return PJLParser.Tokenize(fullLine.Substring(5));
		}

		/// <summary>
		/// Reads from beginStackOffset until endStackOffset or the first tag that is neither a
		/// value nor an attribute. Each value pairs with the attribute tag that follows it, in file
		/// order. A value not followed by an attribute is overwritten by the next value.
		/// </summary>
		public static List<KeyValuePair<PCLXLAttribute, PCLXLValue>> ParseStack(NoWriteEditableFile spool, long beginStackOffset, long endStackOffset, out bool error)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNull(spool, nameof(spool));
			////////////
			//process //
			////////////
			using (var nweStream = new NWEFReadOnlyStream(spool, setBeginOnFirstCall: false))
			{
				using (var binaryReader = new BufferedBinaryStream(nweStream))
				{
					binaryReader.Seek(beginStackOffset, System.IO.SeekOrigin.Begin);
					int cmd;
					int parsingError = 0;
					PCLXLValue value = null;
					List<KeyValuePair<PCLXLAttribute, PCLXLValue>> stack = new List<KeyValuePair<PCLXLAttribute, PCLXLValue>>();
					error = false;
					while (binaryReader.Position < endStackOffset)
					{//parse the stack
						cmd = binaryReader.ReadByte();
						var type = PCLXLParser.HP_tagValueMap[cmd];
						//if the byte is not a command or a attribute value
						if (type != PCLXLParser.EventType.Value && type != PCLXLParser.EventType.Attribute)
							//the end of the device setting stack has been found
							break;
						switch (type)
						{
							case PCLXLParser.EventType.Value:
								value = new PCLXLValue();
								value.ReadValue(cmd, binaryReader);
								value.Unpack();
								break;
							case PCLXLParser.EventType.Attribute:
								// An attribute tag with no pending value, or with attribute id 1,
								// is skipped and sets error.
								if (value == null)
								{
									error = true;
									parsingError++;
								}
								else
								{
									// The attribute id is the single byte after the attribute tag.
									int attribu = binaryReader.ReadByte();
									if (attribu == 1)
									{
										error = true;
										parsingError++;
									}
									else
									{
										stack.Add(KeyValuePair.Create<PCLXLAttribute, PCLXLValue>((PCLXLAttribute)(byte)attribu, value));
										// Cleared so one value never attaches to two attributes.
										value = null;
									}
								}
								break;
						}
					}
					return stack;
				}
			}
		}

		/// <summary>
		/// Keeps the stack order, drops attributes in toRemove (none when it is null) and appends
		/// toAdd raw. With kept attributes of 5 and 3 bytes and a 4-byte toAdd, the buffer is 12
		/// bytes and toAdd starts at 8.
		/// </summary>
		public static byte[] SerializeModifiedStack(List<KeyValuePair<PCLXLAttribute, PCLXLValue>> stack, HashSet<PCLXLAttribute> toRemove, byte[] toAdd)
		{
			//////////////////////
			//contextual checks //
			//////////////////////
			Contract.NotNull(stack, nameof(stack));
			////////////
			//process //
			////////////

			int size = 0;

			List<KeyValuePair<PCLXLAttribute, PCLXLValue>> validatedAttributes = new List<KeyValuePair<PCLXLAttribute, PCLXLValue>>(stack.Count);
			foreach (var kvp in stack)
			{
				//ignore attributes to remove
				if (toRemove == null ||
						!toRemove.Contains(kvp.Key))
				{
					validatedAttributes.Add(kvp);
					size += kvp.Value.GetSerializedLength();
				}
			}
			if (toAdd != null)
				//being careful if we want to add something
				size += toAdd.Length;
			byte[] result = new byte[size];
			// The result of each GetBytes call is used as the offset for the next write.
			var actualSize = validatedAttributes.Aggregate(0, (int current, KeyValuePair<PCLXLAttribute, PCLXLValue> elmt) => { return elmt.Value.GetBytes(elmt.Key, result, current); });
			if (toAdd != null)
			{
				Array.Copy(toAdd, 0, result, actualSize, toAdd.Length);
			}
			return result;
		}
	}
}
