/*
 * Parses binary IPP request and response messages into IppFrame objects, and can resume when the
 * input arrives in pieces. The static ParseRequest, ParseResponse and ParseFrame entry points
 * create one reader per frame and feed it a span, a sequence or repeated PipeReader reads.
 * ReadFrame does the work as a goto-driven state machine over the 8-byte header, the
 * delimiter-tagged attribute groups and nested collections. Between calls, the group state, the
 * collection stack and the last attribute and member names live in instance fields. The byte
 * position restarts at the first entry not fully parsed, so the caller must present those
 * unconsumed bytes again together with any new data. Parsing stops right after the
 * end-of-attributes tag, so any bytes that follow stay unconsumed.
 */
#undef DUMP_IN_DEBUG

namespace Renvolia.Printing.Ipp
{
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Diagnostics.Contracts;
	using System;
	using System.Buffers;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.IO.Pipelines;
	using System.Globalization;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>IPP frame reader and parser</summary>
	/// <remarks>
	/// Capable of handling incomplete buffers
	/// </remarks>
	public sealed class IppFrameReader
	{

		/// <summary>
		/// Outcome of one ReadFrame call. Incomplete is not an error by itself: the PipeReader path
		/// reads again, while the whole-buffer entry points treat it as a failure.
		/// </summary>
		public enum ParseResult
		{
			/// <summary>The data in the buffer does not contain the complete message, more data is needed</summary>
			Incomplete = 0,
			/// <summary>The IPP frame was fully parsed</summary>
			Complete = 1,
			/// <summary>The data format seems corrupted</summary>
			Invalid = 2,
		};

		/// <summary>
		/// Because of the Conditional attribute, calls to this method are removed at compile time
		/// unless FULL_DEBUG is defined.
		/// </summary>
		[Conditional("FULL_DEBUG")]
		private static void DebugDump(string message)
		{
		}

		/// <summary>
		/// Tells ReadFrame where to resume on the next call. Initial means the header has not been
		/// read, HeaderComplete means a delimiter tag is expected next, InsideAttributes means
		/// entries of a top-level group are being read, and InsideCollection means members of a
		/// nested collection are being read.
		/// </summary>
		private enum State
		{
			Initial,
			HeaderComplete,
			InsideAttributes,
			InsideCollection,
			Complete,
		}

		/// <summary>
		/// The reader fills the given frame in place. It holds per-frame state, so one instance
		/// parses exactly one frame.
		/// </summary>
		public IppFrameReader(IppFrame frame)
		{
			this.Frame = frame;
		}

		/// <summary>
		/// Target of the parse. Header fields and attribute groups are written to it as soon as
		/// they are read, so an incomplete parse leaves it partly filled.
		/// </summary>
		public IppFrame Frame;
		/// <summary>
		/// Persists across ReadFrame calls so that a later call can skip the parts that are already
		/// done.
		/// </summary>
		private State CurrentState = State.Initial;
		/// <summary>
		/// Saved outer collections, created lazily on the first nested collection. When it empties,
		/// parsing returns to the top-level group.
		/// </summary>
		private Stack<Context> Stack;
		/// <summary>
		/// The collection that new values go into, and its name. It is either a top-level group or
		/// the innermost open nested collection.
		/// </summary>
		private Context Current;
		/// <summary>
		/// Name of the last collection member. A member entry with an empty name reuses it.
		/// </summary>
		private string LastMemberName;
		/// <summary>
		/// Name of the last top-level attribute. A collection value with an empty name is filed
		/// under it.
		/// </summary>
		private string LastAttributeName;
		/// <summary>
		/// The value stored under LastAttributeName, which may be an IppArray. An empty-named
		/// additional value is appended to it.
		/// </summary>
		private IppValue LastAttributeValue;
		/// <summary>
		/// True only while the operation-attributes group is open. InsertValue checks it to locate
		/// the charset and language attributes.
		/// </summary>
		private bool CapturingOperationAttributes;
		/// <summary>
		/// First attributes-charset value seen in the operation group. A non-null value means later
		/// duplicates are not recorded.
		/// </summary>
		private IppValue AttributesCharset;
		private IppValue AttributesNaturalLanguage;

		/// <summary>
		/// Because this is a struct, pushing Current onto Stack stores a copy. Later writes to
		/// Current's fields therefore leave the saved outer level unchanged.
		/// </summary>
		private struct Context
		{
			public IppCollection Members;
			public string Name;
		}

		/// <summary>
		/// PipeReader.Create wraps the stream, and the pipe overload below does the incremental
		/// parsing.
		/// </summary>
		public static ValueTask<IppRequestFrame> ParseRequest(Stream source, CancellationToken ct)
		{
			return ParseRequest(PipeReader.Create(source), ct);
		}

