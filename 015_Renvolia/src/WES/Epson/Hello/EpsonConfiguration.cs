/*
 * Configures an Epson device so that it works with the queue behind a session, and reverses that
 * configuration. The install flow reads the OpenPlatform version and the serial number, then
 * downloads the device configuration as JSON. It edits the product key, access control, the
 * dedicated user slot and the server URLs in memory, then writes the whole configuration back in a
 * single SetConfig call. Every step yields an EpsonConfigurationReport. The report list is
 * rewritten into the queue's XML config node whenever a flow stops, together with the action name
 * and time, and Config.SaveLater then persists it.
 */
using Renvolia.Configuration;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Serialization.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Globalization.Wml;
using Renvolia.Web.Views;

namespace Renvolia.WES.Epson.Hello
{
    public sealed class EpsonConfiguration
    {
		/// <summary>
		/// Cache for UserName, filled on first read and then reused for the life of the process.
		/// </summary>
		private static string s_userName;
		public static string UserName 
		{
			get
			{
				// The name is the localized "wes/common/myprints" message in the default culture,
				// with spaces and '|' removed, so it is the same string each time AddUser and
				// RemoveUser compare against it.
				if (s_userName == null)
				{
					var pack = WmlMessages.CurrentApplication.GetLanguagePack(WmlMessages.DefaultCultureCode, false);
					var helper = new WmlHelper(WmlMessages.DefaultCultureCode, pack);
					s_userName = helper.GetMessageRaw("wes/common/myprints").Replace(" ", "").Replace("|", "");
				}
				return s_userName;
			}
		}
		/// <summary>
		/// Password written into the user slot that AddUser claims for UserName.
		/// </summary>
		public const string UserPwd = "<device-user-password>";
        /// <summary>
        /// XPath roots inside the queue's config node; the resolution and the configurator's
        /// last-action and module reports are stored under them.
        /// </summary>
        private const string WES_XPATH = "netpod/wes";
        private const string CONFIGURATEUR_XPATH = "netpod/wes/configurateur";

