/*
 * Builds PKCS#10 certificate signing requests as ASN.1 objects. CertificationSignRequestDetails
 * collects the subject fields and alternative names. CertificateSignRequest.Create turns them into
 * a SubjectPublicKeyInfo from the key, a KeyExtensionRequest of KeyExtension subclasses and a
 * CertificationSignRequestInfo. Sign then wraps that to-be-signed structure with the signature
 * algorithm and the signature. Each KeyExtension subclass supplies its OID, its critical flag and
 * an Encode body, and the base class packs these into the Extension sequence.
 * SubjectAltNameKeyExtension can also read a names sequence back through Decode, and ConvertToPem
 * turns the final DER bytes into PEM text.
 */
#undef DEBUG_VERBOSE_OID

namespace Renvolia.Security.Certificates.X509
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Diagnostics.CodeAnalysis;
	using System.Net;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia;
	using Renvolia.Security.Cryptography;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Asn1;
	using System.Security.Cryptography.X509Certificates;
	using Renvolia.Serialization;
	using System.Security.Cryptography;
	using Renvolia.Security.Certificates.X509.Internal;

	/// <summary>
	/// Base for every extension placed in a request. Subclasses give the OID, the critical flag and
	/// the inner value, and ToAsn1Object is the one place that builds the Extension sequence around
	/// them.
	/// </summary>
	[DebuggerDisplay("Type={Type}, Critical={Critical}")]
	public abstract class KeyExtension : IAsn1Bindable
	{

		public abstract Asn1Oid Type { get; }

		public abstract bool Critical { get; }

		/// <summary>
		/// Returns only the extension's own value. The OCTET STRING wrapping and the extnId and
		/// critical fields are added by ToAsn1Object, so subclasses must not wrap the value
		/// themselves.
		/// </summary>
		protected abstract Asn1Object Encode();

		public Asn1Object ToAsn1Object()
		{
			var content = Encode();
			// pack into an OCTET STRING
			content = Asn1OctetString.Pack(content);

			// The critical BOOLEAN is written only when true, because FALSE is the DER default and
			// is left out. A non-critical extension therefore has two elements instead of three.
			if (this.Critical)
			{ // Extension ::= SEQUENCE { extnId Type, critical BOOLEAN, extnValue OCTET STRING }
				return Asn1Sequence.Return(this.Type, Asn1Boolean.True, content);
			}
			else
			{ // Extension ::= SEQUENCE { extnId Type, extnValue OCTET STRING }
				return Asn1Sequence.Return(this.Type, content);
			}
		}

	}

	// KeyUsages    ::= BIT STRING { digitalSignature(1), nonRepudiation(2), keyEncipherment(4), dataEncipherment(8), keyAgreement(16), keyCertSign(32), cRLSign(64), encipherOnly(128), decipherOnly(256) }

	public sealed class KeyUsageExtension : KeyExtension
	{

		public KeyUsageExtension()
		{ }

		public KeyUsageExtension(KeyUsages usages)
		{ 
			this.Usages = usages;
		}

		public override Asn1Oid Type
		{
			get { return WellKnownOids.X509.KeyUsage; }
		}

		public KeyUsages Usages { get; set; }

		/// <summary>
		/// Always critical, so ToAsn1Object emits the BOOLEAN TRUE field for key usage.
		/// </summary>
		public override bool Critical
		{
			get { return true; }
		}

		/// <summary>
		/// Packs the flag bits into BIT STRING order, lowest flag bit first, into the most
		/// significant bit of each byte. For flags 0b1011 (11), bit 0 sets 0x80, bit 1 sets 0x40,
		/// bit 2 is skipped and bit 3 sets 0x10, giving one byte 0xD0 with gap 4. Zero or negative
		/// flags skip the loop and yield one zero byte with gap 0.
		/// </summary>
		protected override Asn1Object Encode()
		{
			var flags = (int) this.Usages;
			var buf = new byte[4];
			int pos = 0;
			byte next = 0x80;
			int gap = 0;
			// gap counts every bit examined up to the highest set bit, and is passed to
			// Asn1BitString.Return together with the slice.
			while(flags > 0)
			{
				if ((flags & 1) != 0) buf[pos] |= next;
				++gap;
				flags >>= 1;
				next >>= 1;
				// After the eighth bit of a byte the mask shifts out to zero, so the cursor moves
				// to the next byte of the four-byte buffer and restarts at its top bit.
				if (next == 0)
				{
					++pos;
					next = 0x80;
				}
			}

			// The slice covers bytes 0 through pos, so it always holds at least one byte.
			return Asn1BitString.Return(buf.AsSlice(0, pos + 1), gap);
		}
	}

	// ExtKeyUsageSyntax ::= SEQUENCE SIZE (1..MAX) OF KeyPurposeId

	public sealed class ExtendedKeyUsageExtension : KeyExtension
	{
		public ExtendedKeyUsageExtension()
		{
			this.Purposes = new List<Asn1Oid>();
		}

		public ExtendedKeyUsageExtension(Asn1Oid purpose)
		{
			this.Purposes = new List<Asn1Oid>(1) { purpose };
		}


		public override Asn1Oid Type
		{
			get { return WellKnownOids.X509.ExtendedKeyUsage; }
		}

		public List<Asn1Oid> Purposes { get; set; }

		public override bool Critical
		{
			get { return false; }
		}

		/// <summary>
		/// Purposes are written in list order as a SEQUENCE of KeyPurposeId OIDs.
		/// </summary>
		protected override Asn1Object Encode()
		{
			return Asn1Sequence.Return(this.Purposes);
		}
	}

	/// <summary>Implementation of the BasicContraints extension (2.5.29.19)</summary>
	/// <remarks><see href="https://tools.ietf.org/html/rfc5280#section-4.2.1.9">See https://tools.ietf.org/html/rfc5280#section-4.2.1.9 for details</see></remarks>
	[DebuggerDisplay("BasicContraints, CA={CertificateAuthority}, PathLen={PathLengthContraint}")]
	public sealed class BasicContraintsKeyExtension : KeyExtension
	{
		public BasicContraintsKeyExtension()
		{
		}

		/// <summary>
		/// pathLen defaults to 0, which Encode writes as INTEGER 0. Pass a negative value to leave
		/// the path length out.
		/// </summary>
		public BasicContraintsKeyExtension(bool certificateAuthority, int pathLen = 0)
		{
			this.CertificateAuthority = certificateAuthority;
			this.PathLengthContraint = pathLen;
		}

		/// <summary>Set to TRUE if the subject of the certificate is a CA</summary>
		public bool CertificateAuthority { get; set; }

		/// <summary>Maximum number of non-self-issued intermediate certificates that may follow this certificate in a valid certification path. (Note: The last certificate in the certification path is not an intermediate certificate, and is not included in this limit. Usually the last certificate is an end entity certificate, but it can be a CA certificate.)</summary>
		public int PathLengthContraint { get; set; }

		public override Asn1Oid Type
		{
			get { return WellKnownOids.X509.BasicConstraints; }
		}

		public override bool Critical
		{
			get { return true; }
		}

		/// <summary>
		/// An end entity (CertificateAuthority false) yields an empty SEQUENCE, and
		/// PathLengthContraint is then ignored. A CA with pathLen 0 gives SEQUENCE { TRUE, 0 }, and
		/// with -1 it gives SEQUENCE { TRUE }.
		/// </summary>
		protected override Asn1Object Encode()
		{
			var seq = new Asn1Sequence();

			if (this.CertificateAuthority)
			{ // the first element is omitted if the certificate is not a CA
				seq.Add(Asn1Boolean.True);

				if (this.PathLengthContraint >= 0)
				{ // the second element is omitted if there are not settings
					seq.Add(Asn1Integer.Return(this.PathLengthContraint));
				}
			}

			return seq;
		}
	}

	/// <summary>Implementation of the SubjectAltName extension (2.5.29.17)</summary>
	/// <remarks>See <see href="https://tools.ietf.org/html/rfc5280#section-4.2.1.6">https://tools.ietf.org/html/rfc5280#section-4.2.1.6</see> for details</remarks>
	[DebuggerDisplay("SubjectAltNames, Count={Names.Count}")]
	public sealed class SubjectAltNameKeyExtension : KeyExtension
	{
		/// <summary>
		/// Context-specific tags [0] to [8] for the GeneralName CHOICE alternatives, in the order
		/// the Encode comment lists them.
		/// </summary>
		private static readonly Asn1Tag TagOtherName = Asn1Tag.Context(0);
		private static readonly Asn1Tag TagRfc822Name = Asn1Tag.Context(1);
		private static readonly Asn1Tag TagDnsName = Asn1Tag.Context(2);
		private static readonly Asn1Tag TagX400Address = Asn1Tag.Context(3);
		private static readonly Asn1Tag TagDirectoryName = Asn1Tag.Context(4);
		private static readonly Asn1Tag TagEdiPartyName = Asn1Tag.Context(5);
		private static readonly Asn1Tag TagUri = Asn1Tag.Context(6);
		private static readonly Asn1Tag TagIpAddress = Asn1Tag.Context(7);
		private static readonly Asn1Tag TagRegisteredId = Asn1Tag.Context(8);

		/// <summary>
		/// Maps each GeneralName tag to a reader that turns its content into a string, and Decode
		/// uses it through Asn1Visitor.Choice. IP addresses and OIDs are rendered with ToString,
		/// and otherName keeps only the string half of its tuple, so the original tag is lost once
		/// a name is decoded.
		/// </summary>
		private static readonly Dictionary<Asn1Tag, Func<Asn1Visitor, string>> ProtocolChoice = new Dictionary<Asn1Tag, Func<Asn1Visitor, string>>(Asn1Tag.Comparer.Default)
		{
			{ TagOtherName, (c) => c.Read(Asn1Tag.Sequence, ParseTypeIdentifier).Item2 },
			{ TagRfc822Name, (c) => c.ReadString() },
			{ TagDnsName, (c) => c.ReadString() },
			{ TagX400Address, (c) => c.ReadString() },
			{ TagDirectoryName, (c) => c.ReadString() },
			{ TagEdiPartyName, (c) => c.Read<string>(Asn1Tag.Sequence, ParseEdiPartyName) },
			{ TagUri, (c) => c.ReadString() },
			{ TagIpAddress, (c) => c.ReadIpAddress()?.ToString() },
			{ TagRegisteredId, (c) => c.ReadOid()?.ToString() },
		};

		private static readonly Asn1Oid OID_NT_PRINCIPAL_NAME = Asn1Oid.FromNumeric("1.3.6.1.4.1.311.20.2.3");

		/// <summary>
		/// Reads the OID of an otherName and accepts only OID_NT_PRINCIPAL_NAME, returning it with
		/// the string that follows. Any other OID throws NotSupportedException, which ends the
		/// whole Decode.
		/// </summary>
		private static (Asn1Oid Key, string Value) ParseTypeIdentifier(Asn1Visitor c)
		{
			var oid = c.ReadOid();
			if (oid.Equals(OID_NT_PRINCIPAL_NAME)) return (oid, c.ReadString());
			throw new NotSupportedException("Does not know how to parse ASN1.1 class TYPE-IDENTIFIER with type '" + oid.ToString() + "'");
		}

		private static string ParseEdiPartyName(Asn1Visitor c)
		{
			throw new NotSupportedException("Does not know how to parse ASN.1 sequence of type 'EDIPartyName'");
		}

		public SubjectAltNameKeyExtension()
		{
			this.Names = new List<string>();
		}

		/// <summary>
		/// Copies the given names into a new list, so later changes to the array do not affect
		/// Names.
		/// </summary>
		public SubjectAltNameKeyExtension(params string[] names)
		{
			this.Names = new List<string>(names);
		}

		public SubjectAltNameKeyExtension(IEnumerable<string> names)
		{
			this.Names = new List<string>(names);
		}

		public override Asn1Oid Type
		{
			get { return WellKnownOids.X509.SubjectAlternativeName; }
		}

		public override bool Critical
		{
			get { return true; }
		}

		public List<string> Names { get; set; }

		protected override Asn1Object Encode()
		{ // SubjectAltName ::= GeneralNames
			// GeneralNames ::= SEQUENCE   { GeneralName }
			// GeneralName ::= CHOICE { otherName, rfc822Name, dNSName, x400Address, directoryName, ediPartyName, uniformResourceIdentifier, iPAddress, registedID  }

			var seq = new Asn1Sequence();
			foreach (var name in this.Names)
			{
				System.Net.IPAddress ip;
				if (System.Net.IPAddress.TryParse(name, out ip))
				{
					seq.Add(Asn1Object.Context(TagIpAddress, Asn1OctetString.Return(ip.GetAddressBytes())));
				}
				else if (name.IndexOf('@') >= 0)
				{
					throw new NotSupportedException("Does not know how to encode SubjectAltName ASN.1 sequences that contain an email!");
				}
				else
				{
					seq.Add(Asn1Object.Context(TagDnsName, Asn1String.IA5(name)));
				}
			}

			return seq;
		}

		/// <summary>
		/// Parses rawData as a GeneralNames sequence and turns each element into a string through
		/// ProtocolChoice. An unsupported alternative throws out of the whole call. Because the
		/// strings lose their tags, encoding the result again classifies them anew: an rfc822Name
		/// read back here would make Encode throw on its '@'.
		/// </summary>
		public static SubjectAltNameKeyExtension Decode(byte[] rawData)
		{
			var reader = new Asn1Visitor(Asn1Token.FromBytes(rawData));
			var items = reader.ForEach((x) => x.Choice(ProtocolChoice));
			return new SubjectAltNameKeyExtension(items);
		}
	}

	[DebuggerDisplay("SubkectKeyIdentifier, Serial={Serial}")]
	public sealed class SubjectKeyIdentifierKeyExtension : KeyExtension
	{
		public SubjectKeyIdentifierKeyExtension()
		{
		}

		public SubjectKeyIdentifierKeyExtension(byte[] serial)
		{
			this.Serial = serial;
		}

		public byte[] Serial { get; set; }

		public override Asn1Oid Type
		{
			get { return WellKnownOids.X509.SubjectKeyIdentifier; }
		}

		public override bool Critical
		{
			get { return false; }
		}

		/// <summary>
		/// The identifier bytes become the extension value directly as an OCTET STRING.
		/// ToAsn1Object then wraps that in a second OCTET STRING as extnValue.
		/// </summary>
		protected override Asn1Object Encode()
		{
			return Asn1OctetString.Return(this.Serial);
		}

	}

	/// <summary>
	/// A list of extensions that serializes as one SEQUENCE of Extension entries in list order.
	/// Create uses it as the KeyExtensions of the request info.
	/// </summary>
	[DebuggerDisplay("Count={Count}")]
	public sealed class KeyExtensionRequest : List<KeyExtension>, IAsn1Bindable
	{
		public KeyExtensionRequest()
		{ }

		public KeyExtensionRequest(params KeyExtension[] items): base(items)
		{ }

		public KeyExtensionRequest(IEnumerable<KeyExtension> items): base(items)
		{ }

		public Asn1Object ToAsn1Object()
		{
			return Asn1Sequence.Compose((IEnumerable<IAsn1Bindable>) this);
		}

	}

	/// <summary>
	/// Settings for CertificateSignRequest.Create. The subject fields feed
	/// GetRelativeDistinguishedName, AltNames feeds the SubjectAltName extension,
	/// CertificateAuthority adds BasicConstraints, and HashAlgorithm picks the digest name, where
	/// null means SHA1.
	/// </summary>
	public class CertificationSignRequestDetails
	{

		///<summary>Name of the hash algorithm (default: SHA-1)</summary>
		public string HashAlgorithm { get; set; }

		///<summary>Subject is a Certificate Authority</summary>
		public bool CertificateAuthority { get; set; }

		///<summary>Subject Host Name (CN=)</summary>
		public string HostName { get; set; }

		///<summary>Subject Organisational Unit (OU=)</summary>
		public string OrganizationalUnit { get; set; }

		///<summary>Subject Organisation (O=)</summary>
		public string Organization { get; set; }

		/// <summary>Subject City (L=)</summary>
		public string Locality { get; set; }

		/// <summary>Subject State or Province (S=)</summary>
		public string StateOrProvince { get; set; }

		/// <summary>Subject Country (C=)</summary>
		public string Country { get; set; }

		/// <summary>Subject Email Address (E=)</summary>
		public string MailAddress { get; set; }

		/// <remarks>DNS or IP addresses that are valid for this certificate. If <c>null</c>, the <see cref="HostName"/> will be the only valid name.</remarks>
		public string[] AltNames { get; set; }

		/// <summary>Create a signed CSR with the corresponding private key.</summary>
		/// <param name="privateKey">RSA private key that will be used to sign the generated CSR.</param>
		/// <returns>Signed CSR</returns>
		public byte[] Sign(AsymmetricAlgorithm privateKey)
		{
			// Delegates to CertificateSignRequest.Create without a debug writer and returns the
			// DER bytes of the signed request.
			return CertificateSignRequest.Create(this, privateKey);
		}

		/// <summary>
		/// Every subject field is trimmed, and empty or whitespace-only values become null. For
		/// example, HostName "  host " gives CommonName "host", and Locality "   " gives null.
		/// </summary>
		public RelativeDistinguishedName GetRelativeDistinguishedName()
		{
			return new RelativeDistinguishedName
			{
				CommonName = TrimOrNull(this.HostName),
				OrganizationalUnit = TrimOrNull(this.OrganizationalUnit),
				Organization = TrimOrNull(this.Organization),
				Locality = TrimOrNull(this.Locality),
				StateOrProvince = TrimOrNull(this.StateOrProvince),
				Country = TrimOrNull(this.Country),
				EmailAddress = TrimOrNull(this.MailAddress),
			};
		}

		private static string TrimOrNull(string value)
		{
			return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
		}

	}

	/// <summary>CertificateRequest class inpired by PKCS#10</summary>
	/// <see href="http://tools.ietf.org/html/rfc2986">RFC 2986</see>
	public sealed class CertificateSignRequest : IAsn1Bindable
	{
		public CertificateSignRequest()
		{
		}

		public CertificateSignRequest(CertificationSignRequestInfo request, AlgorithmIdentifier algorithm, Asn1BitString signature)
		{
			this.RequestInfo = request;
			this.SignatureAlgorithm = algorithm;
			this.Signature = signature;
		}

		public CertificationSignRequestInfo RequestInfo { get; set; }

		public AlgorithmIdentifier SignatureAlgorithm { get; set; }

		public Asn1BitString Signature { get; set; }

		/// <summary>
		/// All three parts must be set before encoding, in the order RequestInfo,
		/// SignatureAlgorithm, Signature.
		/// </summary>
		public Asn1Object ToAsn1Object()
		{
			if (this.RequestInfo == null) throw new InvalidOperationException("RequestInfo is missing");
			if (this.SignatureAlgorithm == null) throw new InvalidOperationException("SignatureAlgorithm is missing");
			if (this.Signature == null) throw new InvalidOperationException("Signature is missing");

			return Asn1Sequence.Compose(this.RequestInfo, this.SignatureAlgorithm, this.Signature);
		}

		/// <summary>
		/// Requires details, privateKey and a non-blank HostName. The key type decides how
		/// SubjectPublicKeyInfo is built and whether identifier bytes come back in serial. The
		/// extensions, subject and public key go into version 0 request info, which Sign encodes
		/// and signs, and the DER bytes of the result are returned. When debug is given, the signed
		/// structure is explained to it first.
		/// </summary>
		public static byte[] Create(CertificationSignRequestDetails details, AsymmetricAlgorithm privateKey, DebugStatementWriter debug = null)
		{
			Contract.NotNull(details, nameof(details));
			Contract.NotNull(privateKey, nameof(privateKey));
			if (string.IsNullOrWhiteSpace(details.HostName)) throw new ArgumentException("Field 'HostName' is required", nameof(details));

			// the desired hash algorithm: SHA-1 by default
			var hashAlg = details.HashAlgorithm ?? HashNames.SHA1;

			byte[] serial;

			SubjectPublicKeyInfo pki;

			if (privateKey is RSA)
			{
				pki = SubjectPublicKeyInfo.Return((RSA)privateKey, out serial);
			}
			else if (privateKey is ECDsa)
			{
				pki = SubjectPublicKeyInfo.Return((ECDsa)privateKey, out serial);
			}
			else
			{
				throw new NotSupportedException("Only RSA or ECDsa keys are supported");
			}

			// Every request gets key usage (digital signature, non-repudiation, key and data
			// encipherment), server authentication as extended key usage, and subject alternative
			// names. AltNames, when set, fully replaces HostName there, so it must include the
			// host name if that name should stay valid.
			var ext = new KeyExtensionRequest
			{
				new KeyUsageExtension(KeyUsages.DigitalSignature | KeyUsages.NonRepudiation | KeyUsages.KeyEncipherment | KeyUsages.DataEncipherment),
				new ExtendedKeyUsageExtension(WellKnownOids.PKIX.ServerAuth),
				new SubjectAltNameKeyExtension(details.AltNames ?? new[] { details.HostName.Trim() }),
			};

			// A CA request gets BasicConstraints with path length 0, encoded as SEQUENCE { TRUE, 0
			// }, so no intermediate CA may follow it.
			if (details.CertificateAuthority)
			{
				ext.Add(new BasicContraintsKeyExtension(true, 0));
			}

			// The subject key identifier is added only when SubjectPublicKeyInfo.Return produced
			// identifier bytes.
			if (serial != null)
			{
				ext.Add(new SubjectKeyIdentifierKeyExtension(serial));
			}

			// Build Certification Request Information
			var csrInfo = new CertificationSignRequestInfo()
			{
				Version = 0,
				Subject = details.GetRelativeDistinguishedName(),
				PublicKeyInfo = pki,
				KeyExtensions = ext,
			};

			// sign the request
			var csr = Sign(csrInfo, privateKey, hashAlg);

			if (debug != null) csr.Explain(debug);

			return csr.GetBytes();
		}

		/// <summary>
		/// Picks the RSA signature algorithm OID for hashAlgorithm and signs the DER encoding of
		/// tbs with a PKCS#1 signature. The same tbs object must then be placed in the request, so
		/// that the signed bytes match the embedded ones.
		/// </summary>
		public static byte[] ComputeSignature(Asn1Object tbs, RSA privateKey, string hashAlgorithm, out AlgorithmIdentifier sigAlg)
		{
			// set the signature algo ID
			sigAlg = new AlgorithmIdentifier() { Algorithm = AlgorithmIdentifier.GetRsaAlgorithmIdentifier(hashAlgorithm) };

			// sign the request
			return CertificateHelper.CreatePkcs1Signature(tbs.GetBytes(), privateKey, hashAlgorithm);
		}

		public static byte[] ComputeSignature(Asn1Object tbs, ECDsa privateKey, string hashAlgorithm, out AlgorithmIdentifier sigAlg)
		{
			// set the signature algo ID
			sigAlg = new AlgorithmIdentifier() { Algorithm = AlgorithmIdentifier.GetEcdsaAlgorithmIdentifier(hashAlgorithm) };

			throw new NotImplementedException("TODO: create ECDSA signature");
		}

		/// <summary>
		/// Encodes the request info once and uses that one tbs object both for the signature and as
		/// the first element of the result, so nothing can change between signing and embedding.
		/// The outer SEQUENCE holds tbs, the signature AlgorithmIdentifier, and the signature as a
		/// BIT STRING.
		/// </summary>
		public static Asn1Object Sign(CertificationSignRequestInfo csr, AsymmetricAlgorithm privateKey, string hashAlg)
		{
			var tbs = csr.ToAsn1Object();

			byte[] signature;
			AlgorithmIdentifier sigAlg;
			if (privateKey is RSA)
			{
				signature = ComputeSignature(tbs, (RSA)privateKey, hashAlg, out sigAlg);
			}
			else if (privateKey is ECDsa)
			{
				signature = ComputeSignature(tbs, (ECDsa)privateKey, hashAlg, out sigAlg);
			}
			else
			{
				throw new ArgumentException("Unsupported private key type '" + privateKey.GetType().Name + "'");
			}

			// root[SEQUENCE]
			var root = Asn1Sequence.Return(
				tbs, // tbs[0]
				sigAlg.ToAsn1Object(), // signatureAlgorithm[1]
				Asn1BitString.Return(signature) // signature[2]
			);
			return root;
		}

		/// <summary>
		/// Wraps DER request bytes that are already encoded, such as the return value of Create, in
		/// a PEM section labelled CERTIFICATE REQUEST. The bytes are checked with
		/// Contract.NotNullOrEmpty before any output is written.
		/// </summary>
		public static string ConvertToPem(byte[] csrBytes)
		{
			Contract.NotNullOrEmpty(csrBytes, nameof(csrBytes));

			var sb = new StringBuilder(1024);
			CertificateHelper.AppendPemSection(sb, csrBytes, "CERTIFICATE REQUEST");
			return sb.ToString();
		}

	}

}
