/*
 * Wraps the single identifier byte of an ASN.1 element and decodes its three parts: the class in
 * the top two bits, the constructed flag in bit 0x20, and the number in the low five bits. Tags
 * are built from a universal type plus the constructed flag, through the Application, Context and
 * Private helpers, or from a class, index and flag. Every path ends in the one Value byte. That
 * byte is the only state, and it is the only thing that equality, hashing, ordering and Accept
 * look at. ToString turns the byte back into a readable name, using TagNames for tags outside the
 * three named classes.
 */
using System;

namespace Renvolia.Serialization.Asn1
{
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;

	/// <summary>Represente un tag ASN1 au format binaire</summary>
	/// <remarks>
	/// Un tag est constitué d'un octet dont les bits encodent les données suivantes:
	/// - Bit 7-8: la classe du tag (universal, application, contexte, privé)
	/// - Bit 6: 0 si primitif, 1 si constructé
	/// - Bit 5-1: index de l'objet (sauf pour les types universels)
	/// </remarks>
	public readonly struct Asn1Tag : IEquatable<Asn1Tag>
	{ // primitifs (les feuilles de l'arbre)
		public static readonly Asn1Tag EndOfContent = new(Asn1TagType.EndOfContent, constructed: false);
		public static readonly Asn1Tag Bool = new(Asn1TagType.Bool, constructed: false);
		public static readonly Asn1Tag Integer = new(Asn1TagType.Integer, constructed: false);
		public static readonly Asn1Tag BitString = new(Asn1TagType.BitString, constructed: false);
		public static readonly Asn1Tag OctetString = new(Asn1TagType.OctetString, constructed: false);
		public static readonly Asn1Tag NullObj = new(Asn1TagType.NullObj, constructed: false);
		public static readonly Asn1Tag Oid = new(Asn1TagType.Oid, constructed: false);
		public static readonly Asn1Tag ObjectDescriptor = new(Asn1TagType.ObjectDescriptor, constructed: false);
		public static readonly Asn1Tag ExternalInstance = new(Asn1TagType.ExternalInstanceOf, constructed: false);
		public static readonly Asn1Tag Real = new(Asn1TagType.Real, constructed: false);
		public static readonly Asn1Tag Enumerated = new(Asn1TagType.Enumerated, constructed: false);
		public static readonly Asn1Tag EmbeddedPDV = new(Asn1TagType.EmbeddedPDV, constructed: false);
		public static readonly Asn1Tag Utf8String = new(Asn1TagType.Utf8String, constructed: false);

		// constructés (les noeuds internes de l'abre)
		public static readonly Asn1Tag Sequence = new(Asn1TagType.Sequence, constructed: true);
		/// <summary>
		/// Sequence and Set are the only predefined tags built with the constructed flag, so their
		/// Value has 0x20 added to the type number.
		/// </summary>
		public static readonly Asn1Tag Set = new(Asn1TagType.Set, constructed: true);

		public static readonly Asn1Tag NumericString = new(Asn1TagType.NumericString, constructed: false);
		public static readonly Asn1Tag PrintableString = new(Asn1TagType.PrintableString, constructed: false);
		public static readonly Asn1Tag T61String = new(Asn1TagType.T61String, constructed: false);
		public static readonly Asn1Tag IA5String = new(Asn1TagType.IA5String, constructed: false);
		public static readonly Asn1Tag UtcTime = new(Asn1TagType.UtcTime, constructed: false);
		public static readonly Asn1Tag GeneralizedTime = new(Asn1TagType.GeneralizedTime, constructed: false);
		public static readonly Asn1Tag GraphicString = new(Asn1TagType.GraphicString, constructed: false);
		public static readonly Asn1Tag VisibleString = new(Asn1TagType.VisibleString, constructed: false);
		public static readonly Asn1Tag GeneralString = new(Asn1TagType.GeneralString, constructed: false);
		public static readonly Asn1Tag UniversalString = new(Asn1TagType.UniversalString, constructed: false);
		public static readonly Asn1Tag CharacterString = new(Asn1TagType.CharacterString, constructed: false);
		public static readonly Asn1Tag BmpString = new(Asn1TagType.BmpString, constructed: false);

		/// <summary>
		/// Raw identifier byte and the sole field, so two tags are equal exactly when these bytes
		/// are equal.
		/// </summary>
		public readonly byte Value;

		#region Static Helpers...

		public static Asn1Tag Universal(Asn1TagType type, bool constructed = false)
		{
			return new(type, constructed);
		}

		/// <summary>
		/// Sets the top two bits to 01. The index is OR-ed in without masking, so it must fit in
		/// the low five bits; for example, index 32 would set the constructed bit 0x20 instead.
		/// </summary>
		public static Asn1Tag Application(int index, bool constructed = false)
		{
			var tag = (byte)(0x40 | index);
			if (constructed) tag |= 0x20;
			return new(tag);
		}

		/// <summary>
		/// Same scheme with class bits 10: Context(0, true) gives 0x80 | 0x20 = 0xA0.
		/// </summary>
		public static Asn1Tag Context(int index, bool constructed = false)
		{
			var tag = (byte)(0x80 | index);
			if (constructed) tag |= 0x20;
			return new(tag);
		}

		/// <summary>
		/// Class bits 11, so Private(1) gives 0xC1.
		/// </summary>
		public static Asn1Tag Private(int index, bool constructed = false)
		{
			var tag = (byte)(0xC0 | index);
			if (constructed) tag |= 0x20;
			return new(tag);
		}

		#endregion

		/// <summary>
		/// Indexed by the low five bits of the tag; the 32 entries cover every value from 0 to 31,
		/// so the lookup in ToString cannot run past the end.
		/// </summary>
		internal static readonly string[] TagNames =
		[
			"EOC",
			"BOOL",
			"INTEGER",
			"BIT STRING",
			"OCTET STRING",
			"NULLOBJ",
			"OID",
			"OBJECT DESCRIPTOR",
			"EXTERNAL INSTANCE OF",
			"REAL",
			"ENUMERATED",
			"EMBEDDED PDV",
			"UTF8 STRING",
			"RESERVED 13",
			"RESERVED 14",
			"RESERVED 15",
			"SEQUENCE",
			"SET",
			"NUMERIC STRING",
			"PRINTABLE STRING",
			"T61 STRING",
			"RESERVED 21",
			"IA5 STRING",
			"UTC TIME",
			"GENERALIZED TIME",
			"GRAPHIC STRING",
			"VISIBLE STRING",
			"GENERAL STRING",
			"UNIVERSAL STRING",
			"CHARACTER STRING",
			"BMP STRING",
			"REVERSED 31",
		];

		public Asn1Tag(byte tag)
		{
			this.Value = tag;
		}

		/// <summary>
		/// The type value is used as the whole byte, so its class bits are whatever the enum value
		/// holds; only the constructed flag 0x20 is added.
		/// </summary>
		public Asn1Tag(Asn1TagType type, bool constructed)
		{
			this.Value = constructed ? (byte) ((byte) type | 0x20) : (byte) type;
		}

		/// <summary>
		/// Shifts the class into the top two bits and masks the index to five bits, so unlike the
		/// static helpers, an oversized index cannot spill into the flag or class bits; class 1,
		/// index 3, constructed gives 0x40 | 0x03 | 0x20 = 0x63.
		/// </summary>
		public Asn1Tag(Asn1TagClass @class, int index, bool constructed)
		{
			this.Value = (byte)((int)@class << 6 | index & 0x1F | (constructed ? 0x20 : 0) );
		}

		/// <summary>
		/// The top two bits shifted down, giving a value from 0 to 3.
		/// </summary>
		public Asn1TagClass TagClass
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (Asn1TagClass)((this.Value & 0xC0) >> 6);
		}

