using System;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <remarks>The server answers binds and searches only: this operation is recognized as a request, and its content is not read.</remarks>
	public sealed partial class ModifyRequest
	{

		public static ModifyRequest Parse(Asn1Visitor lex)
		{
			return new ModifyRequest();
		}

		public void SerializeTo(Asn1Writer writer)
		{
			throw new NotSupportedException("ModifyRequest is only received by this server");
		}

	}
}
