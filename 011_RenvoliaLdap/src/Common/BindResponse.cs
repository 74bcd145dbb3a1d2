/*
 * Holds a bind response as the common result fields plus optional server SASL credentials, and
 * exposes the result fields read-only through the private Result struct. Parse and SerializeTo
 * handle the result fields first and the optional [7] element after them, matching the wire
 * layout.
 */
using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>The bind response</summary>
	/// <remarks>
	/// <para>
	/// BindResponse ::= [APPLICATION 1] SEQUENCE {
	///		COMPONENTS OF LDAPResult,
	///		serverSaslCreds    [7] OCTET STRING OPTIONAL }
	/// </para>
	/// </remarks>
	[DebuggerDisplay("BindResponse, ResultCode={Result.ResultCode}")]
	public sealed class BindResponse : ILdapProtocolResponse
	{

		private static readonly Asn1Tag ServerSaslCredsTag = Asn1Tag.Context(7, constructed: false);

		internal static readonly Asn1Tag Tag = Asn1Tag.Application(1, constructed: true);

		public BindResponse()
		{
		}

		public BindResponse(LdapResultInfos result)
		{
			this.Result = result;
		}

		public static BindResponse Parse(Asn1Visitor lex)
		{
			// ParsePartial takes the visitor by ref, so ReadOctetStringIf continues from the
			// position left after the referral.
			return new BindResponse
			{
				Result = LdapResultInfos.ParsePartial(ref lex),
				ServerSaslCreds = lex.ReadOctetStringIf(ServerSaslCredsTag)
			};
		}

		private LdapResultInfos Result { get; set; }

		public string OperationName { get { return "BindResponse"; } }

		public LdapResultCode ResultCode { get { return this.Result.ResultCode; } }

		public string MatchedDN { get { return this.Result.MatchedDN; } }

		public string ErrorMessage { get { return this.Result.ErrorMessage; } }

		public string[] Referral { get { return this.Result.Referral; } }

		public Slice? ServerSaslCreds { get; set; }

		public void SerializeTo(Asn1Writer writer)
		{
			var c = writer.BeginConstructed(Tag);

			this.Result.SerializeTo(writer);
			// Null writes no [7] element at all, but an empty slice still writes an empty one.
			if (this.ServerSaslCreds != null)
			{
				writer.WritePrimitive(ServerSaslCredsTag, this.ServerSaslCreds.Value);
			}

			writer.EndConstructed(c);
		}

	}

}