		/// <summary>
		/// Reads from the pipe until one full request frame is parsed. Bytes after the frame, such
		/// as document data, remain in the reader.
		/// </summary>
		public static async ValueTask<IppRequestFrame> ParseRequest(PipeReader reader, CancellationToken ct)
		{
			var request = new IppRequestFrame();

			await ParseFrame(reader, request, ct);

			return request;
		}

		/// <summary>
		/// Expects the whole frame in data. An incomplete or malformed frame throws a
		/// FormatException through Parse.
		/// </summary>
		public static IppRequestFrame ParseRequest(ReadOnlySequence<byte> data)
		{
			var request = new IppRequestFrame();
			Parse(data, request);
			return request;
		}

		/// <summary>
		/// Same as the sequence overload, after wrapping the memory in a single-segment sequence.
		/// </summary>
		public static IppRequestFrame ParseRequest(ReadOnlyMemory<byte> data)
		{
			var request = new IppRequestFrame();
			Parse(new ReadOnlySequence<byte>(data), request);
			return request;
		}

		/// <summary>
		/// Response counterpart of the stream request parser. The frame's second header field holds
		/// the status code instead of the operation code.
		/// </summary>
		public static ValueTask<IppResponseFrame> ParseResponse(Stream source, CancellationToken ct)
		{
			return ParseResponse(PipeReader.Create(source), ct);
		}

		public static async ValueTask<IppResponseFrame> ParseResponse(PipeReader reader, CancellationToken ct)
		{
			var response = new IppResponseFrame();

			await ParseFrame(reader, response, ct);

			return response;
		}

		public static IppResponseFrame ParseResponse(ReadOnlySequence<byte> data)
		{
			var response = new IppResponseFrame();
			Parse(data, response);
			return response;
		}

		public static IppResponseFrame ParseResponse(ReadOnlyMemory<byte> data)
		{
			var response = new IppResponseFrame();
			Parse(new ReadOnlySequence<byte>(data), response);
			return response;
		}

		/// <summary>
		/// Runs a single ReadFrame pass over the whole input. Since no further data can arrive,
		/// Incomplete is reported as a malformed frame, just like Invalid.
		/// </summary>
		private static void Parse(ReadOnlySequence<byte> data, IppFrame frame)
		{
			var parser = new IppFrameReader(frame);
			// The consumed and examined positions are ignored, because nothing is read again
			// afterwards.
			var (result, error) = parser.ReadFrame(data, out var consumedPosition, out var examinedPosition);
			switch (result)
			{
				case ParseResult.Complete: return;
				case ParseResult.Incomplete: throw new FormatException($"IPP frame is incomplete.");
				case ParseResult.Invalid: throw new FormatException($"IPP frame is invalid: {error}");
				default: throw new InvalidOperationException($"Unexpected result while parsing IPP frame: {error}");
			}

		}

		/// <summary>
		/// Parses a frame at the start of data and returns the bytes after it. For example, with a
		/// 120-byte slice whose frame ends at index 80, it returns the last 40 bytes. If the frame
		/// ends exactly at the end, it returns Slice.Nil.
		/// </summary>
		public static Slice ParseFrame(Slice data, IppFrame frame, CancellationToken ct)
		{
			var parser = new IppFrameReader(frame);
			var (result, error) = parser.ReadFrame(data.Span, out int consumedIndex, out int examinedIndex);
			if (result != ParseResult.Complete)
			{
				throw new FormatException($"Invalid IPP frame: {error}");
			}

			// return whatever follows the frame (document data, ...)
			return consumedIndex >= data.Count ? Slice.Nil : data.Substring(consumedIndex);
		}

		/// <summary>
		/// Calls ReadFrame on the buffered bytes after each read, keeping the same parser instance
		/// so that its state carries over between reads.
		/// </summary>
		public static async ValueTask ParseFrame(PipeReader reader, IppFrame frame, CancellationToken ct)
		{
			var parser = new IppFrameReader(frame);

			while (true)
			{
				var read = await reader.ReadAsync(ct);
				var buffer = read.Buffer;
				// These defaults stay in effect when the buffer is empty or ReadFrame throws, so
				// AdvanceTo in the finally block then consumes nothing.
				var consumed = buffer.Start;
				var examined = buffer.Start;
				try
				{
					if (!buffer.IsEmpty)
					{
						// Each pass re-parses from the last consumed position. An entry cut off at
						// the end of the buffer is read again in full next time.
						var (result, error) = parser.ReadFrame(read.Buffer, out consumed, out examined);
						if (result == ParseResult.Complete)
						{
							break;
						}
						if (result == ParseResult.Invalid)
						{
							throw new FormatException($"Invalid IPP frame: {error}");
						}
					}

					// Reaching this point with the writer finished means the data ended before
					// EndOfAttributes.
					if (read.IsCompleted)
					{
						throw new IOException("The reader completed without returning a frame.");
					}
				}
				finally
				{
					// Runs on every path, including break and throw, so each ReadAsync is paired
					// with an AdvanceTo. Setting examined to the buffer end makes the next
					// ReadAsync wait for more bytes rather than return the same data.
					reader.AdvanceTo(consumed, examined);
				}
			}
		}

