using System.Diagnostics;
using System.Linq;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Result of an LDAP operation</summary>
	/// <remarks>
	/// <para>
	/// All responses from the server to the client include a resultCode, matchedDN and errorMessage.These fields are defined below:
	/// 
	/// referral	This is only used with resultCodes of referral (10) and invalidDNSyntax(34), and is described in the section国T4国.1.10, "Referral".
	/// 
	/// matchedDN	This is the name of the last entry used in processing the request. If the request specified an alias that was dereferenced, the matchedDN contains that alias. Servers that do not wish to disclose whether aliases exist in the entries they manage return noSuchObjectwith this parameter empty. If this parameter is an empty string, the server is indicating that none of the DNs supplied in the request are recognized.
	/// 
	/// errorMessage 	This may, at the server's option, contain a string, which in some cases gives more information about the error than the associated resultCode.
	/// 
	/// LDAPResult ::= SEQUENCE {
	///		resultCode         ENUMERATED {
	///			success                      (0),
	///			operationsError              (1),
	///			protocolError                (2),
	///			timeLimitExceeded            (3),
	///			sizeLimitExceeded            (4),
	///			compareFalse                 (5),
	///			compareTrue                  (6),
	///			authMethodNotSupported       (7),
	///			strongAuthRequired           (8),
	///						-- 9 reserved --
	///			referral                     (10),
	///			adminLimitExceeded           (11),
	///			unavailableCriticalExtension (12),
	///			confidentialityRequired      (13),
	///			saslBindInProgress           (14),
	///			noSuchAttribute              (16),
	///			undefinedAttributeType       (17),
	///			inappropriateMatching        (18),
	///			constraintViolation          (19),
	///			attributeOrValueExists       (20),
	///			invalidAttributeSyntax       (21),
	///						-- 22-31 unused --
	///			noSuchObject                 (32),
	///			aliasProblem                 (33),
	///			invalidDNSyntax              (34),
	///						-- 35 reserved for undefined isLeaf --
	///			aliasDereferencingProblem    (36),
	///						-- 37-47 unused --
	///			inappropriateAuthentication  (48),
	///			invalidCredentials           (49),
	///			insufficientAccessRights     (50),
	///			busy                         (51),
	///			unavailable                  (52),
	///			unwillingToPerform           (53),
	///			loopDetect                   (54),
	///						-- 55-63 unused --
	///			namingViolation              (64),
	///			objectClassViolation         (65),
	///			notAllowedOnNonLeaf          (66),
	///			notAllowedOnRDN              (67),
	///			entryAlreadyExists           (68),
	///			objectClassModsProhibited    (69),
	///						-- 70 reserved for CLDAP --
	///			affectsMultipleDSAs          (71),
	///						-- 72-79 unused --
	///			other                        (80),
	///			...  },
	///		matchedDN          LDAPDN,
	///		errorMessage       LDAPString,
	///		referral           [3] Referral OPTIONAL }
	/// 
	/// Referral ::= SEQUENCE OF LDAPURL
	/// </para>
	/// </remarks>
	[DebuggerDisplay("ResultCode={ResultCode}, MatchedDN={MatchedDN}, ErrorMessage={ErrorMessage}")]
	public struct LdapResultInfos 
	{

		/// <summary>
		/// Context [3], constructed: the optional referral list that closes the result.
		/// </summary>
		private static readonly Asn1Tag ReferralTag = Asn1Tag.Context(3, constructed: true);

		/// <summary>
		/// These are public fields on a struct, so copies are independent. Editing a copy, such as
		/// the value returned by a Result property, does not change the owner.
		/// </summary>
		public LdapResultCode ResultCode;
		public string MatchedDN;
		public string ErrorMessage;
		public string[] Referral;

		/// <summary>
		/// Reads the result fields inline, with no enclosing sequence of their own, because
		/// responses embed them as COMPONENTS OF. The visitor is passed by ref so the caller
		/// carries on after the last field, as BindResponse does for its [7] credentials.
		/// </summary>
		public static LdapResultInfos ParsePartial(ref Asn1Visitor lex)
		{
			return new LdapResultInfos
			{
				ResultCode = lex.ReadEnumerated<LdapResultCode>(),
				MatchedDN = lex.ReadString(),
				ErrorMessage = lex.ReadString(),
				Referral = lex.ReadArrayIf(ReferralTag, c => c.ReadString())
			};
		}

		/// <summary>
		/// Writes no enclosing tag, so the caller supplies it. For example, BindResponse wraps it
		/// in [APPLICATION 1] and LdapResult in a plain SEQUENCE.
		/// </summary>
		public void SerializeTo(Asn1Writer writer)
		{
			writer.WriteEnumerated<LdapResultCode>(this.ResultCode);
			writer.WriteLdapString(this.MatchedDN);
			writer.WriteLdapString(this.ErrorMessage);
			// Null omits the [3] element. An empty array writes an empty [3].
			if (this.Referral != null)
			{
				var c = writer.BeginConstructed(ReferralTag);
				foreach (var referral in this.Referral)
				{
					writer.WriteLdapString(referral);
				}
				writer.EndConstructed(c);
			}
		}
	}

	/// <summary>Message 'Result' type</summary>
	[DebuggerDisplay("ResultCode={Result.ResultCode}, MatchedDN={Result.MatchedDN}, ErrorMessage={Result.ErrorMessage}")]
	public class LdapResult : ILdapProtocolResponse
	{

		/// <summary>
		/// MatchedDN is empty and Referral stays null here, so a result built this way never carries a
		/// referral.
		/// </summary>
		public LdapResult(LdapResultCode resultCode, string errorMessage)
		{
			this.Result = new LdapResultInfos
			{
				ResultCode = resultCode,
				MatchedDN = string.Empty,
				ErrorMessage = errorMessage
			};
		}

		private LdapResultInfos Result { get; set; }

		public string OperationName { get { return "LdapResult"; } }

		public LdapResultCode ResultCode { get { return this.Result.ResultCode; } }

		public string MatchedDN { get { return this.Result.MatchedDN; } }

		public string ErrorMessage { get { return this.Result.ErrorMessage; } }

		public string[] Referral { get { return this.Result.Referral; } }

		public void SerializeTo(Asn1Writer writer)
		{
			// The result is wrapped in a universal SEQUENCE, not in an application tag.
			var c = writer.BeginSequence();
			this.Result.SerializeTo(writer);
			writer.EndSequence(c);
		}

	}

}
