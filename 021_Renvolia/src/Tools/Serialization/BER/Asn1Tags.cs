/*
 * Byte constants for reading and building the identifier octet of an X.690 (BER) encoding, which
 * packs the tag class, the constructed flag and the tag number into one byte; a caller masks a
 * byte with ClassMask and TagMask, then compares each part with the named values.
 */
namespace Renvolia.Tools.Serialization.BER
{
	using System;

	public class Asn1TagClasses
	{ // Based upon X.690
		/// <summary>
		/// Bits 8 and 7 give the class; Private equals ClassMask because both bits are set.
		/// </summary>
		public const Byte ClassMask = 0xc0;
		public const Byte Universal = 0x00;
		public const Byte Application = 0x40;
		public const Byte ContextSpecific = 0x80;
		public const Byte Private = 0xc0;
		public const Byte Constructed = 0x20;
	}

	public class Asn1Tags
	{ // Based upon X.690
		/// <summary>
		/// Example: 0x30 is Universal | Constructed | Sequence, and 0x30 &amp; TagMask gives 0x10.
		/// </summary>
		public const Byte TagMask = 0x1f;
		public const Byte EndOfContent = 0x00;
		public const Byte Boolean = 0x01;
		public const Byte Integer = 0x02;
		public const Byte BitString = 0x03;
		public const Byte OctetString = 0x04;
		public const Byte Null = 0x05;
		public const Byte ObjectIdentifier = 0x06;
		public const Byte ObjectDescriptor = 0x07;
		public const Byte External = 0x08;
		public const Byte Real = 0x09;
		public const Byte Enumerated = 0x0a;
		public const Byte EmbeddedPdv = 0x0b;
		public const Byte Utf8String = 0x0c;
		public const Byte RelativeOid = 0x0d;
		public const Byte Sequence = 0x10;
		public const Byte Set = 0x11;
		public const Byte NumericString = 0x12;
		public const Byte PrintableString = 0x13;
		public const Byte T61String = 0x14;
		public const Byte VideotexString = 0x15;
		public const Byte IA5String = 0x16;
		public const Byte UtcTime = 0x17;
		public const Byte GeneralizedTime = 0x18;
		public const Byte GraphicString = 0x19;
		public const Byte VisibleString = 0x1a;
		public const Byte GeneralString = 0x1b;
		public const Byte UniversalString = 0x1c;
		public const Byte CharacterString = 0x1d;
		public const Byte BmpString = 0x1e;
	}
}