		private static ReadOnlySpan<byte> ToSpan(in ReadOnlySequence<byte> buffer)
		{
			// A multi-segment sequence is copied into a new array so that the span parser can work
			// on contiguous bytes.
			return buffer.IsSingleSegment ? buffer.First.Span : buffer.ToArray();
		}

		/// <summary>
		/// IPP header: a 2-byte version, a 2-byte operation or status code and a 4-byte request id,
		/// 8 bytes in total.
		/// </summary>
		private const int HeaderLength = sizeof(ushort) + sizeof(ushort) + sizeof(uint);

		/// <summary>
		/// The span parser returns integer offsets. GetPosition maps them back into the original
		/// sequence, which is valid because the copied array keeps the same byte order and length.
		/// </summary>
		public (ParseResult Result, string Error) ReadFrame(ReadOnlySequence<byte> buffer, out SequencePosition consumed, out SequencePosition examined)
		{
			var result = ReadFrame(ToSpan(buffer), out int consumedIndex, out int examinedIndex);
			consumed = buffer.GetPosition(consumedIndex);
			examined = buffer.GetPosition(examinedIndex);
			return result;
		}

		/// <summary>
		/// One pass over buffer starting from the saved state. consumed is the offset up to which
		/// bytes are fully applied to the frame, and examined is how far the bytes were looked at.
		/// </summary>
		public (ParseResult Result, string Error) ReadFrame(ReadOnlySpan<byte> buffer, out int consumed, out int examined)
		{
			var reader = new SpanReader(buffer);
			var parseResult = ParseResult.Incomplete;
			string parseError = "More data required";
			int position = 0;

			// Resumes at the saved stage. Initial and any other state fall to default, which reads
			// the header.
			switch (CurrentState)
			{
				case State.HeaderComplete:
					break;

				case State.InsideAttributes:
					goto SkipHeader;

				case State.InsideCollection:
					goto SkipTopLevel;

				default:
					// An 8-byte header is read only when all of it is present, so a 5-byte buffer
					// returns Incomplete with consumed 0.
					if (buffer.Length < HeaderLength)
					{
						goto MoreData;
					}

					// All three header values are big-endian.
					Frame.Version = (IppVersion)reader.ReadUInt16BE();
					Frame.OperationOrStatusCode = reader.ReadUInt16BE();
					Frame.RequestId = reader.ReadUInt32BE();
					break;
			}

			// Expects a delimiter tag that opens the next group or ends the attributes.
			NewLevel:
			CurrentState = State.HeaderComplete;

			// Saving the position here, just after the header or the last group, lets the next
			// call restart at the delimiter.
			if (reader.Remaining == 0)
			{
				position = reader.Position;
				goto MoreData;
			}
			var tag = (IppTag)reader.ReadByte();
			// Cleared for every new group, so only the operation-attributes group captures charset
			// and language.
			CapturingOperationAttributes = false;

			switch (tag)
			{
				// Each group gets a fresh collection and fresh last-name tracking, so an
				// empty-named value at the start of a group has nothing to join and is rejected.
				case IppTag.OperationAttributes:
				{
					// Opening the operation group also clears the charset and language captures,
					// so InsertValue records them again.
					Current.Members = new IppCollection();
					Current.Name = "OperationAttributes";
					CapturingOperationAttributes = true;
					AttributesCharset = null;
					Frame.IndexOfAttributesCharset = null;
					AttributesNaturalLanguage = null;
					Frame.IndexOfAttributesNaturalLanguage = null;
					Frame.OperationAttributes = Current.Members;
					LastMemberName = null;
					LastAttributeName = null;
					LastAttributeValue = null;
					goto SkipHeader;
				}
				case IppTag.PrinterAttributes:
				{
					Current.Members = new IppCollection();
					Current.Name = "PrinterAttributes";
					var frame = Frame;
					(frame.PrinterAttributes ?? (frame.PrinterAttributes = new List<IppCollection>())).Add(Current.Members);
					LastMemberName = null;
					LastAttributeName = null;
					LastAttributeValue = null;
					goto SkipHeader;
				}
				case IppTag.JobAttributes:
				{
					Current.Members = new IppCollection();
					Current.Name = "JobAttributes";
					var frame = Frame;
					(frame.JobAttributes ?? (frame.JobAttributes = new List<IppCollection>())).Add(Current.Members);
					LastMemberName = null;
					LastAttributeName = null;
					LastAttributeValue = null;
					goto SkipHeader;
				}
				case IppTag.UnsupportedAttributes:
				{
					Current.Members = new IppCollection();
					Current.Name = "UnsupportedAttributes";
					// Unlike the printer and job groups, a later unsupported-attributes group
					// replaces the earlier one on the frame.
					Frame.UnsupportedAttributes = Current.Members;
					LastMemberName = null;
					LastAttributeName = null;
					LastAttributeValue = null;
					goto SkipHeader;
				}
				case IppTag.EndOfAttributes:
				{
					// EndOfAttributes finishes the frame; nothing after this tag is read here.
					parseResult = ParseResult.Complete;
					parseError = null;
					goto Complete;
				}

			}

			// Any other byte here, such as a value tag, is rejected. The message shows the tag's
			// name and its numeric value.
			parseError = $"Unexpected top level tag {tag} ({(byte) tag})";
			goto Error;

			// Reads attribute entries of a top-level group: a value tag, a length-prefixed name
			// and a length-prefixed value.
			SkipHeader:
			CurrentState = State.InsideAttributes;
			while (reader.Remaining != 0)
			{
				// Each entry starts here. If the entry turns out to be truncated, this position
				// becomes consumed, so the next call reads the whole entry again.
				position = reader.Position;
				tag = (IppTag)reader.PeekByte();

				// Tag values below 0x10 are group delimiters. The tag is only peeked, so NewLevel
				// can read it itself.
				if ((byte) tag < 0x10)
				{
					//end of list
					goto NewLevel;
				}

				reader.Skip(1);

				// The value is read only after the name is complete. Either read failing means the
				// entry is truncated.
				if (!TryReadData(ref reader, out var k) || !TryReadData(ref reader, out var v))
				{
					goto MoreData;
				}

				// These two tags are valid only inside a collection.
				if (tag == IppTag.MemberAttrName || tag == IppTag.EndCollection)
				{
					parseError = $"Unexpected {tag} tag when reading value";
					goto Error;
				}

				// having an empty name is an expected behavior when reading multivalued attributes: the name will have already been seen
				//note: decoding can fail for unknown attributes: we should fallback to a string
				var name = TryDecodeAttributeName(k) ?? Encoding.UTF8.GetString(k);

				// Opens a nested collection. Its members follow as MemberAttrName entries until a
				// matching EndCollection.
				if (tag == IppTag.Collection)
				{
					// An empty name here marks an additional collection value of the previous
					// attribute. Because that name already exists, InsertValue appends this
					// collection to an array under it.
					if (string.IsNullOrEmpty(name))
					{ // inside a collection ???
						name = LastAttributeName;
					}

					// begin collection, switch to inner collection, remember current collection location
					var coll = new IppCollection();
					InsertValue(name, coll);

					LastAttributeName = name;

					if (Stack == null) Stack = new Stack<Context>();
					// The outer level is saved before Current is switched to the new collection,
					// so that EndCollection can restore it.
					Stack.Push(Current);
					Current.Members = coll;
					Current.Name = name;

					goto SkipTopLevel;
				}

				// DecodeValue throws a FormatException for a tag it does not know, so such a frame
				// fails with an exception instead of returning Invalid.
				var value = DecodeValue(tag, v);

				// An empty name is how IPP encodes the second and later values of a multi-valued
				// attribute.
				if (name.Length == 0)
				{ // Extra value

					//append item to the current collection (value, either an array, or a standalone member that now has multiple values)
					if (LastAttributeValue == null)
					{
						parseError = "Missing name while decoding set of values";
						goto Error;
					}

					var member = LastAttributeValue as IppArray;
					if (member != null)
					{ // already an existing array
						member.Add(value);
					}
					else
					{ // convert to a new array
						// The array is given a 4-slot backing store with count 2. For example, if
						// the name is first seen with value A and then an empty-named B arrives,
						// the result is [A, B] stored under the same name.
						member = new IppArray(new IppValue[] { LastAttributeValue, value, null, null }, 2);
						LastAttributeValue = member;
						Current.Members[LastAttributeName] = member;
					}
				}
				else
				{
					// InsertValue returns what is now stored under the name, which is an IppArray
					// if the name repeats, so the next extra value goes to the right place.
					LastAttributeValue = InsertValue(name, value);
					LastAttributeName = name;
				}
			}
			// no more data
			position = reader.Position;
			// The buffer ended between entries, so everything up to here is consumed and the state
			// stays InsideAttributes.
			goto MoreData;

			// Reads members of the open collection. Each member is a MemberAttrName entry with an
			// empty name whose value is the member name, followed by a value entry with an empty
			// name.
			SkipTopLevel:
			CurrentState = State.InsideCollection;
			while (reader.Remaining != 0)
			{
				position = reader.Position;
				tag = (IppTag)reader.ReadByte();
				switch (tag)
				{
					case IppTag.EndCollection:
					case IppTag.MemberAttrName:
						break;
					default:
						parseError = $"Unexpected tag {tag} when reading entry inside collection";
						goto Error;
				}

				if (!TryReadData(ref reader, out var k))
				{
					goto MoreData;
				}
				if (k.Length != 0)
				{
					parseError = "Unexpected name entry when reading key inside collection";
					goto Error;
				}

				// the member name is carried by the value of the entry
				if (!TryReadData(ref reader, out k))
				{
					goto MoreData;
				}

				// MemberAttrName must carry a non-empty member name, while EndCollection must
				// carry an empty value. Any other combination is malformed.
				if (tag == IppTag.MemberAttrName ? k.Length == 0 : k.Length != 0)
				{
					parseError = $"Unexpected name length when {tag} inside collection";
					goto Error;
				}

				if (tag == IppTag.EndCollection)
				{ // end of current collection
					// Closing a collection restores the enclosing level. If the stack is then
					// empty, the closed collection was a top-level attribute and entries of the
					// group continue.
					Current = Stack.Pop();
					LastMemberName = Current.Name;
					if (Stack.Count == 0) goto SkipHeader; else continue;
				}

				// A member name without its value tag is treated as truncated. The whole member is
				// read again from position next time.
				if (reader.Remaining == 0)
				{
					goto MoreData;
				}
				tag = (IppTag)reader.ReadByte();

				if (!TryReadData(ref reader, out var v))
				{
					goto MoreData;
				}
				if (v.Length != 0)
				{
					parseError = "Unexpected name entry when reading value inside collection";
					goto Error;
				}

				if (!TryReadData(ref reader, out v))
				{
					goto MoreData;
				}

				// inside a collection, names are complete !
				var name = TryDecodeAttributeName(k) ?? Encoding.UTF8.GetString(k);
				// An empty member name falls back to the previous member name.
				if (string.IsNullOrEmpty(name))
				{ // inside a collection ??	
					name = LastMemberName;
				}
				else
				{
					LastMemberName = name;
				}

				// Member values are parsed after the member name, so a nested collection under
				// this member is opened here and its own members follow in this same loop.
				if (tag == IppTag.Collection)
				{ // The current member is a sub-collection
					var inner = new IppCollection();
					InsertValue(name, inner);

					// push a new collection
					// note, can be multiple collections with the same name (and no value)
					if (Stack == null) Stack = new Stack<Context>();
					Stack.Push(Current);
					Current.Members = inner;
					Current.Name = name;
				}
				else
				{
					var value = DecodeValue(tag, v);

					// Extra values of the member are collected before any is inserted. If the
					// buffer runs out partway, nothing from this member has been stored yet and
					// the whole member is re-read.
					var values = new List<IppValue> { value };

					// maybe has multiple values ?
					int c;
					// Value entries keep coming until the next MemberAttrName or EndCollection
					// tag. A peek result of -1 is treated as the end of the buffer.
					while ((c = reader.PeekByte()) != (int)IppTag.EndCollection && c != (int)IppTag.MemberAttrName)
					{
						if (c == -1)
						{
							goto MoreData;
						}
						tag = (IppTag)reader.ReadByte();
						if (!TryReadData(ref reader, out v))
						{
							goto MoreData;
						}
						if (v.Length != 0)
						{
							parseError = "Unexpected name entry when reading multi-valued array inside collection";
							goto Error;
						}
						if (!TryReadData(ref reader, out v))
						{
							goto MoreData;
						}
						value = DecodeValue(tag, v);

						values.Add(value);
					}
					foreach (var item in values)
					{
						// Inserting under the same name turns the second and later values into an
						// IppArray through InsertValue.
						InsertValue(name, item);
					}
				}

				// update
				position = reader.Position;
			}
			position = reader.Position;
			goto MoreData;

			// The saved state is left in place. consumed points at the start of the unfinished
			// part, and examined covers the whole buffer, so a pipe caller waits for more bytes.
			MoreData:
			//no need to capture state, just wait for more data
			consumed = position;
			examined = reader.Buffer.Length;
			return (parseResult, parseError);

			// consumed here is wherever reading stopped. The caller throws on this result, so the
			// value is not used to resume.
			Error:
			parseResult = ParseResult.Invalid;
			consumed = reader.Position;
			examined = reader.Buffer.Length;
			return (parseResult, parseError);

			// consumed and examined both stop right after the EndOfAttributes tag, leaving any
			// following document data for the caller.
			Complete:
			consumed = reader.Position;
			examined = reader.Position;
			return (parseResult, parseError);
		}

