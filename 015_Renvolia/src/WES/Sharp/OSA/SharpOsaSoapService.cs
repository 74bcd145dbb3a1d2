/*
 * Serves SOAP calls from devices using the OSA 1.1 schema, binding each request to a per-device
 * session before the web method runs. OnBeforeAction reads the device uuid, resolves the session
 * from that uuid and the caller's IP, and stores it in OsaSession. The web methods and the
 * after-action and error hooks then use that session. Authenticate maps the account id to a login
 * and builds the user's rights and an ACL reply. Authorize returns the limits for an account id.
 * Both write their reply between BeginResponse and EndResponse, which share the result tag name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Text;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using NodaTime;
using WesModels = Renvolia.WES.Models;

namespace Renvolia.WES.Sharp.OSA
{
    /// <summary>
    /// Service SOAP associé à l'OSA
    /// </summary>
    [WebServiceAttribute(ServiceUri="~/1.0/Service", ServiceName="SoapOsa10")]
    public partial class SharpOsaSoapService : SoapWebService
    {
        protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

        #region Fields...

        private string m_version;

        /// <summary>
        /// Uuid of the calling device; OnBeforeAction stops with a fault when it is empty, so it is
        /// set whenever a web method runs.
        /// </summary>
        private string m_deviceId;

        /// <summary>
        /// Written by BeginResponse and read by EndResponse so the closing tag matches the opening
        /// one; EndResponse must follow a BeginResponse in the same call.
        /// </summary>
        private string m_resultTagName;

        #endregion

        #region XML Helpers...

        /// <summary>
        /// Maps the osa prefix to the OSA 1.1 URN, plus the standard xsi and xsd prefixes, so that
        /// XPath queries such as osa:device-info can resolve.
        /// </summary>
        private static XmlNamespaceManager CreateNamespaceManager()
        {
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("osa", "urn:schemas-sc-jp:mfp:osa-1-1");
            ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            ns.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
            return ns;
        }

        #endregion

        /// <summary>
        /// The Watchdoc context is checked for null before it is stored; a null clock falls back to
        /// the system clock.
        /// </summary>
        public SharpOsaSoapService(WatchdocContext watchdoc, IClock? clock = null)
        {
            Contract.NotNull(watchdoc);
            this.Watchdoc = watchdoc;
            this.Clock = clock ?? SystemClock.Instance;
        }

        /// <summary>Clock utilisée</summary>
        public IClock Clock { get; }

        /// <summary>Session associée au device</summary>
        protected SharpOsaSessionHandler? OsaSession { get; private set; }

        /// <summary>Context de l'application Watchdoc</summary>
        protected WatchdocContext Watchdoc { get; }

        /// <summary>
        /// Returns the uuid attribute of the first osa:device-info element found anywhere under the
        /// SOAP method node, or null when there is none.
        /// </summary>
        private string? GetDeviceUuidFromRequest()
        {
            // uuid="xpr.99999.000.00.00000.0" > id="0.199999.00.00000"
            var xDevice = this.SoapRequest.MethodNode.SelectSingleNode(".//osa:device-info/@uuid", SharpOsaSoapService.NS);
            if (xDevice != null)
            {
                return xDevice.InnerText;
            }
            return null;
        }

        /// <summary>
        /// Returns a fault result when the request has no SOAP method or no device uuid; otherwise
        /// it sets up the session and returns null.
        /// </summary>
        protected override DspResult? OnBeforeAction(object[] args)
        {
            if (!this.SoapRequest.IsValid)
            {
                return DspSoapFaultResult.AsClientFault("No SOAP method call found");
            }

            using(this.Profiler.Step("GetSessionHandler"))
            {
                dynamic method = this.SoapRequest.Method;
                this.m_version = (string) (method._generic ?? "1.0.0.0");
                this.m_deviceId = this.GetDeviceUuidFromRequest()!;
                if (string.IsNullOrEmpty(this.m_deviceId))
                {
                    return this.MissingParameter("device-info/@uuid");
                }

                // get remote ip
                string requestIpAddress = this.Request.RemoteAddress;
                // Waits synchronously on the async lookup because this hook is not async; the
                // session is keyed by device uuid and the request's remote address.
                var session = SharpOsaHelper.GetSessionHandler(this.Watchdoc, this.m_deviceId, requestIpAddress, this.Cancellation).GetAwaiter().GetResult();
                session.NotifyDeviceActivity(this.ControllerContext.Action.FullName, requestIpAddress, this.m_version);

                // Prefers the queue's currently resolved address and falls back to its configured
                // IpAddress when that is null.
                var ipAddress = session.Queue.GetCurrentIPAddress() ?? session.Queue.IpAddress;
                // check if the device ip address actually matches the queue
                if (!string.Equals(ipAddress, requestIpAddress, StringComparison.OrdinalIgnoreCase))
                {
                    if (Networking.IPAddressHelpers.IsValidIP(ipAddress))
                    {
                        if (Sioux.IsDebug) Sioux.Warning($"The device IP address ({requestIpAddress}) is different from the {Renvolia.Oem.Watchdoc.Name} queue IP ({ipAddress}). Please check your configuration.");
                    }
                    else
                    {
                        if (Sioux.IsDebug) Sioux.Debug($"The device IP address seems to be {requestIpAddress}), with the {Renvolia.Oem.Watchdoc.Name} queue is configured to use ({ipAddress}). Either the monitoring is disabled, or there may be some problems with DNS resolution.");
                    }
                }

                // Ordinal, case-sensitive comparison, so every method except exactly "Hello" makes
                // sure the device record exists first.
                if (!string.Equals(this.SoapRequest.MethodName, "Hello"))
                {
                    session.CreateDeviceIfMissingAsync(this.Cancellation).AwaitCompletion();
                }

                // Assigned only after all checks pass; after an early fault return OsaSession
                // stays null, and the after-action and error hooks then skip their notifications.
                this.OsaSession = session;


                // dump les entrées-sorties du soap service
                session.Logger.DumpSoapRequest(WesTraceLevel.API, this.Request);
                
            }
            return null;
        }

        /// <summary>
        /// Reports success whenever a session was bound, but dumps the response only when the
        /// result is a DspSoapResult.
        /// </summary>
        protected override DspResult? OnAfterAction(DspResult? result, bool wasAborted)
        {
            if (this.OsaSession != null)
            {
                this.OsaSession.NotifyDeviceSuccess();

                // dump les entrées-sorties du soap service
                if (result is DspSoapResult res) this.OsaSession.Logger.DumpSoapResponse(WesTraceLevel.API, res, this.Request.Uri);
            }
            return null;
        }

        /// <summary>
        /// Records the error message on the device session, if one was bound, and then leaves
        /// handling to the base class.
        /// </summary>
        protected override DspResult? OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
        {
            if (this.OsaSession != null) this.OsaSession.NotifyDeviceError(error.Message);
            return base.OnUnhandledError(error, actionHasExecuted, out handled); // fallback
        }


        /// <summary>
        /// Opens a "&lt;name&gt;Response" element in the OSA namespace, using the action name when
        /// no name is given; for Authenticate this yields AuthenticateResponse.
        /// </summary>
        private void BeginResponse(string? name = null)
        {
            this.m_resultTagName = name ?? this.ControllerContext.Action.Name;
            this.SoapResponse.Body.BeginElementWithAttributes(this.m_resultTagName + "Response", new Dictionary<string, string> { ["xmlns"] = "urn:schemas-sc-jp:mfp:osa-1-1" });
        }

        private void EndResponse()
        {
            this.SoapResponse.Body.EndElement(this.m_resultTagName + "Response");
        }

        /// <summary>
        /// Writes an opening and closing tag pair with no content.
        /// </summary>
        private void WriteEmptyResponse(string? name = null)
        {
            BeginResponse(name);
            EndResponse();
        }

        #region Web Methods...

        /// <summary>
        /// Derives the user and domain from the account id, logs in or falls back to the anonymous
        /// token, and computes rights. It then opens an active session and writes the ACL node
        /// built from the stored OSA preferences.
        /// </summary>
        [WebMethod(RequestName = "Authenticate")]
        public async Task<DspResult?> Authenticate()
        {
            dynamic userInfo = this.SoapRequest.Method.userinfo;
            string userName = userInfo.accountid;

            // Recognised modes are FORCE, USE and STRICT; any other value keeps the keyboard
            // domain and the full account id as the user name.
            string mode = this.OsaSession.WesInstance.ConfigNode.GetString("accounting/use-domain");
            string domain = this.OsaSession.WesInstance.KeyboardDomain;

            switch (mode)
            {
                case "FORCE":
                {
                    //NOTES: on force la valeur
                    domain = this.OsaSession.WesInstance.ConfigNode.GetString("accounting/force-domain", domain);
                    break;
                }
                case "USE":
                {
                    //NOTES: si le login contient des '\' on travaille uniquement sur la partie droite
                    int pos = userName.IndexOf("\\", StringComparison.OrdinalIgnoreCase);
                    if (pos > 0)
                    {
                        domain = userName.Substring(0, pos);
                        userName = userName.Substring(pos + 1, userName.Length - pos - 1);
                    }

                    break;
                }
                case "STRICT":
                {
                    //NOTES: si le login contient des '\' on travaille uniquement sur la partie droite
                    int pos = userName.IndexOf("\\", StringComparison.OrdinalIgnoreCase);
                    if (pos > 0)
                    {
                        domain = userName.Substring(0, pos);
                        userName = userName.Substring(pos + 1, userName.Length - pos - 1);
                    }
                    else
                    {
                        // stricly impossible de trouver la portion de domaine
                        userName = null;
                    }

                    break;
                }
            }

            // Starts from the queue's anonymous token, which a successful login below replaces.
            var token = await this.OsaSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);


            //NOTES: le double user=blankuser est utilisé dans le cas d'un usage administrateur
            if (!string.IsNullOrWhiteSpace(userName) &&
                !string.Equals("blankuser", userName, StringComparison.OrdinalIgnoreCase))
            {
                //NOTES: gestion de l'utilisateur, on a une authent avec password, pas de ticket dispo.
                //On check les droits normaux

                if (this.OsaSession.WesInstance.CheckPassword)
                {
                    // Password login sends the queue's configured IP as the host address and
                    // passes no domain.
                    string password = userInfo.metadata.password;

                    // On failure the token is reset to anonymous, because the failed call may have
                    // overwritten the out value.
                    var authResult = await this.OsaSession.TryLoginUser(LoginMode.loginpwd, userName, password, null, hostAddress: this.OsaSession.Queue.IpAddress, this.Cancellation);
                    if (!authResult.IsSuccess(out token, out var _))
                    {
                        token = await this.OsaSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
                    }
                }
                else
                {
                    // Without a password check the user is logged in by name and domain, with the
                    // request's remote address as the host.
                    var authResult = await this.OsaSession.TryLoginUser(LoginMode.login, userName, null, domain: domain, hostAddress: this.ControllerContext.Request.RemoteAddress, this.Cancellation);
                    if (!authResult.IsSuccess(out token, out var _))
                    {
                        token = await this.OsaSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
                    }
                }
            }

            Renvolia.Watchdoc.Profiles.Persona rights;

            // An anonymous user where anonymous use is not allowed gets a queue-usage persona that
            // grants Access and Admin but denies every device function.
            if (token.IsAnonymous && !this.OsaSession.WesInstance.AllowAnonymous)
            {
                rights = new Persona(this.Watchdoc.Profiles.GetTemplate("PT_QUEUE_USAGE", true)!, token, this.OsaSession.Queue, null);
                rights.SetRight(Rights.Access, null, true, null, null);
                rights.SetRight(Rights.Admin, null, true, null, null);
                rights.SetRight(Rights.Color, null, false, null, null);
                rights.SetRight(Rights.Copy, null, false, null, null);
                rights.SetRight(Rights.Fax, null, false, null, null);
                rights.SetRight(Rights.LargeFormat, null, false, null, null);
                rights.SetRight(Rights.Print, null, false, null, null);
                rights.SetRight(Rights.Scan, null, false, null, null);
                rights.SetRight(Rights.ScanToUsb, null, false, null, null);
            }
            else
            {
                rights = this.OsaSession.ComputeUserRights(token);
            }

            //NOTES: crée un nouvelle session pour le user courant
            var session = await this.OsaSession.Context.WesActiveSessionManager.AddNewSession(this.OsaSession.QueueId, domain, userName, this.Cancellation).ConfigureAwait(false);
            if (session == null)
            {
                return this.ServerFault("SessionId problem.");
            }

            // When OsaJsonDb is null, the fallback task yields null preferences and the exception
            // below is thrown.
            var osaPref = await (this.OsaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null))!;
            if (osaPref == null)
            {
                throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
            }

            this.BeginResponse();
            // The ACL node combines the token, the rights, the new session id and the ACL template
            // from the preferences.
            this.SoapResponse.Body.WriteLine(this.OsaSession.OsaDevice.ComputeAclNode(token, rights, session.Id, osaPref!.ACLNode));
            this.EndResponse();

            return this.Soap();
        }

        [WebMethod(RequestName = "Authorize")]
        public async Task<DspResult?> Authorize()
        {
            var osaPref = await (this.OsaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null))!;
            if (osaPref == null)
            {
                throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
            }

            // Without the limits template no answer can be built, so the device is asked to
            // reboot.
            if (osaPref.LimitsNode == null)
            {
                return this.ServerFault("Workflow error.", "Please reboot the device.");
            }

            // An AccountId of 0 is treated as missing or unparsable, and the raw text is then read
            // through the Arg path for the log message.
            int accountId = this.SoapRequest.Method.UserInfo.AccountId;

            if (accountId==0)
            {
                string rawAccountId = this.SoapRequest.Method.Arg.UserInfo.AccountId;
                if (Sioux.IsError) Sioux.Error("Wrong value in account-id node : '" + rawAccountId + "'.");
                return this.ClientFault("Account-Id node is missing or Wrong value");
            }

            // Looks up the limits for the account id; a null result means no session information
            // and becomes a server fault.
            XmlNode response = await this.UserLimits(accountId, this.Cancellation).ConfigureAwait(false);

            if (response == null)
                return this.ServerFault("Missing session information for id " + accountId);

            this.BeginResponse();
            this.SoapResponse.Body.WriteXml(response);
            this.EndResponse();

            return this.Soap();
        }

        #endregion Web Methods

    }
}
