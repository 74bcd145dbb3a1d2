/*
 * Builds ASN.1 object trees for X.509 certificates and certification requests from plain property
 * bags. Each class implements IAsn1Bindable and produces its structure in ToAsn1Object by nesting
 * the objects of its parts. A certificate holds a to-be-signed body, which holds names, an
 * algorithm identifier and public-key info; a request info holds a subject, key info and a list of
 * attributes. Public-key info is derived from an RSA or ECDsa key through the static Return
 * factories. Certificate.Sign encodes the body once, signs those bytes and wraps the body, the
 * algorithm and the signature together. Several classes check their required parts only when
 * encoding and throw if one is null.
 */
namespace Renvolia.Security.Certificates.X509.Internal
{
    using Renvolia.Memory;
    using Renvolia.Serialization.Asn1;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Numerics;
    using System.Security.Cryptography;
    using System.Text;
    using Renvolia.Diagnostics.Contracts;

    /// <summary>RelativeDistinguishedName ::= SET OF AttributeTypeAndValue</summary>
    public sealed class RelativeDistinguishedName : Name
    {

        public RelativeDistinguishedName()
        {}

        /// <summary>
        /// Only the common name is set. For example, new RelativeDistinguishedName("host") encodes
        /// as a set holding a single CN entry.
        /// </summary>
        public RelativeDistinguishedName(string cn)
        {
            this.CommonName = cn;
        }

        /// <summary>
        /// The first parameter fills Country. The remaining three fill Locality, Organization and
        /// OrganizationalUnit, in that order.
        /// </summary>
        public RelativeDistinguishedName(string county, string locality, string organization, string organizationalUnit)
        {
            this.Country = county;
            this.Locality = locality;
            this.Organization = organization;
            this.OrganizationalUnit = organizationalUnit;
        }

        /// <summary>The "C" attribute</summary>
        public string? Country { get; set; }

        /// <summary>The "O" attribute</summary>
        public string? Organization { get; set; }

        /// <summary>The "OU" attribute</summary>
        public string? OrganizationalUnit { get; set; }

        /// <summary>The "DN" attribute</summary>
        public string? DnQualifier { get; set; }

        /// <summary>The "ST" attribute</summary>
        public string? StateOrProvince { get; set; }

        /// <summary>The "CN" attribute</summary>
        public string? CommonName { get; set; }

        /// <summary>The "SERIALNUMBER" attribute</summary>
        public string? SerialNumber { get; set; }

        /// <summary>The "STREET" attribute</summary>
        public string? Street { get; set; }

        /// <summary>The "PostalCode" attribute</summary>
        public string? PostalCode { get; set; }

        /// <summary>The "L" attribute</summary>
        public string? Locality { get; set; }

        /// <summary>The "T" attribute</summary>
        public string? Title { get; set; }

        /// <summary>The "SURNAME" attribute</summary>
        public string? Surname { get; set; }

        /// <summary>The "GIVENNAME" attribute</summary>
        public string? GivenName { get; set; }

        /// <summary>The "INITIALS" attribute</summary>
        public string? Initials { get; set; }

        /// <summary>The "Pseudonym" attribute</summary>
        public string? Pseudonym { get; set; }

        /// <summary>The "GENERATION" attribute</summary>
        public string? Generation { get; set; }

        /// <summary>The "E" attribute</summary>
        public string? EmailAddress { get; set; }

