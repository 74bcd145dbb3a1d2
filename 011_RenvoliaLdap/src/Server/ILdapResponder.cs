using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Ldap.Server
{
	/// <summary>Answers the binds and searches that devices send to the <see cref="DspLdapServer"/></summary>
	public interface ILdapResponder
	{
		/// <summary>Checks the login (and password, PIN or card) of a user; sets <see cref="LdapUserInfos.IsAuthenticated"/> and fills the requested attributes</summary>
		Task<LdapUserInfos> LdapBind(LdapResponderLoginMode mode, IPAddress deviceIp, LdapUserInfos userInfos, CancellationToken ct);

		/// <summary>Fills the requested attributes of a user</summary>
		Task<LdapUserInfos> LdapSearch(IPAddress deviceIp, LdapUserInfos userInfos, CancellationToken ct);
	}
}
