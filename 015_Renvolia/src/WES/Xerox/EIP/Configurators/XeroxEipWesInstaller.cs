/*
 * Configures a Xerox EIP device so that its authentication, accounting and pull-print application
 * point to the server. The queue constructor reads device settings from the queue and instance
 * configuration nodes, and queue-level override flags take precedence over instance values.
 * GetDeviceModel reads the model string over SNMP and maps it to a XeroxModels value through the
 * "xerox-models" list. PrimeLinkInstallAsync runs a fixed chain of steps on the device: SSL check,
 * network accounting, EIP application, optional application pathway, optional authentication and
 * panel security, then a reboot. Each step appends a WesTaskReport to the caller's list, so the
 * caller reads that list to see what happened.
 */
#nullable enable
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization.Wml;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Text;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.HAL;
using Renvolia.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Threading;
using Renvolia.Web.Hosting;
using Renvolia.Watchdoc.Queues;
using Renvolia.Diagnostics;

namespace Renvolia.WES.Xerox.EIP.Configurators
{
    /// <summary>
    /// Installer pour les bornes Xerox EIP.
    /// </summary>
    public partial class XeroxEipWesInstaller : WesJavaDevice
    {

        /// <summary>
        /// Serveur à enregistrer.
        /// </summary>
        public WesServerEndPoint Server { get; set; }

        /// <summary>
        /// Instance WES à utiliser.
        /// </summary>
        public EipWesInstance WesInstance { get; set; }

        /// <summary>
        /// Copied from the instance at construction; the installation path uses the
        /// EipSecurityConfig passed as a parameter instead.
        /// </summary>
        private readonly EipSecurityConfig m_securityConfig;

        /// <summary>
        /// Cached detected model; GetDeviceModel returns it without SNMP traffic when it is not
        /// Unknown and force is false.
        /// </summary>
        private readonly XeroxModels m_model;

        /// <summary>
        /// Utilisation de HTTPS pour les pages web de la borne.
        /// </summary>
        public bool SecureWebApp { get; set; }

        /// <summary>
        /// When true, the SOAP proxy and the security configurator built during installation talk
        /// to the device over TLS, using the instance's SSL protocols.
        /// </summary>
        public bool SecureSoapCalls { get; set; }

        /// <summary>
        /// Port soap EIP de la borne.
        /// </summary>
        public int SoapPort { get; set; }

        /// <summary>
        /// Queue id de la borne.
        /// </summary>
        public string QueueId { get; set; }

        /// <summary>
        /// Login d'accès admin borne.
        /// </summary>
        public string DeviceLogin { get; set; }

        /// <summary>
        /// Password d'accès admin
        /// </summary>
        public string DevicePassword { get; set; }

        /// <summary>
        /// Session culturelle de l'interface.
        /// </summary>
        public string Culture { get; set; }

        /// <summary>
        /// Activation de l'authentification par carte.
        /// </summary>
        public bool EnableCardLogin { get; set; }

        /// <summary>
        /// Acitvation de l'authentification par clavier.
        /// </summary>
        public bool EnableKeyboardLogin { get; set; }

        /// <summary>
        /// Indique si la borne requiet ou non une authentification par Watchdoc.
        /// </summary>
        public bool IsNoAuth { get; set; }

        /// <summary>
        /// Configuration SNMP de la borne.
        /// </summary>
        public ISnmpConfig SnmpConfig { get; set; }

        /// <summary>
        /// The placeholder is replaced once in the queue constructor, so after construction this
        /// holds a path for one queue only.
        /// </summary>
        private readonly string m_authPath = "dsp/Xerox/EIP/EipAuthController/{queueId}";