        /// <summary>
        /// Adds one OID/string pair for each property that is neither null nor empty, in the fixed
        /// order CN, SERIALNUMBER, OU, O, STREET, PostalCode, L, ST, C, T, SURNAME, GIVENNAME,
        /// INITIALS, Pseudonym, GENERATION, DN, E. An instance with nothing set yields an empty
        /// set. The string type depends on the attribute: CN is UTF-8; serial number, country and
        /// DN qualifier are printable strings; the email is IA5 under the PKCS#9 OID; the rest let
        /// Asn1String.Auto choose.
        /// </summary>
        public override Asn1Object ToAsn1Object()
        {
            var seq = new Asn1Set();
            if (!string.IsNullOrEmpty(CommonName)) seq.AddSequence(WellKnownOids.X500.CommonName, Asn1String.Utf8(this.CommonName!));
            if (!string.IsNullOrEmpty(SerialNumber)) seq.AddSequence(WellKnownOids.X500.SerialNumber, Asn1String.Printable(this.SerialNumber!));
            if (!string.IsNullOrEmpty(OrganizationalUnit)) seq.AddSequence(WellKnownOids.X500.OrganizationalUnit, Asn1String.Auto(this.OrganizationalUnit!));
            if (!string.IsNullOrEmpty(Organization)) seq.AddSequence(WellKnownOids.X500.Organization, Asn1String.Auto(this.Organization!));
            if (!string.IsNullOrEmpty(Street)) seq.AddSequence(WellKnownOids.X500.Street, Asn1String.Auto(this.Street!));
            if (!string.IsNullOrEmpty(PostalCode)) seq.AddSequence(WellKnownOids.X500.PostalCode, Asn1String.Auto(this.PostalCode!));
            if (!string.IsNullOrEmpty(Locality)) seq.AddSequence(WellKnownOids.X500.Locality, Asn1String.Auto(this.Locality!));
            if (!string.IsNullOrEmpty(StateOrProvince)) seq.AddSequence(WellKnownOids.X500.StateOrProvince, Asn1String.Auto(this.StateOrProvince!));
            if (!string.IsNullOrEmpty(Country)) seq.AddSequence(WellKnownOids.X500.Country, Asn1String.Printable(this.Country!));
            if (!string.IsNullOrEmpty(Title)) seq.AddSequence(WellKnownOids.X500.Title, Asn1String.Auto(this.Title!));
            if (!string.IsNullOrEmpty(Surname)) seq.AddSequence(WellKnownOids.X500.Surname, Asn1String.Auto(this.Surname!));
            if (!string.IsNullOrEmpty(GivenName)) seq.AddSequence(WellKnownOids.X500.GivenName, Asn1String.Auto(this.GivenName!));
            if (!string.IsNullOrEmpty(Initials)) seq.AddSequence(WellKnownOids.X500.Initials, Asn1String.Auto(this.Initials!));
            if (!string.IsNullOrEmpty(Pseudonym)) seq.AddSequence(WellKnownOids.X500.Pseudonym, Asn1String.Auto(this.Pseudonym!));
            if (!string.IsNullOrEmpty(Generation)) seq.AddSequence(WellKnownOids.X500.Generation, Asn1String.Auto(this.Generation!));
            if (!string.IsNullOrEmpty(DnQualifier)) seq.AddSequence(WellKnownOids.X500.DnQualifier, Asn1String.Printable(this.DnQualifier!));
            if (!string.IsNullOrEmpty(EmailAddress)) seq.AddSequence(WellKnownOids.Pkcs9.EmailAddress, Asn1String.IA5(this.EmailAddress!));
            return seq;
        }