		/// <summary>
		/// Adds value to Current.Members under name and returns the stored result. A first
		/// occurrence is stored as is. A repeat is appended to an existing IppArray or turns the
		/// old single value into a two-item array.
		/// </summary>
		private IppValue InsertValue(string name, IppValue value)
		{

			var dict = Current.Members;

			if (CapturingOperationAttributes)
			{
				switch (name)
				{
					case "attributes-charset":
					{ // capture the first member named 'attributes-charset' in the operation attributes
						if (this.AttributesCharset == null)
						{
							this.AttributesCharset = value;
							// Records dict.Count, the number of members before this value is
							// added. For example, a charset arriving as the first member of the
							// group gives index 0.
							this.Frame.IndexOfAttributesCharset = dict.Count;
						}
						break;
					}
					case "attributes-natural-language":
					{ // capture the first member named 'attributes-natural-language' in the operation attributes
						if (this.AttributesNaturalLanguage == null)
						{
							this.AttributesNaturalLanguage = value;
							this.Frame.IndexOfAttributesNaturalLanguage = dict.Count;
						}
						break;
					}
				}
			}

			if (!dict.TryGetValue(name, out var member))
			{
				dict[name] = value;
				return value;
			}
			else
			{ // member already exists
				var list = member as IppArray;
				if (list != null)
				{ // append inside existing array
					list.Add(value);
				}
				else
				{ // convert to a new array
					list = new IppArray(new IppValue[] { member, value, null, null }, 2);
					Current.Members[name] = list;
				}
				member = list;
			}
			return member;
		}

