/*
 * Holds the result of parsing one print job: an ordered list of JobPage entries plus a
 * string-keyed metadata dictionary that backs most job settings, such as title, user, duplex and
 * paper. Parsers add pages through StartNewPage or SpoofPages, which make the new page current and
 * clear the cached totals; RemoveLastPage also clears them. Color page counts and total and
 * A4-relative surfaces are computed lazily from the pages and NbCopies, then kept in nullable
 * cache fields. Parse problems go into a JobParseError that is created on first access. The copy
 * constructor moves the pages and ParserParam out of the source instead of sharing them.
 */
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Renvolia.Watchdoc.PDL
{
	[DebuggerDisplay("Id={SpoolId}, Title={Title}, Pages={NbLogicalPages}")]
	public sealed class JobDocument : IDisposable
	{
		/// <summary>
		/// Pages in the order parsers added them; GetPage(0) returns the first one added.
		/// </summary>
		private readonly List<JobPage> m_pages;
		/// <summary>
		/// Backing store for most job settings. Keys are compared ordinally, so they are
		/// case-sensitive, and no key ever holds null because MetaSet removes the key instead.
		/// </summary>
		private readonly Dictionary<string, object> m_metas;
		/// <summary>
		/// Mirrors ImagesSurface; the metadata copy is truncated to a long, so a value of 12.7 is
		/// stored as 12 under IMAGES_SURFACE while this field keeps 12.7.
		/// </summary>
		private double m_imagesSurface;
		private int m_textLength;
		/// <summary>
		/// Cached results of TotalSurface, TotalSurfaceA4, ColorPages and OriginalColorPages; null
		/// means not computed yet, and ResetPagesCache sets all four back to null.
		/// </summary>
		private double? m_cacheSurface;
		private double? m_cacheSurfaceRatio;
		private int? m_cacheColorPages;
		private int? m_cacheOriginalColorPages;
		/// <summary>
		/// Created lazily by the ParseError property, so HasParseErrors can test it without
		/// allocating.
		/// </summary>
		private JobParseError m_parseError;

		/// <summary>
		/// Keys into m_metas used by the typed properties below; the same entries can also be read
		/// through MetaGet or Metas.
		/// </summary>
		private const string META_USER_NAME = "USERNAME";
		private const string META_USER_DOMAIN = "USERDOMAIN";
		private const string META_USER_UPN = "USERUPN";

		private const string META_TITLE = "TITLE";
		private const string META_ORIGINAL_TITLE = "ORIGINAL_TITLE";
		private const string META_APPLICATION = "APPLICATION";
		private const string META_STATION = "STATION";
		private const string META_DUPLEX = "DUPLEX";
		private const string META_STAPLED = "STAPLED";
		private const string META_FOLDED = "FOLDED";
		private const string META_ECONOMODE = "ECONOMODE";
		private const string META_HIGH_QUALITY = "HIGH_QUALITY";
		private const string META_PAPER = "PAPER";
		private const string META_TRAY = "TRAY";
		private const string META_COLOR_AUTO = "COLORAUTO";
		private const string META_COLOR_FOUND = "COLORFOUND";
		private const string META_BLACK_FORCED = "BLACKFORCED";
		private const string META_IMAGES_SURFACE = "IMAGES_SURFACE";
		private const string META_TEXT_LENGTH = "TEXT_LENGTH";
		private const string META_CODE = "CODE";
		private const string META_PREVIEW = "PREVIEW";
		private const string META_WATERMARK = "WATERMARK";
		private const string META_VENDOR = "$VENDOR";

		
		/// <summary>Default X resolution, in DPI</summary>
		public int DefaultXDPI { get; set; } = 600;
		
		/// <summary>Default Y resolution, in DPI</summary>
		public int DefaultYDPI { get; set; } = 600;
		
		/// <summary>Number of copies</summary>
		public int NbCopies { get; set; } = 1;
		
		/// <summary>Coverage ratio</summary>
		public double CoverageRatio { get; set; } = -1;

		/// <summary>
		/// Starts with A4 as the default page format, no pages and no metadata.
		/// </summary>
		public JobDocument(string spoolId)
			: this(PageFormat.A4)
		{
			this.SpoolId = spoolId;
		}

		private JobDocument(PageFormat defaultPageFormat)
		{
			// The capacity of 6 only presizes the list; it puts no limit on the number of pages.
			this.m_pages = new List<JobPage>(6);
			this.DefaultFormat = defaultPageFormat;
			this.m_metas = new Dictionary<string, object>(StringComparer.Ordinal);
		}

		/// <summary>
		/// Crée un nouveau JobDocument à partir d'un autre.
		/// NOTE: les pages sont transférées, le document source est vidé de ses pages!
		/// </summary>
		/// <param name="source"></param>
		public JobDocument(JobDocument source)
		{
			// Throws when source is null, before any of its state is touched.
			Contract.NotNull(source, nameof(source));

			this.ColorFull = source.ColorFull;
			this.DefaultFormat = source.DefaultFormat;
			this.NbCopies = source.NbCopies;
			this.SpoolId = source.SpoolId;

			// ParserParam moves to the copy. Nulling it on the source stops a later source.Dispose
			// from disposing the object the copy now owns.
			this.ParserParam = source.ParserParam;
			source.ParserParam = null;

			// GetRange copies the page references into a new list, and clearing the source leaves
			// it with zero pages, so the two documents do not share pages. CurrentPage is not
			// copied and starts null here.
			this.m_pages = source.m_pages.GetRange(0, source.m_pages.Count);
			source.m_pages.Clear();

			this.m_imagesSurface = source.m_imagesSurface;
			this.m_textLength = source.m_textLength;

			this.DefaultXDPI = source.DefaultXDPI;
			this.DefaultYDPI = source.DefaultYDPI;
			
			// Metadata is copied into a new ordinal dictionary, so later MetaSet calls on either
			// document do not affect the other; the stored values themselves are the same objects.
			this.m_metas = new Dictionary<string, object>(source.m_metas, StringComparer.Ordinal);
		}

		public void Dispose()
		{
			// Drops pages and metadata and disposes ParserParam when it implements IDisposable;
			// the JobPage objects are only removed from the list.
			this.m_pages.Clear();
			(this.ParserParam as IDisposable)?.Dispose();
			this.CurrentPage = null;
			this.m_metas.Clear();
			this.ParserParam = null;
			this.m_parseError = null;
			this.Password = null;
			this.Segments = null;
		}

		/// <summary>
		/// Each call appends a page, makes it current and clears the cached totals, so ColorPages
		/// and the surface properties include the page on their next read.
		/// </summary>
		public JobPage StartNewPage(string parserClass, PageFormat format, int dpiX, int dpiY)
		{
			var page = new JobPage(parserClass, format, dpiX, dpiY);
			this.m_pages.Add(page);
			this.CurrentPage = page;
			this.ResetPagesCache();
			return page;
		}

		/// <summary>
		/// Appends the given number of identical pages, each with ColorFound set to color, and
		/// clears the caches once at the end. With pages of 0 or less, nothing is added but the
		/// caches are still cleared. Example: pages 3 with color true raises OriginalColorPages by
		/// 3.
		/// </summary>
		public void SpoofPages(long pages, bool color, string parserClass, PageFormat format, int dpiX, int dpiY)
		{
			for (int i = 0; i < pages; i++)
			{
				var page = new JobPage(parserClass, format, dpiX, dpiY) { ColorFound = color };
				this.m_pages.Add(page);
				this.CurrentPage = page;
			}
			this.ResetPagesCache();
		}

		/// <summary>
		/// Checks the index against the current page count, so an empty document throws for any
		/// index, including 0.
		/// </summary>
		public JobPage GetPage(int page)
		{
			if (page < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(page), page, "page index cannot be < 0!");
			}
			if (page >= this.m_pages.Count)
			{
				throw new ArgumentOutOfRangeException(nameof(page), page, $"page index out of range (max={this.m_pages.Count})");
			}
			return this.m_pages[page];
		}

		public void RemoveLastPage()
		{
			// The document keeps at least one page here: with 0 or 1 pages the call does nothing,
			// and LAST_PAGE_REMOVED is not set.
			if (this.m_pages.Count <= 1) return;
			this.m_pages.RemoveAt(this.m_pages.Count - 1);
			this.ResetPagesCache();
			// Records the removal as a boolean metadata entry, which the copy constructor carries
			// over along with the other metas.
			this.MetaSetBool("LAST_PAGE_REMOVED", true);
		}

		/// <summary>Identifier of the spool</summary>
		public string SpoolId { get; set; }

		/// <summary>
		/// Page courante du job
		/// </summary>
		public JobPage CurrentPage { get; private set; }

		/// <summary>Format des pages par défaut</summary>
		public PageFormat DefaultFormat { get; set; }

		/// <summary>
		/// Counts pages that found color and were not black-forced. Example: pages (color), (color,
		/// black-forced) and (no color) give 1.
		/// </summary>
		private int ComputeNumColorPages()
		{
			return this.m_pages.Count == 0 ? 0 : this.m_pages.Count(page => !page.BlackForced && page.ColorFound);
		}

		/// <summary>
		/// Sums each page's format surface and multiplies by the copy count, treating an NbCopies
		/// of 0 or less as 1. Example: two pages of surface 5 give 30 with NbCopies 3, and 10 with
		/// NbCopies 0.
		/// </summary>
		private double ComputeTotalSurface()
		{
			double surface = this.m_pages.Count == 0 ? 0 : this.m_pages.Sum(page => page.Format.Surface);
			return surface * Math.Max(this.NbCopies, 1);
		}

		/// <summary>
		/// Same calculation as ComputeTotalSurface, but using each format's SurfaceA4 value.
		/// </summary>
		private double ComputeSurfaceRatio()
		{
			double surface = this.m_pages.Count == 0 ? 0 : this.m_pages.Sum(page => page.Format.SurfaceA4);
			return surface * Math.Max(this.NbCopies, 1);
		}

		/// <summary>
		/// Called by StartNewPage, SpoofPages and RemoveLastPage. Nothing is recomputed here; each
		/// value is rebuilt on its next property read.
		/// </summary>
		private void ResetPagesCache()
		{
			this.m_cacheColorPages = null;
			this.m_cacheOriginalColorPages = null;
			this.m_cacheSurface = null;
			this.m_cacheSurfaceRatio = null;
		}

		/// <summary>Nombre de pages contenant de la couleur, après force du noir</summary>
		public int ColorPages
		{
			// All four cached properties follow the same pattern: compute on the first read, store
			// the result, and return it until ResetPagesCache clears it.
			get
			{
				if (this.m_cacheColorPages != null) return this.m_cacheColorPages.Value;
				int nb = this.ComputeNumColorPages();
				this.m_cacheColorPages = nb;
				return nb;
			}
		}

		/// <summary>Nombre de pages contenant de la couleur, avant force du noir</summary>
		public int OriginalColorPages
		{
			get
			{
				if (this.m_cacheOriginalColorPages != null) return this.m_cacheOriginalColorPages.Value;
				// Unlike ColorPages, BlackForced is ignored here, so every page with ColorFound is
				// counted, whether black-forced or not.
				int nb = this.m_pages.Count(p => p.ColorFound);
				this.m_cacheOriginalColorPages = nb;
				return nb;
			}
		}

		/// <summary>Surface totale du document</summary>
		public double TotalSurface
		{
			get
			{
				if (this.m_cacheSurface != null) return this.m_cacheSurface.Value;
				double surface = this.ComputeTotalSurface();
				this.m_cacheSurface = surface;
				return surface;
			}
		}

		/// <summary>Surface relative en A4</summary>
		public double TotalSurfaceA4
		{
			get
			{
				if (this.m_cacheSurfaceRatio != null) return this.m_cacheSurfaceRatio.Value;
				double ratio = this.ComputeSurfaceRatio();
				this.m_cacheSurfaceRatio = ratio;
				return ratio;
			}
		}

		public double SurfaceRatio
		{
			get
			{
				// Average A4-relative surface per printed page, with NbCopies clamped to at least
				// 1 on both sides. Example: pages with SurfaceA4 of 1 and 2 and NbCopies 3 give a
				// TotalSurfaceA4 of 9 and an nb of 6, so the ratio is 1.5. An empty document
				// returns 0 instead of dividing by zero.
				int nb = this.m_pages.Count * Math.Max(this.NbCopies, 1);
				if (nb == 0) return 0;
				return this.TotalSurfaceA4 / nb;
			}
		}

		/// <summary>Surface de texte/graphiques imprimés sur le document</summary>
		public double ImagesSurface
		{
			get => this.m_imagesSurface;
			set
			{
				this.m_imagesSurface = value;
				this.MetaSetInt64(JobDocument.META_IMAGES_SURFACE, (long)value);
			}
		}
		
		public int TextLength
		{
			get => this.m_textLength;
			set
			{
				this.m_textLength = value;
				// Stored in metadata as a long, so MetaGetInt64 can read it back.
				this.MetaSetInt64(JobDocument.META_TEXT_LENGTH, value);
			}
		}

		public string Title
		{
			get => this.MetaGetString(JobDocument.META_TITLE);
			set
			{
				// Null or empty titles are ignored, so this setter cannot clear a title; only
				// MetaSet with null removes the entry. The same rule applies to OriginalTitle,
				// Application, the user setters and Station.
				if (!string.IsNullOrEmpty(value))
				{
					this.MetaSet(JobDocument.META_TITLE, value);
				}
			}
		}

		public string OriginalTitle
		{
			get => this.MetaGetString(JobDocument.META_ORIGINAL_TITLE);
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					this.MetaSet(JobDocument.META_ORIGINAL_TITLE, value);
				}
			}
		}

		public string Application
		{
			get => this.MetaGetString(JobDocument.META_APPLICATION);
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					this.MetaSet(JobDocument.META_APPLICATION, value);
				} 
			}
		}

		public bool Duplex
		{
			get => this.MetaGetBool(JobDocument.META_DUPLEX);
			set => this.MetaSetBool(JobDocument.META_DUPLEX, value);
		}

		public bool PostTransfoDuplex
		{
			// Falls back to Duplex until a value is assigned; after that, the assigned value is
			// returned even if Duplex changes.
			get => this.m_postTransfoDuplex != null ? this.m_postTransfoDuplex.Value : this.Duplex;
			set => this.m_postTransfoDuplex = value;
		}

		public bool Stapled
		{
			get => this.MetaGetBool(JobDocument.META_STAPLED);
			set => this.MetaSetBool(JobDocument.META_STAPLED, value);
		}

		public bool Folded
		{
			get => this.MetaGetBool(JobDocument.META_FOLDED);
			set => this.MetaSetBool(JobDocument.META_FOLDED, value);
		}

		public bool EconoMode
		{
			get => this.MetaGetBool(JobDocument.META_ECONOMODE);
			set => this.MetaSetBool(JobDocument.META_ECONOMODE, value);
		}

		public bool HighQuality
		{
			get => this.MetaGetBool(JobDocument.META_HIGH_QUALITY);
			set => this.MetaSetBool(JobDocument.META_HIGH_QUALITY, value);
		}
		
		public string Paper
		{
			get => this.MetaGetString(JobDocument.META_PAPER);
			// Unlike Title, a null value here reaches MetaSet and removes the PAPER entry; Tray
			// and Vendor behave the same way.
			set => this.MetaSetString(JobDocument.META_PAPER, value);
		}

		public string Tray
		{
			get => this.MetaGetString(JobDocument.META_TRAY);
			set => this.MetaSetString(JobDocument.META_TRAY, value);
		}
		
		private bool? m_postTransfoDuplex;

		public bool ColorAuto
		{
			get => this.MetaGetBool(JobDocument.META_COLOR_AUTO);
			set => this.MetaSetBool(JobDocument.META_COLOR_AUTO, value);
		}

		public bool ColorFound
		{
			get => this.MetaGetBool(JobDocument.META_COLOR_FOUND);
			set => this.MetaSetBool(JobDocument.META_COLOR_FOUND, value);
		}

		public bool BlackForced
		{
			get => this.MetaGetBool(JobDocument.META_BLACK_FORCED);
			set => this.MetaSetBool(JobDocument.META_BLACK_FORCED, value);
		}

		public bool ColorFull { get; set; }

		/// <summary>
		/// Counts pages as stored, ignoring duplex and copies.
		/// </summary>
		public int NbLogicalPages => this.m_pages.Count;

		/// <summary>
		/// Nombre de pages physiques original (prend en compte le hack duplex)
		/// </summary>
		public int NbPhysicalPages
		{
			get
			{
				// Example: 5 pages, duplex, 2 copies gives (5 + 1) / 2 = 3 sheets, times 2 = 6.
				// NbCopies is used as is here, so 0 copies gives 0.
				int nb = this.m_pages.Count;
				if (this.Duplex) nb = (nb + 1) / 2;
				nb *= this.NbCopies;
				return nb;
			}
		}

		public string Code
		{
			get => this.MetaGetString(JobDocument.META_CODE);
			// Null removes the CODE entry, and empty strings are stored, unlike with the filtering
			// setters.
			set => this.MetaSet(JobDocument.META_CODE, value);
		}

		public string Password { get; set; }

		public bool CanPreview
		{
			get => this.MetaGetBool(JobDocument.META_PREVIEW);
			set => this.MetaSetBool(JobDocument.META_PREVIEW, value);
		}
		
		public object ParserParam { get; set; }

		public string UserName
		{
			get => this.MetaGetString(JobDocument.META_USER_NAME);
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					this.MetaSet(JobDocument.META_USER_NAME, value);
				}
			}
		}

		public string UserDomain
		{
			get => this.MetaGetString(JobDocument.META_USER_DOMAIN);
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					this.MetaSet(JobDocument.META_USER_DOMAIN, value);
				}
			}
		}

		public string UserPrincipalName
		{
			get => this.MetaGetString(JobDocument.META_USER_UPN);
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					this.MetaSet(JobDocument.META_USER_UPN, value);
				}
			}
		}

		public void SetUserNameOrPrincipal(string value)
		{
			// Blank input is ignored. A value with '@' after its first character is taken as a
			// principal name: "user@domain" sets UserPrincipalName, while "@user" sets UserName.
			if (string.IsNullOrWhiteSpace(value)) return;
			if (value.IndexOf('@') > 0)
			{
				this.UserPrincipalName = value;
			}
			else
			{
				this.UserName = value;
			}
		}

		/// <summary>Returns the readonly list of pages of this document</summary>
		public IReadOnlyList<JobPage> Pages => this.m_pages;

		public void ClearUserIdentity()
		{
			// Null makes MetaSet remove the keys, which the filtering setters cannot do;
			// UserPrincipalName is left in place.
			this.MetaSet(JobDocument.META_USER_NAME, null);
			this.MetaSet(JobDocument.META_USER_DOMAIN, null);
		}

		public void ClearStationIdentity()
		{
			this.MetaSet(JobDocument.META_STATION, null);
		}

		public string Station
		{
			get => this.MetaGetString(JobDocument.META_STATION);
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					this.MetaSet(JobDocument.META_STATION, value);
				}
			}
		}

		public OsClass StationOS { get; set; }

		public FileSegmentList Segments { get; set; }
		
		#region Meta Infos...

		public bool Watermark
		{
			get => this.MetaGetBool(JobDocument.META_WATERMARK);
			set => this.MetaSetBool(JobDocument.META_WATERMARK, value);
		}

		public string Vendor
		{
			get => this.MetaGetString(JobDocument.META_VENDOR);
			set => this.MetaSetString(JobDocument.META_VENDOR, value);
		}

		#endregion

		/// <summary>
		/// Only releases the current page reference; pages, metadata and ParserParam stay.
		/// </summary>
		public void CleanUp()
		{
			this.CurrentPage = null;
		}

		#region Arbitrary Metadata...

		public bool MetaExists(string name) => this.m_metas.ContainsKey(name);

		public IList<KeyValuePair<string, object>> Metas => this.m_metas.ToReadOnlyList();

		public object MetaGet(string name)
		{
			// Null means the key is absent, since MetaSet never stores null.
			this.m_metas.TryGetValue(name, out var value);
			return value;
		}

		public long MetaGetInt64(string name, long value = 0)
		{
			// The stored value must be a boxed long, as MetaSetInt64 stores it, or be absent; a
			// missing key yields the value argument.
			return (long?)this.MetaGet(name) ?? value;
		}

		public string MetaGetString(string name, string value = null)
		{
			// A value of another type also yields the default, because the as operator returns
			// null for it.
			return this.MetaGet(name) as string ?? value;
		}

		public bool MetaGetBool(string name, bool value = false)
		{
			// A missing key yields the value argument; a boxed bool from MetaSetBool unboxes here
			// directly.
			return (bool?)this.MetaGet(name) ?? value;
		}

		public void MetaSet(string name, object value)
		{
			// Removing on null keeps the dictionary free of null values, so MetaExists and MetaGet
			// agree on whether a key is absent.
			if (value == null)
			{
				this.m_metas.Remove(name);
			}
			else
			{
				this.m_metas[name] = value;
			}
		}
		
		public void MetaSetInt64(string name, long value) => this.MetaSet(name, value);

		public void MetaSetString(string name, string value) => this.MetaSet(name, value);
		
		public void MetaSetBool(string name, bool value) => this.MetaSet(name, value);

		#endregion

		/// <summary>Parse error informations (created on first access)</summary>
		public JobParseError ParseError => this.m_parseError ?? (this.m_parseError = new JobParseError());

		/// <summary>
		/// Reads the field directly so a document without errors never allocates a JobParseError;
		/// both a null field and an empty one give false.
		/// </summary>
		public bool HasParseErrors => this.m_parseError?.Count > 0;

		public void OpenDebugStream() => throw new NotImplementedException("OpenDebugStream available only in debug mode");

		public TextWriter DebugStream => null;

		public bool IsDebugEnabled => false;

		public string CloseDebugStream() => throw new NotImplementedException("OpenDebugStream available only in debug mode");
	}

}
