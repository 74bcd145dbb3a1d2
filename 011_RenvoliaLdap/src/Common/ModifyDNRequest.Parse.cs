using System;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <remarks>The server answers binds and searches only: this operation is recognized as a request, and its content is not read.</remarks>
	public sealed partial class ModifyDNRequest
	{

		public static ModifyDNRequest Parse(Asn1Visitor lex)
		{
			return new ModifyDNRequest();
		}

		public void SerializeTo(Asn1Writer writer)
		{
			throw new NotSupportedException("ModifyDNRequest is only received by this server");
		}

	}
}
