/*
 * Wraps one device's SOAP output-management endpoint behind a login session: each public operation
 * supplies a callback that builds its message from the current session id, and ExecuteRequestAsync
 * sends it and returns the SoapRequest. Before sending, ExecuteRequestAsync logs in if the session
 * is missing or expires within ten minutes. If the reply reports "InvalidSession", it logs in
 * again and resends once with a rebuilt message. Login itself goes through ExecuteRequestAsync
 * with needsCredentials false. SessionId and SessionExpiration are written by Login, and SubjectId
 * by SetLoggedInUser, which must run before the panel lock, unlock and logout calls that read it.
 */
using System;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using NodaTime;
using Renvolia.Web.Soap;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using System.Xml;

namespace Renvolia.WES.Oki.sXP2
{

	public class OkisXP2SoapProcessor
	{
		#region Logging...

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "OkisXP2SoapProcessor");

		/// <summary>
		/// Trace level passed with every request/response dump sent to Logger.
		/// </summary>
		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		/// <summary>
		/// ISO 8601 duration string meaning one day.
		/// </summary>
		public const string ISO_8601_ONE_DAY = "P1D";

		#endregion

		/// <summary>
		/// Default per-request timeout; a call to ExecuteRequestAsync with a non-null timeoutMs
		/// overrides it for that call only.
		/// </summary>
		public TimeSpan Timeout { get; }

        public WesLogger Logger { get; }

        public IClock Clock { get; }

        public string QueueId { get; }

		public OkiDeviceAddress DeviceAddress { get; }

		/// <summary>
		/// Invoked on every Login, so the credentials are read again each time; Key and Value are
		/// passed in that order to the login message builder.
		/// </summary>
		public Func<KeyValuePair<string, string>> GetDeviceCredentials { get; }

        #region Session / -Subject id

        /// <summary>
        /// Null until a Login succeeds, and set back to null by every failing path in Login.
        /// </summary>
        public string SessionId { get; private set; }

        /// <summary>
        /// Absolute instant: the clock reading at login plus the parsed expiration duration; reset
        /// to null when a login fails.
        /// </summary>
        public Instant? SessionExpiration { get; private set; }

        /// <summary>
        /// Written only by SetLoggedInUser, and set to null when that request fails.
        /// </summary>
        public string SubjectId { get; private set; }

        #endregion

        /// <summary>
        /// Only host is validated; path, clock and logger fall back to defaults, and a null logger
        /// turns off the request/response dumps.
        /// </summary>
        public OkisXP2SoapProcessor(string host, int portNumber, bool ssl, string path, string queueId, Func<KeyValuePair<string, string>> getDeviceCredentials, int timeoutMs = 5000, IClock clock = null, WesLogger logger = null)
        {
            Contract.NotNullOrEmpty(host, nameof(host));
	          DeviceAddress = new OkiDeviceAddress(host, portNumber, ssl, path ?? "/sXP2/OutputManagement");

            Clock = clock ?? SystemClock.Instance;
            Logger = logger;

            QueueId = queueId;

            GetDeviceCredentials = getDeviceCredentials;
            // For example, the default 5000 gives a five-second timeout.
            Timeout = TimeSpan.FromMilliseconds(timeoutMs);
        }

        #region Request Processing...