		/// <summary>
		/// Reads a 2-byte big-endian length followed by that many bytes. It returns false when
		/// either part is cut off, and the caller then resumes at the saved entry start.
		/// </summary>
		private bool TryReadData(ref SpanReader reader, out ReadOnlySpan<byte> result)
		{
			result = default(ReadOnlySpan<byte>);
			if (reader.Remaining < 2) return false;

			var len = reader.ReadUInt16BE();
			if (reader.Remaining < len) return false;
			result = len == 0 ? ReadOnlySpan<byte>.Empty : reader.ReadBytes(len);
			return true;
		}

		/// <summary>
		/// Hashes a byte token by sampling every fourth byte while at least four bytes remain from
		/// that point. For a 9-byte token, bytes 0 and 4 are used, giving b0 * 31 + b4, and tokens
		/// shorter than 4 bytes hash to 0.
		/// </summary>
		internal static uint GetHashCode(in ReadOnlySpan<byte> token)
		{
			int len = token.Length;
			uint d = 0;

			unsafe
			{
				fixed (byte* ptr = &token.GetPinnableReference())
				{
					byte* p = ptr;
					byte* end = ptr + len;

					while (p + 4 <= end)
					{
						d = d * 31 + *p;
						p += 4;
					}
				}
			}
			return d;
		}

