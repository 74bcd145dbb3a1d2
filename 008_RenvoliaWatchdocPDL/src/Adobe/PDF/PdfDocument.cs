using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Renvolia.Serialization.Json;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics.Contracts;
using System.Buffers;
using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	using System.IO.Compression;
	using Slice = System.Slice;

	/// <summary>
	/// Loads objects lazily through the xref table and keeps several caches keyed by object number.
	/// The constructor installs an empty trailer and xref table, so EnsureIsOpened only fails if
	/// XRefTable is later set to null.
	/// </summary>
	public sealed class PdfDocument
	{

		public PdfDict Trailer { get; set; }

		public PdfXRefTable XRefTable { get; set; }

		internal IDocumentReader Reader { get; }

		private PdfDict Catalog { get; set; }

		private List<PdfPage> Pages { get; set; }

		/// <summary>Cached PDF values (direct values and decoded xref objects)</summary>
		private Dictionary<int, PdfValue> ObjectCache { get; } = new Dictionary<int, PdfValue>();

		/// <summary>Cache of PDF objects decoded from a compressed object stream</summary>
		private Dictionary<int, CompressedObject> CompressedObjectCache { get; } = new Dictionary<int, CompressedObject>();

		/// <summary>Cache of mapped objects (belonging to a document page)</summary>
		private Dictionary<int, PdfObject> CachedObjects { get; } = new Dictionary<int, PdfObject>();

		/// <summary>Numbers of the objects currently being expanded</summary>
		private HashSet<int> ExpandingObjects { get; } = new HashSet<int>();

		public PdfDocument(IDocumentReader reader)
		{
			this.Reader = reader;
			this.Trailer = new PdfDict(new Dictionary<string, PdfValue>(StringComparer.Ordinal));
			this.XRefTable = new PdfXRefTable();
		}

		public long Size => this.Reader.Length;

		/// <summary>Version that the "%PDF-x.y" header at the start of the document gives, or null</summary>
		public Version ReadPdfVersionSignature()
		{
			// Because exactly is false, the window may be longer than 16 bytes. The digit scan
			// below stops at the first character that is not a digit or a dot, so the extra bytes
			// are harmless. For example, "%PDF-1.7\n%..." yields 1.7.
			var head = this.Reader.GetWindow(0, (int)Math.Min(this.Reader.Length, 16), exactly: false).ToArray();
			var text = System.Text.Encoding.ASCII.GetString(head);
			if (!text.StartsWith("%PDF-", StringComparison.Ordinal)) return null;
			// 5 is the length of "%PDF-".
			int end = 5;
			while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.')) end++;
			return Version.TryParse(text.Substring(5, end - 5), out var version) ? version : null;
		}

		public bool ReadTrailer()
		{
			var parser = new PdfParser(this, this.Reader);

			long? ofs = parser.FindXRefOffset();
			// A zero or negative offset is treated the same as a missing startxref.
			if (ofs == null || ofs <= 0) return false;

			if (!parser.TryParseXRefTable(ofs.Value, out var xref, out var trailer)) return false;

			int? prev = trailer.GetInt32(PdfNames.Prev);
			// Remembers every section offset already read, so a Prev chain that loops back ends
			// the walk instead of spinning forever.
			var visitedOffsets = new HashSet<long> { ofs.Value };
			while (prev != null)
			{
				if (!visitedOffsets.Add(prev.Value)) break;
				if (!parser.TryParseXRefTable(prev.Value, out var prevXRef, out var prevTrailer)) return false;
				// Sections are read from newest to oldest. Only the first trailer is kept; older
				// trailers only supply their Prev link.
				xref = prevXRef.MergeWith(xref);
				prev = prevTrailer.GetInt32(PdfNames.Prev);
			}

			this.Trailer = trailer;
			this.XRefTable = xref;

			// Encrypt is checked before Info and the page tree, so an encrypted file throws before
			// any other object is loaded.
			var encrypt =  LoadDict(this.Trailer[PdfNames.Encrypt]);
			this.EncryptSection = encrypt != null ? new PdfEncrypt(Expand(encrypt)) : null;
			if (encrypt != null)
			{
				throw new NotSupportedException("PDF encryption is not yet supported");
			}

			var info = LoadDict(this.Trailer[PdfNames.Info]);
			this.InfoSection = info != null ? new PdfInfo(Expand(info)) : null;

			var catalog = LoadDict(this.Trailer[PdfNames.Root]);
			this.Catalog = catalog;
			// Without a Root, Catalog and Pages stay null, and GetPages returns null.
			if (catalog != null)
			{
				var pages = LoadDict(catalog[PdfNames.Pages], required: true);
				var pageList = new List<PdfPage>();

				VisitPageTree(pageList, pages);

				this.Pages = pageList;
			}

			return true;
		}

		private PdfInfo InfoSection { get; set; }

		public PdfInfo GetInfo()
		{
			EnsureIsOpened();
			return this.InfoSection;
		}

		private PdfEncrypt EncryptSection { get; set; }

		public PdfEncrypt GetEncrypt()
		{
			EnsureIsOpened();
			return this.EncryptSection;
		}

		public Slice GetMetadata()
		{
			EnsureIsOpened();
			if (this.Catalog == null) return Slice.Nil;
			var metadata = LoadStream(this.Catalog[PdfNames.Metadata]);
			if (metadata == null) return Slice.Nil;
			var data = this.DecodeStreamContent(metadata);
			// Wraps the decoded buffer without copying when it is backed by an array; otherwise it
			// copies.
			return MemoryMarshal.TryGetArray(data, out var array) ? array.AsSlice() : data.ToArray().AsSlice();
		}

		private void VisitPageTree(List<PdfPage> pages, PdfDict pageData)
		{
			VisitPageTree(pages, pageData, new HashSet<int>());
		}

		/// <summary>
		/// ancestors holds the object numbers on the current path only. Each number is removed
		/// after its subtree is visited, so a node shared by two parents is allowed and only a true
		/// cycle throws. Direct (non-xref) kids are not tracked.
		/// </summary>
		private void VisitPageTree(List<PdfPage> pages, PdfDict pageData, HashSet<int> ancestors)
		{
			var objType = pageData.GetName(PdfNames.Type, required: true);
			switch (objType.Value)
			{
				case PdfNames.Page:
				{ // reached a leaf
					pages.Add(new PdfPage(this, pageData));
					break;
				}
				case PdfNames.Pages:
				{ // going deeper
					var kids = pageData.GetArray(PdfNames.Kids, required: true);
					foreach (var childRef in kids.Items)
					{
						int? childNumber = childRef is PdfXRef childXRef ? childXRef.Number : null;
						if (childNumber != null && !ancestors.Add(childNumber.Value))
						{
							throw new PdfParsingException($"Page tree node #{childNumber.Value} references one of its own ancestors.");
						}
						var child = LoadDict(childRef, required: true);
						VisitPageTree(pages, child, ancestors);
						if (childNumber != null)
						{
							ancestors.Remove(childNumber.Value);
						}
					}
					break;
				}
				default:
				{
					throw new PdfParsingException($"Unsupported page type '{objType.Value}' while visiting Pages tree.");
				}
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void EnsureIsOpened()
		{
			if (this.XRefTable == null) throw ThrowHelper.InvalidOperationException("You must first read the trailer and XREF table!");
		}

		public PdfDict GetCatalog()
		{
			EnsureIsOpened();
			return this.Catalog;
		}

		public IReadOnlyList<PdfPage> GetPages()
		{
			EnsureIsOpened();
			return this.Pages;
		}

		/// <summary>Load a direct value, or pointed to by an xref</summary>
		/// <param name="valueOrXref">Either a direct value, or an <see cref="PdfXRef"/> pointer</param>
		public PdfValue LoadValue(PdfValue valueOrXref)
		{
			return valueOrXref is PdfXRef xref ? FetchValue(xref.Number) : valueOrXref;
		}

		/// <summary>Loads a PDF stream given either a direct reference or a xref</summary>
		/// <param name="valueOrXref">Either a direct value, or an <see cref="PdfXRef"/> pointer</param>
		/// <param name="required">if <c>true</c>, the value is required to be a PDF stream</param>
		/// <returns>PDF stream, or <see langword="null"/> if the value was nil or missing</returns>
		public PdfStream LoadStream(PdfValue valueOrXref, bool required = false)
		{
			return valueOrXref is PdfXRef xref ? FetchStream(xref, required) : valueOrXref.ExpectStream(required);
		}

		/// <summary>Loads a PDF array given either a direct reference or a xref</summary>
		/// <param name="valueOrXref">Either a direct value, or an <see cref="PdfXRef"/> pointer</param>
		/// <param name="required">if <c>true</c>, the value is required to be a PDF array</param>
		/// <returns>PDF array, or <see langword="null"/> if the value was nil or missing</returns>
		public PdfArray LoadArray(PdfValue valueOrXref, bool required = false)
		{
			return valueOrXref is PdfXRef xref ? FetchArray(xref, required) : valueOrXref.ExpectArray(required);
		}

		/// <summary>Loads a PDF dictionary given either a direct reference or a xref</summary>
		/// <param name="valueOrXref">Either a direct value, or an <see cref="PdfXRef"/> pointer</param>
		/// <param name="required">if <c>true</c>, the value is required to be a PDF dictionary</param>
		/// <returns>PDF dictionary, or <see langword="null"/> if the value was nil or missing</returns>
		public PdfDict LoadDict(PdfValue valueOrXref, bool required = false)
		{
			return valueOrXref is PdfXRef xref ? FetchDict(xref, required) : valueOrXref.ExpectDictionary(required);
		}

		/// <summary>Expand a PDF dictionary, by replacing all xref with their on-disk values</summary>
		/// <param name="dict"></param>
		/// <returns>Dictionary with no indirect references</returns>
		public PdfDict Expand(PdfDict dict)
		{
			// Copy-on-write: a new dictionary is built only if some value changed; otherwise the
			// same instance is returned.
			Dictionary<string, PdfValue> items = null;
			foreach (var kv in dict.Items)
			{
				var exp = Expand(kv.Value);
				if (!object.Equals(exp, kv.Value))
				{
					items ??= new Dictionary<string, PdfValue>(dict.Items);
					items[kv.Key] = exp;
				}
			}
			return items != null ? new PdfDict(items) : dict;
		}

		/// <summary>Expand a PDF array, by replacing all xref with their on-disk values</summary>
		/// <param name="array"></param>
		/// <returns>Array with no indirect references</returns>
		public PdfArray Expand(PdfArray array)
		{
			PdfValue[] items = null;
			for (int i = 0; i < array.Length; i++)
			{
				var kv = array[i];
				var exp = Expand(kv);
				if (!object.Equals(exp, kv))
				{
					items ??= array.Items.AsSpan().ToArray();
					items[i] = exp;
				}
			}
			return items != null ? new PdfArray(items) : array;
		}

		/// <summary>Return a PDF value from a potential <see cref="PdfXRef"/></summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfValue Expand(PdfXRef xref)
		{
			// A reference to an object that is already being expanded is returned as the xref
			// itself. This lets cyclic graphs terminate, so the result can still contain
			// references.
			if (!this.ExpandingObjects.Add(xref.Number)) return xref;
			try
			{
				return Expand(FetchValue(xref.Number));
			}
			finally
			{
				this.ExpandingObjects.Remove(xref.Number);
			}
		}

		/// <summary>Expand a PDF value (or array or dictionary), by replacing all xref with their on-disk values</summary>
		public PdfValue Expand(PdfValue value)
		{
			return value is PdfXRef xref ? Expand(xref) :
				value is PdfArray arr ? Expand(arr) :
				value is PdfDict dict ? Expand(dict) :
				value;
		}

		/// <summary>Load a direct PDF value, or pointed to by an xref</summary>
		/// <param name="xref">XRef pointer</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfValue FetchValue(PdfXRef xref) => FetchValue(xref.Number);

		/// <summary>Load the value of a specific object inside the document</summary>
		/// <param name="number">Unique number of the object (first part of an XREF)</param>
		public bool TryFetchValue(int number, [MaybeNullWhen(false)] out PdfValue value)
		{
			// Looks only in the cache; it never reads from the document.
			return this.ObjectCache.TryGetValue(number, out value);
		}

		/// <summary>Load the value of a specific object inside the document</summary>
		/// <param name="number">Unique number of the object (first part of an XREF)</param>
		public PdfValue FetchValue(int number)
		{
			EnsureIsOpened();
			if (this.ObjectCache.TryGetValue(number, out var value))
			{
				return value;
			}
			if (!this.XRefTable.TryGetValue(number, out var entry))
			{
				// An object number missing from the xref table yields PdfValues.Null, not an
				// error.
				return PdfValues.Null;
			}
			return FetchObjectInternal(entry, addToCache: true);
		}

		/// <summary>Load a xref into a stream</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfStream FetchStream(PdfXRef target, bool required = false) => FetchValue(target.Number).ExpectStream(required);

		/// <summary>Load a xref into an array</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfArray FetchArray(PdfXRef target, bool required = false) => FetchValue(target.Number).ExpectArray(required);

		/// <summary>Load a xref into a dictionary</summary>
		public PdfDict FetchDict(PdfXRef target, bool required = false) => FetchValue(target.Number).ExpectDictionary(required);

		[MethodImpl(MethodImplOptions.NoInlining)]
		private PdfValue FetchObjectInternal(XRefEntry entry, bool addToCache)
		{
			if (!entry.Type.HasFlag(XRefEntryType.InUse))
			{
				throw new PdfParsingException("Cannot read object from slot that is not in use");
			}

			int number = entry.Number;
			int? targetIndex = null;

			PdfValue value = null;
			// For a compressed entry, Offset holds the number of the object stream and Index the
			// position inside it.
			if (entry.Type.HasFlag(XRefEntryType.Compressed))
			{ // points to an object within an XRef stream
				// The checked cast throws OverflowException if Offset does not fit an int.
				if (!this.XRefTable.TryGetValue(checked((int)entry.Offset), out var stream))
				{
					throw new PdfParsingException("Cannot find object stream that contains this objet");
				}

				targetIndex = entry.Index;
				entry = stream;
				this.ObjectCache.TryGetValue(entry.Number, out value);
			}

			// we need to consume an object on the disk
			if (value == null)
			{
				value = TryConsumeObject(this.Reader, entry);
				if (addToCache)
				{
					// For a compressed entry this caches the containing stream under its own
					// number; the requested object is cached separately below.
					this.ObjectCache[entry.Number] = value;
				}
			}

			if (targetIndex != null)
			{
				if (value is not PdfStream stream)
				{
					throw new PdfParsingException("Compressed object must be a stream.");
				}

				// Decoded object streams are always cached, even when addToCache is false.
				if (!this.CompressedObjectCache.TryGetValue(entry.Number, out var block))
				{
					// we need to expand the XRef stream
					var content = this.DecodeStreamContent(stream);
					block = DecodeCompressedObject(entry.Number, stream, new MemoryDocumentReader(content));
					this.CompressedObjectCache[entry.Number] = block;
				}

				value = TryReadObject(block.Content, block.Offsets[targetIndex.Value]);

				if (addToCache)
				{
					this.ObjectCache[number] = value;
				}
			}

			return value;
		}

		private PdfValue TryConsumeObject(IDocumentReader reader, XRefEntry entry)
		{
			var parser = new PdfParser(this, reader);
			parser.Lexer.SeekAbsolute(entry.Offset);
			return parser.TryConsumeObject(entry);
		}

		private PdfValue TryReadObject(IDocumentReader reader, long offset)
		{
			var parser = new PdfParser(this, reader);
			parser.Lexer.SeekAbsolute(offset);
			parser.Refill();
			return parser.ReadObject();
		}

		private CompressedObject DecodeCompressedObject(int number, PdfStream stream, IDocumentReader content)
		{
			// The stream starts with N pairs of "objnum offset", and offsets are relative to
			// First. For example, First=20 and "12 0 13 35" place the two objects at bytes 20 and
			// 55.
			var n = stream.Dict.GetNumber(PdfNames.N, required: true).ReadAsInt32();
			var first = stream.Dict.GetNumber(PdfNames.First, required: true).ReadAsInt64();

			// A count larger than the content cannot be valid, and this also bounds the size of
			// the offsets array.
			if (n < 0 || n > content.Length)
			{
				throw new PdfParsingException($"Invalid object count {n} for compressed object #{number}.");
			}

			var lexer = new PdfLexer(content, 0);

			// "Decode" the offsets...
			var offsets = new long[n];
			for (int i = 0; i < n; i++)
			{
				// The object number of each pair is discarded; objects are looked up by index
				// only.
				if (!lexer.TryReadTokenAsInt32(out _)
				 || !lexer.TryReadTokenAsInt64(out var offset))
				{
					throw new PdfParsingException($"Malformed offset table at index {i} for compressed object #{number}.");
				}
				offsets[i] = first + offset;
			}
			return new CompressedObject(number, offsets, content);
		}

		public ReadOnlyMemory<byte> DecodeStreamContent(PdfStream stream)
		{
			return PdfParser.DecodeStream(stream, this.GetStreamRawBytes(stream));
		}

		internal ReadOnlyMemory<byte> GetStreamRawBytes(PdfStream stream)
		{
			// Lengths above int.MaxValue are rejected before the checked cast.
			if (stream.Size > int.MaxValue) throw new NotSupportedException("Cannot read chunks larger than 2GB.");
			int size = checked((int)stream.Size);
			var data = this.Reader.GetWindow(stream.Offset, size, exactly: true);
			if (data.Length < size) throw new InvalidOperationException("Document reader returned less bytes than expected.");
			// The reader may return more bytes than asked, so the result is trimmed to the
			// declared size.
			return data.Length > size ? data.Slice(0, size) : data;
		}

		public PdfObject GetObject(int number)
		{
			// Only objects fetched by number are cached here; direct values passed to
			// GetObject(PdfValue) are converted on every call.
			if (!this.CachedObjects.TryGetValue(number, out var obj))
			{
				var value = FetchValue(number);
				obj = GetObject(value);
				this.CachedObjects[number] = obj;
			}
			return obj;
		}

		public PdfObject GetObject(PdfValue directOrXref) => directOrXref switch
		{
			PdfXRef xref => GetObject(xref.Number),
			PdfStream stream => ToObject(Expand(stream.Dict), stream),
			PdfDict dict => ToObject(Expand(dict), null),
			PdfSpecial => null,
			_ => throw new InvalidOperationException($"PDF value of type '{directOrXref.Type}' is not a valid PDF object descriptor."),
		};

		/// <summary>Convert a PDF dictionary into an object with well-defined semantics</summary>
		/// <param name="dict">Contents of the dictionary</param>
		/// <returns>PDF object instance</returns>
		public PdfObject ToObject(PdfDict dict, PdfStream stream)
		{
			// A dictionary without a Type becomes a generic object of type "Unknown".
			var type = dict.GetName(PdfNames.Type)?.Value ?? "Unknown";
			switch (type)
			{
				case PdfNames.Font:
				{
					return new PdfFont(this, dict);
				}
				case PdfNames.FontDescriptor:
				{
					return new PdfFontDescriptor(this, dict);
				}
				case PdfNames.Page:
				{
					return new PdfPage(this, dict);
				}
				case PdfNames.XObject:
				{
					var subType = dict.GetName(PdfNames.Subtype, required: true).Value;
					switch (subType)
					{
						case PdfNames.Image:
						{
							return new PdfImage(this, dict, stream);
						}
					}
					// XObjects whose subtype is not Image are kept as generic XObjects with their
					// stream.
					return new PdfGenericXObject(this, dict, stream, subType);
				}
				default:
				{
					return new PdfGenericObject(this, dict, type);
				}
			}
		}

		/// <summary>
		/// A decoded object stream: absolute offsets of its objects within Content, in header
		/// order.
		/// </summary>
		[DebuggerDisplay("Number={Number}")]
		private readonly struct CompressedObject
		{
			public readonly int Number;
			public readonly long[] Offsets;
			public readonly IDocumentReader Content;

			public CompressedObject(int number, long[] offsets, IDocumentReader content)
			{
				Number = number;
				Offsets = offsets;
				Content = content;
			}

		}
	}
}