        /// <summary>
        /// Returns the request even when it failed unless throwIfError is set; getMessage receives
        /// the current SessionId and is called a second time after a re-login so the resent message
        /// carries the new session id.
        /// </summary>
        public async Task<SoapRequest> ExecuteRequestAsync(Func<string, SoapMessageBuilder> getMessage, string soapAction, bool throwIfError, CancellationToken ct, bool needsCredentials = true, int? timeoutMs = default)
        {
            Contract.NotNull(getMessage, nameof(getMessage));
            // Cancellation is honoured before any login or network traffic takes place.
            if (ct.IsCancellationRequested)
            {
	            ct.ThrowIfCancellationRequested();
            }

            // Login calls this method with needsCredentials false, which keeps it from re-entering
            // EnsureIsConnected and Login.
            if (needsCredentials)
            {
	            await EnsureIsConnected(ct);
            }

            if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.QueueId}]: executing soapRequest");
            // A new client is created for each call; e.g. timeoutMs 30000 gives 30 seconds, and
            // null falls back to the Timeout property.
            var client = new SoapClient(this.DeviceAddress.Url)
            {
                Timeout = timeoutMs != null ? TimeSpan.FromMilliseconds((double)timeoutMs) : this.Timeout,
                KeepAlive = true,
                ProtocolVersion = SoapProtocolVersion.Soap11
            };

            // The message is built only after EnsureIsConnected, so it uses the session id that
            // any login just produced.
            var message = getMessage(this.SessionId);
            var beginTime = this.Clock.GetCurrentInstant();
            var request = await client.SendAsync(message, soapAction, cancellationToken: ct).ConfigureAwait(false);
            // An expired session is retried exactly once; the rejected exchange is dumped first so
            // both attempts appear in the log.
            if (this.IsLoginError(request))
            {
                if (this.Logger != null)
                {
                    this.Logger.DumpSoapRequestResponse(OkisXP2SoapProcessor.TRACE_LEVEL, soapAction, message, request, beginTime, this.Clock.GetCurrentInstant());
                }

                // Login throws InvalidOperationException when it cannot obtain a session, so that
                // exception leaves this method instead of a resend.
                await this.Login(ct).ConfigureAwait(false);
                message = getMessage(this.SessionId);
                beginTime = this.Clock.GetCurrentInstant();
                request = await client.SendAsync(message, soapAction, cancellationToken: ct).ConfigureAwait(false);
            }

            if (this.Logger != null)
            {
                this.Logger.DumpSoapRequestResponse(OkisXP2SoapProcessor.TRACE_LEVEL, soapAction, message, request, beginTime, this.Clock.GetCurrentInstant());
            }

            // In this class only Login passes true here; every other operation returns the raw
            // request for its caller to inspect.
            if (throwIfError) request.ThrowIfFailed();
            return request;
        }

        /// <summary>
        /// Returns true or throws InvalidOperationException; it never returns false. Each failure
        /// path clears the session before throwing, so the next request tries to log in again.
        /// </summary>
        public async Task<bool> Login(CancellationToken ct)
        {
            var creds = this.GetDeviceCredentials();
            // The lambda ignores the session id argument because the login message carries
            // credentials instead; throwIfError is true, so ThrowIfFailed runs on the response
            // before the checks below.
            var req = await this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.Login(creds.Key, creds.Value), "login", true, ct, false).ConfigureAwait(false);
            if (req.HasFailed || req.ResultMessage == null)
            {
                if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Login request has failed : {req.Error?.Message}");
                this.SessionId = null;
                this.SessionExpiration = default;
                throw new InvalidOperationException("login failed!");
            }

            if (req.ResultMessage.MethodNode == null)
            {
                if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] No method node in login request result.");
                this.SessionId = null;
                this.SessionExpiration = default;
                throw new InvalidOperationException("login failed!");
            }

            string sessionId = req.ResultMessage.Method.sessionId;
            string expiration = req.ResultMessage.Method.expires;

            if (string.IsNullOrEmpty(sessionId))
            {
                if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] no sessionId in login result...");
                this.SessionId = null;
                this.SessionExpiration = default;
                throw new InvalidOperationException("login failed!");
            }

            if (string.IsNullOrEmpty(expiration))
            {
                if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] no expiration in login result...");
                this.SessionId = null;
                this.SessionExpiration = default;
                throw new InvalidOperationException("login failed!");
            }

            this.SessionId = sessionId;
            // The expiration string is converted by EventSubscriptionsManager.ParseSoapDuration
            // and added to now, turning the relative lifetime into the instant EnsureIsConnected
            // compares against.
            this.SessionExpiration = Clock.GetCurrentInstant() + EventSubscriptionsManager.ParseSoapDuration(expiration);

				return true;
        }

        public async Task EnsureIsConnected(CancellationToken ct)
        {
	        // Logs in when there is no session id, no expiration, or less than ten minutes left;
	        // e.g. 8 minutes remaining triggers a login, 15 minutes does not.
	        if (string.IsNullOrEmpty(this.SessionId) || !this.SessionExpiration.HasValue || (this.SessionExpiration.Value - Clock.GetCurrentInstant()) < Duration.FromMinutes(10) )
		        await this.Login(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Only a reply that has a method node whose errorReason is exactly "InvalidSession"
        /// counts; a reply without a result message returns false, so it triggers no re-login.
        /// </summary>
        public bool IsLoginError(SoapRequest req)
        {
            if (req.ResultMessage?.MethodNode == null) return false;
            string errMsg = req.ResultMessage.Method.errorReason;

            return errMsg == "InvalidSession";
        }

        #endregion

        #region Screen lock functions

        /// <summary>
        /// Enable screenlock and configure its URL and text.
        /// </summary>
        /// <param name="name">Text string (HTML charset) to display on Panel LED policy: Optional</param>
        /// <param name="url">URL being opened during screenlock: Optional</param>
        public Task<SoapRequest> SetScreenLockSettings(string name, string url, int timeout, CancellationToken ct)
        {
            // The timeout argument goes into the message itself, not into the HTTP timeout, since
            // ExecuteRequestAsync gets no timeoutMs here.
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.SetScreenLockSettings(s, name, url, timeout), "setScreenLockSettings", false, ct, true);
        }

        /// <summary>
        ///  Disable screen lock
        /// </summary>
        public Task<SoapRequest> RemoveScreenLockSettings(CancellationToken ct)
        {
	        // Sent under the same "setScreenLockSettings" action as SetScreenLockSettings; only
	        // the message built for it differs.
	        return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.RemoveScreenLockSettings(s), "setScreenLockSettings", false, ct, true);
        }

        public Task<SoapRequest> GetScreenLockSettings(CancellationToken ct)
        {
	        return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.GetScreenLockSettings(s), "getScreenLockSettings", false, ct, true);
        }

        /// <summary>
        /// Unlock panel screen for the current SubjectId
        /// </summary>
        public Task<SoapRequest> UnlockPanelScreen(int timeout, CancellationToken ct)
        {
            // SubjectId is read when the message is built, so SetLoggedInUser must have succeeded
            // first or a null subject is sent.
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.UnlockPanelScreen(s, this.SubjectId, timeout), "unlockPanelScreen", false, ct, true, default);
        }

        /// <summary>
        /// Lock Panel screen for the current SubjectId
        /// </summary>
        public Task<SoapRequest> LockPanelScreen(CancellationToken ct)
        {
	        // Uses the same SubjectId as UnlockPanelScreen and has the same dependency on
	        // SetLoggedInUser.
	        return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.LockPanelScreen(s, this.SubjectId), "lockPanelScreen", false, ct, true, default);
        }

        #endregion

        #region Subscription methods

        /// <summary>
        /// The duration string is passed unchanged into the message; the reply is not checked here.
        /// </summary>
        public Task<SoapRequest> SubscribeNotification(string url, OkisXP2EventName eventName, string duration, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.SubscribeNotification(s, eventName, url, duration), "subscribeNotification", false, ct, true, default);
        }
        /// <summary>
        /// Renews the subscription identified by the Guid the caller supplies; the reply is
        /// returned unchecked.
        /// </summary>
        public Task<SoapRequest> RenewSubscription(Guid subscriptionId, string duration, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.RenewSubscription(s, subscriptionId, duration), "renewSubscription", false, ct, true, default);
        }
        public Task<SoapRequest> GetSubscriptionStatus(Guid subscriptionId, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.GetSubscriptionStatus(s, subscriptionId), "getSubscriptionStatus", false, ct, true, default);
        }

        public Task<SoapRequest> Unsubscribe(Guid subscriptionId, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.UnsubscribeNotification(s, subscriptionId), "unsubscribeNotification", false, ct, true, default);
        }
        #endregion Subscription methods

        #region Roles and Permissions

        /// <summary>
        /// Creates the role together with a single permission and its value in one request.
        /// </summary>
        public Task<SoapRequest> CreateRole(string roleName, string permissionName, sXP2PermissionValue value, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.CreateRole(s, roleName, permissionName, value), "createRole", false, ct, true, default);
        }
        public Task<SoapRequest> GetRoleInfoList(CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.GetRoleInfoList(s), "getRoleInfoList", false, ct, true, default);
        }
        /// <summary>
        /// Removes only the named permission from the role; the role itself is kept.
        /// </summary>
        public Task<SoapRequest> RemovePermission(string roleName, string permissionName, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.RemovePermission(s, roleName, permissionName), "removePermission", false, ct, true, default);
        }
        public Task<SoapRequest> AddPermission(string roleName, string permissionName, CancellationToken ct)
        {
	        return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.AddPermission(s, roleName, permissionName), "addPermission", false, ct, true, default);
        }
        public Task<SoapRequest> DeleteRole(string roleName, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.DeleteRole(s, roleName), "deleteRole", false, ct, true, default);
        }

        #endregion

        #region Users

        /// <summary>
        /// Copies the token's name, full name, e-mail, culture and PUK code into the message, with
        /// null for the sixth builder argument; groups may be null, as CreateUser passes.
        /// </summary>
        public Task<SoapRequest> CreateLocalUser(Token userToken, List<string> roles, List<string> groups, CancellationToken ct)
        {
	        return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.CreateLocalUser(s, userToken.Name, userToken.FullName, userToken.EMail, userToken.Culture, userToken.PukCode, null, roles, groups), "createLocalUser", false, ct, true, default);
        }
        /// <summary>
        /// Each optional value left null is passed through as null to the message builder.
        /// </summary>
        public Task<SoapRequest> SetAccountInfo(string accountName, string accountType, CancellationToken ct, string userType = null, string quota = null, string balance = null, string restriction = null)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.SetAccountInfos(s, accountName, accountType, userType, quota, balance, restriction), "setAccountInfos", false, ct, true, default);
        }
        /// <summary>
        /// Unlike the other operations, this one throws on failure and records the returned
        /// subjectId for the lock, unlock and logout calls.
        /// </summary>
        public async Task<SoapRequest> SetLoggedInUser(string userName, CancellationToken ct)
        {
            var req = await this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.SetLoggedInUser(s, userName), "setLoggedInUser", false, ct, true, default).ConfigureAwait(false);
            if (req.HasFailed || req.HasFaulted || req.ResultMessage == null)
            {
	            if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] could not set loggedin user..., {req.Error?.Message}");
                this.SubjectId = null;
                // A captured error, if present, is rethrown with its original stack; otherwise the
                // InvalidOperationException below is thrown.
                req.ErrorBox?.Throw();
                throw new InvalidOperationException($"Queue[{this.QueueId}] could not set loggedin user...");
            }
				// SubjectId is assigned before the check, so a reply without a subjectId leaves it
				// null or empty when the exception below is thrown.
				this.SubjectId = req.ResultMessage.Method.subjectId;
            if (string.IsNullOrEmpty(this.SubjectId))
            {
				string errMsg = req.ResultMessage.Method.errorReason;
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] set loggedin user failed, could not retrieve subjectId : {errMsg}");
                throw new InvalidOperationException($"Queue[{this.QueueId}] set loggedin user failed, could not retrieve subjectId : {errMsg}");
            }

            return req;
        }
        /// <summary>
        /// Logs out the current SubjectId but does not clear the field.
        /// </summary>
        public Task<SoapRequest> SetLoggedOutUser(CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.SetLoggedOutUser(s, this.SubjectId), "setLoggedOutUser", false, ct, true, default);
        }

        public Task<SoapRequest> GetUserInfo(string userName, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.GetUserInfo(s, userName), "getUserInfo", false, ct, true, default);
        }
        public Task<SoapRequest> AddUserToRoles(string userName, List<string> roles, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.AddUserToRoles(s, userName, roles), "addUserToRoles", false, ct, true, default);
        }
        public Task<SoapRequest> RemoveUserFromRoles(string userName, List<string> roles, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.RemoveUserFromRoles(s, userName, roles), "removeUserFromRoles", false, ct, true, default);
        }
        public Task<SoapRequest> DeleteLocalUser(string userName, CancellationToken ct)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.DeleteLocalUser(s, userName), "deleteLocalUser", false, ct, true, default);
        }

        #endregion

        /// <summary>
        /// fromIndex and count are strings passed as given; timeoutMs overrides the default timeout
        /// for this call only.
        /// </summary>
        public Task<SoapRequest> GetWorkflowLog(CancellationToken ct, string fromIndex = null, string count = null, Filters filters = null, int? timeoutMs = null)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.GetWorkflowLog(s, fromIndex, count, filters), "getWorkflowLogs", false, ct, true, timeoutMs);
        }
        /// <summary>
        /// The id, include flag, older flag and count are forwarded unchanged; timeoutMs applies to
        /// this call only.
        /// </summary>
        public Task<SoapRequest> GetWorkflowLogsById(string id, bool include, bool older, int? count, CancellationToken ct, int? timeoutMs = null)
        {
            return this.ExecuteRequestAsync((string s) => OkisXP2MessageBuilder.GetWorkflowLogsById(s, id, include, older, count), "getWorkflowLogsById", false, ct, true, timeoutMs);
        }

        #region For Tests/Debug

        /// <summary>
        /// Create a local user, and assign it the given 'roles'
        /// </summary>
        /// <param name="userToken">User credentials</param>
        /// <param name="rights">Roles to be applied to the user</param>
        public async Task CreateUser(Token userToken, List<string> rights, CancellationToken ct)
        {
            var req = await this.CreateLocalUser(userToken, rights, null, ct).ConfigureAwait(false);
            if (req.HasFailed || req.ResultMessage == null)
            {
	            if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] user creation request failed, {req.Error?.Message}");
                return;
            }

            string errMsg = req.ResultMessage.Method.errorReason;

            // Any other errorReason, including none, ends the method with no further calls; the
            // results of the two calls below are not checked.
            if (errMsg == "AlreadyExists")
            {
                await this.DeleteUserRoles(userToken.Name, ct).ConfigureAwait(false);
                await this.AddUserToRoles(userToken.Name, rights, ct).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// Delete the roles a user has been applied
        /// </summary>
        /// <param name="userName">user name</param>
        public async Task DeleteUserRoles(string userName, CancellationToken ct)
        {
            var req = await this.GetUserInfo(userName, ct).ConfigureAwait(false);
            if(req.HasFailed || req.HasFaulted)
            {
                return;
            }
            if(req.ResultMessage?.MethodNode != null)
            {
                // The XPath below uses an "sxp" prefix, which has to be bound to the service
                // namespace for SelectNodes to match the reply elements.
                var nsmgr = new XmlNamespaceManager(new NameTable());
			        nsmgr.AddNamespace("sxp", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement");
		          
			        // The path is relative to the method node of the getUserInfo reply.
			        var nodeList = req.ResultMessage.MethodNode.SelectNodes("sxp:userInfo/sxp:roleNameList/sxp:elements", nsmgr);
                if(nodeList == null)
			        {
                    return;
			        }
			        var roles = new List<string>(nodeList.Count);
                foreach (XmlNode node in nodeList)
                {
                    // ".DefaultRole" is kept, so the user is never stripped of it by this method.
                    if (node.InnerText != ".DefaultRole")
                    {
							roles.Add(node.InnerText);
                    }
                }
                // No removal request is sent when the user has only the default role or none.
                if (roles.Count > 0)
                {
						await this.RemoveUserFromRoles(userName, roles, ct).ConfigureAwait(false);
					}
            }
        }

        #endregion
    }
}
