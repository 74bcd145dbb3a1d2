using System;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <remarks>The server answers binds and searches only: this operation is recognized as a request, and its content is not read.</remarks>
	public partial class ExtendedRequest
	{

		public static ExtendedRequest Parse(Asn1Visitor lex)
		{
			return new ExtendedRequest();
		}

		public void SerializeTo(Asn1Writer writer)
		{
			throw new NotSupportedException("ExtendedRequest is only received by this server");
		}

	}
}
