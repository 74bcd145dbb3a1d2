/*
 * Represents IPP keyword values and reuses shared instances where it can. Well-known keywords are
 * static fields. Together with more unnamed keywords and the IppMediaFormats sizes, they fill the
 * Keywords table, which builds a ByteStringTokenMap keyed by each value's ASCII bytes. Return
 * (from a string) and ParseFrom (from wire bytes) both look up that map first and allocate a new
 * instance only on a miss. Equal keywords may therefore be different objects, and comparisons must
 * use Equals, which compares Value. On output a keyword is written as length-prefixed ASCII.
 */
using System.Text;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using System.Runtime.CompilerServices;
using System;

namespace Renvolia.Printing.Ipp
{
	public sealed class IppKeyword : IppString
	{

		/// <summary>
		/// Listed values come back as the shared instance, while any other string gets a fresh
		/// instance on every call, so reference equality is not a valid test.
		/// </summary>
		public static IppKeyword Return(string value)
		{
			return Tokens.TryGetValue(value, out var iv) ? iv : new(value);
		}

		//note: currently, all keywords are ASCII because of the way we parse text
		public static readonly IppKeyword Aborted = new("aborted");
		public static readonly IppKeyword All = new("all");
		public static readonly IppKeyword Attempted = new("attempted");
		public static readonly IppKeyword Auto = new("auto");
		public static readonly IppKeyword AutoMonochrome = new("auto-monochrome");
		public static readonly IppKeyword Cmyk = new("cmyk");
		public static readonly IppKeyword Color = new("color");
		public static readonly IppKeyword Copies = new("copies");
		public static readonly IppKeyword Default = new("default");
		public static readonly IppKeyword Deflate = new("deflate");
		public static readonly IppKeyword Display = new("display");
		public static readonly IppKeyword Document = new("document");
		public static readonly IppKeyword DocumentAccess = new("document-access");
		public static readonly IppKeyword DocumentMetadata = new("document-metadata");
		public static readonly IppKeyword DocumentObject = new("document-object");
		public static readonly IppKeyword DocumentNumbers = new("document-numbers");
		public static readonly IppKeyword DocumentFormat = new("document-format");
		/// <summary>
		/// The empty string is kept as a keyword value; it serializes as a zero length prefix with
		/// no payload.
		/// </summary>
		public static readonly IppKeyword Empty = new(string.Empty);
		public static readonly IppKeyword Envelope = new("envelope");
		public static readonly IppKeyword FaceDown = new("face-down");
		public static readonly IppKeyword Finishings = new("finishings");
		public static readonly IppKeyword Indefinite = new("indefinite");
		public static readonly IppKeyword IppGet = new("ippget");
		public static readonly IppKeyword JobName = new("job-name");
		public static readonly IppKeyword Main = new("main");
		public static readonly IppKeyword Manual = new("manual");
		public static readonly IppKeyword Media = new("media");
		public static readonly IppKeyword MediaCol = new("media-col");
		public static readonly IppKeyword MediaSize = new("media-size");
		public static readonly IppKeyword MediaSource = new("media-source");
		public static readonly IppKeyword MediaType = new("media-type");
		public static readonly IppKeyword Mono = new("mono");
		public static readonly IppKeyword Monochrome = new("monochrome");
		public static readonly IppKeyword NoHold = new("no-hold");
		public static readonly IppKeyword PageRanges = new("page-ranges");
		public static readonly IppKeyword Pages = new("pages");
		public static readonly IppKeyword PrintColorMode = new("print-color-mode");
		/// <summary>"Off", as in, no encryption</summary>
		public static readonly IppKeyword None = new("none");
		public static readonly IppKeyword OneSided = new("one-sided");
		public static readonly IppKeyword Other = new("other");
		public static readonly IppKeyword Sides = new("sides");
		public static readonly IppKeyword Sound = new("sound");
		public static readonly IppKeyword Ssl3 = new("ssl3");
		public static readonly IppKeyword StationeryLetterhead = new("stationery-letterhead");
		public static readonly IppKeyword StationeryPlain = new("stationery-plain");
		public static readonly IppKeyword Tls = new("tls");
		public static readonly IppKeyword TwoSidedLongEdge = new ("two-sided-long-edge");
		public static readonly IppKeyword TwoSidedShortEdge = new ("two-sided-short-edge");