        /// <summary>
        /// Install epson application
        /// </summary>
        /// <param name="sessionHandler">Session of the device to configure</param>
        /// <param name="ct">Cancellation information</param>
        /// <returns>True if every configuration step succeeded</returns>
        public async Task<bool> InstallApplicationAsync(EpsonSessionHandler sessionHandler, CancellationToken ct)
        {
            // The action name and time are recorded before any device call, so they are saved even
            // when a step below ends the flow early.
            RegisterLastAction(sessionHandler, "install");

            var device = sessionHandler.Device;
            // Each step adds a report here; every failure branch saves the list collected so far
            // before returning false.
            var reports = new List<EpsonConfigurationReport>();
            // get openplatform version
            var configurationReport = new EpsonConfigurationReport("Openplatform version");
            var openPlatformVersion = await device.GetOpenPlatformVersion(ct);
            if (openPlatformVersion == null)
            {
                configurationReport.RegisterFailure("This device does not support OpenPlatform. You may need to upgrade the firmware.");
                reports.Add(configurationReport);
                RegisterConfigurationReports(sessionHandler, reports);
                return false;
            }
            configurationReport.RegisterSuccess(openPlatformVersion.ToString());
            reports.Add(configurationReport);

            // get device serial number
            configurationReport = new EpsonConfigurationReport("Device serial number");
            var serial = await device.GetSerialNumber(ct);
            if (string.IsNullOrEmpty(serial))
            {
                configurationReport.RegisterFailure("Cannot get serial number from the device. Check SNMP settings.");
                reports.Add(configurationReport);
                RegisterConfigurationReports(sessionHandler, reports);
                return false; // cannot get serial number
            }
            configurationReport.RegisterSuccess(serial);
            reports.Add(configurationReport);

            // The queue's box id becomes the device serial, so it is set only after a non-empty
            // serial has been read.
            sessionHandler.Queue.NetPodBoxId = serial;

            var config = await device.GetConfig(ct, true);

            configurationReport = new EpsonConfigurationReport("Get device configuration");
            if (config == null)
            {
                configurationReport.RegisterFailure("Error get config : check the device password");
                reports.Add(configurationReport);
                RegisterConfigurationReports(sessionHandler, reports);
                return false;
            }
            configurationReport.RegisterSuccess();
            reports.Add(configurationReport);

            // A key already present on the device is kept as is; only when the device has none is
            // a key looked up and written into OpenPlatformSettings.ProductKey.Key of the
            // downloaded configuration.
            configurationReport = new EpsonConfigurationReport("OpenPlatform key");
            // retrieve product key from the device (preinstall)
            string productKey = await device.GetOpenPlatformKey(ct);
            // activate with known key
            if (string.IsNullOrEmpty(productKey))
            {
                productKey = await GetProductKey(sessionHandler, serial);
                if (string.IsNullOrEmpty(productKey))
                {
                    configurationReport.RegisterFailure("OpenPlatform activation error : cannot found valid product key for this device.");
                    reports.Add(configurationReport);
                    RegisterConfigurationReports(sessionHandler, reports);
                    return false;
                }
                // set
                var productKeySection = config.Get<JsonObject>("OpenPlatformSettings")?.Get<JsonObject>("ProductKey");
                if (productKeySection == null)
                {
                    configurationReport.RegisterFailure("OpenPlatform activation error : cannot find product key section in the device configuration.");
                    reports.Add(configurationReport);
                    RegisterConfigurationReports(sessionHandler, reports);
                    return false;
                }
                productKeySection.Set("Key", productKey);
                configurationReport.RegisterSuccess("Found key " + productKey + " for this device");
            }

            configurationReport = new EpsonConfigurationReport("Access control");
            // The null-conditional call skips this setting when the AccessControlSettings section
            // is absent, and the step is still reported as a success.
            config.Get<JsonObject>("AccessControlSettings")?.Set("AccessControlBasic", (int)EnhancedSecurityKeyOffvalue.AccessControlBasicByPassWord);
            configurationReport.RegisterSuccess();
            reports.Add(configurationReport);

            reports.Add(AddUser(config));

            // The token is computed and stored on the device object before SetOpenPlatform, which
            // copies it into the server settings that go to the device.
            device.AccessToken = await device.ComputeAccessToken(ct, null);
            reports.Add(SetOpenPlatform(config, sessionHandler, device.AccessToken));

            configurationReport = new EpsonConfigurationReport("Set config");
            // Every change made above exists only in the in-memory config until this call sends it
            // to the device.
            var setConfig = await device.SetConfig(config, ct, false);
            if (setConfig)
                configurationReport.RegisterSuccess();
            else
                configurationReport.RegisterFailure("please check logs and settings and try again.");
            reports.Add(configurationReport);
            RegisterConfigurationReports(sessionHandler, reports);

            // The screen resolution is read after the config has been written, and after the
            // reports have been saved, so its outcome never appears in the report list.
            var resolution = await device.GetScreenResolution(ct);
            sessionHandler.ScreenResolution = resolution;
            sessionHandler.Queue.ConfigNode.SetString(WES_XPATH + "/resolution", resolution);
            // A report counts as failed unless RegisterSuccess was called on it, because Success
            // starts false.
            return (reports.All(cr => cr.Success == true));
        }

