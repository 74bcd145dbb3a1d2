/*
 * Drives a Samsung printer through its web interface to install, check, configure and remove the
 * embedded application, and records each outcome in the print queue's configuration. Install and
 * uninstall send form or multipart requests with Basic credentials taken from the queue or
 * instance settings, and always attempt a panel logout before rethrowing any captured error.
 * Configuration update first runs the base push, then enables printing, enables accounting and
 * reverses SNMP errors, in that order, using signed credentials instead of the device login. The
 * On* helpers write results under "netpod/wes/..." only when a queue is attached, so a device
 * built from a bare IP changes no settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Java;
using Renvolia.WES.Models;

namespace Renvolia.WES.Samsung.XOA
{
    using System.Xml;

    public class SamsungDevice : WesJavaDevice
    {
        /// <summary>
        /// Logger shared by every instance; each call is guarded by its level flag so message
        /// strings are only built when that level is enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(SamsungDevice));

        /// <summary>
        /// Set from the queue override or the instance default in the queue constructor, or passed
        /// directly in the IP constructor; install, uninstall and status checks send it as the
        /// Basic user name.
        /// </summary>
        public string DeviceLogin { get; protected set; }

        public string DevicePassword { get; protected set; }

        public string LogoutOnPanelUrl { get; protected set; }

        public string ActivateAccountingUrl { get; protected set; }

        public string ActivatePrintUrl { get; protected set; }

        public string ReverseSnmpUrl { get; protected set; }

        public const string ActivateAccountingBody = "jobLog=enable&operationLog=enable&securityEventLog=enable&inputOutputLog=disable";

        public const string ActivatePrintBody = "mode=&tableData=&key=Print&state=disable";

        private byte[] m_wesApp;

        /// <summary>
        /// Builds a new key/value pair on every read rather than caching it; ActivateFunc and
        /// ReverseSnmpErrors send Key as the Basic user name and Value as the password.
        /// </summary>
        public KeyValuePair<string, string> SignedCredentials
        {
            get
            {
                string keyId = WesMessageSigning.WesCert1KeyId;

                return WesMessageSigning.GenerateSignedCredentials(keyId, null);
            }
        }

        /// <summary>
        /// Loads the package lazily on first read; if GetWesApp fails and returns null, the field
        /// stays null and the next read tries the file again.
        /// </summary>
        public byte[] WesApp
        {
            get
            {
                if (m_wesApp == null)
                {
                    m_wesApp = this.GetWesApp();
                }

                return m_wesApp;
            }
            set { m_wesApp = value; }
        }

        private const string DefaultApplicationFile = "WesSamsung.par";
        /// <summary>
        /// Id of an earlier package; UninstallApplicationAsync deletes it as well as the current
        /// id, so devices holding either one are cleaned up.
        /// </summary>
        private const string OldApplicationId = "917532_279541";
        private const string DefaultApplicationId = "10160_279541";

        protected override ValueTask<string> GetEntryPointUrl(CancellationToken ct)
        {
            // Special Wes URL only sent to end printing devices so that they do not mix with normal requests
            return new ValueTask<string>("/watchdocEmbeddedSolutions/wdEntryPoint.sws");
        }

        protected override int GetEntryPointPort()
        {
            // Forced by Samsung, Samsung does not support to use the basic http port
            return 80;
        }

        public SamsungDevice(PrinterQueue queue, WesJavaInstance instance)
            : base(queue, instance)
        {
            DownloadDeviceLogs = false;
            NewPassword = instance.ServletNewPassword;

            var config = queue.ConfigNode;
            DeviceLogin = config.GetBoolean("netpod/wes/overrides/@device-login", false) ? config.GetString("netpod/wes/device-login") : instance.DeviceLogin;
            DevicePassword = config.GetBoolean("netpod/wes/overrides/@device-password", false) ? config.GetEncryptedString(Context.SecureConfig, "netpod/wes/device-password") : instance.DevicePassword;

            LogoutOnPanelUrl = "/aa/j_spring_security_logout";
            ActivateAccountingUrl = "/sws.application/systemLog/logconfigurationApply.sws";
            ActivatePrintUrl = "/sws.application/userManagement/savePrintAuthentication.sws";
            ReverseSnmpUrl = "/sws.application/hrPrinterDetectedErrorState.sws";
        }

        /// <summary>
        /// Builds a device from an address and explicit credentials, with no queue settings
        /// involved; DeviceIp is checked after the base constructor has set it.
        /// </summary>
        public SamsungDevice(WatchdocContext context, string ip, string deviceLogin, string devicePassword)
            : base(context, ip)
        {
            Contract.NotNullOrEmpty(DeviceIp, "this.DeviceIp");
            Contract.NotNullOrEmpty(deviceLogin, nameof(deviceLogin));
            Contract.NotNullOrEmpty(devicePassword, nameof(devicePassword));

            DownloadDeviceLogs = false;

            DeviceLogin = deviceLogin;
            DevicePassword = devicePassword;

            LogoutOnPanelUrl = "/aa/j_spring_security_logout";
            ActivateAccountingUrl = "/sws.application/systemLog/logconfigurationApply.sws";
            ActivatePrintUrl = "/sws.application/userManagement/savePrintAuthentication.sws";
            ReverseSnmpUrl = "/sws.application/hrPrinterDetectedErrorState.sws";
        }

        /// <summary>
        /// Marks the start of an install in the queue settings so the action type and timestamp are
        /// saved even if the request never completes.
        /// </summary>
        protected void OnBeforeInstallApp()
        {
            if (this.Queue == null) { return; }
            var config = Queue.ConfigNode;
            config.SetString("netpod/wes/app-action-type", "install");
            config.SetDate("netpod/wes/app-date", DateTime.Now);
            Config.SaveLater();
        }

        /// <summary>
        /// Records the install result; success sets app-pushed true and clears the report, while
        /// failure stores the exception message and sets app-error. Both branches leave
        /// app-installed false.
        /// </summary>
        protected void OnInstallAppEnd(Exception error)
        {
            if (this.Queue == null) { return; }
            var config = Queue.ConfigNode;
            if (error != null)
            {
                config.SetBoolean("netpod/wes/app-error", true);
                config.SetString("netpod/wes/app-report", error.Message);
                config.SetBoolean("netpod/wes/app-pushed", false);
                config.SetBoolean("netpod/wes/app-installed", false);
            }
            else
            {
                config.SetBoolean("netpod/wes/app-error", false);
                config.SetBoolean("netpod/wes/app-pushed", true);
                config.SetBoolean("netpod/wes/app-installed", false);
                config.SetString("netpod/wes/app-report", null);
            }

            Config.SaveLater();
        }

        /// <summary>
        /// Builds the path by plain concatenation, so the configured folder must end with a
        /// separator: the default gives "./redist/" + "WesSamsung.par" = "./redist/WesSamsung.par"
        /// before PathEnv.MapPath resolves it.
        /// </summary>
        public virtual byte[] GetWesApp()
        {
            var file = PathEnv.MapPath(Config.GetString("dsp/web/redist", "./redist/") + DefaultApplicationFile);

            if (Sioux.IsInfo) Sioux.Info($"WesApp is at {file}");

            try
            {
                return File.ReadAllBytes(file);
            }
            catch (Exception e)
            {
                if (Sioux.IsError) Sioux.Error("could not load wes app file at " + file, e);
                // A missing or unreadable file is reported as a failed install in the queue
                // settings, and the caller receives null instead of an exception.
                OnInstallAppEnd(e);
                return null;
            }
        }

        /// <summary>
        /// Returns false when the device answered with an error and throws when the request itself
        /// threw; in both cases the panel logout is attempted first.
        /// </summary>
        public override async Task<bool> InstallApplicationAsync(CancellationToken ct)
        {
            if (String.IsNullOrEmpty(DevicePassword)) { throw new ArgumentNullException("devicePassword"); }
            if (String.IsNullOrEmpty(DeviceLogin)) { throw new ArgumentNullException("deviceLogin"); }

            if (Sioux.IsInfo) Sioux.Info("installing WES Samsung application to device " + DeviceIp);

            var headers = new HttpHeaderCollection();

            var mm = HttpMimeMultipartMessage.CreateNewMultipartForm();
            headers.Add("MIME-Version", mm.MimeVersion.Value);

            // Sends the package bytes as one multipart form part; the MIME-Version header added
            // above comes from the same multipart message, so the headers and body agree.
            mm.AddFormData("application/octet-stream", this.WesApp, false, DefaultApplicationFile, "package.par");

            var settings = new DspSettings.Post
            {
                ContentType = mm.ContentType.Value,
                Authorization = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(this.DeviceLogin + ":" + this.DevicePassword)),
                Headers = headers
            };

            string url = UrlUtility.FormatUrl("/era/applications?appid={0}", DefaultApplicationId);
            
            // Runs before the request so the install attempt and its date are recorded even when
            // the request throws.
            if (this.Queue != null) { OnBeforeInstallApp(); }

            bool success = true;
            Exception exc = null;

            try
            {
                await PostAsync(
                    url,
                    mm.ToBytes(),
                    ct,
                    settings: settings,
                    onSuccess: q =>
                    {
                        if (Sioux.IsInfo) Sioux.Info("WES Samsung application successfully installed on " + this.DeviceIp);
                        OnInstallAppEnd(null);
                    },
                    onError: (q, error, errorHandled) =>
                    {
                        // Captured by the closure so the method can return false once PostAsync
                        // has completed.
                        success = false;

                        if (Sioux.IsError) Sioux.Error("Installation of WesSamsung app failed! on " + this.DeviceIp, error);
                        if (!errorHandled)
                        {
                            try
                            {
                                // Replaces the generic error with the device's own code and
                                // description when the body is an XML document with an era/error
                                // element; a body that is not XML keeps the original error.
                                var doc = q?.Response.GetBodyAsXml();
                                XmlNode errorNode = doc != null ? KTL.SelectSingleNode(doc, "era/error") : null;
                                if (errorNode != null)
                                {
                                    string code = errorNode.GetTag("code", "");
                                    string message = errorNode.GetTag("description", "");
                                    error = new InvalidOperationException("Install failed with message : " + message + " code : " + code);
                                }
                            }
                            catch (XmlException)
                            {
                                //ignore
                            }

                            // A 401 is saved as the message "Unauthorized" and null is returned
                            // instead of the error, the same way ReverseSnmpErrors handles a
                            // response it chooses to ignore.
                            if ((q != null) && (q.Response.StatusCode == HttpStatusCode.Unauthorized))
                            {
                                if (Sioux.IsWarning) Sioux.Warning("Unauthorized response to uninstall wes app request on " + this.DeviceIp);
                                OnInstallAppEnd(new Exception(HttpStatusCode.Unauthorized.ToString()));
                                return null;
                            }

                            OnInstallAppEnd(error);
                        }

                        return error;
                    }
                );
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                // Held back so the logout below still runs; it is rethrown afterwards.
                exc = e;
            }

            try
            {
                await LogoutOnPanelAsync(ct);
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                //logout is not mandatory
            }

            if (exc != null)
            {
                // PreserveStackTrace keeps the original throw site instead of pointing the trace
                // at this line.
                throw exc.PreserveStackTrace();
            }

            return success;
        }

        /// <summary>
        /// Throws only when no logout URL is set; a failed request is logged as a warning and null
        /// is returned instead of the error.
        /// </summary>
        private async Task LogoutOnPanelAsync(CancellationToken ct)
        {
            if (String.IsNullOrEmpty(LogoutOnPanelUrl))
            {
                throw new ArgumentNullException("cannot logout the user, url is not set");
            }
            await this.GetAsync(
                LogoutOnPanelUrl,
                ct,
                onError: (q, error, errorHandled) =>
                {
                    if (Sioux.IsWarning) Sioux.Warning("cannot logout the user", error);
                    return null;
                }
            );
        }

        #region Check Status

        /// <summary>
        /// Refines a "NotFound" status from the base check by listing the applications on the
        /// device: if the current id appears in the list the package is present but not running
        /// ("Not-Deployed"), otherwise it is absent ("Not-Installed").
        /// </summary>
        public override async Task<WesStatusResponse> CheckStatusAsync(CancellationToken ct)
        {
            var status = await base.CheckStatusAsync(ct);

            if (status != null)
            {
                if (status.Error == HttpStatusCode.NotFound.ToString())
                {
                    // Built as a full URL on port 80; only DefaultApplicationId is searched for,
                    // so a device holding only the old id reports "Not-Installed".
                    string url = KTL.FormatHttpUrl(DeviceIp, false, 80, "/era/applications");

                    var settings = new DspSettings.Get
                    {
                        Authorization = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(this.DeviceLogin + ":" + this.DevicePassword)),
                    };

                    await this.GetAsync(
                        url,
                        ct,
                        settings: settings,
                        onSuccess: query =>
                        {
                            if (query.Response.GetBodyAsText().Contains(DefaultApplicationId))
                            {
                                status.Error = "Not-Deployed";
                            }
                            else
                            {
                                status.Error = "Not-Installed";
                            }
                        },
                        onError: (query, error, errorHandled) =>
                        {
                            if (Sioux.IsError) Sioux.Error("Error while listing installed apps on Samsung device " + this.DeviceIp, error);
                            // A failed listing replaces the status error with that failure's
                            // message instead of the earlier "NotFound".
                            status.Error = error.Message;
                            return null;
                        }
                    );
                }
            }

            return status;
        }

        #endregion

        #region Uninstall Application

        /// <summary>
        /// Marks the start of an uninstall in the queue settings, mirroring OnBeforeInstallApp.
        /// </summary>
        protected void OnBeforeUninstallApp()
        {
            if (this.Queue == null) { return; }
            var config = Queue.ConfigNode;
            config.SetString("netpod/wes/app-action-type", "uninstall");
            config.SetDate("netpod/wes/app-date", DateTime.Now);
            Config.SaveLater();
        }

        /// <summary>
        /// On success clears every install flag and the report. On failure it stores the message
        /// and sets app-error, and it also clears app-installed only when the message is
        /// "NotFound", the text UninstallApplicationAsync uses for a 404.
        /// </summary>
        protected void OnUninstallAppEnd(Exception error)
        {
            if (this.Queue == null) { return; }
            var config = Queue.ConfigNode;
            if (error == null)
            {
                Queue.ConfigNode.SetBoolean("netpod/wes/app-installed", false);
                Queue.ConfigNode.SetString("netpod/wes/app-report", null);
                Queue.ConfigNode.SetBoolean("netpod/wes/app-error", false);
                Queue.ConfigNode.SetBoolean("netpod/wes/app-pushed", false);
            }
            else
            {
                if (error.Message == HttpStatusCode.NotFound.ToString())
                {
                    Queue.ConfigNode.SetBoolean("netpod/wes/app-installed", false);
                }
                Queue.ConfigNode.SetString("netpod/wes/app-report", error.Message);
                Queue.ConfigNode.SetBoolean("netpod/wes/app-error", true);
            }

            Config.SaveLater();
        }

        /// <summary>
        /// Deletes the current id, then the old id, with the same credentials; success becomes true
        /// if either delete reaches onSuccess. Example: a 404 on the current id and a success on
        /// the old id record a clean uninstall, clear the "NotFound" error below, and return true.
        /// </summary>
        public override async Task<bool> UninstallApplicationAsync(CancellationToken ct)
        {
            if (String.IsNullOrEmpty(DefaultApplicationId)) { throw new ArgumentNullException(nameof(DefaultApplicationId) + " is not set!"); }
            if (String.IsNullOrEmpty(DeviceIp)) { throw new ArgumentNullException(nameof(DeviceIp) + " is not set!"); }

            if (Sioux.IsInfo) Sioux.Info("trying to uninstall Wes App on device " + this.DeviceIp);

            var settings = new DspSettings.Delete
            {
                Authorization = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(this.DeviceLogin + ":" + this.DevicePassword)),
                Headers = new HttpHeaderCollection(),
            };

            string url = UrlUtility.FormatUrl("/era/applications/{0}", DefaultApplicationId);

            if (this.Queue != null) { OnBeforeUninstallApp(); }

            bool success = false;
            Exception exc = null;

            try
            {
                await DeleteAsync(
                    url,
                    ct,
                    settings: settings,
                    onSuccess: query =>
                    {
                        if (Sioux.IsInfo) Sioux.Info("Wes App successfully uninstalled on " + this.DeviceIp);
                        OnUninstallAppEnd(null);
                        success = true;
                    },
                    onError: (query, error, errorHandled) =>
                    {
                        // A 404 or 401 is turned into an exception whose message is the status
                        // name, so the code after both deletes can compare it by text.
                        if (query?.Response.StatusCode == HttpStatusCode.NotFound)
                        {
                            if (Sioux.IsInfo) Sioux.Info("Wes App not installed on " + this.DeviceIp + ", can't uninstall it");
                            exc = new Exception(HttpStatusCode.NotFound.ToString());
                            return null;
                        }
                        if (query?.Response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Unauthorized response to uninstall wes app request on " + this.DeviceIp);
                            exc = new Exception(HttpStatusCode.Unauthorized.ToString());
                            return null;
                        }

                        if (Sioux.IsError) Sioux.Error("failed to stop wes application on device " + this.DeviceIp + "!");

                        // Any other failure is kept as is and also returned.
                        exc = error;
                        return error;
                    }
                );
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                exc = e;
            }

            // This runs even when the first delete failed, so a device that only has the old
            // package is still cleaned up.
            string urlOld = UrlUtility.FormatUrl("/era/applications/{0}", OldApplicationId);

            Exception oldExc = null;

            try
            {
                await DeleteAsync(
                    urlOld,
                    ct,
                    settings: settings,
                    onSuccess: query =>
                    {
                        if (Sioux.IsInfo) Sioux.Info("Wes App successfully uninstalled on " + this.DeviceIp);
                        OnUninstallAppEnd(null);
                        success = true;
                    },
                    onError: (query, error, errorHandled) =>
                    {
                        if (query?.Response.StatusCode == HttpStatusCode.NotFound)
                        {
                            if (Sioux.IsInfo) Sioux.Info("Wes App not installed on " + this.DeviceIp + ", can't uninstall it");
                            oldExc = new Exception(HttpStatusCode.NotFound.ToString());
                            return null;
                        }
                        if (query?.Response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Unauthorized response to uninstall wes app request on " + this.DeviceIp);
                            oldExc = new Exception(HttpStatusCode.Unauthorized.ToString());
                            return null;
                        }

                        if (Sioux.IsError) Sioux.Error("failed to stop wes application on device " + this.DeviceIp + "!");

                        oldExc = error;
                        return error;
                    }
                );
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                oldExc = e;
            }

            // The failure is written to the settings only when both deletes failed, and the first
            // delete's error is the one recorded. That first error is still thrown below even if
            // the old id was removed, unless it was a 404.
            if (oldExc != null && exc != null)
            {
                OnUninstallAppEnd(exc);
            }
            // A missing current id is not an error when the old id was removed, so nothing is
            // thrown for that case.
            if (oldExc == null && exc != null && exc.Message == HttpStatusCode.NotFound.ToString())
            {
                exc = null;
            }
            try
            {
                await LogoutOnPanelAsync(ct);
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                //logout is not mandatory
                if (exc == null) { exc = e; }
            }

            if (exc != null)
            {
                throw exc.PreserveStackTrace();
            }

            return success;
        }
        #endregion

        #region Activate-Features
        /// <summary>
        /// Posts a url-encoded form body to a device settings page with the signed credentials; any
        /// error is logged as a warning and returned, so when the call throws, UpdateConfigAsync's
        /// catch handles it.
        /// </summary>
        protected async Task ActivateFunc(string url, string bodyString, CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("activating func on samsung device at : " + this.DeviceIp);

            var settings = new DspSettings.Post()
            {
                ContentType = "application/x-www-form-urlencoded",
                Authorization = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(this.SignedCredentials.Key + ":" + this.SignedCredentials.Value))
            };

            await PostAsync(
                url,
                Encoding.Default.GetBytes(bodyString),
                ct,
                settings: settings,
                onSuccess: query =>
                {
                    if (Sioux.IsInfo) Sioux.Info("func successfully activated on samsung device " + this.DeviceIp);
                },
                onError: (query, error, errorHandled) =>
                {
                    if (Sioux.IsWarning) Sioux.Warning("could not activate func on samsung device " + this.DeviceIp, error);
                    return error;
                }
            );
        }

        protected async Task ReverseSnmpErrors(CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("Reversing SNMP errors on Samsung device at '" + this.DeviceIp + "' ...");

            var settings = new DspSettings.Post
            {
                ContentType = "application/x-www-form-urlencoded",
                Authorization = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(this.SignedCredentials.Key + ":" + this.SignedCredentials.Value))
            };

            // The reverse flag is sent in the query string and the posted body is empty.
            string body = "?status=reverse";

            await PostAsync(
                this.ReverseSnmpUrl + body,
                Array.Empty<byte>(),
                ct,
                settings: settings,
                onSuccess: q =>
                {
                    if (Sioux.IsInfo) Sioux.Info("SNMP successfully reversed on samsung device at " + this.DeviceIp);
                },
                onError: (q, e, errorHandled) =>
                {
                    // A 400 is treated as "already reversed", so running the configuration twice
                    // does not count as a failure.
                    if (q?.Response != null && q.Response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //ignore !
                        if (Sioux.IsInfo) Sioux.Info("SNMP errors already reversed...");
                        return null;
                    }
                    if (!errorHandled && Sioux.IsWarning) Sioux.Warning("Could not reverse SNMP errors....", e);
                    return e;
                }
            );
        }
        #endregion

        #region Update Config

        /// <summary>
        /// Returns the base push result even when a later step fails; such a failure only writes a
        /// report to the queue settings. Example: print activation succeeds and accounting throws,
        /// so lastSuccessStep is "ActivatePrint" and the report reads "Could not activate
        /// accounting and reverse snmp errors".
        /// </summary>
        public override async Task<bool> UpdateConfigAsync(JavaBaseConfig config, CancellationToken ct)
        {
            // Only the accounting URL is checked here; the print and SNMP URLs are used unchecked.
            Contract.NotNullOrEmpty(ActivateAccountingUrl, nameof(ActivateAccountingUrl));

            bool success = await base.UpdateConfigAsync(config, ct);

            if (!success) { return success; }

            // Holds the last step that completed; each assignment runs only after its await
            // returns, so the catch knows exactly which steps finished.
            string lastSuccessStep = "PushConfig";

            try
            {
                await ActivateFunc(
                    ActivatePrintUrl,
                    ActivatePrintBody,
                    ct
                );


                lastSuccessStep = "ActivatePrint";

                await ActivateFunc(
                    ActivateAccountingUrl,
                    ActivateAccountingBody,
                    ct
                );

                lastSuccessStep = "ActivateAccounting";

                await this.ReverseSnmpErrors(ct);

                lastSuccessStep = "ReverseSnmp";
            }
            catch (Exception)
            {
                OnDeviceConfigError(lastSuccessStep);
            }

            return success;
        }

        /// <summary>
        /// Maps the last completed step to a report naming the steps still undone; a value not
        /// listed leaves the report unchanged.
        /// </summary>
        protected virtual void OnDeviceConfigError(string lastSuccess)
        {
            if (this.Queue == null) { return; }
            var config = Queue.ConfigNode;

            switch (lastSuccess)
            {
                case "PushConfig":
                    config.SetString("netpod/wes/app-report", "Could not activate print, accounting and reverse snmp errors");
                    break;
                case "ActivatePrint":
                    config.SetString("netpod/wes/app-report", "Could not activate accounting and reverse snmp errors");
                    break;
                case "ActivateAccounting":
                    config.SetString("netpod/wes/app-report", "Could not reverse snmp errors");
                    break;
            }
        }

        #endregion
    }
}