        /// <summary>Returns a DN encoded like OpenSSL (using the formal OID names)</summary>
        public override string ToString()
        {
            // Writes KEY=value for the same non-empty attributes, in the same order as
            // ToAsn1Object. Adding or reordering an attribute therefore means changing both
            // methods.
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CommonName)) sb.Append("CN=").Append(Escape(CommonName!));
            if (!string.IsNullOrEmpty(SerialNumber)) sb.Append("SERIALNUMBER=").Append(Escape(SerialNumber!));
            if (!string.IsNullOrEmpty(OrganizationalUnit)) sb.Append("OU=").Append(Escape(OrganizationalUnit!));
            if (!string.IsNullOrEmpty(Organization)) sb.Append("O=").Append(Escape(Organization!));
            if (!string.IsNullOrEmpty(Street)) sb.Append("STREET=").Append(Escape(Street!));
            if (!string.IsNullOrEmpty(PostalCode)) sb.Append("PostalCode=").Append(Escape(PostalCode!));
            if (!string.IsNullOrEmpty(Locality)) sb.Append("L=").Append(Escape(Locality!));
            if (!string.IsNullOrEmpty(StateOrProvince)) sb.Append("ST=").Append(Escape(StateOrProvince!));
            if (!string.IsNullOrEmpty(Country)) sb.Append("C=").Append(Escape(Country!));
            if (!string.IsNullOrEmpty(Title)) sb.Append("T=").Append(Escape(Title!));
            if (!string.IsNullOrEmpty(Surname)) sb.Append("SURNAME=").Append(Escape(Surname!));
            if (!string.IsNullOrEmpty(GivenName)) sb.Append("GIVENNAME=").Append(Escape(GivenName!));
            if (!string.IsNullOrEmpty(Initials)) sb.Append("INITIALS=").Append(Escape(Initials!));
            if (!string.IsNullOrEmpty(Pseudonym)) sb.Append("Pseudonym=").Append(Escape(Pseudonym!));
            if (!string.IsNullOrEmpty(Generation)) sb.Append("GENERATION=").Append(Escape(Generation!));
            if (!string.IsNullOrEmpty(DnQualifier)) sb.Append("DN=").Append(Escape(DnQualifier!));
            if (!string.IsNullOrEmpty(EmailAddress)) sb.Append("E=").Append(Escape(EmailAddress!));
            return sb.ToString();
        }

        private static string Escape(string value)
        {
            return value;
        }

    }

    /// <summary>SubjectPublicKeyInfo ::= SEQUENCE { algorithm AlgorithmIdentifier, subjectPublicKey BIT STRING }</summary>
    public sealed class SubjectPublicKeyInfo : IAsn1Bindable
    {

        /// <summary>
        /// Both properties start as null despite their non-nullable types. They must be set, as the
        /// Return factories do, before ToAsn1Object composes them.
        /// </summary>
        public AlgorithmIdentifier AlgorithmId { get; set; } = null!;

        public Asn1BitString SubjectPublicKey { get; set; } = null!;

        public Asn1Object ToAsn1Object()
        {
            return Asn1Sequence.Compose(AlgorithmId, SubjectPublicKey);
        }

        /// <summary>
        /// Turns a big-endian unsigned byte array into a non-negative BigInteger. The caller's
        /// array is reversed in place. For example, {0xC1, 0x02} is reversed to {0x02, 0xC1}; its
        /// last byte is at least 0x80, so it is extended to {0x02, 0xC1, 0x00}, giving 49410
        /// instead of a negative number. Likewise, {0x01, 0x00, 0x01} stays as it is and gives
        /// 65537.
        /// </summary>
        private static BigInteger MakePositive(byte[] bytes)
        {
            // A null or empty array yields zero rather than throwing.
            if (bytes == null || bytes.Length is 0) return BigInteger.Zero;
            
            // RSAParameters hold big-endian bytes, while the BigInteger(byte[]) constructor reads
            // little-endian two's complement. The reversal makes the most significant byte the
            // last one.
            Array.Reverse(bytes);
            // A set top bit on the most significant byte would be read as a sign bit. The copy
            // adds a trailing zero byte, which becomes a leading zero in the value and keeps it
            // positive.
            if (bytes[bytes.Length - 1] >= 0x80)
            {
                var copy = new byte[bytes.Length + 1];
                Array.Copy(bytes, 0, copy, 0, bytes.Length);
                return new(copy);
            }
            return new (bytes);
        }

        /// <summary>Creates a new SubjectPublicKeyInfo based on a private key.</summary>
        /// <returns>SubjectPublicKeyInfo Ojbect</returns>
        /// <param name="privateKey">X509 Certificate Private Key, this corresponds to certificate.PrivateKey</param>
        public static SubjectPublicKeyInfo Return(RSA privateKey, out byte[] pubKeyIdentifier)
        {
            // Passing false exports only the public modulus and exponent, so the method needs
            // nothing beyond the public half of the key.
            var rsaParams = privateKey.ExportParameters(false);
            var rsaPublicKeyInfo = new RsaPublicKeyStructure()
            {
                Modulus = MakePositive(rsaParams.Modulus!),
                PublicExponent = MakePositive(rsaParams.Exponent!),
            };
            // The identifier is computed from the RSAPublicKey sequence itself, before that
            // sequence is wrapped in the bit string.
            pubKeyIdentifier = rsaPublicKeyInfo.ComputeKeyIdentifier();
            // The modulus/exponent sequence becomes the content of the bit string, labelled with
            // the rsaEncryption OID.
            return new()
            {
                AlgorithmId = new AlgorithmIdentifier() { Algorithm = WellKnownOids.Pkcs1.RsaEncryption }, 
                SubjectPublicKey = Asn1BitString.Compose(rsaPublicKeyInfo)
            };
        }

        /// <summary>Creates a new SubjectPublicKeyInfo based on a private key.</summary>
        /// <returns>SubjectPublicKeyInfo Object</returns>
        /// <param name="privateKey">X509 Certificate Private Key, this corresponds to certificate.PrivateKey</param>
        public static SubjectPublicKeyInfo Return(ECDsa privateKey, out byte[] pubKeyIdentifier)
        {
            // Unlike the RSA overload, no key identifier is derived here, so the out value is
            // null.
            pubKeyIdentifier = null!;

            var rsaParams = CertificateHelper.GetECDsaPublicKey(privateKey);
            // The buffer is one byte longer than the segment from GetECDsaPublicKey, because 0x04,
            // the uncompressed-point marker, is placed first and the coordinates are copied after
            // it.
            var pubKey = new byte[rsaParams.Count + 1];
            pubKey[0] = 0x04;
            Array.Copy(rsaParams.Array!, rsaParams.Offset, pubKey, 1, rsaParams.Count);

            return new()
            {
                AlgorithmId = new AlgorithmIdentifier()
                {
                    Algorithm = WellKnownOids.AnsiX962.KeyTypes.EcPublicKey,
                    Parameters = WellKnownOids.AnsiX962.Curves.Secp521R1
                },
                SubjectPublicKey = Asn1BitString.Return(pubKey)
            };
        }
    }

    /// <summary>AlgorithmIdentifier ::= SEQUENCE { algorithm OBJECT IDENTIFIER, parameters ANY DEFINED BY algorithm OPTIONAL }</summary>
    public sealed class AlgorithmIdentifier : IAsn1Bindable
    {

        /// <summary>OID of the algorithm (ex: rsa)</summary>
        public Asn1Oid? Algorithm { get; set; }

        /// <summary>Optional parameters for the algorith, defined by the 'Algorithm' property.</summary>
        public IAsn1Bindable? Parameters { get; set; }

        /// <summary>
        /// Parameters may be null for algorithms that take none; it is passed to Compose unchanged.
        /// </summary>
        public Asn1Object ToAsn1Object()
        {
            return Asn1Sequence.Compose(this.Algorithm!, this.Parameters);
        }

        /// <summary>
        /// Matches exact, case-sensitive names: "SHA256" gives the sha256WithRSAEncryption OID,
        /// while "sha256" or "SHA-256" throw NotSupportedException.
        /// </summary>
        public static Asn1Oid GetRsaAlgorithmIdentifier(string hashAlgorithm)
        {
            switch (hashAlgorithm)
            {
                case "SHA1": return WellKnownOids.Pkcs1.Sha1WithRsaEncryption;
                case "SHA224": return WellKnownOids.Pkcs1.Sha224WithRsaEncryption;
                case "SHA256": return WellKnownOids.Pkcs1.Sha256WithRsaEncryption;
                case "SHA384": return WellKnownOids.Pkcs1.Sha384WithRsaEncryption;
                case "SHA512": return WellKnownOids.Pkcs1.Sha512WithRsaEncryption;
                default: throw new NotSupportedException("Unsupported hash algorithm '" + hashAlgorithm + "' for RSA signature");
            }
        }

        /// <summary>
        /// Uses the same exact-name rule as the RSA variant but returns the ecdsa-with-SHA* OIDs.
        /// </summary>
        public static Asn1Oid GetEcdsaAlgorithmIdentifier(string hashAlgorithm)
        {
            switch (hashAlgorithm)
            {
                case "SHA1": return WellKnownOids.AnsiX962.Signatures.EcdsaWithSha1;
                case "SHA224": return WellKnownOids.AnsiX962.Signatures.EcdsaWithSha224;
                case "SHA256": return WellKnownOids.AnsiX962.Signatures.EcdsaWithSha256;
                case "SHA384": return WellKnownOids.AnsiX962.Signatures.EcdsaWithSha384;
                case "SHA512": return WellKnownOids.AnsiX962.Signatures.EcdsaWithSha512;
                default: throw new NotSupportedException("Unsupported hash algorithm '" + hashAlgorithm + "' for ECDSA signature");
            }
        }

    }

    /// <summary>CertificationRequestInfo ::= SEQUENCE { version INTEGER { v1(0) }, subject Name, subjectPKInfo SubjectPublicKeyInfo, attributes [0] IMPLICIT Attributes }</summary>
    public sealed class CertificationSignRequestInfo : IAsn1Bindable
    {
        /// <summary>
        /// Both collections start empty, so a new request encodes with an empty attribute block and
        /// no extension request.
        /// </summary>
        public CertificationSignRequestInfo()
        {
            this.Attributes = new List<KeyAttribute>();
            this.KeyExtensions = new KeyExtensionRequest();
        }

        /// <summary>
        /// Defaults to 0, which is the only value (v1) in the CertificationRequestInfo definition.
        /// </summary>
        public int Version { get; set; }

        public RelativeDistinguishedName Subject { get; set; } = null!;

        public SubjectPublicKeyInfo PublicKeyInfo { get; set; } = null!;

        public List<KeyAttribute> Attributes { get; set; } = null!;

        public KeyExtensionRequest? KeyExtensions { get; set; }

        public Asn1Object ToAsn1Object()
        {

            // Subject and PublicKeyInfo have no defaults and must be set by the caller. Attributes
            // and KeyExtensions may be null or empty.
            if (this.Subject == null || this.PublicKeyInfo == null) throw new InvalidOperationException("At least one required field is missing");

            // The [0] attributes element is always emitted, even when empty, because the structure
            // does not mark it optional.
            var attributes = Asn1Object.Constructed(0);
            if (this.Attributes != null && this.Attributes.Count > 0)
            {
                attributes.AddRange(this.Attributes);
            }
            // The extension request is added only when it holds at least one extension. It goes
            // after the caller's own attributes, wrapped in a KeyAttribute with the PKCS#9
            // extensionRequest OID.
            if (this.KeyExtensions != null && this.KeyExtensions.Count > 0)
            {
                attributes.Add(new KeyAttribute(WellKnownOids.Pkcs9.ExtensionRequest, this.KeyExtensions));
            }

            // The subject is wrapped in one more sequence, so the encoded name is a sequence
            // holding a single RDN set.
            return Asn1Sequence.Compose(
                Asn1Integer.Return(this.Version),
                Asn1Sequence.Compose(this.Subject),
                this.PublicKeyInfo,
                attributes
            );
        }
    }

    /// <summary>RSAPublicKeyStructure ::= SEQUENCE { modulus INTEGER, publicExponent INTEGER }</summary>
    public sealed class RsaPublicKeyStructure : IAsn1Bindable
    {

        /// <summary>
        /// Filled by MakePositive in SubjectPublicKeyInfo.Return, so both values reach the encoder
        /// as non-negative integers.
        /// </summary>
        public BigInteger Modulus { get; set; }

        public BigInteger PublicExponent { get; set; }

        public Asn1Object ToAsn1Object()
        {
            return Asn1Sequence.Return(new Asn1BigInteger(this.Modulus), new Asn1BigInteger(this.PublicExponent));
        }

        /// <summary>
        /// Encodes the modulus/exponent sequence and hashes the used region of its buffer (Array,
        /// Offset, Count) with SHA1 through CertificateHelper. Equal keys therefore give equal
        /// identifiers.
        /// </summary>
        public byte[] ComputeKeyIdentifier()
        {
            var raw = this.ToAsn1Object().GetBuffer();
            return CertificateHelper.ComputeHash("SHA1", raw.Array!, raw.Offset, raw.Count);
        }

    }

    /// <summary>
    /// Encodes the namedCurve form of EC parameters as the bare OID, with no surrounding sequence.
    /// </summary>
    public sealed class EcParameters : IAsn1Bindable
    {
        public Asn1Oid? NamedCurve;

        public Asn1Object ToAsn1Object()
        {
            // Encoding without a curve throws FormatException rather than emitting an empty
            // element.
            if (this.NamedCurve == null) throw new FormatException("Required field 'NamedCurve is missing.");
            return this.NamedCurve;
        }
    }

    /// <summary>Attribute ::= SEQUENCE { type ATTRIBUTE.&amp;id({IOSet}), values SET SIZE(1..MAX) OF ATTRIBUTE.&amp;Type({IOSet}{&#64;type}) }</summary>
    public sealed class KeyAttribute : IAsn1Bindable
    {
        /// <summary>
        /// Values starts empty. Callers add entries, and ToAsn1Object wraps them in a SET.
        /// </summary>
        public KeyAttribute()
        {
            this.Values = new();
        }

        public KeyAttribute(Asn1Oid type, Asn1Object value)
        {
            this.Type = type;
            this.Values = new() { value };
        }

        /// <summary>
        /// The bindable value is converted with Asn1Object.Bind when the attribute is constructed,
        /// not when it is encoded.
        /// </summary>
        public KeyAttribute(Asn1Oid type, IAsn1Bindable value)
        {
            this.Type = type;
            this.Values = new() { Asn1Object.Bind(value) };
        }

        /// <summary>X521 OID of the attribute. (Ex: '1.2.840.113549.1.9.14' for RequestedExtensions)</summary>
        public Asn1Oid? Type { get; set; }

        /// <summary>Set of values of the attribute.</summary>
        public List<IAsn1Bindable> Values { get; }

        /// <summary>
        /// Emits the type OID first and then all values inside one SET. Type is not checked for
        /// null here.
        /// </summary>
        public Asn1Object ToAsn1Object()
        {
            return Asn1Sequence.Return(this.Type, Asn1Set.Compose(this.Values));
        }
    }

    /// <summary>Certificate ::= SEQUENCE { tbsCertificate TBSCertificate, signatureAlgorithm AlgorithmIdentifier, signature BIT STRING }</summary>
    public sealed class Certificate : IAsn1Bindable
    {

        /// <summary>ToBeSigned part of the certificate</summary>
        public ToBeSignedCertificate ToBeSigned { get; set; } = null!;

        /// <summary>
        /// Describes how SignatureValue was produced; it is encoded as given and not recomputed.
        /// </summary>
        public AlgorithmIdentifier SignatureAlgorithm { get; set; } = null!;

        /// <summary>Contains the value of the SHA used in the SignatureAlgorithm</summary>
        /// <example>for 'SHA512-RSA', SignatureValue will contain 'SHA-512(ToBeSigned)' signed by the RSA private key</example>
        public byte[] SignatureValue { get; set; } = null!;

        /// <summary>Generate DER representation of all the certificate parts</summary>
        public Asn1Object ToAsn1Object()
        {
            // All three parts are required, and a missing one throws FormatException before any
            // encoding starts.
            if (ToBeSigned == null) throw new FormatException("Required field 'ToBeSigned' is missing.");
            if (SignatureAlgorithm == null) throw new FormatException("Required field 'SignatureAlgorithm' is missing.");
            if (SignatureValue == null) throw new FormatException("Required field 'SignatureValue' is missing.");

            // Only assembles already-produced parts. SignatureValue must have been computed over
            // the exact encoding of ToBeSigned for the result to verify.
            return Asn1Sequence.Return(
                ToBeSigned.ToAsn1Object(),
                SignatureAlgorithm.ToAsn1Object(),
                Asn1BitString.Return(SignatureValue)
            );
        }

        /// <summary>
        /// Encodes the body once and signs that same object's bytes, so the signed bytes and the
        /// embedded body are identical. Arguments are evaluated in order, so an unsupported
        /// hashAlgorithm throws NotSupportedException before the private key is used. The algorithm
        /// identifier carries no parameters.
        /// </summary>
        public static Asn1Object Sign(ToBeSignedCertificate certificate, RSA privateKey, string hashAlgorithm)
        {
            var tbs = certificate.ToAsn1Object();
            return Asn1Sequence.Return(
                tbs,
                new AlgorithmIdentifier()
                {
                    Algorithm = AlgorithmIdentifier.GetRsaAlgorithmIdentifier(hashAlgorithm)
                }.ToAsn1Object(),
                Asn1BitString.Return(CertificateHelper.CreatePkcs1Signature(tbs.GetBytes(), privateKey, hashAlgorithm))
            );
        }

        public static Asn1Object Sign(ToBeSignedCertificate certificate, ECDsa privateKey, string hashAlgorithm)
        {
            var tbs = certificate.ToAsn1Object();
            var tbsBytes = tbs.GetBytes();

            throw new NotImplementedException("TODO: ECDsa signature");
        }

    }

    /// <summary>TBSCertificate ::= SEQUENCE { version [0] EXPLICIT Version DEFAULT v1, serialNumber CertificateSerialNumber, signature, issuer Name, validity Validity, subject Name, subjectPublicKeyInfo SubjectPublicKeyInfo, issuerUniqueId [1] IMPLICIT UniqueIdentifier OPTIONAL, -- If present, version MUST be v2 or v3 subjectUniqueId [2] IMPLICIT UniqueIdentifier OPTIONAL, -- If present, version MUST be v2 or v3 extensions [3] EXPLICIT Extensions OPTIONAL -- If present, version MUST be v3 }</summary>
    public sealed class ToBeSignedCertificate : IAsn1Bindable
    {
        public const int V1 = 0;
        public const int V2 = 1;
        public const int V3 = 3;

        /// <summary>Version of the certificate (v1, v2 or v3)</summary>
        public int Version { get; set; } = 3;

        /// <summary>
        /// Encoded as an ASN.1 INTEGER; a BigInteger allows serials longer than 64 bits.
        /// </summary>
        public BigInteger SerialNumber { get; set; }

        public AlgorithmIdentifier Algorithm { get; set; } = null!;

        /// <summary>Name of the Issuer</summary>
        public Name Issuer { get; set; } = null!;

        /// <summary>
        /// NotBefore and NotAfter are encoded together as the validity sequence, each converted by
        /// ToTime.
        /// </summary>
        public DateTime NotBefore { get; set; }

        public DateTime NotAfter { get; set; }

        /// <summary>Name of the Subject for which the certificate is to be issued.</summary>
        public Name Subject { get; set; } = null!;

        /// <summary>Public key of the subject.</summary>
        public SubjectPublicKeyInfo SubjectPubKeyInfo { get; set; } = null!;

        /// <summary>Only used by v2 and v3 certificates: special identifier for the certificate's issuer</summary>
        public byte[]? IssuerUniqueId { get; set; }

        /// <summary>Only used by v2 and v3 certificates: special identifier for the certificate's subject</summary>
        public byte[]? SubjectUniqueId { get; set; }

        /// <summary>Only used by v3 certificates: list of extensions added to this certificate</summary>
        public List<KeyExtension> Extensions { get; set; } = new();

        /// <summary>Return the DER representation of the certificate.</summary>
        public Asn1Object ToAsn1Object()
        {
            // Rejects a Version below 0 or above V3, then checks the four reference fields. Each
            // error message reports the version as Version + 1.
            if (Version is < 0 or > V3) throw new NotSupportedException($"Cannot serialized certificate version v{Version + 1}");
            if (this.Algorithm == null) throw new FormatException($"Field '{nameof(Algorithm)}' is required for v{(Version + 1)} certificates");
            if (this.Issuer == null) throw new FormatException($"Field '{nameof(this.Issuer)}' is required for v{(Version + 1)} certificates");
            if (this.Subject == null) throw new FormatException($"Field '{nameof(this.Subject)}' is required for v{(Version + 1)} certificates");
            if (this.SubjectPubKeyInfo == null) throw new FormatException($"Field '{nameof(this.SubjectPubKeyInfo)}' is required for v{(Version + 1)} certificates");

            // Parts follow the TBSCertificate order. The version is always wrapped in an explicit
            // [0], even for V1. Issuer and subject are each wrapped in one extra sequence, and the
            // validity is a two-element sequence of start and end time.
            var seq = Asn1Sequence.Return(
                Asn1Object.Constructed(0, Asn1Integer.Return(this.Version)),
                Asn1Integer.Return(this.SerialNumber),
                this.Algorithm.ToAsn1Object(),
                Asn1Sequence.Return(this.Issuer.ToAsn1Object()),
                Asn1Sequence.Return(ToTime(this.NotBefore), ToTime(this.NotAfter)),
                Asn1Sequence.Return(Subject.ToAsn1Object()),
                SubjectPubKeyInfo.ToAsn1Object()
            );

            // Unique identifiers are emitted only when Version is at least V2 and the value is
            // set. Each becomes a context tag [1] or [2] around a bit string. Identifiers set on a
            // V1 certificate are dropped without error.
            if (Version >= V2)
            {
                if (this.IssuerUniqueId != null) seq.Add(Asn1Object.Constructed(1, Asn1BitString.Return(this.IssuerUniqueId)));
                if (this.SubjectUniqueId != null) seq.Add(Asn1Object.Constructed(2, Asn1BitString.Return(this.SubjectUniqueId)));
            }

            // Extensions are emitted only for V3 or higher, and only when at least one exists. An
            // empty or null list omits the [3] element entirely.
            if (Version >= V3 && this.Extensions != null && this.Extensions.Count > 0)
            {
                var extensions = new Asn1Sequence();
                foreach (var ext in this.Extensions)
                {
                    extensions.Add(ext.ToAsn1Object());
                }

                seq.Add(Asn1Object.Constructed(3, extensions));
            }

            return seq;
        }

        /// <summary>
        /// Uses UTCTime, which has a two-digit year, for years before 2050, and GeneralizedTime
        /// from 2050 on. For example, 2049-12-31 is encoded as UTCTime and 2050-01-01 as
        /// GeneralizedTime.
        /// </summary>
        private static Asn1Object ToTime(DateTime date)
        {
            return date.Year >= 2050 ? Asn1Time.Generalized(date) : Asn1Time.Utc(date);
        }
    }
}
