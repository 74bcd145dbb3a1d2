/*
 * Installs, replaces and removes OpenAPI applications for one printer queue's device:
 * authentication, web authentication, pull print, web pull print, scan and job management.
 * KMOpenApiRegisterApp picks a Register method by application type. That method checks
 * preconditions and builds a KmApplicationInfo plus a detail-settings object from the queue and
 * WES instance configuration. It then passes them to PerformRegistration with callbacks that
 * record status under the queue's config node. PerformRegistration checks the HTTP server and
 * device connectivity, records the device OpenAPI version and calls
 * CreateOrUpdateApplicationAsync. That method removes any same-named app before creating the new
 * one with its details and icons inside a logged-in device session. Every device call goes through
 * the shared Device wrapper, which Dispose releases.
 */
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring;
using Renvolia.Tools;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.Watchdoc.DSP.Crystal;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Hosting;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.Setup
{
    using Renvolia.WES.KonicaMinolta.OpenAPI.Authentication;
    using Renvolia.WES.KonicaMinolta.OpenAPI.JobMgnt;
    using Renvolia.WES.KonicaMinolta.OpenAPI.PullPrint;
    using Renvolia.Watchdoc.SpoolMonitor;
    using Renvolia.Watchdoc.SpoolMonitor.DataSources;
    using Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta;
    using Renvolia.WES.Scan.KonicaMinolta;

    /// <summary>
    /// Each instance serves the queue whose session handler it was built from, and owns the device
    /// wrapper created in the constructor, so callers must dispose it.
    /// </summary>
    public sealed class KmOpenApiWesSetup : IDisposable
    {

        /// <summary>
        /// Logger with the "WES" category and this class's name; most calls below test the level
        /// flag first so message strings are only built when that level is on.
        /// </summary>
        private static readonly SiouxSink Sioux = new("WES", nameof(KmOpenApiWesSetup));

        /// <summary>Main version of the OpenAPI protocol used by this code.</summary>
        internal const int PROTOCOL_VERSION_MAJOR = 101;

        /// <summary>Minor version of the OpenAPI protocol used by this code.</summary>
        internal const int PROTOCOL_VERSION_MINOR = 0;

        /// <summary>
        /// Static, so every instance shares one namespace manager; the static constructor fills in
        /// its two prefixes once, before the type is first used.
        /// </summary>
        internal static readonly XmlNamespaceManager NS = new XmlNamespaceManager(new NameTable());

        /// <summary>
        /// Runs once before any static member is read, so any XPath query that uses NS already
        /// finds the "me" (header) and "m" (service) prefixes mapped.
        /// </summary>
        static KmOpenApiWesSetup()
        {
            NS.AddNamespace("me", "http://www.konicaminolta.com/Header/ExtOpenAPI");
            NS.AddNamespace("m", "http://www.konicaminolta.com/service/ExtOpenAPI");
        }

        /// <summary>
        /// Config-node roots on the queue for pull print and scan status; the Register methods
        /// write below them and CustomizePanel reads "registration-last-action" and "app-name" from
        /// them. Both pull print variants share STATUS_PP_XPATH, so whichever registered last owns
        /// those values.
        /// </summary>
        private const string STATUS_PP_XPATH = "netpod/km/openapi/status-pp";
        private const string STATUS_SCAN_XPATH = "netpod/km/openapi/status-scan";

        /// <summary>
        /// Taken from the session handler at construction; used in log messages and as the default
        /// application Node in CreateOrUpdateApplicationAsync.
        /// </summary>
        private readonly string m_queueId;

        /// <summary>KM ERI management related class</summary>
        private KmAuthenticationDevice m_authDevice;

        /// <summary>The version of the OpenAPI that needs to be used to install the authentication app</summary>
        private KmFunctionVersion m_authVersion = KmFunctionVersion.Authentication_2_0;

        // For future use
        private KmFunctionVersion m_pullPrintVersion = KmFunctionVersion.PullPrint_1_1;

        /// <summary>Create the WES setup</summary>
        public KmOpenApiWesSetup(WesDeviceSessionHandler sessionHandler)
        {
            // Rejects a null handler before any of its members are read below.
            Contract.NotNull(sessionHandler, nameof(sessionHandler));

            // The authentication device starts as the Empty value rather than null.
            m_authDevice = KmAuthenticationDevice.Empty;
            m_queueId = sessionHandler.QueueId;

            // Instantiate necessary classes
            Device = new KmOpenApiDevice(sessionHandler.Queue, sessionHandler.WesInstance);
            AuthWebSetup = new OpenApiAuthWebSetup(sessionHandler);
            // SSL for the panel connection defaults to on when "device/panel-config/ssl" is
            // absent.
            var panelSsl = sessionHandler.WesInstance.ConfigNode.GetBoolean("device/panel-config/ssl", true);
            var panelPort = sessionHandler.WesInstance.ConfigNode.GetInt("device/panel-config/port", -1);
            // A configured port wins; the -1 default means "pick by SSL". Example: port absent and
            // ssl true gives 443, port absent and ssl false gives 80, port 8443 gives 8443
            // whatever the ssl flag.
            PanelCustomizer = new KmOpenApiPanelCustomizer(sessionHandler.QueueId, sessionHandler.Queue.IpAddress, panelPort == -1 ? panelSsl ? 443 : 80 : panelPort, panelSsl, sessionHandler.Logger);

        }

        /// <summary>The wrapper to communicate with the device</summary>
        public KmOpenApiDevice Device { get; set; }

        /// <summary>The object to manage the web part of the authentication application.</summary>
        public OpenApiAuthWebSetup AuthWebSetup { get; set; }

        /// <summary>
        /// Used by CustomizePanel to push the panel layout with the device admin password.
        /// </summary>
        public KmOpenApiPanelCustomizer PanelCustomizer { get; set; }

        /// <summary>For unit tests only</summary>
        internal bool IsFakeDevice
        {
            // Forwards to the device wrapper; when set, CreateOrUpdateApplicationAsync skips its
            // 20-second wait after deleting an existing app.
            get => Device.IsFakeDevice;
            set => Device.IsFakeDevice = value;
        }

        /// <summary>
        /// Queue and instance are null-checked up front; an unknown application type throws before
        /// any device call. Five of the types run panel customization after registration when the
        /// instance key "device/panel-config/enabled" is true (default false). Job management never
        /// customizes the panel.
        /// </summary>
        public async Task KMOpenApiRegisterApp(PrinterQueue queue, KMWesInstance instance, KmAppType appType, CancellationToken ct)
        {
            Contract.NotNull(queue);
            Contract.NotNull(instance);

            switch (appType)
            {
                // Card or keyboard authentication, installed with isWeb false.
                case KmAppType.auth:
                {
                    // Registration runs first so that CustomizePanel below reads whatever status
                    // the success callback has just written.
                    await RegisterAuthApp(queue, instance, ct);
                    if (instance.ConfigNode.GetBoolean("device/panel-config/enabled", false))
                        await CustomizePanel(queue, ct);
                    break;
                }
                // Browser-based authentication: same app name and id as auth, but isWeb true.
                case KmAppType.authWeb:
                {
                    await RegisterWebAuthApp(queue, instance, ct);
                    if (instance.ConfigNode.GetBoolean("device/panel-config/enabled", false))
                        await CustomizePanel(queue, ct);
                    break;
                }
                // Native pull print app; its status goes under STATUS_PP_XPATH.
                case KmAppType.pullPrint:
                {
                    await RegisterPullPrintApp(queue, instance, ct);
                    if (instance.ConfigNode.GetBoolean("device/panel-config/enabled", false))
                        await CustomizePanel(queue, ct);
                    break;
                }
                // Web pull print app; it also writes under STATUS_PP_XPATH.
                case KmAppType.pullPrintWeb:
                {
                    await RegisterPullPrintWebApp(queue, instance, ct);
                    if (instance.ConfigNode.GetBoolean("device/panel-config/enabled", false))
                        await CustomizePanel(queue, ct);
                    break;
                }
                // Web scan app; its status goes under STATUS_SCAN_XPATH.
                case KmAppType.scan:
                {
                    await RegisterScanWebApp(queue, instance, ct);
                    if (instance.ConfigNode.GetBoolean("device/panel-config/enabled", false))
                        await CustomizePanel(queue, ct);
                    break;
                }
                // Job log app; registered without the panel customization step.
                case KmAppType.jobManagement:
                {
                    await RegisterJobLogApp(queue, instance, ct);
                    break;
                }
                default:
                    // Any other enum value, including undefined casts, stops here without touching
                    // the device.
                    throw new InvalidOperationException($"Unsupported OpenAPI application type {appType}");
            }

            // Reached only when the chosen registration (and panel push) returned without
            // throwing; web registrations refused for lack of SSL return normally and also get
            // here.
            Config.SaveLater();

        }

        /// <summary>
        /// Builds the panel entry list from stored status only, without asking the device which
        /// apps exist. An app is listed when its last action is exactly "CREATED" and its stored
        /// name is non-empty. Example: pull print CREATED with name "Print" and scan never
        /// registered gives [(OpenApiApp, "Print"), (AppFct, "Copy")].
        /// </summary>
        private async Task CustomizePanel(PrinterQueue queue, CancellationToken ct)
        {

            var apps = new List<(string Key, string Name)>();

            // Ordinal string comparison; a missing key reads as null and is skipped like any value
            // other than "CREATED".
            var pp_last_action = queue.ConfigNode.GetString($"{STATUS_PP_XPATH}/registration-last-action");
            if (pp_last_action == "CREATED")
            {
                var app_name = queue.ConfigNode.GetString($"{STATUS_PP_XPATH}/app-name");
                if (!string.IsNullOrEmpty(app_name))
                    apps.Add((KmOpenApiPanelCustomizer.FunctionTypeOpenApiApp, app_name));
            }

            var scan_last_action = queue.ConfigNode.GetString($"{STATUS_SCAN_XPATH}/registration-last-action");
            // The scan app is checked independently, so both apps can be listed, pull print first.
            if (scan_last_action == "CREATED")
            {
                var app_name = queue.ConfigNode.GetString($"{STATUS_SCAN_XPATH}/app-name");
                if (!string.IsNullOrEmpty(app_name))
                    apps.Add((KmOpenApiPanelCustomizer.FunctionTypeOpenApiApp, app_name));
            }

            // With neither app registered nothing is pushed, so Copy alone never reaches the
            // device.
            if (apps.Count == 0)
                return; // No apps to customize

            // Add the copy app to the customization list
            apps.Add((KmOpenApiPanelCustomizer.FunctionTypeAppFct, "Copy"));

            // The device admin password authenticates the panel push; the order of the list is the
            // order handed to the customizer.
            await PanelCustomizer.PushTargetPanelConfiguration(Device.AdminPwd, apps, ct);

        }

        /// <summary>
        /// Common registration path for every app type. It checks that the HTTP server runs, checks
        /// device connectivity, records the OpenAPI version, runs onRegistering, creates or
        /// replaces the app, runs onRegistered, closes the device and then calls onSuccess. Every
        /// callback may be null. Non-fatal failures call onError and are rethrown, so the caller's
        /// error status is written and the exception still reaches the caller.
        /// </summary>
        private async Task PerformRegistration(WatchdocContext context, KmApplicationInfo serviceInfo, IKmDetailSettings details, KmIconList icons, Func<KmApplicationInfo, IKmDetailSettings, Task> onRegistering, Func<KmApplicationInfo, IKmDetailSettings, Task> onRegistered, Action<Exception> onError, Action<Version> updateOpenApiVersion, Action onSuccess, string deviceLabel, Tuple<Version, KmFunctionVersion> versionSupported,  CancellationToken ct)
        {
            var server = context.HttpServer;
            // The property pattern fails both for a null server and for one that is not running;
            // the device is never contacted in that case.
            if (server is not { IsRunning: true })
            {
                var ex = new InvalidOperationException("The DSP Web Server is not enabled on this server!");
                onError?.Invoke(ex);
                // Rethrown after onError so the caller can record the message under its own status
                // path.
                throw ex;
            }

            // check communication with device
            try
            {
                // Connectivity is checked before the version query so an unreachable device fails
                // here with the error recorded by onError.
                await Device.CheckConnectivityAsync(ct);

                // reset version while we are registering
                updateOpenApiVersion?.Invoke(null);

                // Returns a pair: Item1 is the device's OpenAPI Version and Item2 the function
                // version used for later setup calls.
                var openApiVersion = await Device.GetOpenAPIVersionAsync(ct, KmFunctionVersion.Empty);

                // A null version counts as a failure; the catch below logs it, calls onError and
                // rethrows.
                if (openApiVersion.Item1 == null)
                    throw new InvalidOperationException("Failed to get the device API version (null)");

                updateOpenApiVersion?.Invoke(openApiVersion.Item1);

                if (Sioux.IsInfo) Sioux.Info($"The queue {deviceLabel} has OpenAPI version {openApiVersion.Item1}");
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                if (Sioux.IsError) Sioux.Error("Could not get the OpenAPI version from queue " + deviceLabel, e);
                onError?.Invoke(e);
                throw;
            }

            // installation
            if (Sioux.IsDebug) Sioux.Debug("Registering the " + serviceInfo.Name + " OpenAPI application on queue " + deviceLabel);

            bool created;
            try
            {
                // For authentication this hook enters maintenance mode and turns off relay mode
                // before the app is created; other app types pass null.
                if (onRegistering != null)
                    await onRegistering(serviceInfo, details);

                // True when no app of that name existed; false when an existing one was deleted
                // and recreated.
                created = await CreateOrUpdateApplicationAsync(serviceInfo, versionSupported, ct, details, icons);

                // Runs only after the app exists, since the authentication hook needs the
                // installed app (account map, relay mode, web pages).
                if (onRegistered != null)
                    await onRegistered(serviceInfo, details);
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                onError?.Invoke(e);
                throw;
            }

            if (Sioux.IsInfo)
                Sioux.Info($"The {serviceInfo.Name} OpenAPI {serviceInfo.Version} application has been on queue {(created ? "installed" : "updated")} on {deviceLabel}");

            // Sits outside both try blocks: a failure here propagates without onError, and
            // onSuccess is then not called.
            await Device.CloseAsync(ct);

            // Status is marked "CREATED" only after the whole sequence, including the close,
            // succeeded.
            onSuccess?.Invoke();
        }

        /// <summary>
        /// Card or keyboard variant; shares app name and id with the web variant and differs only
        /// by isWeb false.
        /// </summary>
        private Task RegisterAuthApp(PrinterQueue queue, KMWesInstance instance, CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] installing KM auth application");
            return RegisterAuthApp(queue, instance, Oem.Wes.OpenApi.AuthAppName, Oem.Wes.OpenApi.AuthAppId, false, ct);
        }

        /// <summary>
        /// Browser variant; same name and id as the card variant, so installing one replaces the
        /// other through CreateOrUpdateApplicationAsync.
        /// </summary>
        private Task RegisterWebAuthApp(PrinterQueue queue, KMWesInstance instance, CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] installing KM web auth application");
            return RegisterAuthApp(queue, instance, Oem.Wes.OpenApi.AuthAppName, Oem.Wes.OpenApi.AuthAppId, true, ct);
        }

        /// <summary>
        /// Chooses a function version (legacy 1.1, fixed OEM versions, or whatever the device
        /// reports), builds authentication settings from the instance's enabled login methods, then
        /// registers. Device-side preparation runs in the onRegistering and onRegistered hooks. If
        /// the device rejects the version with an "Unsupported FunctionVersion" message, it loops
        /// and retries with another version the device reports.
        /// </summary>
        private async Task RegisterAuthApp(PrinterQueue queue, KMWesInstance instance, string appName, string appId, bool isWeb,  CancellationToken ct)
        {
            var context = queue.Context;

            // 1. PRE-CONDITIONS

            // check that device queue id is less than 32 as required by Authentication application
            if (queue.Id.Length > 32)
            {
                var ex = new InvalidOperationException("Queue ID '" + queue.Id + "' is longer than the maximum of 32 characters supported by OpenAPI! You need to recreate this queue with a shorter id.");
                queue.ConfigNode.SetString("netpod/km/openapi/status-auth/registration-error", ex.Message);
                throw ex;
            }

            // 2. SETUP

            var serviceInfo = new KmApplicationInfo()
            {
                Node = queue.Id,
                Name = appName,
                AppId = appId,
            };

            // Quota use is read once here for the legacy check; the settings below read the same
            // instance property again.
            var useQuota = instance.QuotaEnabled;

            //Get the API version of the device & SDK
            var setupVersion = await Device.GetOpenAPIVersionAsync(ct);

            // Stays Empty unless the retry handler below replaces it; it also serves as the
            // previous version handed to the device query.
            var authVersion = KmFunctionVersion.Empty;

            // Some (very) old devices (such as the magicolor C3350) use the 1.1 version. It has to be used as well to install the authentication app otherwise the device won't work correctly.
            // For these devices, IsLegacyDevice will be on and the Version check on the API will fail
            var isLegacy = Device.IsLegacyDeviceAsync(setupVersion.Item1);

            if (isLegacy)
            {
                #region Legacy version

                // Legacy devices refuse analytical codes, self registration and quotas; any one of
                // them stops registration with the message recorded under status-auth.
                if ((instance.CodeEnabled || instance.SelfRegEnabled) || useQuota)
                {
                    // Legacy version don't support self registration with the 1.1 version
                    var ex = new InvalidOperationException(string.Format("The firmware version of OpenAPI device {0} (v{1}, {2}) does not support self registration, analytical codes and/or quotas. Please check with the device vendor if a firmware upgrade is available.", queue.Id, setupVersion.Item1, queue.Model));
                    queue.ConfigNode.SetString(
                        "netpod/km/openapi/status-auth/registration-error",
                        ex.Message);
                    throw ex;
                }

                if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] will install legacy auth version...");

                // Records the legacy decision on the queue so later reads know which auth mode was
                // installed.
                queue.ConfigNode.SetBoolean("netpod/km/openapi/status-auth/legacy-mode", true);

                // Legacy devices use the 1.1 version of the web or card authentication function.
                serviceInfo.Version = (isWeb ? KmFunctionVersion.AuthenticationWeb_1_1 : KmFunctionVersion.Authentication_1_1);

                #endregion
            }
            else
            {
                // Cleared for non-legacy devices so a previous legacy install does not leave the
                // flag set.
                queue.ConfigNode.SetBoolean("netpod/km/openapi/status-auth/legacy-mode", false);

                // OEM builds use fixed versions, web 3.5 or card 2.5; the retry handler treats
                // these same two values as its last attempt.
                if (Oem.IsOem)
                {
                    //This parameter is only supported with Oem SDK for device compliant with the version 3.5 of the WEB authentication API
                    serviceInfo.Version = (isWeb ? KmFunctionVersion.AuthenticationWeb_3_5 : KmFunctionVersion.Authentication_2_5);
                }
                else
                {
                    // Otherwise the device is asked for its authentication function version; only
                    // Item2 of the reply is used.
                    serviceInfo.Version = isWeb
                        ? (await Device.GetAuthWebOpenAPIVersionAsync(ct)).Item2
                        : (await Device.GetAuthOpenAPIVersionAsync(ct)).Item2;
                }
            }

            // Detail settings
            var settings = new KmAuthenticationDetailSettings(serviceInfo.Version, forceSerSecServ: null);

            // App Timeout
            int appTimeout;

            // Reads the "auth-timeout" parameter for this queue and instance, 15 when unset; the
            // other app types read the same parameter and default.
            appTimeout = CrystalDSP.KmOpenAPIGetParamInt(queue, instance, "auth-timeout", 15);

            // The device calls back to the instance's server address on the HTTP server's primary
            // endpoint, using its public port and secure flag.
            settings.PrimaryServer = new KmServerSetting(instance.ServerAddress, context.HttpServer.PrimaryEndPoint.PublicPort, context.HttpServer.PrimaryEndPoint.Secure, appTimeout);
            settings.SecondaryServer = KmServerSetting.Empty;
            // Legacy mode on the device follows the isLegacy decision made above.
            settings.UseAuth11Mode = isLegacy;
            settings.UseQuota = instance.QuotaEnabled;

            // Web authentication ignores the card and keyboard options below and serves
            // index.html, both primary and secondary, from a folder named after the auth app id.
            if (isWeb)
            {
                settings.Authentication = KmAuthenticationDetailSettings.AuthenticationMode.Web;
                settings.BrowserFolderId = Oem.Wes.OpenApi.AuthAppId;
                settings.PrimaryFileName = "index.html";
                settings.SecondaryFileName = "index.html";
            }
            else
            {
                // card authentication
                if (instance.AuthCardEnabled && !instance.AuthKeybEnabled)
                {
                    settings.Authentication = KmAuthenticationDetailSettings.AuthenticationMode.Card;
                }
                else
                {
                    // Keyboard modes are tried in order: PUK, then login plus PIN, then login plus
                    // password, else Invalid.
                    if (instance.AuthPUKEnabled)
                    {
                        // "WEAK" is kept only when no directory matches KeyboardDomain; a found
                        // directory without the key gives null.
                        var alogrithm = "WEAK";
                        var directory = context.Directories[instance.KeyboardDomain];
                        if (directory != null)
                        {
                            // Reads the PUK algorithm from the directory's LDAP settings, null
                            // when the key is absent.
                            alogrithm = directory.GetString("ldap/ldap-pukcode-algo", null);
                        }

                        // PinCode needs PinKeyboard to be exactly "PANEL" and the algorithm
                        // anything but MEDIUMCRYPTO (any case). Example: PANEL with null gives
                        // PinCode, PANEL with "mediumcrypto" gives PukCode, any other keyboard
                        // gives PukCode.
                        if (string.Equals("PANEL", instance.PinKeyboard, StringComparison.Ordinal) && !string.Equals(alogrithm, "MEDIUMCRYPTO", StringComparison.OrdinalIgnoreCase))
                        {
                            settings.Authentication = KmAuthenticationDetailSettings.AuthenticationMode.PinCode;
                        }
                        else
                        {
                            settings.Authentication = KmAuthenticationDetailSettings.AuthenticationMode.PukCode; // it will be computed in KMOpenApiDetailSettings
                        }
                    }
                    else if (instance.AuthLoginPINEnabled)
                    {
                        settings.Authentication = KmAuthenticationDetailSettings.AuthenticationMode.LoginPIN;
                    }
                    else if (instance.AuthLoginPwdEnabled)
                    {
                        settings.Authentication = KmAuthenticationDetailSettings.AuthenticationMode.LoginPassword;
                    }
                    else
                    {
                        // If we end up here, it means the authentication is invalid, WES should have triggered a log error in such a case, so do noting
                        settings.Authentication = KmAuthenticationDetailSettings.AuthenticationMode.Invalid;
                    }

                    // analytical codes
                    if (instance.CodeEnabled)
                    {
                        // A missing code source stops registration with the message stored under
                        // status-auth before throwing.
                        var dataSource = instance.GetCodesSource();
                        if (dataSource == null)
                        {
                            var ex = new InvalidOperationException("No code source specified in WES instance " + instance.Id + " for queue " + queue.Id + ", please check the instance configuration.");
                            queue.ConfigNode.SetString(
                                "netpod/km/openapi/status-auth/registration-error",
                                ex.Message);
                            throw ex;
                        }

                        // A list data source gets the search codes, as the authentication answer
                        // asks for ScrSearchCodes with it. Every other kind gets simple codes.
                        settings.CodesType = dataSource.Kind == DataSourceKind.List ? KMCodesType.SearchList : KMCodesType.Simple;
                    }
                }
            }

            // Custom settings are always off for the authentication app.
            settings.CustomSettingsEnabled = false;

            // set the application culture and language information
            var instanceCultureCode = instance.LanguageCode;

            // Culture goes through the context's resolution, while LangCode is derived by the
            // device wrapper from the raw instance code, so the two can differ.
            settings.Culture = context.GetActualCultureCode(instanceCultureCode);
            settings.LangCode = Device.GetLangCodeFromCulture(instanceCultureCode);

            // screen messages
            var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(settings.Culture, false);
            settings.ScreenMessage = languagePack.GetMessage("openapi/authentication/screenmsg");
            settings.ScreenTitle = languagePack.GetMessage("openapi/authentication/screentitle");

            var msgFields = instance.MsgFieldInfos;
            // Empty or null field and contact texts leave the settings' own defaults in place.
            if (!string.IsNullOrEmpty(msgFields))
            {
                settings.MessageFields = msgFields;
            }

            var msgContact = instance.MsgContact;
            if (!string.IsNullOrEmpty(msgContact))
            {
                settings.MessageContact = msgContact;
            }

            // icon list
            var icons = new KmIconList();
            // MapPath turns the image base path plus the icon name into a file path; a missing
            // file only logs an error and the app is registered without a logo.
            var iconFilePath = PathEnv.MapPath(Path.Combine(context.Crystal.GetImageBasePath(), "openapi/PasswordIcon.kmIcon"));
            if (File.Exists(iconFilePath))
            {
                icons.AddApplicationLogo(KmIcon.FromFile(iconFilePath));
            }
            else
            {
                Sioux.Error("Missing OpenAPI icon file! " + iconFilePath);
            }

            // add a suffix to the app name if needed...
            //
            if (queue.ConfigNode.GetBoolean("netpod/km/openapi/register-specific-app", false))
            {
                serviceInfo.Name += "@" + context.ServerId;
            }

            if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] will perform auth registration");

            // Register the authentication application, retrying with another function version if the device rejects the current one
            var registered = false;
            // Loops until PerformRegistration returns. Only exceptions whose message starts with
            // "Unsupported FunctionVersion" are caught, and each one picks a new version; every
            // other exception leaves the loop and the method.
            while (!registered)
            {
                try
                {
                    await PerformRegistration(
                        queue.Context,
                        serviceInfo,
                        settings,
                        icons,
                        onRegistering: async (appInfo, details) =>
                        {
                            // event triggered right after the authentication app has been deleted and before creating a new one
                            // if the device was in maintenance mode, we must leave it before passing in authentication mode
                            await Device.EnterMaintenanceModeAsync(setupVersion.Item2, lockDevice: true, ct);

                            // we also need to stop SDK relay mode for authentication mode
                            var relayModeEnabledBool = await Device.IsRelayServerModeEnabledAsync(setupVersion.Item2, ct);
                            // Relay mode is turned off only if the device reports it on;
                            // onRegistered turns it back on at the end.
                            if (relayModeEnabledBool)
                            {
                                await Device.ConfigureRelayServerModeAsync(setupVersion.Item2, enabled: false, ct);
                            }
                        },
                        onRegistered: async (appInfo, details) =>
                        {
                            // post-registration actions

                            if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] auth app is registered, finishing installation");

                            // Update account mapping
                            if (!isLegacy)
                            {
                                // The price unit name is sent as the account code; "CUSTOM" (any
                                // case) means the custom unit text in PriceUnit is used instead.
                                var code = queue.Context.Pricings.PriceUnitName;
                                if (String.Equals(code, "CUSTOM", StringComparison.OrdinalIgnoreCase))
                                {
                                    code = queue.Context.Pricings.PriceUnit;
                                }

                                // The account map is set only with quotas enabled, using the
                                // pricing precision and the registered app info.
                                if (instance.QuotaEnabled)
                                {
                                    await Device.ConfigureAccountMapAsync(setupVersion.Item2, serviceInfo, code, queue.Context.Pricings.PricePrecision, ct);
                                }

                                // Print without authentication and the logout confirmation screen
                                // are set only on devices whose OpenAPI Version is at least 3.0.
                                if (setupVersion.Item1 >= KmFunctionVersion.OpenAPI_3_0)
                                {
                                    await Device.SetPrintWithoutAuthAsync(setupVersion.Item2, ct, true);
                                    await Device.LogoutConfirmationScreenAsync(setupVersion.Item2, ct, instance.ShowLogoutScr);
                                }
                            }

                            // Web pages go into the same folder that BrowserFolderId set in the
                            // settings above.
                            if (isWeb)
                            {
                                // Waves push all the web pages. Device will use only what it needs.
                                if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] will push web pages");

                                await AuthWebSetup.PushWebPagesAsync(settings.BrowserFolderId, ct);
                            }

                            // Configure the relay server mode on the device
                            await Device.ConfigureRelayServerModeAsync(serviceInfo.Version, enabled: true, ct);
                        },
                        onError: e =>
                        {
                            // Every failure ends up as the status-auth error text, overwriting any
                            // earlier one.
                            queue.ConfigNode.SetString("netpod/km/openapi/status-auth/registration-error", e.Message);
                        },
                        updateOpenApiVersion: ver =>
                        {
                            var node = queue.ConfigNode;
                            // Null clears the stored version while registration is in progress.
                            node.SetString("netpod/km/openapi/status-auth/openapi-version", ver != null ? ver.ToString() : null);
                        },
                        onSuccess: () =>
                        {
                            var node = queue.ConfigNode;
                            // Success fields are written together; the error is reset to null and
                            // AppNum is the number set by CreateOrUpdateApplicationAsync.
                            node.SetString("netpod/km/openapi/status-auth/registration-last-action", "CREATED");
                            node.SetDate("netpod/km/openapi/status-auth/registration-date", DateTime.Now);
                            node.SetString("netpod/km/openapi/status-auth/registration-instance", instance.Id);
                            node.SetBoolean("netpod/km/openapi/status-auth/registration-done", true);
                            node.SetString("netpod/km/openapi/status-auth/registration-error", null);
                            node.SetInt("netpod/km/openapi/status-auth/app-num", serviceInfo.AppNum);
                            node.SetString("netpod/km/openapi/status-auth/app-id", serviceInfo.AppId);
                            node.SetString("netpod/km/openapi/status-auth/app-name", serviceInfo.Name);

                            var version = setupVersion.Item2;
                            // True when the setup function version is below 4.7. Example: 4.5
                            // gives true, 4.7 gives false, 5.0 gives false.
                            node.SetBoolean("netpod/km/openapi/status-auth/only-km-readers", version.Major < 4 || (version.Major == 4 && version.Minor < 7));

                            // Saved here as well as by the dispatcher, since this runs only on
                            // success.
                            Config.SaveLater();
                        },
                        deviceLabel: queue.Id + " (" + queue.IpAddress + ")",
                        versionSupported: setupVersion,
                        ct: ct).ConfigureAwait(false);

                    // Reached only when PerformRegistration returned, which ends the loop.
                    registered = true;
                }
                catch (Exception ex) when (!string.IsNullOrEmpty(ex.Message) && ex.Message.StartsWith("Unsupported FunctionVersion", StringComparison.Ordinal))
                {
                    // The fixed OEM versions count as the last attempt, so the loop stops there
                    // and rethrows the device's rejection.
                    if ((isWeb && authVersion == KmFunctionVersion.AuthenticationWeb_3_5) || (!isWeb && authVersion == KmFunctionVersion.Authentication_2_5))
                        throw;

                    // The rejected version is passed back so the device query can return another
                    // one; the new version is used on the next pass.
                    authVersion = isWeb
                        ? (await Device.GetAuthWebOpenAPIVersionAsync(ct, authVersion)).Item2
                        : (await Device.GetAuthOpenAPIVersionAsync(ct, authVersion)).Item2;
                    serviceInfo.Version = authVersion;
                }
            }
        }

        /// <summary>
        /// Registers the job management app with fixed name, id and version 3.5, no icons and no
        /// pre or post hooks. Its status goes under status-jobmgnt. Job logging is switched on on
        /// the device only after registration and the device close have both succeeded.
        /// </summary>
        private async Task RegisterJobLogApp(PrinterQueue queue, KMWesInstance instance, CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] installing KM job log application");

            var context = queue.Context;
            var xpath = "netpod/km/openapi/status-jobmgnt";

            var serviceInfo = new KmApplicationInfo()
            {
                Node = queue.Id,
                Name = OpenApiConsts.DefaultJobMgntAppName,
                AppId = OpenApiConsts.DefaultJobMgntAppId,
                Version = KmFunctionVersion.JobManagement_3_5,
            };

            // Item2 is the setup function version for the job log call at the end; the pair also
            // goes to PerformRegistration as versionSupported.
            var setupVersion = await Device.GetOpenAPIVersionAsync(ct);

            // Detail settings
            var settings = new KmJobMgntDetailSettings(serviceInfo.Version);

            // App Timeout

            var appTimeout = CrystalDSP.KmOpenAPIGetParamInt(queue, instance, "auth-timeout", 15);
            // Same server endpoint and "auth-timeout" value (default 15) as the authentication
            // app.
            settings.PrimaryServer = new KmServerSetting(instance.ServerAddress, context.HttpServer.PrimaryEndPoint.PublicPort, context.HttpServer.PrimaryEndPoint.Secure, appTimeout);
            settings.SecondaryServer = KmServerSetting.Empty;

            // Register the job management application
            await PerformRegistration(
                queue.Context,
                serviceInfo,
                settings,
                null,
                onRegistering: null,
                onRegistered: null,
                onError: e =>
                {
                    // Errors go under status-jobmgnt, apart from the other apps' status.
                    queue.ConfigNode.SetString(xpath + "/registration-error", e.Message);
                },
                updateOpenApiVersion: ver =>
                {
                    string openApiVersion = null;
                    if (ver != null) openApiVersion = ver.ToString();
                    queue.ConfigNode.SetString(xpath + "/openapi-version", openApiVersion);
                },
                onSuccess: () =>
                {
                    var node = queue.ConfigNode;
                    node.SetString(xpath + "/registration-last-action", "CREATED");
                    node.SetDate(xpath + "/registration-date", DateTime.Now);
                    node.SetString(xpath + "/registration-instance", instance.Id);
                    node.SetBoolean(xpath + "/registration-done", true);
                    node.SetString(xpath + "/registration-error", null);
                    node.SetInt(xpath + "/app-num", serviceInfo.AppNum);
                    node.SetString(xpath + "/app-id", serviceInfo.AppId);
                    // The app name is not stored for job management; only number, id and
                    // registration facts are.
                    Config.SaveLater();

                    // in order to use a parameter initialized at the device level
                    // the KmJobLogAppNumber is created at the queue level.
                    // Then, we need to initialize this parameter in the KmOpenApiSessionHandler (on the queue)
                    var devHandler = queue.DeviceSessionHandler as KmOpenApiSessionHandler;
                    // The app number reaches the session handler only when it is a
                    // KmOpenApiSessionHandler; any other handler type is left unchanged.
                    if (devHandler != null) devHandler.JobMgntAppNo = serviceInfo.AppNum;

                },
                deviceLabel: "queue " + queue.Id + "(" + queue.IpAddress + ")",
                versionSupported: setupVersion,
                ct: ct).ConfigureAwait(false);

            // Runs after PerformRegistration has closed the device, so logging is enabled only
            // once the app is installed.
            await Device.SetJobLogSettingsAsync(setupVersion.Item2, enable: true, ct);
        }

        /// <summary>
        /// Registers the native pull print app with silent authentication, no job notification and
        /// a logo plus eleven type icons. The function version comes from the pull print query and
        /// the device version from the general query. Status goes under STATUS_PP_XPATH and each
        /// change is also pushed to the cluster's proxy queue manager.
        /// </summary>
        private async Task RegisterPullPrintApp(PrinterQueue queue, KMWesInstance instance, CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] installing KM pull print application");

            var context = queue.Context;

            var serviceInfo = new KmApplicationInfo();

            // 1. PRE-CONDITIONS

            // get the API version of the device & SDK
            var setupVersion = await Device.GetPullPrintOpenAPIVersionAsync(ct);

            // check that device queue id is less than 32 as required by Authentication application
            if (queue.Id.Length > 32)
            {
                // The check comes after the pull print version query, so the device is contacted
                // even for an id that is too long.
                var ex = new InvalidOperationException("Queue ID '" + queue.Id + "' is longer than the maximum of 32 characters supported by OpenAPI! You need to recreate this queue with a shorter id.");
                queue.ConfigNode.SetString($"{STATUS_PP_XPATH}/registration-error", ex.Message);
                throw ex;
            }

            // 2. SETUP
            var node = queue.ConfigNode;
            serviceInfo.Node = queue.Id;
            var license = context.License;

            serviceInfo.Name = Oem.Wes.OpenApi.PrintAppName;
            serviceInfo.AppId = Oem.Wes.OpenApi.PrintAppId;
            // The pull print query's Item2 sets the function version used for creation, details
            // and icons.
            serviceInfo.Version = setupVersion.Item2;

            var settings = new KmPullPrintDetailSettings(serviceInfo.Version);

            // Server
            var appHost = instance.ServerAddress;
            var appPort = context.HttpServer.PrimaryEndPoint.PublicPort;
            var appSsl = context.HttpServer.PrimaryEndPoint.Secure;

            var appTimeout = CrystalDSP.KmOpenAPIGetParamInt(queue, instance, "auth-timeout", 15);
            // Same endpoint and "auth-timeout" source as the authentication app.
            settings.PrimaryServer = new KmServerSetting(appHost, appPort, appSsl, appTimeout);
            settings.SecondaryServer = KmServerSetting.Empty;

            // Authentication
            settings.AuthType = KmPullPrintDetailSettings.AuthenticationType.Silent;

            // Job
            settings.JobNotify = false;

            // icon list
            var icons = new KmIconList();
            var imageBasePath = Path.Combine(context.Crystal.GetImageBasePath(), "openapi");

            // OEM builds use a logo named from the OEM code, others the default logo; both are
            // read from the "openapi" image folder.
            icons.AddApplicationLogo(Oem.IsOem ? KmIcon.FromFile(Path.Combine(imageBasePath, Oem.Code + "_logo_48.kmIcon")) : KmIcon.FromFile(Path.Combine(imageBasePath, "watchdoc_logo_48.kmIcon")));
            // Type icons are numbered 1 to 11 with fixed labels; CreateOrUpdateApplicationAsync
            // sends each one with its number and name.
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "unknown_48.kmIcon")), "Unknown", 1);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "custom_48.kmIcon")), "Custom", 2);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "email_48.kmIcon")), "Email", 3);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "web_48.kmIcon")), "Web", 4);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "txt_48.kmIcon")), "Text", 5);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "pdf_48.kmIcon")), "Documentation", 6);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "word_48.kmIcon")), "WordProcessor", 7);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "ppt_48.kmIcon")), "Presentation", 8);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "report_48.kmIcon")), "Reporting", 9);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "excel_48.kmIcon")), "Spreadsheet", 10);
            icons.AddCommonIcon(KmIcon.FromFile(Path.Combine(imageBasePath, "image_48.kmIcon")), "Image", 11);

            // add a suffix to the app name if needed...
            //
            if (queue.ConfigNode.GetBoolean("netpod/km/openapi/register-specific-app", false))
            {
                serviceInfo.Name += "@" + context.ServerId;
            }

            // The general version pair is passed as versionSupported, while serviceInfo.Version
            // keeps the pull print query's function version.
            var appVersion = await Device.GetOpenAPIVersionAsync(ct);

            // Register the pull print application
            await PerformRegistration(
                queue.Context,
                serviceInfo,
                settings,
                icons,
                onRegistering: null,
                onRegistered: null,
                onError: e =>
                {
                    // Errors for both pull print variants share this key.
                    node.SetString($"{STATUS_PP_XPATH}/registration-error", e.Message);
                },
                updateOpenApiVersion: ver =>
                {
                    string openApiVersion = null;
                    if (ver != null) openApiVersion = ver.ToString();
                    node.SetString($"{STATUS_PP_XPATH}/openapi-version", openApiVersion);
                    // The discard means cluster synchronization is started but not awaited; with
                    // no proxy queue manager nothing is called.
                    _ = Device.Context.ClusterManager.ProxyQueueManager?.SynchronizeConfiguration(Device.Queue, ct);
                },
                onSuccess: () =>
                {
                    node.SetString($"{STATUS_PP_XPATH}/registration-last-action", "CREATED");
                    node.SetDate($"{STATUS_PP_XPATH}/registration-date", DateTime.Now);
                    node.SetString($"{STATUS_PP_XPATH}/registration-instance", instance.Id);
                    node.SetBoolean($"{STATUS_PP_XPATH}/registration-done", true);
                    node.SetString($"{STATUS_PP_XPATH}/registration-error", null);
                    node.SetInt($"{STATUS_PP_XPATH}/app-num", serviceInfo.AppNum);
                    node.SetString($"{STATUS_PP_XPATH}/app-id", serviceInfo.AppId);
                    node.SetString($"{STATUS_PP_XPATH}/app-name", serviceInfo.Name);
                    Config.SaveLater();
                    // Saved locally first, then synchronized to the cluster without waiting.
                    _ = Device.Context.ClusterManager.ProxyQueueManager?.SynchronizeConfiguration(Device.Queue, ct);
                },
                deviceLabel: queue.Id + " (" + queue.IpAddress + ")",
                versionSupported: appVersion,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Registers the browser pull print app. It refuses, recording the error and returning
        /// normally, when no HTTP endpoint is secure. The web port is chosen to match the
        /// instance's page SSL setting, and SOAP uses the same address and port.
        /// </summary>
        private async Task RegisterPullPrintWebApp(PrinterQueue queue, KMWesInstance instance, CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] installing KM pull print web application");

            var context = queue.Context;

            // All is true for an empty endpoint list, so a server with no endpoints is refused
            // too; the return does not throw, so the dispatcher still runs panel customization and
            // saves.
            if (context.HttpServer.EndPoints.All(ep => !ep.Secure))
            {
                if (Sioux.IsError) Sioux.Error("queue[" + queue.Id + "] trying to push web pull print app when SSL is disabled on server...");
                queue.ConfigNode.SetString(
                        $"{STATUS_PP_XPATH}/registration-error",
                        "cannot register web app if SSL is disabled on the server...");
                return;
            }

            var serviceInfo = new KmApplicationInfo();

            // 1. PRE-CONDITIONS

            // check that device queue id is less than 32 as required by Authentication application
            if (queue.Id.Length > 32)
            {
                var ex = new InvalidOperationException("Queue ID '" + queue.Id + "' is longer than the maximum of 32 characters supported by OpenAPI! You need to recreate this queue with a shorter id.");
                queue.ConfigNode.SetString($"{STATUS_PP_XPATH}/registration-error", ex.Message);
                throw ex;
            }

            // 2. SETUP
            var node = queue.ConfigNode;
            // Node ties the app to this queue's id, already checked to be at most 32 characters.
            serviceInfo.Node = queue.Id;

            // get the API version of the device & SDK
            var setupVersion = await Device.GetPullPrintWebOpenAPIVersionAsync(ct);

            var license = context.License;

            // The shortcut label from "pod/shortcut-label" is the app name, falling back to the
            // print app name.
            serviceInfo.Name = instance.ConfigNode.GetString("pod/shortcut-label", Oem.Wes.OpenApi.PrintAppName);
            serviceInfo.AppId = Oem.Wes.OpenApi.PrintAppId;
            serviceInfo.Version = setupVersion.Item2;

            var appHost = instance.ServerAddress;

            // Get the port where The Core runs
            var sslEnabled = instance.ConfigNode.GetBoolean("device/ssl-webpages", true);
            var webPort = context.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == sslEnabled)?.PublicPort;
            // No matching endpoint throws before PerformRegistration, so no registration-error is
            // written for this case.
            if (webPort is null)
            {
                if (Sioux.IsError) Sioux.Error($"Queue[{m_queueId}] cannot setup pull print application, HTTPS is {(sslEnabled ? "ON" : "OFF")} and no suitable port could be found...");
                throw new InvalidOperationException($"Could not find {(sslEnabled ? "SSL" : "NON SSL")} port on dsp server...");
            }

            var settings = new KmPullPrintWebDetailSettings(appHost, webPort.Value, sslEnabled, queue.Id, instance.UiVersion);

            // KmServerSetting
            settings.SoapPrimaryAddress = appHost;
            settings.SoapPrimaryPortNo = webPort.Value;
            // SOAP calls get 60 seconds, web page access 20.
            settings.SoapPrimaryTimeout = 60;
            settings.SslEnabled = sslEnabled;

            // Display
            settings.StatusBarDisplayType = KmPullPrintWebDetailSettings.DisplayType.DoNotDisplay;
            // Status bar and tool bar are both hidden in the device browser.
            settings.ToolBarDisplayType = KmPullPrintWebDetailSettings.DisplayType.DoNotDisplay;

            // Soap@app node
            settings.SoapAppNode = "WESPP";

            // Web access timeout
            settings.WebTimeout = 20;

            // icon list
            var icons = new KmIconList();
            // A missing logo file only logs an error; the app is installed without it.
            var iconPath = PathEnv.MapPath(Path.Combine(context.Crystal.GetImageBasePath(), "openapi/watchdoc_logo_48.kmIcon"));
            if (File.Exists(iconPath))
            {
                icons.AddApplicationLogo(KmIcon.FromFile(iconPath));
            }
            else
            {
                Sioux.Error("Missing OpenAPI icon file! " + iconPath);
            }

            // add a suffix to the app name if needed...
            //
            if (queue.ConfigNode.GetBoolean("netpod/km/openapi/register-specific-app", false))
            {
                serviceInfo.Name += "@" + context.ServerId;
            }

            // General version pair for PerformRegistration; serviceInfo.Version keeps the pull
            // print web function version.
            var appVersion = await Device.GetOpenAPIVersionAsync(ct);

            // Register the pull print web application
            await PerformRegistration(
                queue.Context,
                serviceInfo,
                settings,
                icons,
                onRegistering: null,
                onRegistered: null,
                onError: e =>
                {
                    // Shares the pull print error key with the native variant.
                    node.SetString($"{STATUS_PP_XPATH}/registration-error", e.Message);
                },
                updateOpenApiVersion: ver =>
                {
                    string openApiVersion = null;
                    if (ver != null) openApiVersion = ver.ToString();
                    node.SetString($"{STATUS_PP_XPATH}/openapi-version", openApiVersion);
                    // Cluster synchronization is started without awaiting, as in the other pull
                    // print callbacks.
                    _ = Device.Context.ClusterManager.ProxyQueueManager?.SynchronizeConfiguration(Device.Queue, ct);
                },
                onSuccess: () =>
                {
                    node.SetString($"{STATUS_PP_XPATH}/registration-last-action", "CREATED");
                    node.SetDate($"{STATUS_PP_XPATH}/registration-date", DateTime.Now);
                    node.SetString($"{STATUS_PP_XPATH}/registration-instance", instance.Id);
                    node.SetBoolean($"{STATUS_PP_XPATH}/registration-done", true);
                    node.SetString($"{STATUS_PP_XPATH}/registration-error", null);
                    node.SetInt($"{STATUS_PP_XPATH}/app-num", serviceInfo.AppNum);
                    node.SetString($"{STATUS_PP_XPATH}/app-id", serviceInfo.AppId);
                    node.SetString($"{STATUS_PP_XPATH}/app-name", serviceInfo.Name);
                    Config.SaveLater();
                    _ = Device.Context.ClusterManager.ProxyQueueManager?.SynchronizeConfiguration(Device.Queue, ct);
                },
                deviceLabel: queue.Id + " (" + queue.IpAddress + ")",
                versionSupported: appVersion,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Registers the browser scan app under STATUS_SCAN_XPATH. It refuses without throwing when
        /// no endpoint is secure, chooses the web port like the pull print web app, and reads SOAP
        /// SSL from its own "device/ssl-soap" key. It fills the scan handler's cache of
        /// device-supported values before registering.
        /// </summary>
        private async Task RegisterScanWebApp(PrinterQueue queue, KMWesInstance instance, CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] installing KM scan web application");

            var context = queue.Context;

            // Refusal records the error under the scan status and returns normally, so the
            // dispatcher continues.
            if (context.HttpServer.EndPoints.All(ep => !ep.Secure))
            {
                if (Sioux.IsError) Sioux.Error("queue[" + queue.Id + "] trying to push web pull print app when SSL is disabled on server...");
                queue.ConfigNode.SetString(
                        $"{STATUS_SCAN_XPATH}/registration-error",
                        "cannot register web app if SSL is disabled on the server...");
                return;
            }

            var serviceInfo = new KmApplicationInfo();

            // 1. PRE-CONDITIONS

            // check that device queue id is less than 32 as required by Authentication application
            if (queue.Id.Length > 32)
            {
                // Same 32-character limit as the other apps, recorded under the scan status.
                var ex = new InvalidOperationException("Queue ID '" + queue.Id + "' is longer than the maximum of 32 characters supported by OpenAPI! You need to recreate this queue with a shorter id.");
                queue.ConfigNode.SetString($"{STATUS_SCAN_XPATH}/registration-error", ex.Message);
                throw ex;
            }

            // 2. SETUP
            var node = queue.ConfigNode;
            serviceInfo.Node = queue.Id;

            // get the API version of the device & SDK
            var setupVersion = await Device.GetScanWebOpenAPIVersionAsync(ct);

            var license = context.License;

            // The name comes from "scan/shortcut-label", falling back to the scan app name.
            serviceInfo.Name = instance.ConfigNode.GetString("scan/shortcut-label", Oem.Wes.OpenApi.ScanAppName);
            serviceInfo.AppId = Oem.Wes.OpenApi.ScanAppId;
            serviceInfo.Version = setupVersion.Item2;

            var appHost = instance.ServerAddress;

            // Get the port where The Core runs
            var sslEnabled = instance.ConfigNode.GetBoolean("device/ssl-webpages", true);
            // The first endpoint whose Secure flag matches page SSL (default on) gives the port
            // for both web pages and SOAP.
            var webPort = context.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == sslEnabled)?.PublicPort;
            if (webPort is null)
            {
                if (Sioux.IsError) Sioux.Error($"Queue[{m_queueId}] cannot setup pull print application, HTTPS is {(sslEnabled ? "ON" : "OFF")} and no suitable port could be found...");
                throw new InvalidOperationException($"Could not find {(sslEnabled ? "SSL" : "NON SSL")} port on dsp server...");
            }

            // SOAP SSL is set separately from page SSL, both defaulting to on.
            var soapSslEnabled = instance.ConfigNode.GetBoolean("device/ssl-soap", true);

            // Unlike the pull print web settings, the scan settings also receive the app id.
            var settings = new KmScanWebDetailSettings(appHost, webPort.Value, sslEnabled, queue.Id, instance.UiVersion, serviceInfo.AppId);

            // KmServerSetting
            settings.SoapPrimaryAddress = appHost;
            settings.SoapPrimaryPortNo = webPort.Value;
            settings.SoapPrimaryTimeout = 60;
            settings.SoapSslEnabled = soapSslEnabled;

            // Display
            settings.StatusBarDisplayType = KmScanWebDetailSettings.DisplayType.DoNotDisplay;
            settings.ToolBarDisplayType = KmScanWebDetailSettings.DisplayType.DoNotDisplay;

            // Soap@app node
            settings.SoapAppNode = "WESSCN";

            // Web access timeout
            settings.WebTimeout = 20;

            // icon list
            var icons = new KmIconList();
            // The logo file is checked first; if it is missing, only an error is logged.
            var iconPath = PathEnv.MapPath(Path.Combine(context.Crystal.GetImageBasePath(), "openapi/wescan_icon_48.kmIcon"));
            if (File.Exists(iconPath))
            {
                icons.AddApplicationLogo(KmIcon.FromFile(iconPath));
            }
            else
            {
                Sioux.Error("Missing OpenAPI icon file! " + iconPath);
            }

            // add a suffix to the app name if needed...
            //
            if (queue.ConfigNode.GetBoolean("netpod/km/openapi/register-specific-app", false))
            {
                serviceInfo.Name += "@" + context.ServerId;
            }

            // General version pair passed as versionSupported to PerformRegistration.
            var versions = await Device.GetOpenAPIVersionAsync(ct);

            //Before we PerformRegistration
            if(queue.TryGetDeviceSessionHandler(out var sessionHandler, false))
            {
                if (sessionHandler.WesScanHandler is KmOpenApiScanHandler kmScanHandler)
                {
                    // Runs before PerformRegistration, so the cache is filled before the app
                    // exists on the device.
                    await kmScanHandler.FillDeviceSupportedValuesCacheIfNeeded(ct);
                }
            }

            // Register the scan application
            await PerformRegistration(
                queue.Context,
                serviceInfo,
                settings,
                icons,
                onRegistering: null,
                onRegistered: null,
                onError: e =>
                {
                    // Scan errors are kept apart from pull print errors.
                    node.SetString($"{STATUS_SCAN_XPATH}/registration-error", e.Message);
                },
                updateOpenApiVersion: ver =>
                {
                    string openApiVersion = null;
                    if (ver != null) openApiVersion = ver.ToString();
                    node.SetString($"{STATUS_SCAN_XPATH}/openapi-version", openApiVersion);
                    // Cluster synchronization is started without awaiting, matching the pull print
                    // callbacks.
                    _ = Device.Context.ClusterManager.ProxyQueueManager?.SynchronizeConfiguration(Device.Queue, ct);
                },
                onSuccess: () =>
                {
                    node.SetString($"{STATUS_SCAN_XPATH}/registration-last-action", "CREATED");
                    node.SetDate($"{STATUS_SCAN_XPATH}/registration-date", DateTime.Now);
                    node.SetString($"{STATUS_SCAN_XPATH}/registration-instance", instance.Id);
                    node.SetBoolean($"{STATUS_SCAN_XPATH}/registration-done", true);
                    node.SetString($"{STATUS_SCAN_XPATH}/registration-error", null);
                    node.SetInt($"{STATUS_SCAN_XPATH}/app-num", serviceInfo.AppNum);
                    node.SetString($"{STATUS_SCAN_XPATH}/app-id", serviceInfo.AppId);
                    node.SetString($"{STATUS_SCAN_XPATH}/app-name", serviceInfo.Name);
                    Config.SaveLater();
                    _ = Device.Context.ClusterManager.ProxyQueueManager?.SynchronizeConfiguration(Device.Queue, ct);
                },
                deviceLabel: queue.Id + " (" + queue.IpAddress + ")",
                versionSupported: versions,
                ct: ct).ConfigureAwait(false);
        }

        #region REGISTRATION

        /// <summary>
        /// Deletes one or multiple lines whose XML Node "Name" match the instance device name.
        /// It can also delete all lines on the device if the name is "all".
        /// Please note that the operation on the device is successful even if the service was not registered before.
        /// </summary>
        /// <returns><see langword="true"/> if successful, or <see langword="false"/> if it failed because of an error.</returns>
        public async Task<bool> DeleteRegistrationAsync(string serviceName, bool isAuth, bool isJobMgmt, CancellationToken ct)
        {
            if (Sioux.IsInfo) Sioux.Info("Queue[" + m_queueId + "] deleting service " + serviceName);

            var res = false;

            //Get the API version of the device & SDK
            var versions = await Device.GetOpenAPIVersionAsync(ct);

            if (isAuth)
            {
                // Configure the relay server mode on the device (generally needed after device reboot)
                var relayModeEnabledBool = await Device.IsRelayServerModeEnabledAsync(versions.Item2, ct);
                // Nothing is changed when relay mode is already off.
                if (relayModeEnabledBool)
                {
                    await Device.EnterMaintenanceModeAsync(versions.Item2, lockDevice: true, ct);
                    var service = await Device.FindApplicationRegistrationAsync(versions.Item2, serviceName, ct);
                    // Browser authentication selects web 1.1, anything else (including an app not
                    // found, which gives false) selects 1.1 to turn relay off.
                    var isWeb = service?.Version.Type == KmApplicationType.BrowserAuthentication;
                    await Device.ConfigureRelayServerModeAsync(isWeb ? KmFunctionVersion.AuthenticationWeb_1_1 : KmFunctionVersion.Authentication_1_1, enabled: false, ct);
                }
            }

            if (isJobMgmt)
            {
                // Job logging is turned off before the app is deleted, and even when the app turns
                // out to be absent.
                await Device.SetJobLogSettingsAsync(versions.Item2, enable: false, ct);
            }

            // The presence check makes an absent app a logged no-op that returns false;
            // DeleteApplicationAsync looks the app up again to get its number.
            var hasApp = await Device.HasApplicationAsync(versions.Item2, serviceName, ct);
            if (hasApp)
            {
                res = await DeleteApplicationAsync(serviceName, ct, versions.Item2);
                if (res)
                {
                    Sioux.Info("The OpenAPI application '" + serviceName + "' was deleted on the queue '" + m_queueId + "' (" + Device.Address.Host + ")");
                }
                else
                {
                    Sioux.Warning("The OpenAPI application '" + serviceName + "' could not be deleted queue '" + m_queueId + "' (" + Device.Address.Host + "). Maybe it did not exist?");
                }
            }
            else
            {
                if (Sioux.IsInfo) Sioux.Info("There was no '" + serviceName + "' OpenAPI application on queue '" + m_queueId + "' to delete. Maybe it was already removed?");
            }

            // Logs the final outcome for every path, with res false when nothing was deleted.
            if (Sioux.IsInfo) Sioux.Info("Queue[" + m_queueId + "] deleting service " + serviceName + " " + (res ? "successfull" : "failed"));

            return res;
        }

        /// <summary>Delete the registration of the OpenAPI application within the device if it is present.</summary>
        /// <remarks>If the application is not there, nothing is done and no error is returned.</remarks>
        public async Task<bool> DeleteApplicationAsync(string name, CancellationToken ct, KmFunctionVersion? setupApiVersion = default)
        {
            if (!setupApiVersion.HasValue)
            {
                var versions = await Device.GetOpenAPIVersionAsync(ct);
                setupApiVersion = versions.Item2;
            }

            // Get app number if present
            var service = await Device.FindApplicationRegistrationAsync(setupApiVersion.Value, name, ct);

            //checks if application already exist
            if (service == null)
            {
                // No app of that name: nothing is deleted and no session is opened.
                return false;
            }

            // Delete application
            return await Device.ExecOperationWhileLoggedInAsync(
                action: async () =>
                {
                    // Deletion uses the app number found by name just above.
                    await Device.ExtDeleteApplicationAsync(setupApiVersion.Value, service.AppNum, ct);
                    return true;
                },
                logout: alreadyLoggedIn => Device.ExtLogoutAsync(setupApiVersion.Value, KmFunctionVersion.Empty, ct),
                setupApiVersion.Value,
                KmFunctionVersion.Empty,
                ct,
                lockDevice: true
            ).ConfigureAwait(false);
        }

        /// <summary>Create an application OR update it if the supplied Name already exist in the device.</summary>
        /// <returns><see langword="True"/> if the application was newly installed, or <see langword="false"/> if the application had already been installed before.</returns>
        public async Task<bool> CreateOrUpdateApplicationAsync(KmApplicationInfo serviceInfo, Tuple<Version, KmFunctionVersion> versions, CancellationToken ct, IKmDetailSettings detailSetting = null, KmIconList icons = null)
        {
            Contract.NotNull(serviceInfo);

            // A null Node falls back to this setup's queue id; a value set by the caller is kept.
            if (serviceInfo.Node == null)
                serviceInfo.Node = m_queueId;

            return await Device.ExecOperationWhileLoggedInAsync(
                action: async () =>
                {
                    var alreadyPresent = false;

                    //checks if application already exist
                    var service = await Device.FindApplicationRegistrationAsync(versions.Item2, serviceInfo.Name, ct);
                    if (service != null)
                    {
                        // Locks the device for 1 minute. If the remote app has not reregistered itself 1 minutes later, the device will automatically delete it.
                        alreadyPresent = true;
                        if (Sioux.IsInfo) Sioux.Info("Application " + serviceInfo.Name + " already registered on '" + m_queueId + "', uninstalling and waiting 20 seconds...");
                        await Device.ExtDeleteApplicationAsync(versions.Item2, service.AppNum, ct);
                        if (!IsFakeDevice)
                            await Task.Delay(TimeSpan.FromSeconds(20), ct);
                        if (Sioux.IsInfo) Sioux.Info("Waited 20 seconds for application " + serviceInfo.Name + " on '" + m_queueId + "' to install. Resuming normal installation...");
                    }

                    // Item2 of the device info is passed to the detail call so the details match
                    // the device's configuration.
                    var deviceConf = await Device.GetParsedDeviceInfoAsync(versions.Item2, ct);

                    //Create new application
                    var newService = await Device.ExtSetApplicationAsync(serviceInfo.Version, versions.Item1, serviceInfo.Name, serviceInfo.AppId, serviceInfo.Node, ct);
                    var appNum = newService.AppNum;

                    // Set application detail
                    if(detailSetting != null)
                        await Device.ExtSetApplicationDetailsAsync(serviceInfo.Version, versions.Item1, deviceConf.Item2, appNum, detailSetting, ct);

                    // In case of authentication applications the icon will be set by SDK accordingly to the language settings so it has no meaning
                    serviceInfo.AppNum = appNum;

                    // Updating icons
                    if (icons != null && icons.Count != 0)
                    {
                        foreach (var icon in icons.Icons)
                        {
                            // Each icon is sent with its type, name and number, such as the pull
                            // print type icons numbered 1 to 11.
                            await Device.ExtSetIconAsync(serviceInfo.Version, versions.Item1, appNum, serviceInfo.AppId, icon.Icon, icon.Type, icon.Name, icon.Number, ct);
                        }
                    }

                    // False when an app of this name existed before and was replaced.
                    return !alreadyPresent;

                },
                logout: alreadyLoggedIn => alreadyLoggedIn ? Task.CompletedTask /* if this request is already handled at a higher level */ : Device.ExtLogoutAsync(versions.Item2, KmFunctionVersion.Empty, ct),
                versions.Item2,
                KmFunctionVersion.Empty,
                ct,
                lockDevice: true
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes all the instances of an OpenApi application that use the Authentication function (both Authentication and AuthenticationWeb for now)
        /// </summary>
        public async Task RemoveAuthenticationApplicationsAsync(KmFunctionVersion authVersion, CancellationToken ct)
        {

            //Get the API version of the device & SDK
            var versions = await Device.GetOpenAPIVersionAsync(ct);

            // Configure the relay server mode on the device (generally needed after device reboot)
            var relayModeEnabled = await Device.IsRelayServerModeEnabledAsync(versions.Item2, ct);
            if (relayModeEnabled)
            {
                // Relay mode is turned off with the caller's authVersion, not with the version of
                // the apps found below.
                await Device.ConfigureRelayServerModeAsync(authVersion, enabled: false, ct);
            }

            var apps = await Device.ExtGetApplicationListAsync(versions.Item2, ct);
            if (apps != null)
            {
                foreach (var app in apps)
                {
                    if (app.Version.Type == KmApplicationType.Authentication || app.Version.Type == KmApplicationType.BrowserAuthentication)
                    {
                        if (Sioux.IsInfo) Sioux.Info($"Deleting existing OpenAPI Authentication application {app.Name} (#{app.AppNum}) on '{m_queueId}'");
                        // Deletion goes through DeleteApplicationAsync, which finds the app by
                        // name again, so each app gets its own logged-in session.
                        await DeleteApplicationAsync(app.Name, ct);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Disposes the current Device through its IDisposable interface; a null Device (the setter
        /// allows replacing it) is skipped.
        /// </summary>
        public void Dispose()
        {
            if (Device != null)
            {
                ((IDisposable) Device).Dispose();
            }
        }
    }
}