		/// <summary>
		/// Reads the low five bits as a type number whatever the class, so the result names a
		/// universal type only when the class is universal.
		/// </summary>
		public Asn1TagType TagType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (Asn1TagType)(this.Value & 0x1F);
		}

		public bool Primitive
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & 0x20) == 0;
		}

		public bool Constructed
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & 0x20) != 0;
		}

		public int Index
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Value & 0x1F;
		}

		/// <summary>
		/// Compares the whole byte, so a constructed tag and a primitive tag with the same number
		/// do not match.
		/// </summary>
		public bool Accept(Asn1Token token) => token.Tag.Value == this.Value;

		public override string ToString() => ToString(this.Value);

		/// <summary>
		/// Takes an int so that a raw byte can be passed. The class comes from tag &gt;&gt; 6 and
		/// the number from tag &amp; 31. Any class that is not one of the three named cases falls
		/// through to TagNames, which ignores the constructed bit.
		/// </summary>
		public static string ToString(int tag)
		{
			switch((Asn1TagClass)(tag >> 6))
			{
				case Asn1TagClass.Application:
				{
					return $"[APPLICATION {tag & 31}]";
				}
				case Asn1TagClass.ContextSpecific:
				{
					return $"[CONTEXT {tag & 31}]";
				}
				case Asn1TagClass.Private:
				{
					return $"[PRIVATE {tag & 31}]";
				}
				default:
				{
					return TagNames[tag & 31];
				}
			}
		}

		public override bool Equals(object? obj) => obj is Asn1Tag tag && Equals(tag);
		/// <summary>
		/// The byte itself is the hash, so the 256 possible tags never collide.
		/// </summary>
		public override int GetHashCode() => this.Value;
		public bool Equals(Asn1Tag other) => this.Value == other.Value;
		public static bool operator == (Asn1Tag x, Asn1Tag y) => x.Value == y.Value;
		public static bool operator != (Asn1Tag x, Asn1Tag y) => x.Value != y.Value;

		/// <summary>
		/// One stateless instance, exposed as Default, serves both as an equality comparer for
		/// dictionaries and as a comparer for sorting.
		/// </summary>
		public sealed class Comparer : IEqualityComparer<Asn1Tag>, IComparer<Asn1Tag>
		{
			public static readonly Comparer Default = new();

			private Comparer()
			{ }

			public bool Equals(Asn1Tag x, Asn1Tag y) => x.Value == y.Value;

			public int GetHashCode(Asn1Tag obj) => obj.GetHashCode();

			/// <summary>
			/// Orders by the raw byte, which sorts by class first, then by the constructed flag,
			/// then by number.
			/// </summary>
			public int Compare(Asn1Tag x, Asn1Tag y) => x.Value.CompareTo(y.Value);
		}
	}

}