		/// <summary>
		/// Attribute names that decode to these shared string instances. Any other name is decoded
		/// as a new UTF-8 string.
		/// </summary>
		private static readonly string[] KnownAttributes = new string[]
		{
			"attributes-charset",
			"attributes-natural-language",
			"charset-configured",
			"charset-supported",
			"color-mode",
			"color-mode-default",
			"color-mode-supported",
			"color-supported",
			"compression-supported",
			"copies",
			"copies-default",
			"copies-supported",
			"cups-version",
			"device-service-count",
			"device-uuid",
			"document-creation-attributes-supported",
			"document-format",
			"document-format-default",
			"document-format-details-default",
			"document-format-details-supported",
			"document-format-preferred",
			"document-format-supported",
			"document-format-varying-attributes",
			"document-name",
			"document-password-supported",
			"document-privacy-attributes",
			"document-privacy-scope",
			"document-settable-attributes-supported",
			"generated-natural-language-supported",
			"finishing-template-supported",
			"finishings",
			"finishings-col",
			"finishings-col-database",
			"finishings-col-default",
			"finishings-col-ready",
			"finishings-col-supported",
			"finishings-default",
			"finishings-ready",
			"finishings-supported",
			"fx-bi-color-print-info",
			"identify-actions-default",
			"identify-actions-supported",
			"ipp-attribute-fidelity",
			"ipp-features-supported",
			"ipp-versions-supported",
			"ippget-event-life",
			"job-account-id-default",
			"job-account-id-supported",
			"job-accounting-user-id-default",
			"job-accounting-user-id-supported",
			"job-constraints-supported",
			"job-creation-attributes-supported",
			"job-hold-until-default",
			"job-hold-until-supported",
			"job-hold-until-time-supported",
			"job-id",
			"job-ids-supported",
			"job-impressions-supported",
			"job-k-octets-supported",
			"job-media-sheets-supported",
			"job-name",
			"job-pages-per-set",
			"job-pages-per-set-supported",
			"job-password-encryption-supported",
			"job-password-supported",
			"job-priority",
			"job-priority-default",
			"job-priority-supported",
			"job-privacy-attributes",
			"job-privacy-scope",
			"job-resolvers-supported",
			"job-settable-attributes-supported",
			"job-sheets-default",
			"job-sheets-supported",
			"job-state",
			"job-state-message",
			"job-uri",
			"jpeg-features-supported",
			"jpeg-k-octets-supported",
			"jpeg-x-dimension-supported",
			"jpeg-y-dimension-supported",
			"landscape-orientation-requested-preferred",
			"margins-pre-applied-default",
			"margins-pre-applied-supported",
			"marker-colors",
			"marker-high-levels",
			"marker-levels",
			"marker-low-levels",
			"marker-message",
			"marker-names",
			"marker-types",
			"media",
			"media-bottom-margin",
			"media-bottom-margin-default",
			"media-bottom-margin-supported",
			"media-col",
			"media-col-default",
			"media-col-ready",
			"media-col-supported",
			"media-default",
			"media-key",
			"media-left-margin",
			"media-left-margin-default",
			"media-left-margin-supported",
			"media-ready",
			"media-right-margin",
			"media-right-margin-default",
			"media-right-margin-supported",
			"media-size",
			"media-size-name",
			"media-size-supported",
			"media-source",
			"media-source-default",
			"media-source-properties",
			"media-source-supported",
			"media-supported",
			"media-top-margin",
			"media-top-margin-default",
			"media-top-margin-supported",
			"media-type",
			"media-type-default",
			"media-type-supported",
			"mopria-certified",
			"multiple-document-handling",
			"multiple-document-handling-default",
			"multiple-document-handling-supported",
			"multiple-document-jobs-supported",
			"multiple-operation-time-out",
			"multiple-operation-time-out-action",
			"natural-language-configured",
			"number-up",
			"number-up-default",
			"number-up-supported",
			"notify-attributes-supported",
			"notify-events-default",
			"notify-events-supported",
			"notify-lease-duration-default",
			"notify-lease-duration-supported",
			"notify-max-events-supported",
			"notify-pull-method-supported",
			"operations-supported",
			"orientation-requested",
			"orientation-requested-default",
			"orientation-requested-supported",
			"output-bin",
			"output-bin-default",
			"output-bin-supported",
			"output-mode-default",
			"output-mode-supported",
			"overrides",
			"overrides-supported",
			"pages-per-minute",
			"pages-per-minute-color",
			"page-ranges",
			"page-ranges-supported",
			"pclm-raster-back-side",
			"pclm-source-resolution-supported",
			"pclm-strip-height-preferred",
			"pclm-strip-height-supported",
			"pdf-fit-to-page-default",
			"pdf-fit-to-page-supported",
			"pdf-fit-to-page",
			"pdf-k-octets-supported",
			"pdf-size-constraints",
			"pdf-versions-supported",
			"pdl-override-supported",
			"preferred-attributes-supported",
			"presentation-direction-number-up",
			"presentation-direction-number-up-default",
			"presentation-direction-number-up-supported",
			"print-color-mode",
			"print-color-mode-default",
			"print-color-mode-supported",
			"print-content-optimize",
			"print-content-optimize-default",
			"print-content-optimize-supported",
			"print-quality",
			"print-quality-default",
			"print-quality-supported",
			"print-rendering-intent-default",
			"print-rendering-intent-supported",
			"print-scaling",
			"print-scaling-default",
			"print-scaling-supported",
			"printer-alert",
			"printer-alert-description",
			"printer-camera-image-uri",
			"printer-charge-info",
			"printer-charge-info-uri",
			"printer-config-change-date-time",
			"printer-config-change-time",
			"printer-current-time",
			"printer-detailed-status-messages",
			"printer-device-id",
			"printer-dns-sd-name",
			"printer-fax-log-uri",
			"printer-finisher",
			"printer-firmware-name",
			"printer-firmware-string-version",
			"printer-firmware-version",
			"printer-get-attributes-supported",
			"printer-geo-location",
			"printer-icons",
			"printer-id",
			"printer-info",
			"printer-input-tray",
			"printer-is-accepting-jobs",
			"printer-kind",
			"printer-location",
			"printer-make-and-model",
			"printer-mandatory-job-attributes",
			"printer-message-date-time",
			"printer-message-from-operator",
			"printer-message-time",
			"printer-more-info",
			"printer-more-info-manufacturer",
			"printer-name",
			"printer-organization",
			"printer-organizational-unit",
			"printer-output-tray",
			"printer-resolution",
			"printer-resolution-default",
			"printer-resolution-supported",
			"printer-resource-ids",
			"printer-service-type",
			"printer-settable-attributes-supported",
			"printer-state",
			"printer-state-change-date-time",
			"printer-state-change-time",
			"printer-state-message",
			"printer-state-reasons",
			"printer-static-resource-directory-uri",
			"printer-static-resource-k-octets-free",
			"printer-static-resource-k-octets-supported",
			"printer-strings-languages-supported",
			"printer-strings-uri",
			"printer-supplies-info-uri",
			"printer-supply",
			"printer-supply-description",
			"printer-supply-info-uri",
			"printer-up-time",
			"printer-uri",
			"printer-uri-supported",
			"printer-uuid",
			"printer-xri-supported",
			"pwg-raster-document-sheet-black",
			"pwg-raster-document-resolution-supported",
			"pwg-raster-document-type-supported",
			"queued-job-count",
			"reference-uri-scheme-supported",
			"reference-uri-schemes-supported",
			"requested-attributes",
			"requesting-user-name",
			"requesting-user-id",
			"requesting-user-uri-supported",
			"sheet-collate",
			"sheet-collate-default",
			"sheet-collate-supported",
			"sides",
			"sides-default",
			"sides-supported",
			"subscription-privacy-attributes",
			"subscription-privacy-scope",
			"urf-supported",
			"uri-authentication-supported",
			"uri-security-supported",
			"which-jobs-supported",
			"x-dimension",
			"xri-authentication",
			"xri-authentication-supported",
			"xri-security",
			"xri-security-supported",
			"xri-uri",
			"xri-uri-scheme-supported",
			"y-dimension",
		};