		/// <summary>
		/// Static fields initialize in textual order, so this table must stay below every field it
		/// lists or it would hold nulls. Reading the IppMediaFormats fields first runs that class's
		/// static initializer, so those entries are set. Entries created inline here, such as the
		/// tray names, have no field and are reachable only through Return or ParseFrom.
		/// </summary>
		private static readonly IppKeyword[] Keywords =
		[
			All,
			None,
			Auto,
			Default,
			Other,

			Aborted,
			Attempted,
			AutoMonochrome,
			Cmyk,
			Color,
			Copies,
			Empty,
			Envelope,
			Display,
			Document,
			DocumentAccess,
			DocumentFormat,
			DocumentMetadata,
			DocumentNumbers,
			DocumentObject,
			Deflate,
			FaceDown,
			Finishings,
			Indefinite,
			IppGet,
			JobName,
			Main,
			Manual,
			Media,
			MediaCol,
			MediaSize,
			MediaSource,
			MediaType,
			Mono,
			Monochrome,
			NoHold,
			PageRanges,
			Pages,
			PrintColorMode,
			Sides,
			Sound,
			Ssl3,
			StationeryLetterhead,
			StationeryPlain,
			Tls,
			new IppKeyword("top"),
			new IppKeyword("right"),
			new IppKeyword("bottom"),
			new IppKeyword("left"),

			new IppKeyword("tray-1"),
			new IppKeyword("tray-2"),
			new IppKeyword("tray-3"),
			new IppKeyword("tray-4"),
			new IppKeyword("by-pass-tray"),
			OneSided,
			TwoSidedLongEdge,
			TwoSidedShortEdge,

			new IppKeyword("completed"),
			new IppKeyword("not-completed"),


			new IppKeyword("canceled"),
			new IppKeyword("pending"),
			new IppKeyword("pending-held"),
			new IppKeyword("processing"),
			new IppKeyword("processing-stopped"),

			new IppKeyword("fuser"),
			new IppKeyword("opc"),
			new IppKeyword("toner"),
			new IppKeyword("transfer-unit"),
			new IppKeyword("waste-toner"),

			new IppKeyword("1.0"),
			new IppKeyword("1.1"),
			new IppKeyword("2.0"),

			new IppKeyword("adobe-1.0"),
			new IppKeyword("adobe-1.1"),
			new IppKeyword("adobe-1.2"),
			new IppKeyword("adobe-1.3"),
			new IppKeyword("adobe-1.4"),
			new IppKeyword("adobe-1.5"),
			new IppKeyword("adobe-1.6"),
			new IppKeyword("adobe-1.7"),

			new IppKeyword("iso-32000-1_2008"),

			new IppKeyword("graphics"),
			new IppKeyword("photo"),
			new IppKeyword("text"),
			new IppKeyword("text-and-graphics"),

			// multiple-document-handling-supported
			new IppKeyword("separate-documents-collated-copies"),
			new IppKeyword("separate-documents-uncollated-copies"),
			new IppKeyword("single-document"),

			new IppKeyword("long-edge-first"),
			new IppKeyword("short-edge-first"),

			new IppKeyword("media-bottom-margin"),
			new IppKeyword("media-left-margin"),
			new IppKeyword("media-right-margin"),
			new IppKeyword("media-top-margin"),

			new IppKeyword("cardstock"),
			new IppKeyword("corrogated-board"),
			new IppKeyword("labels"),
			new IppKeyword("letterhead"),
			new IppKeyword("stationery"),
			new IppKeyword("stationery-bond"),
			new IppKeyword("stationery-coated"),
			new IppKeyword("stationery-colored"),
			new IppKeyword("stationery-fine"),
			new IppKeyword("stationery-lightweight"),
			new IppKeyword("stationery-heavyweight"),
			new IppKeyword("stationery-preprinted"),
			new IppKeyword("transparency"),

			new IppKeyword("jp.co.toshibatec.thick"),
			new IppKeyword("jp.co.toshibatec.thick2"),
			new IppKeyword("jp.co.toshibatec.thick3"),
			new IppKeyword("jp.co.toshibatec.recycled"),

			// media (standard):
			IppMediaFormats.IsoA3,
			IppMediaFormats.IsoA4,
			IppMediaFormats.IsoA5,
			IppMediaFormats.IsoA6,
			IppMediaFormats.IsoB4,
			IppMediaFormats.IsoB5,
			IppMediaFormats.IsoB6,
			IppMediaFormats.IsoC5,
			IppMediaFormats.IsoC6,
			IppMediaFormats.IsoDl,
			IppMediaFormats.IsoSrA3,
			IppMediaFormats.IsoSrA4,
			IppMediaFormats.NaArchB,
			IppMediaFormats.NaExecutive,
			IppMediaFormats.NaFoolscap,
			IppMediaFormats.NaGovtLegal,
			IppMediaFormats.NaGovtLetter,
			IppMediaFormats.NaInvoice,
			IppMediaFormats.NaLedger,
			IppMediaFormats.NaLegal,
			IppMediaFormats.NaLetter,
			IppMediaFormats.NaMonarch,
			IppMediaFormats.NaNumber10,
			IppMediaFormats.NaOficio,

			// media custom range
			new IppKeyword("custom_max_320x600mm"),
			new IppKeyword("custom_min_90x148mm"),
			new IppKeyword("jis_b4_257x364mm"),
			new IppKeyword("jis_b5_182x257mm"),
			new IppKeyword("jis_b6_128x182mm"),
			new IppKeyword("na_10x14_10x14in"),
			new IppKeyword("na_11x15_11x15in"),
			new IppKeyword("na_5x7_5x7in"),
			new IppKeyword("na_index-4x6_4x6in"),
			new IppKeyword("oe_8-25x14_8.25x14in"),
			new IppKeyword("om_folio_210x330mm"),
			new IppKeyword("om_folio-sp_215x315mm"),
			new IppKeyword("om_pa-kai_267x389mm"),
			new IppKeyword("om_195x267_195x267mm"),
		];