        /// <summary>
        /// Both arguments are checked for null before any member is read. QueueId must be set
        /// before m_authPath is rewritten. For example, queue id "Q1" gives
        /// "dsp/Xerox/EIP/EipAuthController/Q1".
        /// </summary>
        public XeroxEipWesInstaller(PrinterQueue queue, EipWesInstance instance)
            : base(queue, instance)
        {
            Contract.NotNull(queue, "queue");
            Contract.NotNull(instance, "instance");

            QueueId = queue.Id;
            // Ports is null when the context has no HTTP server, because of the null-conditional
            // access; otherwise it has one entry per public endpoint with its secure flag.
            Server = new WesServerEndPoint
            {
                Address = instance.ServerAddress,
                Ports = Context.HttpServer?.EndPoints.ToList(ep => new WesServerPort(ep.PublicPort, ep.Secure)),
                Priority = 0,
            };

            EnableCardLogin = instance.AuthCardEnabled;
            EnableKeyboardLogin = instance.AuthKeybEnabled;
            WesInstance = instance;
            m_authPath = m_authPath.Replace("{queueId}", QueueId);
            m_securityConfig = instance.SecurityConfig;

            var queueConfig = queue.ConfigNode;
            var instanceConfig = instance.ConfigNode;

            // The queue value is used only when its override attribute is true. For example, with
            // the override set and soap-port 8443 on the queue, SoapPort is 8443 whatever the
            // instance says; without the override, the instance's device/soap-port is used, and 0
            // is the fallback.
            SoapPort = (queueConfig.GetBoolean("netpod/xerox/eip/overrides/@soap-port", false) ? queueConfig.GetInt("netpod/xerox/eip/soap-port", 0) : instanceConfig.GetInt("device/soap-port", 0));
            SecureWebApp = instanceConfig.GetBoolean("device/ssl-webpages", true);
            SecureSoapCalls = instanceConfig.GetBoolean("device/ssl-soap", false);
            // The comparison is exact and case-sensitive, so only the string "NOAUTH" marks the
            // instance as not needing authentication.
            IsNoAuth = instanceConfig.GetString("instance-type", "AUTH") == "NOAUTH";

            Culture = instanceConfig.GetString("lang-code", "AUTO");
            // "AUTO" is resolved here, so Culture never keeps that placeholder.
            if (Culture == "AUTO") Culture = WmlMessages.DefaultCultureCode;

            // The conditional operator binds last, so this reads: queue override present ? queue
            // flag : (instance flag && no login override && no password override). For example,
            // with no default-credentials override, the instance flag true and a device-login
            // override on the queue, the result is false and the credentials come from the else
            // branch.
            bool isDefaultDeviceCredentials = (queueConfig.GetBoolean("netpod/xerox/eip/overrides/@default-credentials", false) ? queueConfig.GetBoolean("netpod/xerox/eip/default-credentials", false) : instanceConfig.GetBoolean("device/default-credentials", false) && !queueConfig.GetBoolean("netpod/xerox/eip/overrides/@device-login", false) && !queueConfig.GetBoolean("netpod/xerox/eip/overrides/@device-password", false));
            if (isDefaultDeviceCredentials)
            {
                DeviceLogin = "admin";
                DevicePassword = "1111";
            }
            else
            {
                // Login and password are each overridden separately, so a queue can override only
                // one of them and take the other from the instance.
                DeviceLogin = queueConfig.GetBoolean("netpod/xerox/eip/overrides/@device-login", false) ? queueConfig.GetString("netpod/xerox/eip/device-login", "admin") : instanceConfig.GetString("device/login", "admin");
                // The password is decrypted with the secure config of the context that owns the
                // node it is read from.
                DevicePassword = queueConfig.GetBoolean("netpod/xerox/eip/overrides/@device-password", false) ? queueConfig.GetEncryptedString(queue.Context.SecureConfig, "netpod/xerox/eip/device-password", "1111") : instanceConfig.GetEncryptedString(instance.Context.SecureConfig, "device/password", "1111");
            }
            SnmpConfig = queue.GetSnmpConfig();
        }


        #region Discovery methods