        /// <summary>
        /// Mirrors the install flow: it clears access control, the user slot and the server
        /// settings in the downloaded config, empties the device's access token and writes the
        /// config back.
        /// </summary>
        public async Task<bool> UninstallApplicationAsync(EpsonSessionHandler sessionHandler, CancellationToken ct)
        {
            RegisterLastAction(sessionHandler, "uninstall");

            var reports = new List<EpsonConfigurationReport>();
            var device = sessionHandler.Device;

            var config = await device.GetConfig(ct, true);

            var configurationReport = new EpsonConfigurationReport("Get device configuration");
            if (config == null)
            {
                configurationReport.RegisterFailure("Error get config : check the device password");
                reports.Add(configurationReport);
                RegisterConfigurationReports(sessionHandler, reports);
                return false;
            }
            configurationReport.RegisterSuccess();
            reports.Add(configurationReport);

            configurationReport = new EpsonConfigurationReport("Remove access control");
            config.Get<JsonObject>("AccessControlSettings")?.Set("AccessControlBasic", (int)EnhancedSecurityKeyOffvalue.AccessControlBasicByNone);
            configurationReport.RegisterSuccess();
            reports.Add(configurationReport);

            reports.Add(RemoveUser(config));
            reports.Add(RemoveOpenPlatform(config));

            // The token is cleared only on the device object; it is not sent to the device.
            device.AccessToken = string.Empty;

            configurationReport = new EpsonConfigurationReport("Set config");
            var setConfig = await device.SetConfig(config, ct, false);
            if (setConfig)
                configurationReport.RegisterSuccess();
            else
                configurationReport.RegisterFailure("please check logs and settings and try again.");
            reports.Add(configurationReport);
            RegisterConfigurationReports(sessionHandler, reports);

            return (reports.All(cr => cr.Success == true));
        }

        /// <summary>
        /// One step's outcome. Success starts false, and ErrorMessage holds the failure text or, on
        /// success, optional detail text.
        /// </summary>
        public class EpsonConfigurationReport
        {
            public EpsonConfigurationReport(string moduleName)
            {
                Module = moduleName;
                Success = false;
                ErrorMessage = string.Empty;
                ConfigurationDetails = new StringBuilder(256);
            }

            public string Module { get; private set; }
            public bool Success { get; private set; }
            public string ErrorMessage { get; private set; }
            public StringBuilder ConfigurationDetails { get; private set; }

            public void RegisterSuccess(string info = null)
            {
                Success = true;
                // A success message goes into ErrorMessage, so RegisterConfigurationReports writes
                // it as the module's text just as it writes failure messages.
                ErrorMessage = info ?? String.Empty;
            }

            public void RegisterFailure(string errorMessage)
            {
                Success = false;
                ErrorMessage = errorMessage ?? string.Empty;
            }
        }

		/// <summary>
		/// Claims a single slot in AccessControlUserSetting for UserName with full function rights.
		/// The first slot that is either empty or already named UserName is the one changed, and
		/// nothing happens if no slot matches. The step reports success even when no slot was
		/// changed.
		/// </summary>
		public EpsonConfigurationReport AddUser(JsonObject config)
        {
            var report = new EpsonConfigurationReport("AddUser");
            var users = config.Get<JsonObject>("AccessControlSettings")?.Get<JsonArray>("AccessControlUserSetting");
            if (users == null)
            {
                report.RegisterFailure("User Settings not found.");
                return report;
            }
            foreach (var user in users)
            {
                if (string.IsNullOrEmpty(user["UserName"].ToString()))
                {
                    // An empty slot gets the name, the password and the function flags together,
                    // and the loop then stops.
                    user["UserName"] = (JsonValue)UserName;
                    user["Password"] = (JsonValue)UserPwd;
                    user["FuncControlFlag"] = (JsonValue)new string[] {
                        EpsonHelloHelper.AvailableFunctions.copy.ToString(),
                        EpsonHelloHelper.AvailableFunctions.fax.ToString(),
                        EpsonHelloHelper.AvailableFunctions.scan.ToString(),
                        EpsonHelloHelper.AvailableFunctions.mem_print.ToString(),
                        EpsonHelloHelper.AvailableFunctions.com_print.ToString(),
                        EpsonHelloHelper.AvailableFunctions.color_print.ToString(),
                        "pc_print"
                    };
                    break;
                }

                // When UserName already has a slot, only its password and rights are refreshed.
                if (string.Equals(user["UserName"].ToString(), UserName, StringComparison.Ordinal))
                {
                    user["Password"] = (JsonValue)UserPwd;
                    user["FuncControlFlag"] = (JsonValue)new string[]
                    {
                        EpsonHelloHelper.AvailableFunctions.copy.ToString(),
                        EpsonHelloHelper.AvailableFunctions.fax.ToString(),
                        EpsonHelloHelper.AvailableFunctions.scan.ToString(),
                        EpsonHelloHelper.AvailableFunctions.mem_print.ToString(),
                        EpsonHelloHelper.AvailableFunctions.com_print.ToString(),
                        EpsonHelloHelper.AvailableFunctions.color_print.ToString(),
                        "pc_print"
                    };
                    break;
                }
            }
            report.RegisterSuccess();
            return report;
        }