		/// <summary>
		/// Built from Keywords, so it must be declared after that table. Each instance is keyed by
		/// its Value encoded as ASCII, which lets wire bytes be matched without decoding them
		/// first.
		/// </summary>
		private static readonly ByteStringTokenMap<IppKeyword> Tokens = new(Keywords, x => x.Value, Encoding.ASCII);

		/// <summary>
		/// The hit path decodes nothing and returns a shared instance.
		/// </summary>
		public static IppKeyword ParseFrom(scoped in ReadOnlySpan<byte> value)
		{
			if (!Tokens.TryGetValue(value, out var result))
			{ // slow path?
#pragma warning disable MA0081
				// On a miss the bytes are decoded as ASCII into a new keyword that is not added to
				// the map, so the same unknown keyword parsed twice gives two instances.
				result = new IppKeyword(Encoding.ASCII.GetString(value));
#pragma warning restore MA0081
			}
			return result;
		}

		public override IppTag Tag => IppTag.Keyword;

		/// <summary>
		/// The constructor is public, so callers can create instances that bypass the shared table;
		/// Equals still treats them as equal to the shared ones.
		/// </summary>
		public IppKeyword(string value)
			: base(value)
		{ }

		/// <summary>
		/// Quoted so that the empty keyword is still visible in output.
		/// </summary>
		public override string ToString() => "'" + this.Value + "'";

		/// <summary>
		/// Uses the ASCII writer, which takes the char count as the byte length.
		/// </summary>
		public override void SerializeTo(ref BufferFormatter writer)
		{
			IppFrameWriter.WriteTextAscii(ref writer, this.Value.AsSpan());
		}

		/// <summary>
		/// Accepts a plain string as well as an IppKeyword; the string case defers to the base
		/// class comparison.
		/// </summary>
		public override bool Equals(object? obj)
		{
			return obj switch
			{
				IppKeyword kw => this.Equals(kw),
				string str => base.Equals(str),
				_ => false
			};
		}

		/// <summary>
		/// Only another IppKeyword can match, so an IppName with the same text is not equal to this
		/// value.
		/// </summary>
		public override bool Equals(IppValue? value) => value is IppKeyword other && this.Equals(other);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppKeyword? value) => value is not null && value.Value == this.Value;

		/// <summary>
		/// Hashes Value, matching Equals, which compares Value alone.
		/// </summary>
		public override int GetHashCode() => this.Value.GetHashCode();

	}

}