        /// <summary>
        /// Used for device discovery by IP; it sets nothing beyond what the base constructor sets.
        /// </summary>
        public XeroxEipWesInstaller(WatchdocContext context, string ip)
            : base(context, ip)
        {

        }

        /// <summary>
        /// Permet de trouver sur quelle borne xerox on se trouve via le SNMP.
        /// </summary>
        public async Task<XeroxModels> GetDeviceModel(List<WesTaskReport> reports, CancellationToken ct, bool force = false)
        {
            // A non-Unknown cached model short-circuits detection, and no report is added in that
            // case.
            if (m_model != XeroxModels.Unknown && !force)
            {
                return m_model;
            }
            // The report is added before any work with IsSuccess false, so every early return
            // leaves a failed entry in the list. The invalid-response and wrong-type returns leave
            // its Message empty.
            var report = new WesTaskReport { TaskName = "device detection", IsSuccess = false };
            reports.Add(report);

            string deviceModel = null;
            if (Sioux.IsInfo) Sioux.Info("trying to get model name via snmp on device at " + DeviceIp);

            // 1.3.6.1.2.1.25.3.2.1.3.1 (hrDeviceDescr.1)
            Oid hrOid = Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1");
            try
            {
                Logger.Logger.Info("Looking for model name at 1.3.6.1.2.1.25.3.2.1.3.1");
                // Three retries with a ten-second timeout each; the connection is disposed before
                // the list lookup.
                using (var conn = GetSnmpConnection(3, TimeSpan.FromSeconds(10)))
                {
                    ISnmpPacket result = await conn.GetAsync(hrOid, ct);
                    if (!result.IsValid)
                    {
                        if (Sioux.IsError) Sioux.Error("snmp error while trying to get the model name on device at " + DeviceIp);
                        Logger.Logger.Error("Invalid SNMP response.");
                        return XeroxModels.Unknown;
                    }
                    // Only a string varbind can hold a model name; any other type ends detection
                    // as Unknown.
                    if (result[0].Type != SnmpType.str)
                    {
                        if (Sioux.IsError) Sioux.Error("wrong result type while trying to get device name via snmp on device at " + DeviceIp);
                        Logger.Logger.Error($"Wrong result type {result[0].Type}");
                        return XeroxModels.Unknown;
                    }
                    deviceModel = result[0].StringData;
                }
            }
            catch (Exception ex)
            {
                // Any exception from connection setup, the SNMP get or cancellation ends here, and
                // the report carries its message.
                report.Message = "Failed to get model from SNMP, please check SNMP parameters. " + ex.Message;
                Logger.Logger.Error("Failed to get model from SNMP.", ex);
                return XeroxModels.Unknown;
            }

            // The lookup key is the trimmed, lower-cased SNMP string. The matched list value must
            // parse as a XeroxModels name, or the model is treated as unknown.
            var xeroxModelsList = ListManager.Get("xerox-models");
            if (xeroxModelsList != null && !string.IsNullOrWhiteSpace(deviceModel))
            {
                // the format of the model string is ex : Xerox Color C70/J75 SERIES
                var match = xeroxModelsList.Find(deviceModel.Trim().ToLowerInvariant());
                if (match.IsMatch && match.Value != null && Enum.TryParse(match.Value, out XeroxModels model))
                {
                    if (Sioux.IsDebug) Sioux.Debug($"Found model {model} for IP {DeviceIp} (Snmp Model : {deviceModel})");
                    Logger.Logger.Info($"Using Xerox model {model} for SNMP model {deviceModel}.");
                    report.Message = $" will use {model} deployment method for device {deviceModel}";
                    report.IsSuccess = true;
                    return model;
                }
            }

            // Reached when the list is missing, the model string is blank, nothing matches, or the
            // matched value is not an enum name.
            if (Sioux.IsWarning) Sioux.Warning($"Unknown Xerox model : {deviceModel} at {DeviceIp}");

            Logger.Logger.Warning($"No corresponding known Xerox model for {deviceModel}");
            report.Message = $"Cannot find a deployment method for {deviceModel}. Installation will stop.";
            return XeroxModels.Unknown;
        }