        /// <summary>
        /// Points only the first entry of ServerSettings at this queue. With UI v3 the web
        /// controller is EpsonWeb30 and the start page after login is Home; otherwise it is
        /// EpsonWeb10 and Jobs. The queue id is passed as the Id parameter in each URL.
        /// </summary>
        public EpsonConfigurationReport SetOpenPlatform(JsonObject config, EpsonSessionHandler sessionHandler, string accessTag)
        {

            var report = new EpsonConfigurationReport("Openplaftorm settings");
            var serverSettings = config.Get<JsonObject>("OpenPlatformSettings")?.Get<JsonObject>("ServerConnection")?.Get<JsonArray>("ServerSettings");
            var serverSetting = serverSettings?[0];
            if (serverSetting == null)
            {
                report.RegisterFailure("Cannot find server settings from the device.");
                return report;
            }
           
            var wesInstance = sessionHandler.WesInstance ;
            var isUiV3 = wesInstance.IsUiV3;

            var urlParams = new
            {
                Id = sessionHandler.QueueId
            };

            serverSetting["InitialWebPageURL"] = (JsonValue)sessionHandler.GenerateFullUrl4Web(isUiV3 ? "EpsonWeb30" : "EpsonWeb10", "Login", urlParams);
            serverSetting["RepresentativeWebPageURL"] = (JsonValue)sessionHandler.GenerateFullUrl4Web(isUiV3 ? "EpsonWeb30" : "EpsonWeb10", isUiV3 ? "Home" : "Jobs", urlParams);
            serverSetting["AccessToken"] = (JsonValue)accessTag;
            // The event endpoint URL is built with GenerateFullUrl4Svc, not GenerateFullUrl4Web,
            // and uses the EpsonRest10 controller whatever the UI version.
            serverSetting["NotificationURL"] = (JsonValue)sessionHandler.GenerateFullUrl4Svc("EpsonRest10", "Event", urlParams);
            serverSetting["NotificationTimeout"] = (JsonValue)60;

            // The URL in the report is the default application path, not one of the URLs written
            // above.
            report.RegisterSuccess("Server base URL : " + sessionHandler.GenerateFullUrl4Web(EpsonHelloHelper.DefaultApplicationPath));
            return report;
        }

        public EpsonConfigurationReport RemoveUser(JsonObject config)
        {
            var report = new EpsonConfigurationReport("Remove user");
            var users = config.Get<JsonObject>("AccessControlSettings")?.Get<JsonArray>("AccessControlUserSetting");
            if (users == null)
            {
                report.RegisterFailure("User Settings not found.");
                return report;
            }
            // Each slot whose name equals UserName exactly is emptied, so duplicate entries are
            // all cleared.
            foreach (var user in users.Where(user => user["UserName"].ToString() == UserName))
            {
                user["UserName"] = (JsonValue)string.Empty;
                user["Password"] = (JsonValue)string.Empty;
                user["FuncControlFlag"] = (JsonValue)new string[0];
            }
            report.RegisterSuccess();
            return report;
        }