		/// <summary>
		/// Maps UTF-8 bytes to the names in KnownAttributes. The selector returns each name
		/// unchanged, so a match yields the array's own string.
		/// </summary>
		private static readonly ByteStringTokenMap<string> KnownTokens = new ByteStringTokenMap<string>(KnownAttributes, x => x, Encoding.UTF8);

		/// <summary>
		/// Returns an empty string for an empty name, so the callers' empty-name checks still work.
		/// A known name returns its shared string, and an unknown name returns null so that callers
		/// decode it as UTF-8.
		/// </summary>
		private static string TryDecodeAttributeName(in ReadOnlySpan<byte> name)
		{
			if (name.Length == 0)
			{
				return string.Empty;
			}

			return KnownTokens.TryGetValue(name, out var res) ? res : null;
		}

		[SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Parsing an IPP frame")]
		private static IppValue DecodeValue(IppTag tag, in ReadOnlySpan<byte> value)
		{
			switch (tag)
			{
				case IppTag.Zero: return IppSpecial.Zero;
				case IppTag.NoValue: return IppSpecial.NoValue;
				case IppTag.Unknown: return IppSpecial.Unknown;
				case IppTag.Unsupported: return IppSpecial.Unsupported;
				case IppTag.Boolean: return IppBoolean.ParseFrom(value);
				case IppTag.Integer: return IppInteger.ParseFrom(value);
				case IppTag.TextWithLanguage: return IppTextWithLanguage.ParseFrom(value);
				case IppTag.NameWithLanguage: return IppNameWithLanguage.ParseFrom(value);
				case IppTag.TextWithoutLanguage: return IppText.ParseFrom(value);
				case IppTag.NameWithoutLanguage: return IppName.ParseFrom(value);
				case IppTag.Uri: return IppUri.ParseFrom(value);
				case IppTag.UriScheme: return IppUriScheme.ParseFrom(value);
				case IppTag.Charset: return IppCharset.ParseFrom(value);
				case IppTag.Keyword: return IppKeyword.ParseFrom(value);
				case IppTag.NaturalLanguage: return IppNaturalLanguage.ParseFrom(value);
				case IppTag.MimeMediaType: return IppMimeMediaType.ParseFrom(value);
				case IppTag.RangeOfInteger: return IppRangeOfInteger.ParseFrom(value);
				case IppTag.Enum: return IppEnum.ParseFrom(value);
				// The span points into the input buffer, so the bytes are copied to an array
				// before the value is kept.
				case IppTag.OctetString: return IppOctetString.Return(value.ToArray());
				case IppTag.Resolution: return IppResolution.ParseFrom(value);
				case IppTag.DateTime: return IppDateTime.ParseFrom(value);
			}

			// Collection, member and delimiter tags never reach this point because ReadFrame
			// handles them first. Any other unknown tag throws.
			throw new FormatException($"Unsupported IPP tag {tag} (0x{(byte) tag:X02})");
		}

	}

}