        /// <summary>
        /// Validates its arguments before building anything; a missing DeviceIp raises
        /// InvalidOperationException instead of yielding a connection to nowhere.
        /// </summary>
        public ISnmpConnection GetSnmpConnection(int retries, TimeSpan timeout)
        {
            if (retries <= 0) throw new ArgumentException("retries <= 0");

            if (string.IsNullOrEmpty(DeviceIp)) throw new InvalidOperationException("DeviceIp is not known");

            if (Sioux.IsDebug) Sioux.Debug($"Creating new SnmpConnection with params [ Host : {DeviceIp} retries : {retries} | {timeout}]");

            // Retries and timeout come from the caller; host and credentials come from SnmpConfig.
            return SnmpConfig.GetSnmpConnection(timeout, retries);
        }

        #endregion

        /// <summary>
        /// Collapses the detailed report into a bool, so callers that need step messages must use
        /// the report-returning method instead.
        /// </summary>
        public override async Task<bool> InstallApplicationAsync(CancellationToken ct)
        {
            var report = await InstallApplicationWithReportAsync(ct);
            return report.IsSuccess;
        }

        /// <summary>
        /// Returns false only on the two SSL paths that stop early. Every later step records its
        /// outcome in reports and the method still returns true, so success must be read from the
        /// reports.
        /// </summary>
        protected async Task<bool> PrimeLinkInstallAsync(string authPrompt, string authTitle, SslProtocols secureProtocols, EipSecurityConfig security, List<WesTaskReport> reports, bool authByWd, bool codesEnabled, CancellationToken ct)
        {

            // Queue.Id is needed to build the SOAP proxy and the security configurator, so nothing
            // can run without a queue.
            if (Queue == null) throw new InvalidOperationException("Queue is null");

            // proxy
            var jbaDevice = new XeroxEIPDevice(DeviceIp, SoapPort, SecureSoapCalls, DeviceLogin, DevicePassword, Queue.Id, Logger, WesInstance.SslProtocols);

            // onprem
            var onprem = new XeroxCasConfigurator(DeviceIp, SnmpConfig, Logger);

            // ssl check

            var securityConfig = new XeroxEipSecurityConfigurator(Context, DeviceIp, Queue.Id, DeviceLogin, DevicePassword, SecureSoapCalls, WesInstance.SslProtocols, SoapPort);
            var report = new WesTaskReport { TaskName = "SSL check", IsSuccess = true };
            // The status is tri-state: null when unknown, false when disabled, true when enabled.
            // The subcode is checked first because an authentication failure makes the status
            // meaningless.
            var sslInfo = await securityConfig.GetSslStatusAsync(ct);
            if (sslInfo.subcode == "FailedAuthentication")
            {
                report.IsSuccess = false;
                report.Message = "Cannot verify SSL statut. Authentication failed...";
                reports.Add(report);
                return false;
            }

            // An unknown status is reported as failed but installation continues.
            if (!sslInfo.status.HasValue)
            {
                report.IsSuccess = false;
                report.Message = "Cannot verify SSL statut. Please check on the device admin web site.";
                reports.Add(report);
            }
            else if (sslInfo.status == false)
            {
                // The disabled report is added, then replaced by a new report for the enabling
                // attempt. Either way the method stops, because the device may restart and the
                // next install must be run after that.
                report.IsSuccess = false;
                report.Message = "SSL is not enabled on this device.";
                reports.Add(report);
                report = new WesTaskReport
                {
                    TaskName = "Enabling SSL",
                    IsSuccess = await securityConfig.SetSslStatusAsync(true, ct)
                };
                if (report.IsSuccess)
                {
                    report.Message = "Device or internal web server may restart in order to activate SSL. Please wait before clicking on Install button again.";
                    report.IsWarning = true;
                }
                else
                {
                    report.Message = "Failed to activate SSL automatically. Please enable it in the admin web site and restart it before clicking on Install button again.";
                }
                reports.Add(report);
                return false;
            }
            else
            {
                report.IsSuccess = true;
                report.Message = "SSL is enabled on the device.";
                reports.Add(report);
            }

            // Subreports are collected first, and the overall result is the AND of them.
            report = new WesTaskReport { TaskName = "Network accounting", Subreports = new List<WesTaskReport>(), IsSuccess = true };
            bool jobLimitsSupported;
            try
            {
                jobLimitsSupported = true;
                // Job limits are enabled only when they are off. If enabling fails,
                // jobLimitsSupported turns false and all four access flags below become false.
                if (!await onprem.IsJobLimitsWsEnabledAsync(ct))
                {
                    var jobLimitsReport = await onprem.EnableJobLimitsWebServiceAsync(DevicePassword, ct);
                    jobLimitsSupported = jobLimitsReport.IsSuccess;
                    report.Subreports.Add(jobLimitsReport);
                }
                else
                {
                    report.Subreports.Add(new WesTaskReport { TaskName = "Job limits", IsSuccess = true, Message = $"Service 'Job limits' already activated." });
                }

                // The device calls back to this controller URL for job-limit decisions on this
                // queue.
                var url = MakeWebAppBaseUrl() + $"JbaJobLimitsController/{QueueId}";
                // Each flag needs job limits plus either its own right check or quotas. For
                // example, with CheckCopyRight false, QuotaEnabled true and job limits available,
                // copySecurity is true. Print also requires WesAccounting when it depends on
                // quotas alone.
                bool copySecurity = jobLimitsSupported && (WesInstance.CheckCopyRight || WesInstance.QuotaEnabled);
                bool oqScanOut = jobLimitsSupported && (WesInstance.CheckEmailScanRight || WesInstance.QuotaEnabled);
                bool otherScanOut = jobLimitsSupported && (WesInstance.CheckOtherScanRight || WesInstance.QuotaEnabled);
                bool printSecurity = jobLimitsSupported && (WesInstance.CheckPrintRight || (WesInstance.QuotaEnabled && WesInstance.WesAccounting));
                // The first flag is true when quotas are off and media print is locked, or when
                // quotas and WES accounting are both on. USB scan follows the security config
                // directly, without the job-limits condition. The last argument is passed as 90.
                var eipTask = await jbaDevice.ChangeJBAStatusAsync(true, ct,
                    (!WesInstance.QuotaEnabled && security.MediaPrint) || (WesInstance.QuotaEnabled && WesInstance.WesAccounting), //ctrlInput
                    security.ScanToUsb, //usb input
                    printSecurity, //print input
                    copySecurity, //copy output
                    otherScanOut, //network scan output
                    oqScanOut, //mail output
                    url,
                    90);
                report.Subreports.Add(eipTask);
                if (Queue == null)
                {
                    // Marks the network accounting step failed without throwing, so the later
                    // steps still run.
                    report.Subreports.Add(new WesTaskReport { TaskName = "jba checks", IsSuccess = false, Message = "Queue object is missing." });
                    report.IsSuccess = false;
                }
                else if (!Queue.IsSpoolTransformationEnabled && WesInstance.WesAccounting && WesInstance.CodeEnabled)
                {
                    if (Sioux.IsError) Sioux.Error($"Analytical codes and Wes Accounting are enabled on queue {QueueId} but Spool Transformation is disabled.");
                    report.Subreports.Add(new WesTaskReport
                    {
                        TaskName = "jba checks",
                        IsSuccess = false,
                        Message = "Analytical codes and Wes Accounting are enabled but spool transformation is disabled. Please enable it and check the driver used."
                    });
                    report.IsSuccess = false;
                }

                // IsSuccess may already be false from the checks above; the loop only lowers it.
                foreach (var sr in report.Subreports) report.IsSuccess = report.IsSuccess && sr.IsSuccess;
            }
            catch (Exception ex) when (!ex.IsFatalError())
            {
                report.IsSuccess = false;
                report.Message = ex.Message;
            }
            finally
            {
                // The report is added in finally, so a thrown error is still recorded with its
                // message.
                reports.Add(report);
            }

            // blocking soap until installation is complete
            report = new WesTaskReport { TaskName = "eip", Subreports = new List<WesTaskReport>() };
            try
            {
                // The registration service must be enabled before the custom service can be
                // created.
                if (!await onprem.IsRegistrationWsEnabledAsync(ct))
                {
                    report.Subreports.Add(await onprem.EnableRegistrationWebServiceAsync(DevicePassword, ct));
                }

                // From here the variable only marks whether to retry with the first-gen browser;
                // it turns true when the second-gen attempt throws on a non-UiV3 instance.
                jobLimitsSupported = false;

                XeroxEIPDevice.CustomServiceInfo serviceInfo = GetDefaultServiceInfo(Renvolia.Oem.Wes.Xerox.PullPrintAppName, DEFAULT_PP_ACTION_NAME);

                report.IsSuccess = true;
                try
                {
                    // The call's bool picks the word: true gives "created", false gives "updated".
                    report.Message = ((await jbaDevice.CreateOrUpdateCustomServiceAsync(serviceInfo, ct, "secondGenEIPBrowser")) ? "created" : "updated") + " with second gen browser";
                }
                catch (Exception ex)
                {
                    if (Sioux.IsWarning) Sioux.Warning("Failed to create/update EIP app with second gen browser on device " + QueueId + ", please update the device firmware.", ex);
                    // UiV3 requires the second-gen browser, so there is no fallback and the step
                    // fails.
                    if (WesInstance.IsUiV3)
                    {
                        report.IsSuccess = false;
                        report.Message = "Failed to create or update application with second gen browser as required for UiV3. Please update the device firmware or use an UIv2 instance with this device.";
                    }
                    else
                    {
                        jobLimitsSupported = true;
                    }
                }

                if (jobLimitsSupported)
                {
                    try
                    {
                        report.Message = ((await jbaDevice.CreateOrUpdateCustomServiceAsync(serviceInfo, ct, null)) ? "created" : "updated") + " with first gen browser";
                        // Falling back to the first-gen browser succeeds with a warning, not a
                        // plain success.
                        report.IsWarning = true;
                    }
                    catch (Exception ex)
                    {
                        if (Sioux.IsError) Sioux.Error("Failed to create EIP app on device " + QueueId, ex);
                        report.IsSuccess = false;
                        report.Message = "Failed to create or update application with first gen browser.";
                    }
                }
            }
            catch (Exception ex) when (!ex.IsFatalError())
            {
                report.IsSuccess = false;
                report.Message = ex.Message;
            }
            finally
            {
                reports.Add(report);
            }

            // Analytical codes need the pull-print application bound to the "Services" pathway. On
            // UiV2 this still runs, but a deprecation warning report is added first.
            if (WesInstance.CodeEnabled)
            {
                if (!WesInstance.IsUiV3)
                {
                    reports.Add(new WesTaskReport { TaskName = "precheck", IsSuccess = true, IsWarning = true, Message = "Analytical codes on UiV2 is deprecated, please use Uiv3." });
                }
                try
                {
                    XeroxEIPDevice.CustomServiceInfo serviceInfo = GetDefaultServiceInfo(Renvolia.Oem.Wes.Xerox.PullPrintAppName, DEFAULT_PP_ACTION_NAME);
                    var configurator = new XeroxEipSecurityConfigurator(Context, DeviceIp, QueueId, DeviceLogin, DevicePassword, SecureSoapCalls, WesInstance.SslProtocols, SoapPort);
                    // The pathway report replaces the variable, and finally adds it whether it
                    // came from the call or from the catch.
                    report = await configurator.SetApplicationPathway("Services", serviceInfo.Name, serviceInfo.VendorName, false, ct);
                }
                catch (Exception ex) when (!ex.IsFatalError())
                {
                    report = new WesTaskReport { TaskName = "ApplicationPathway", IsSuccess = false, Message = ex.Message };
                }
                finally
                {
                    reports.Add(report);
                }
            }

            // (07-05) configure the principal profile (administrator)
            if (authByWd)
            {
                // Runs only when authentication goes through the server. Each web service is
                // enabled only when it is off, then CAS, the server endpoint with this queue's
                // auth path, and the logon screen are applied in that order.
                report = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>(), IsSuccess = true };
                try
                {
                    if (!await onprem.IsXsaWebServiceEnabledAsync(ct))
                    {
                        report.Subreports.Add(await onprem.EnableXsaWebServiceAsync(DevicePassword, ct));
                    }

                    if (!await onprem.IsCardReaderWsEnabledAsync(ct))
                    {
                        report.Subreports.Add(await onprem.EnableCardReaderWebServiceAsync(DevicePassword, ct));
                    }

                    report.Subreports.Add(await onprem.SetCasAsync(true, ct));
                    report.Subreports.Add(await onprem.ConfigureServerAsync(Server, m_authPath, ct));
                    report.Subreports.Add(await onprem.ConfigureLogonScrAsync(authPrompt, authTitle, ct));

                    // The step succeeds only if every subreport succeeded.
                    foreach (var sr in report.Subreports) report.IsSuccess = report.IsSuccess && sr.IsSuccess;
                }
                catch (Exception ex) when (!ex.IsFatalError())
                {
                    report.IsSuccess = false;
                    report.Message = ex.Message;
                }
                finally
                {
                    reports.Add(report);
                }


                report = new WesTaskReport { TaskName = "security", Subreports = new List<WesTaskReport>(), IsSuccess = true };
                try
                {
                    // The access config service must be on before panel security can be changed.
                    if (!await onprem.IsAccessConfigWsEnabledAsync(ct))
                    {
                        report.Subreports.Add(await onprem.EnableAccessConfigWebServiceAsync(DevicePassword, ct));
                    }

                    // codes security check
                    if (WesInstance.CodeEnabled && security.Mode != EipSecurityConfig.LockingMode.none)
                    {
                        if (Sioux.IsWarning) Sioux.Warning("Configuration error for queue " + QueueId + ": Analytical codes require a full lock of the device.");
                        // This changes the security object passed in, so the caller sees full lock
                        // afterwards. Only a non-none mode is switched; none stays none.
                        security.Mode = EipSecurityConfig.LockingMode.full;
                        report.Subreports.Add(new WesTaskReport() { IsSuccess = true, IsWarning = true, Message = "Analytical codes are enabled, switching to full lock.", TaskName = "billing codes check" });
                    }

                    if (security.Mode == EipSecurityConfig.LockingMode.none)
                    {
                        //disable security
                        report.Subreports.Add(await onprem.SetPanelSecurityAsync(DevicePassword, ct, true, false, false));

                    }
                    else
                    {
                        report.Subreports.Add(await onprem.SetPanelSecurityAsync(DevicePassword, ct, false, false, false));
                        report.Subreports.Add(await jbaDevice.FeaturesAccessConfigAsync(security, ct));
                    }

                    foreach (var sr in report.Subreports) report.IsSuccess = report.IsSuccess && sr.IsSuccess;
                }
                catch (Exception ex) when (!ex.IsFatalError())
                {
                    report.IsSuccess = false;
                    report.Message = ex.Message;
                }
                finally
                {
                    reports.Add(report);
                }
            }

            // The reboot runs after every earlier step, whatever their outcome, and its report is
            // added without further checks.
            reports.Add(await onprem.RebootDeviceWithHttp(secureProtocols, DevicePassword, ct));


            return true;
        }
    }
}