        /// <summary>
        /// Blanks the fields SetOpenPlatform wrote in the first ServerSettings entry, including
        /// NotificationTimeout, which is set to an empty string instead of a number.
        /// </summary>
        public EpsonConfigurationReport RemoveOpenPlatform(JsonObject config)
        {
            var report = new EpsonConfigurationReport("Remove Openplatform settings");
            var serverSettings = config.Get<JsonObject>("OpenPlatformSettings")?.Get<JsonObject>("ServerConnection")?.Get<JsonArray>("ServerSettings");
            var serverSetting = serverSettings?[0];
            if (serverSetting == null)
            {
                // This failure has an empty message, so its module element has no text.
                report.RegisterFailure(string.Empty);
                return report;
            }
            serverSetting["InitialWebPageURL"] = (JsonValue)string.Empty;
            serverSetting["RepresentativeWebPageURL"] = (JsonValue)string.Empty;
            serverSetting["AccessToken"] = (JsonValue)string.Empty;
            serverSetting["NotificationURL"] = (JsonValue)string.Empty;
            serverSetting["NotificationTimeout"] = (JsonValue)string.Empty;
            report.RegisterSuccess();
            return report;
        }

        /// <summary>
        /// Looks for a key first in the queue config at netpod/epson/productkey. If that is empty,
        /// it reads the CSV file named by device/productKeyFile in the WES config, or
        /// %data%/productkey_list.csv by default. It returns null when the file is missing or no
        /// line matches.
        /// </summary>
        private async Task<string> GetProductKey(EpsonSessionHandler session, string serial)
        {
            var config = session.Queue.ConfigNode;
            var productKeyFromConfig = config.GetString("netpod/epson/productkey", "");
            if (!string.IsNullOrEmpty(productKeyFromConfig))
                return productKeyFromConfig.Trim();
            var wesConfig = session.WesInstance.ConfigNode;
            var filename = wesConfig.GetString("device/productKeyFile", PathEnv.MapPath("%data%/productkey_list.csv"));
            if (File.Exists(filename))
            {
                using (var sr = new StreamReader(filename))
                {
                    string buff;
                    while ((buff = await sr.ReadLineAsync()) != null)
                    {
                        // The first line containing the serial anywhere, as a substring, is taken.
                        // For a line "X123","AB-CD" with serial X123, the split gives two fields,
                        // and the second one, with quotes and spaces trimmed, returns AB-CD.
                        if (buff.Contains(serial))
                        {
                            var keys = buff.Split(',');
                            return keys[1]?.Trim(new[] { '"', ' ' });
                        }
                    }
                }
            }
            return null;
        }

        private void RegisterLastAction(EpsonSessionHandler session, string lastActionName)
        {
            var config = session.Queue.ConfigNode;
            config.SetString(CONFIGURATEUR_XPATH + "/last-action", lastActionName);
            config.SetDate(CONFIGURATEUR_XPATH + "/last-action-date", DateTime.Now);
            // SaveLater is used here, as in RegisterConfigurationReports, to persist the config
            // node after it has changed.
            Config.SaveLater();
        }

        private void RegisterConfigurationReports(EpsonSessionHandler session, List<EpsonConfigurationReport> configurationReports)
        {
            var config = session.Queue.ConfigNode;
            // The modules node under the configurator path is created if it is missing. All its
            // children are then removed, so it holds only the reports from the latest flow.
            var modulesNode = config.GetOrCreateNode(CONFIGURATEUR_XPATH, "modules");

            modulesNode.RemoveAll();

            foreach (var cr in configurationReports)
            {
                // A module element is skipped when the node has no owning document to create it
                // from.
                var moduleNode = modulesNode.OwnerDocument?.CreateElement("module");
                if (moduleNode == null) continue;
                moduleNode.SetAttribute("id", cr.Module);
                moduleNode.SetAttribute("success", cr.Success ? "true" : "false");
                // The message is XML-encoded before it is set as inner text.
                moduleNode.InnerText = XmlEncoder.Encode(cr.ErrorMessage);
                modulesNode.AppendChild(moduleNode);
            }
            Config.SaveLater();
        }
    }
}
