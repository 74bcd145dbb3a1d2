/*
 * Builds and unpacks Mono.Security ASN1 nodes for a small set of value types: booleans, integers,
 * OIDs, byte strings, bit strings, dates and sequences. Most builders defer to ASN1Convert, while
 * strings, bit strings and sequences are built directly from the tag constants declared here. The
 * readers check the node's tag before decoding and throw ArgumentException on a mismatch, except
 * GetBitString, which checks nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Renvolia.Serialization.Asn1
{
	using Mono.Security;

	public static class ASN1Helper
	{
		#region ASN1 types

		/// <summary>
		/// OR-ed into a universal type number to form the tag byte of a node that holds child
		/// nodes, as in the two tag constants at the end of this region.
		/// </summary>
		internal const byte ASN1_FLAG_CONSTRUCTED = 0x20;

		internal const byte ASN1_CLASS_UNIVERSAL = 0x00;

		internal const byte ASN1_CLASS_CONTEXT = 0x00;

		internal const byte ASN1_CLASS_APPLICATION = 0x00;

		internal const byte ASN1_CLASS_PRIVATE = 0x00;

		internal const byte ASN1_TYPE_EOC = 0x00;

		internal const byte ASN1_TYPE_BOOL = 0x01;

		internal const byte ASN1_TYPE_INTEGER = 0x02;

		internal const byte ASN1_TYPE_BIT_STRING = 0x03;

		internal const byte ASN1_TYPE_OCTET_STRING = 0x04;

		internal const byte ASN1_TYPE_NULLOBJ = 0x05;

		internal const byte ASN1_TYPE_OID = 0x06;

		internal const byte ASN1_TYPE_OBJECT_DESCRIPTOR = 0x07;

		internal const byte ASN1_TYPE_EXTERNAL_INSTANCE_OF = 0x08;

		internal const byte ASN1_TYPE_REAL = 0x09;

		internal const byte ASN1_TYPE_ENUMERATED = 0x0a;

		internal const byte ASN1_TYPE_EMBEDDED_PDV = 0x0b;

		internal const byte ASN1_TYPE_UTF8_STRING = 0x0c;

		internal const byte ASN1_TYPE_SEQUENCE = 0x10;

		internal const byte ASN1_TYPE_SET = 0x11;

		internal const byte ASN1_TYPE_NUMERIC_STRING = 0x12;

		internal const byte ASN1_TYPE_PRINTABLE_STRING = 0x13;

		internal const byte ASN1_TYPE_T61_STRING = 0x14;

		internal const byte ASN1_TYPE_IA5_STRING = 0x16;

		internal const byte ASN1_TYPE_UTC_TIME = 0x17;

		internal const byte ASN1_TYPE_GENERALIZED_TIME = 0x18;

		internal const byte ASN1_TYPE_GRAPHIC_STRING = 0x19;

		internal const byte ASN1_TYPE_VISIBLE_STRING = 0x1a;

		internal const byte ASN1_TYPE_GENERAL_STRING = 0x1b;

		internal const byte ASN1_TYPE_UNIVERSAL_STRING = 0x1c;

		internal const byte ASN1_TYPE_CHARACTER_STRING = 0x1d;

		internal const byte ASN1_TYPE_BMP_STRING = 0x1e;

		/// <summary>
		/// 0x20 | 0x10 gives 0x30, the tag byte that FromSequence and NewEmptySequence create.
		/// </summary>
		internal const byte ASN1_TAG_SEQUENCE = ASN1_FLAG_CONSTRUCTED | ASN1_TYPE_SEQUENCE;

		internal const byte ASN1_TAG_SET = ASN1_FLAG_CONSTRUCTED | ASN1_TYPE_SET;

		#endregion

		/// <summary>
		/// True and False are single shared instances handed out by FromBoolean, while NullObj
		/// builds a fresh empty node on every read.
		/// </summary>
		public static readonly ASN1 False = new ASN1(0x01, new byte[1] { 0x00 }); // not x00 is True, x00 is False
		public static readonly ASN1 True = new ASN1(0x01, new byte[1] { 0xFF });
		public static ASN1 NullObj { get { return new ASN1(ASN1_TYPE_NULLOBJ); } }

		public static ASN1 FromOid(string oid)
		{
			return ASN1Convert.FromOid(oid);
		}

		public static ASN1 FromBoolean(bool value)
		{
			return value ? True : False;
		}

		public static ASN1 FromInt32(int value)
		{
			return ASN1Convert.FromInt32(value);
		}

		public static ASN1 FromString(string value)
		{
			return FromString(value, Encoding.UTF8);
		}

		/// <summary>
		/// Stores the encoded bytes under the OCTET STRING tag 0x04 whatever the encoding, so the
		/// encoding is not recorded and GetString must be given the same one to round-trip.
		/// </summary>
		public static ASN1 FromString(string value, Encoding encoding)
		{
			return new ASN1(ASN1_TYPE_OCTET_STRING, encoding.GetBytes(value));
		}

		public static string GetString(ASN1 value)
		{
			return GetString(value, Encoding.UTF8);
		}

		public static string GetString(ASN1 value, Encoding encoding)
		{
			// Only tag 0x04 is accepted, so a node tagged UTF8 STRING (0x0c) or any other string
			// type is rejected here.
			if (value.Tag != ASN1_TYPE_OCTET_STRING) throw new ArgumentException("ASN1 is not a string", "value");

			return encoding.GetString(value.Value);
		}

		public static Asn1Oid GetOid(ASN1 value)
		{
			if (value.Tag != ASN1_TYPE_OID) throw new ArgumentException("ASN1 is not an OID", "value");
			// ASN1Convert.ToOid turns the node into its numeric OID text, which
			// Asn1Oid.FromNumeric then parses.
			return Asn1Oid.FromNumeric(ASN1Convert.ToOid(value));
		}

		public static ASN1 FromBitString(byte[] buffer)
		{
			return new ASN1(ASN1_TYPE_BIT_STRING, buffer);
		}

		public static byte[] GetBitString(ASN1 value)
		{
			// Hands back the node's content bytes as stored, with no tag check, mirroring
			// FromBitString, which stores the buffer unchanged.
			return value.Value;
		}

		public static ASN1 FromDateTime(DateTime value)
		{
			return ASN1Convert.FromDateTime(value);
		}

		public static ASN1 FromSequence(params ASN1[] items)
		{
			// Children are appended in argument order; an empty array gives the same empty
			// sequence as NewEmptySequence.
			var sequence = new ASN1(ASN1_TAG_SEQUENCE);
			foreach (var item in items)
			{
				sequence.Add(item);
			}
			return sequence;
		}

		public static ASN1 FromSequence(IList<ASN1> items)
		{
			var sequence = new ASN1(ASN1_TAG_SEQUENCE);
			foreach (var item in items)
			{
				sequence.Add(item);
			}
			return sequence;
		}

		public static ASN1 NewEmptySequence()
		{
			return new ASN1(ASN1_TAG_SEQUENCE);
		}

	}
}
