/*
 * Wraps a PDF page dictionary and resolves the parts the analysers need: the MediaBox as four
 * numbers, the content streams, the Resources dictionary and the named XObjects. Resources and
 * XObjects are loaded on first use and cached on the instance. The XObject map is built from the
 * resources, and both go through the owning PdfDocument to resolve references.
 */
#nullable enable

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;

	public sealed class PdfPage : PdfObject
	{
		// See 7.7.3.3, "Page Objects"

		public PdfPage(PdfDocument document, PdfDict data)
			: base(document, data, "Page", null)
		{ }

		/// <summary>Returns the MediaBox of the page, if present</summary>
		public (double Left, double Bottom, double Right, double Top)? GetMediaBox()
		{
			// Only the page's own MediaBox entry is read; a missing entry, a length other than
			// four or any non-number item yields null, and PdfAnalyser then uses A4.
			var box = this.Document.LoadArray(this.Data["MediaBox"]);
			if (box == null) return null;
			if (box.Length != 4) return null;
			if (box.SingleType != PdfValueType.Number) return null;
			return (box.GetNumber(0).ReadAsDouble(), box.GetNumber(1).ReadAsDouble(), box.GetNumber(2).ReadAsDouble(), box.GetNumber(3).ReadAsDouble());
		}

		/// <summary>Returns the list of content streams for this page</summary>
		public PdfStream[] GetContentStreams()
		{
			// PdfArray or PdfStream, see 7.7.3.2
			var value = this.Data["Contents"];
			if (value == null) throw new FormatException("Required 'Contents' field is missing in page dictionary.");

			// A page can have a single PdfStream or an Array of PdfStream
			var item = this.Document.LoadValue(value);
			if (item == null) throw new FormatException("Page Contents reference was not found in file: " + value);

			if (item is PdfStream stream)
			{
				return new[] { stream };
			}

			if (item is PdfArray array)
			{
				var streams = new PdfStream[array.Length];
				for (int i = 0; i < array.Length; i++)
				{
					streams[i] = this.Document.LoadStream(array[i], true)!;
				}

				return streams;
			}

			// Could be null, 7.7.3.2
			if (item is PdfSpecial special && special.Type == PdfValueType.Null)
			{
				// A null Contents value means a page with nothing to draw, so an empty array is
				// returned rather than an error.
				return Array.Empty<PdfStream>();
			}

			throw new FormatException($"Contents of page should be either xref or array of xref but was {item.Type}: {item}");
		}

		private PdfDict? CachedResources { get; set; }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfDict GetResources() => this.CachedResources ?? (this.CachedResources = this.LoadResources());

		private PdfDict LoadResources()
		{
			// Required according to PDF 7.8.3 Content streams and resources, Table 34
			var dict = this.Document.LoadDict(this.Data["Resources"]);
			if (dict == null)
			{
				return new PdfDict(0);
			}
			dict = this.Document.Expand(dict);
			return dict;
		}

		private PdfObjectMap? CachedXObjects { get; set; }

		// Optionally the page can have recource to give to the page's content stream
		// https://www.adobe.com/content/dam/acom/en/devnet/pdf/pdfs/PDF32000_2008.pdf#page=127
		public bool TryGetXObject(PdfName name, [MaybeNullWhen(false)] out PdfXObject obj)
		{
			var dict = this.GetXObjects();
			if (!dict.TryGetValue(name, out var value))
			{
				obj = default;
				return false;
			}

			// The cast throws InvalidCastException if the name maps to an object that is not a
			// PdfXObject.
			obj = (PdfXObject)value;
			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfObjectMap GetXObjects() => this.CachedXObjects ?? (this.CachedXObjects = this.LoadXObjects());

		private PdfObjectMap LoadXObjects()
		{
			var resources = this.GetResources();

			if (!resources.TryGetDict("XObject", out var xobject))
			{
				return new PdfObjectMap();
			}

			var xojects = new PdfObjectMap(xobject.Count);

			foreach (var item in xobject)
			{
				// Entries that resolve to null are left out, so a later lookup of that name fails
				// as if it were absent.
				var value = this.Document.GetObject(item.Value);
				if (value != null)
				{
					xojects.Add(item.Key, value);
				}
			}

			return xojects;
		}
	}
}
