using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Ldap.Server;
using Renvolia.Watchdoc.Profiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Renvolia.WES.OpenPlatform;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.OpenPlatform
{
	/// <summary>
	/// Answers directory bind and search requests from devices. It finds the device's queue from
	/// its address, logs the user in through that queue's session and fills in the requested
	/// attributes.
	/// </summary>
	public class OpenPlatformLdapResponder : ILdapResponder
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WESOPENPLATORM", "OpenPlatformLdapResponder");

		/// <summary>
		/// Takes the value of the first component of a DN, e.g. "CN=jdoe,OU=q1,DC=x" gives "jdoe".
		/// A comma must follow the value, so a bare login does not match and is used as sent.
		/// </summary>
		private static readonly Regex ExtractLoginRegex = new Regex(
		  "^([^=])+=(?<login>[^,]+),.*$",
		  RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline
		);

		/// <summary>
		/// Maps requested attribute names, case-insensitively, to values from the token and rights.
		/// Rights are rendered in lower case, e.g. "true" or "false". ComputeAttributes returns an
		/// empty string for any name not listed here.
		/// </summary>
		private static readonly Dictionary<string, Func<Renvolia.Authentication.Token, Persona, string>> AttributesComputation =
			new Dictionary<string, Func<Authentication.Token, Persona, string>>(StringComparer.InvariantCultureIgnoreCase)
			{
				{ "mail", (t, p) => t.EMail },
				{ "displayName", (t, p) => t.Name },
				{ "sAMAccountName", (t, p) => t.Name },
				{ "uid", (t, p) => t.Name },
				{ "cn", (t, p) => t.FullName },
				{ "homeDirectory", (t, p) => t.HomeFolder },
				{ "department", (t, p) => t.Code },
				{ "distinguishedName", (t, p) => t.InternalUserId },
				{ "userAccountControl", (t, p) => ComputeUserAccountControl(t) },
				{ "WDAdmin", (t, p) => p[Rights.Admin].ToString().ToLowerInvariant() },
				{ "WDColor", (t, p) => p[Rights.Color].ToString().ToLowerInvariant() },
				{ "WDCopy", (t, p) => p[Rights.Copy].ToString().ToLowerInvariant() },
				{ "WDFax", (t, p) => p[Rights.Fax].ToString().ToLowerInvariant() },
				{ "WDPrint", (t, p) => p[Rights.Print].ToString().ToLowerInvariant() },
				{ "WDScan", (t, p) => p[Rights.Scan].ToString().ToLowerInvariant() },
			};


        public WatchdocContext Context { get; }

		public OpenPlatformLdapResponder(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));

			this.Context = context;
		}


        #region Ldap bind


        /// <summary>
        /// Authenticates a device login. Any failure is logged and reported as not authenticated,
        /// and the same userInfos instance is returned, possibly with Login replaced.
        /// </summary>
        public async Task<LdapUserInfos> LdapBind(LdapResponderLoginMode mode, IPAddress deviceIp, LdapUserInfos userInfos, System.Threading.CancellationToken ct)
		{
			try
			{
				var deviceIpAsString = deviceIp.ToString();
				var isLocal = false;
				if (Sioux.IsDebug)
				{
					var maskedPassword = "****";
					Sioux.Debug($"LdapBind => Mode={mode} / DeviceIp={deviceIpAsString} / Login={userInfos.Login} / Password={maskedPassword}");
				}

				var queueId = default(string);
				// A bind DN with the authentication suffix carries the queue id as its second
				// component, e.g. "CN=x,OU=Q12,CN=Authentication,DC=LDAP" gives "Q12". Storing
				// address→queue here lets later binds and searches that send plain logins find the
				// queue.
				if (!String.IsNullOrEmpty(userInfos.Login) && userInfos.Login.EndsWith("CN=Authentication,DC=LDAP", StringComparison.OrdinalIgnoreCase))
				{
					var loginParts = userInfos.Login.Split(',');
					// Drops a 3-character prefix such as "OU=". A DN with a single component
					// throws here and ends as a failed bind.
					queueId = loginParts[1].Substring(3);
					// ne pas utiliser DeviceContext, sinon il risque d'ecraser celui utilisé par les workers
					var jsondb = Context.JsonDbQueues;
					if (jsondb == null)
					{
						if (Sioux.IsWarning) Sioux.Warning("Cannot update deviceIp|queueId mapping for " + deviceIpAsString + "|" + queueId + ", jsondb is null...");
					}
					else
					{
						await jsondb.SetAsync(String.Format(OpenPlatformJsDbTokens.IpIdMapping, deviceIpAsString), queueId, ct);
					}
				}
				else
				{
					// ne pas utiliser DeviceContext, sinon il risque d'ecraser celui utilisé par les workers
					var jsondb = Context.JsonDbQueues;
					if (jsondb == null)
					{
						if (Sioux.IsWarning) Sioux.Warning("Cannot retrieve queueId from ip " + deviceIpAsString + ", jsondb is null...");
						throw new InvalidOperationException("Cannot retrieve queueId for device at " + deviceIpAsString);
					}

					// Plain logins depend on a mapping stored by an earlier suffixed bind from the
					// same address. When no mapping is stored, the null default passed here is
					// used.
					queueId = await jsondb.GetAsync<string>(String.Format(OpenPlatformJsDbTokens.IpIdMapping, deviceIpAsString), null, ct);
				}


				// isLocal is always false on this path.
				var session = await OpenPlatformHelper.GetSessionHandler(Context, deviceIpAsString, isLocal, queueId, ct);
				if (session == null)
				{
					if (Sioux.IsError) Sioux.Error("No session for deviceIp=" + deviceIpAsString + ", queueId=" + queueId);
					userInfos.IsAuthenticated = false;
					return userInfos;
				}

				// A device without a valid embedded license is refused before any user check.
				if (!session.CheckLicenseValidity())
				{
					if (Sioux.IsError) Sioux.Error("No embedded license for deviceIp=" + deviceIpAsString + ", queueId=" + queueId);
					userInfos.IsAuthenticated = false;
					return userInfos;
				}

                var loginModeToUse = LoginMode.invalid;
				var loginToUse = userInfos.Login;
				var passwordToUse = userInfos.Password;

				// specific handling for connect from eWb itself (support mode)
				if (string.Equals(loginToUse, session.OpenPlatformDevice.LdapBindCN, StringComparison.CurrentCulture))
				{
					// l’identifiant est remplacé par la valeur retournée par LdapBindCNLogin
					// le mot de passe vérifié comme pour n’importe quel compte ; 
					userInfos.Login = session.OpenPlatformDevice.LdapBindCNLogin;
					// The support account is checked only against the device's configured bind
					// password. No user session is opened and no attributes are computed.
					userInfos.IsAuthenticated = string.Equals(passwordToUse, session.OpenPlatformDevice.LdapBindPassword, StringComparison.CurrentCulture);
					return userInfos;
				}

				switch (mode)
				{
					case LdapResponderLoginMode.UserPasswordLogin:
						{
							// KeyboardMode picks login+password or login+PIN. Any other value
							// leaves the mode invalid.
							if (string.Equals(session.WesInstance.KeyboardMode, "LOGINPWD", StringComparison.InvariantCultureIgnoreCase))
							{
								loginModeToUse = Renvolia.WES.LoginMode.loginpwd;
							}
							else if (string.Equals(session.WesInstance.KeyboardMode, "LOGINPIN", StringComparison.InvariantCultureIgnoreCase))
							{
								loginModeToUse = Renvolia.WES.LoginMode.loginpin;
							}

							// The device may send the login as a DN; only the first value is kept.
							Match match = ExtractLoginRegex.Match(userInfos.Login);
							if (match.Success)
							{
								loginToUse = match.Groups["login"].Value;
							}
						}
						break;

					case LdapResponderLoginMode.VirtualCardTransmit:
						{
							// The card number arrives in Login, and no password is used.
							loginModeToUse = LoginMode.card;
							passwordToUse = null;
							// à ce niveau là on a forcément un loginToUse qui a été envoyé par le ldap (validé pour attribut eBMUserCard) ou alors un user local ou sso.

							// we don't use card+pin : 1 - no support when using myricohproxy/webviewproxy and only eWb; 
							// 2 - it is not possible to subscribe to 2 attributes when using SearchRequest (at least with WebviewProxy)

							if (!String.IsNullOrEmpty(session.WesInstance.CardFormat))
							{
								// Converts the raw card number to the configured card id format
								// before lookup. With no format set, the number is used as sent.
								loginToUse = Authentication.AuthManager.ConvertCardNumberToCardId(loginToUse, session.WesInstance.CardFormat).CardId;
							}

							// Reset before the login attempt; the unknown-card branch below
							// records this card id.
							await session.SelfRegBeginNewSession(ct);
						}
						break;

					case LdapResponderLoginMode.PinTransmit:
						{
							// 1) check the local identifier
							if (string.Equals(session.WesInstance.KeyboardMode, "PUK", StringComparison.InvariantCultureIgnoreCase))
							{
								// PUK and PIN send a code only, so the password is dropped. The
								// two login modes keep it, and any other KeyboardMode leaves the
								// mode invalid.
								loginModeToUse = Renvolia.WES.LoginMode.puk;
								passwordToUse = null;
							}
							else if (string.Equals(session.WesInstance.KeyboardMode, "PIN", StringComparison.InvariantCultureIgnoreCase))
							{
								loginModeToUse = Renvolia.WES.LoginMode.pin;
								passwordToUse = null;
							}
							else if (string.Equals(session.WesInstance.KeyboardMode, "LOGINPWD", StringComparison.InvariantCultureIgnoreCase))
							{
								loginModeToUse = Renvolia.WES.LoginMode.loginpwd;
							}
							else if (string.Equals(session.WesInstance.KeyboardMode, "LOGINPIN", StringComparison.InvariantCultureIgnoreCase))
							{
								loginModeToUse = Renvolia.WES.LoginMode.loginpin;
							}
						}
						break;
				}


                // A mode not matched above arrives here as LoginMode.invalid.
                var loginResult = await session.TryLoginUser(loginModeToUse, loginToUse, passwordToUse, null, deviceIpAsString, ct);
                if (loginResult.IsSuccess(out Authentication.Token token, out string reason))
                {
                    userInfos.IsAuthenticated = true;

                    // connexion okay: return the later initiated session, with some user info
                    if (Sioux.IsInfo)
                    {
                        var maskedPassword = "****";
                        Sioux.Info($"Successful user login on {session.QueueId} (mode={loginModeToUse}, login={loginToUse}, password={maskedPassword}, IP={deviceIp}). Calculating user rights and returning user infos to LDAP server.");
                    }

                    var userRights = session.ComputeUserRights(token);
                    // The session is opened under the login actually tried, i.e. the extracted DN
                    // value or the converted card id.
                    await session.BeginNewSessionAsync(loginToUse, token, userRights, null, ct);

                    ComputeAttributes(userInfos, session, token, userRights);
                }
                else
                {
                    userInfos.IsAuthenticated = false;

                    // An unknown card with self-registration on is still reported as
                    // authenticated. It gets the queue's self-reg identity and restricted rights,
                    // and the card id is recorded.
                    if (loginModeToUse == Renvolia.WES.LoginMode.card && session.SelfRegEnabled)
                    {
                        if (Sioux.IsInfo) Sioux.Info("Unknown card " + loginToUse + " swipped on queue " + session.QueueId + ". Returning SelfReg session infos.");

                        userInfos.IsAuthenticated = true;
                        var (selfRegToken, selfRegUserRights) = await CreateSelfRegTokenAndUserRights(session, ct);
                        await session.SelfRegRegisterCardId(loginToUse, ct);
                        // The device then sees the self-reg account name as the login.
                        userInfos.Login = selfRegToken.Name;
                        ComputeAttributes(userInfos, session, selfRegToken, selfRegUserRights);
                    }
                }
            }
			catch (Exception e)
			{
				// erreur coté WatchDoc : on retourne not authentified sinon le LDAP douchera pas l'authentif.
				if (Sioux.IsError) Sioux.Error($"LDAP Bind error on device {deviceIp}, user={userInfos.Login}", e);
				// Any exception, including the missing-mapping ones above, ends as a failed bind
				// instead of propagating.
				userInfos.IsAuthenticated = false;
			}

			return userInfos;
		}


		#endregion
		#region Ldap search

		/// <summary>
		/// Finds the queue only through the stored address mapping. Unlike LdapBind, failures here
		/// throw.
		/// </summary>
		public async Task<LdapUserInfos> LdapSearch(IPAddress deviceIp, LdapUserInfos userInfos, System.Threading.CancellationToken ct)
		{
			var deviceIpAsString = deviceIp.ToString();
			var isLocal = false;
			var jsondb = Context.JsonDbQueues;
			if (jsondb == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot retrieve queueId from ip " + deviceIpAsString + ", jsondb is null...");
				throw new InvalidOperationException("Cannot retrieve queueId for device at " + deviceIpAsString);
			}

			var queueId = await jsondb.GetAsync<string>(String.Format(OpenPlatformJsDbTokens.IpIdMapping, deviceIpAsString), null, ct);

			if (Sioux.IsInfo)
			{
				Sioux.Info("Processing LDAP Search on queue '" + queueId + "'(" + deviceIpAsString + "), login=" + userInfos.Login + ", attributes=" + String.Join(", ", userInfos.Attributes.Keys));
			}

			var session = await OpenPlatformHelper.GetSessionHandler(Context, deviceIpAsString, isLocal, queueId, ct);
			if (session == null)
			{
				if (Sioux.IsError) Sioux.Error($"No session for deviceIp={deviceIp}, QueueId={queueId}, please check your configuration");
				throw new LdapRequestOperationException();
			}

			// WatchDoc doc search can call with the login of the encoding user from <AccountLookUp> in the OpenPlatformInfo.xml
			// in this case we use the stored information to craft user informations
			var (selfRegToken, selfRegUserRight) = await CreateSelfRegTokenAndUserRights(session, ct);

			Authentication.Token token;
            Persona userRights;
			// A search for the self-reg account name gets the self-reg identity and rights without
			// a user lookup.
			if (string.Equals(userInfos.Login, selfRegToken.Name, StringComparison.InvariantCultureIgnoreCase))
			{
				token = selfRegToken;
                userRights = selfRegUserRight;

                // Falls back to Account when InternalUserId is null.
                await session.BeginNewSessionAsync(token.InternalUserId ?? token.Account, token, userRights, default, ct);
			}
			else
			{
                // Looks the user up by login alone, with no password.
                var (loginResult, error) = await session.Login(LoginMode.login, userInfos.Login, null, null, deviceIpAsString, ct, true, false);
				if (error != null)
				{
					if (Sioux.IsError) Sioux.Error("LDAP¨search failed on queue " + session.QueueId + " : code=" + error.Code.ToString() + ", reason=" + error.Reason + ", message= " + error.Message);
					throw new LdapRequestOperationException(error.Message);
				}

				if (loginResult == null)
				{
					if (Sioux.IsError) Sioux.Error("LDAP¨search failed on queue " + session.QueueId + " : login failed without returning an error.");
					throw new LdapRequestOperationException();
				}

				// The token is read from the session after Login, not from loginResult.
				token = session.UserToken;
				userRights = session.ComputeUserRights(token);
			}

			ComputeAttributes(userInfos, session, token, userRights);

			return userInfos;
		}

		#endregion


		/// <summary>
		/// Overwrites each requested attribute in place, and unknown names get an empty string.
		/// Returns at once when no attributes were requested.
		/// </summary>
		private void ComputeAttributes(LdapUserInfos userInfos, OpenPlatformSessionHandler session, Authentication.Token token, Persona userRights)
		{
			if (userInfos.Attributes.Count == 0) return;

			StringBuilder sbLog = null;
			if (Sioux.IsVerbose)
			{
				sbLog = new StringBuilder(4096);
				sbLog.Append("ComputeAttributes => Voici la liste des valeurs d'attributs pour le token ");
				if (token.IsAnonymous)
				{
					sbLog.Append("anonymous");
				}
				else
				{
					sbLog.Append(token.Domain).Append('\\').Append(token.Name);
				}
				sbLog.Append(":/");
			}

			// copy the keys in a list to avoid unecessary exception because of modification in collection during iteration
			var attributes = userInfos.Attributes.Keys.ToList();
			foreach (var attName in attributes)
			{
				if (!AttributesComputation.ContainsKey(attName))
				{
					userInfos.Attributes[attName] = string.Empty;

					if (Sioux.IsVerbose)
					{
						sbLog.AppendFormat(" {0}='unknownAttribute' /", attName);
					}
				}
				else
				{
					userInfos.Attributes[attName] = AttributesComputation[attName](token, userRights);

					if (Sioux.IsVerbose)
					{
						sbLog.AppendFormat(" {0}='{1}' /", attName, userInfos.Attributes[attName]);
					}
				}
			}

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose(String.Format("Computed attributes on device {0} : {1}", session.QueueId, sbLog));
			}
		}

		/// <summary>
		/// A disabled or expired account maps to AccountDisable (2), anything else to NormalAccount
		/// (512). No other flag is ever set.
		/// </summary>
		private static string ComputeUserAccountControl(Authentication.Token token)
		{
			// cf http://msdn.microsoft.com/en-us/library/aa772300.aspx
			//
			// Flag	Hexadecimal value / Binary value	Description
			// SCRIPT	0x0001	=>	1				The logon script is executed.
			// ACCOUNT DISABLE	0x0002	=>	2			The user account is disabled.
			// HOMEDIR REQUIRED	0x0008	=>	8			The home folder is required.
			// LOCKOUT	0x0010	=>	16					The account is currently locked out.
			// PASSWD NOTREQD	0x0020		==> 32	The user does not need a password.
			// PASSWD CANT CHANGE	0x0040	=>	64		The user can't change the password.
			//		 Note: You can't assign permissions to change the password to security principals;
			//		 the right is granted or denied to either the Everyone identity or the Self identity.
			//		 For more information about how to set and reset this user right, see Modifying User-Object Permissions.
			// ENCRYPTED TEXT PWD ALLOWED	0x0080	=>	128	The user can send an encrypted password.
			// TEMP DUPLICATE ACCOUNT	0x0100	==> 256		This is an account for users whose primary account is in another domain.
			//								This account provides user access to this domain,
			// but not to any domain that trusts this domain. Also known as a local user account.
			// NORMAL ACCOUNT ==> 512 to 2048	This is a default account type that represents a typical user.
			// INTERDOMAIN TRUST ACCOUNT = 0x0800 = 2048	If the two domains are directly trusted,
			// then all user objects in the trusted domain will have this attribute set when
			// the trust is established. For more information, see Trust Objects.
			// WORKSTATION TRUST ACCOUNT	0x1000	=> 4096	This is a computer account for a computer that is running Microsoft Windows NT 4.0
			// Workstation, Microsoft Windows NT 4.0 Server, Microsoft Windows 2000 Professional,
			// or Windows 2000 Server and is a member of this domain.
			// SERVER TRUST ACCOUNT ==>	0x2000 = 8192 This is a computer account for a domain controller
			// that is a member of this domain.
			// DONT EXPIRE PASSWORD	0x10000	=> 65536	Represents the password, which should never expire on the account.
			//		Note: You can't assign the permission by setting this bit.
			// MNS LOGON ACCOUNT	0x20000		==> 131072
			// SMARTCARD REQUIRED	0x40000		==> 262144	When this flag is set,
			// it forces the user to log on by using a smart card.
			// TRUSTED FOR DELEGATION	0x80000	==> 524288	When this flag is set, the service account (the user or computer account)
			// under which a service runs is trusted for Kerberos delegation.
			// Any such service can impersonate a client requesting the service.
			// To enable a service for Kerberos delegation, you must set this flag on the
			// userAccountControl property of the service account.
			// NOT DELEGATED	0x100000		==> 1048576	When this flag is set,
			// the security context of the user is not delegated to a
			// service even if the service account is set as trusted for Kerberos delegation.
			// USE DES KEY ONLY	0x200000		==> 2097152	(Windows 2000/Windows Server 2003) Restrict this principal to
			// use only Data Encryption Standard (DES) encryption types for keys.
			// By default, Kerberos would use the DES encryption types in addition to other
			// encryption types. Also, older encryption algorithms, like DES (marked as weak)
			// are not used by default in Windows 7/Windows Server 2008 R2.
			// DONT REQ PREAUTH	0x400000	==> 4194304	(Windows 2000/Windows Server 2003)
			// This account does not require Kerberos pre-authentication for logging on.
			// PASSWORD EXPIRED	0x800000		==> 8388608	(Windows 2000/Windows Server 2003)
			// The user's password has expired.
			// TRUSTED TO AUTH FOR DELEGATION	0x1000000 == 16777216	(Windows 2000/Windows Server 2003)
			// The account is enabled for delegation. This is a security-sensitive setting;
			// accounts with this option enabled should be tightly controlled. This setting allows
			// a service that runs under the account to assume a client's identity and authenticate
			// as that user to other remote servers on the network.
			// PARTIAL SECRETS ACCOUNT (Windows 2000/Windows Server 2003)
			// = 0x4000000 = 67108864	This account is a read-only domain controller (RODC).
			// This is a security-sensitive setting. Removing this setting from an RODC compromises security on that server.

			UserAccountControlValue uacValue = 0;
			if (token.AccountDisabled)
			{
				uacValue = UserAccountControlValue.AccountDisable;
			}
			else if (token.AccountExpired)
			{
				uacValue = UserAccountControlValue.AccountDisable;
			}
			else
			{
				uacValue = UserAccountControlValue.NormalAccount; // 512
			}

			// Decimal text, e.g. "512".
			return ((int)uacValue).ToString().ToLowerInvariant();
		}


		/// <summary>
		/// Builds the identity used for unknown cards and self-reg searches. It is the queue's
		/// anonymous token under domain $QUEUES, with PT_QUEUE_USAGE rights where access and admin
		/// are granted and every device function is denied.
		/// </summary>
		private async Task<(Authentication.Token, Persona)> CreateSelfRegTokenAndUserRights(OpenPlatformSessionHandler session, System.Threading.CancellationToken ct)
		{
			var selfRegToken = await session.GetAnonymousTokenForThisQueue(null, ct);
			selfRegToken.Domain = "$QUEUES";

            // creating a temp user rights
            var selfRegUserRights = new Persona(session.Context.Profiles.GetTemplate("PT_QUEUE_USAGE", true), selfRegToken, session.Queue, null);

            // OpenPlatform behaviour : if the card is unknown and the st_selfreg option is activate,
            // we display the list of available functions

            // Access et admin doivent être à true
            selfRegUserRights.SetRight(Rights.Access, null, true, null, null);
            selfRegUserRights.SetRight(Rights.Admin, null, true, null, null);

			// color, copy, fax, largeformat, print, scan, scantousb
			selfRegUserRights.SetRight(Rights.Color, null, false, null, null);
			selfRegUserRights.SetRight(Rights.Copy, null, false, null, null);
			selfRegUserRights.SetRight(Rights.Fax, null, false, null, null);
			selfRegUserRights.SetRight(Rights.LargeFormat, null, false, null, null);
			selfRegUserRights.SetRight(Rights.Print, null, false, null, null);
			selfRegUserRights.SetRight(Rights.Scan, null, false, null, null);
			selfRegUserRights.SetRight(Rights.ScanToUsb, null, false, null, null);

			 return (selfRegToken, selfRegUserRights);
		}


		/// <summary>
		/// Bit values of the Active Directory userAccountControl attribute. Only AccountDisable and
		/// NormalAccount are used here.
		/// </summary>
		[Flags]
		enum UserAccountControlValue
		{
			Script = 0x00000001,
			AccountDisable = 0x00000002,
			HomedirRequired = 0x00000008,
			Lockout = 0x00000010,
			PasswdNotreqd = 0x00000020,
			PasswdCantChange = 0x000000040,
			EncryptedTextPwdAllowed = 0x00000080,
			TempDuplicateAccount = 0x00000100,
			NormalAccount = 0x00000200,
			InterdomainTrustAccount = 0x00000800,
			WorkstationTrustAccount = 0x00001000,
			ServerTrustAccount = 0x00002000,
			DontExpirePassword = 0x00010000,
			MnsLogonAccount = 0x00020000,
			SmartcardRequired = 0x00040000,
			TrustedForDelegation = 0x00080000,
			NotDelegated = 0x00100000,
			UseDesKeyOnly = 0x00200000,
			DontReqPreauth = 0x00400000,
			PasswordExpired = 0x00800000,
			TrustedToAuthForDelegation = 0x01000000,
			PartialSecretsAccount = 0x04000000
		}
	}
}
