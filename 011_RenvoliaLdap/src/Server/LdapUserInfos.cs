using System.Collections.Generic;

namespace Renvolia.Ldap.Server
{
	/// <summary>User of a bind or a search, as the server hands it to the <see cref="ILdapResponder"/> and gets it back</summary>
	public class LdapUserInfos
	{
		public string Login { get; set; }

		public string Password { get; set; }

		public bool IsAuthenticated { get; set; }

		/// <summary>Attributes asked by the device, and their values (null until the responder fills them)</summary>
		public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
	}
}
