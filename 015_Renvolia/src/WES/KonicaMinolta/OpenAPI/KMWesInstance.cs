/*
 * Defines the WES instance type for these devices. Its properties read configuration values from
 * m_config under fixed paths, and each falls back to a default when the value is missing. Static
 * helpers build the XML definition of a new instance and load the scan profile and default-value
 * JSON files from the data folder. Session handlers for a job queue are created by
 * KmOpenApiSessionHandler with this instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Scan;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Diagnostics;

// ReSharper disable once CheckNamespace
namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
    public sealed class KMWesInstance : WesInstance
    {
        /// <summary>Create a new WES instance</summary>
        /// <param name="context">Watchdoc Context</param>
        /// <param name="id">Short ID of the instance (session and device are guaranted to know this part)</param>
        public KMWesInstance(WatchdocContext context, string id)
            : base(context, id)
        {
        }
        #region Properties

        /// <summary>
        /// Both file names are resolved under the ScanProfilesData folder of the mapped %data%
        /// path.
        /// </summary>
        public static readonly string DoxDefaultScanProfilesFile = "KmDoxScanProfiles.json";
        public static readonly string DoxDefaultScanValuesFile = "KmDoxDefaultValues.json";

        public bool ShowLogoutScr
        {
            // Defaults to false when the setting is absent.
            get { return m_config.GetBoolean("misc/show-logout-screen", false); }
        }

        public string PinKeyboard
        {
            // Defaults to "PANEL" when the setting is absent.
            get { return m_config.GetString("auth/keyb/codepin-keyb", "PANEL"); }
        }

        public string MsgFieldInfos
        {
            // No default is passed here, unlike the neighbouring settings.
            get { return m_config.GetString("misc/msg/auth-info"); }  
        }

        public string MsgContact
        {
            get { return m_config.GetString("misc/msg/auth-contact"); }
        }

        public bool UseJobLog
        {
            // True when the mode is missing, because it then falls back to "JOBLOG", or when it is
            // exactly "JOBLOG". The comparison is ordinal and case-sensitive, so "joblog" gives
            // false.
            get { return string.Equals(m_config.GetString("accounting/mode", "JOBLOG"), "JOBLOG"); }
        }

        public int JobLogDelay
        {
            // Defaults to 15 when the setting is absent.
            get { return m_config.GetInt("accounting/joblogdelay", 15); }
        }

        #endregion


        #region static methods

        private static readonly SiouxSink Sioux = new SiouxSink("WES", "KMWesInstance");

        /// <summary>
        /// Writes the instance element tree with paired Begin/End calls: instance, then auth
        /// holding keyb and card, then pod, billingcode, quota and device. Every Begin must have
        /// its matching End, in reverse order. The version parameter defaults to 3; any value above
        /// 3 switches both auth blocks to boolean flags. For example, version 4 with isUiV3 false
        /// writes puk_enabled true and loginpin_enabled false.
        /// </summary>
        public static string GetInstanceDefinition(string wesType, string id, string name, bool isUiV3, string keybDomain, string oem, int version = 3)
        {
            var xw = new CrystalXmlBuilder();
            xw.BeginElementWithAttributes("instance", new
                                                          {
                                                              id,
                                                              wes = wesType,
                                                              magic = true,
                                                              version
                                                          });

            xw.WriteField("instance-name", name);
            xw.WriteField("lang-code", "AUTO");
            xw.WriteField("instance-ui-version", isUiV3 ? "V3" : "V2");
            xw.WriteField("from-wizard", true);

            // These two fields are written only for the V3 user interface.
            if (isUiV3)
            {
                xw.WriteField("button-color", "#FF9015");
                xw.WriteField("customimagespath", string.Empty);
            }

            xw.BeginElement("auth");
            xw.BeginElementWithAttribute("keyb", "enabled", "true");
            xw.WriteField("domain", keybDomain);

            // Versions above 3 write the three enabled flags; version 3 and lower write a single
            // mode string.
            if (version > 3)
            {
                xw.WriteField("puk_enabled", true);
                xw.WriteField("loginpin_enabled", isUiV3);
                xw.WriteField("loginpwd_enabled", false);
            }
            else
            {
                // V2/V3 uses 'mode'
                xw.WriteField("mode", "PUK");
            }
            xw.EndElement("keyb");


            xw.BeginElementWithAttribute("card", "enabled", "true");
            xw.WriteField("domain", "CARDS");

            // Here selfreg becomes an element holding flags, instead of the single text value used
            // for version 3 and lower.
            if (version > 3)
            {
                xw.BeginElement("selfreg");
                xw.WriteField("puk_enabled", true);
                xw.WriteField("loginpin_enabled", isUiV3);
                xw.WriteField("loginpwd_enabled", false);
                xw.EndElement("selfreg");
            }
            else
            {
                // V2/V3 uses 'selfreg'
                xw.WriteField("selfreg", "PUK");
            }

            xw.EndElement("card");
            xw.EndElement("auth");

            // Each property of the anonymous object becomes a field named after that property.
            xw.WriteElementWithFields("pod", new {mode = "date", mixedjobing = "AUTOJOBS", jobStatusJob = false});
            xw.WriteElementWithAttribute("billingcode", "enabled", false);
            xw.WriteElementWithAttribute("quota", "enabled", false);

            xw.BeginElement("device");
            xw.WriteField("address-type", "server-ip");
            xw.EndElement("device");

            xw.EndElement("instance");
            return xw.ToString();
        }

        /// <summary>
        /// Session creation is delegated to KmOpenApiSessionHandler, which is passed this instance
        /// as its owner.
        /// </summary>
        public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
        {
            return KmOpenApiSessionHandler.CreateFromQueue(queue, this);
        }

        public override Renvolia.Serialization.Json.JsonObject DefaultScanValues
        {
            get
            {
                // The file is read and parsed on every access. Unlike GetRenvoliaScanProfiles, its
                // existence is not checked first.
                var defaultValuesFile = Path.Combine(Renvolia.Tools.PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanValuesFile);
                return Renvolia.Serialization.Json.CrystalJson.ParseObjectFrom(defaultValuesFile);
            }
        }

        /// <summary>
        /// A non-null overridePath is used as given; otherwise the default profiles file under
        /// %data% is used. A missing file raises FileNotFoundException, and the profiles are read
        /// from the "Profiles" member of the JSON object.
        /// </summary>
        public static List<ScanProfile> GetRenvoliaScanProfiles(string overridePath)
        {
            var defaultProfilesFile = overridePath ?? Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanProfilesFile);

            if (!File.Exists(defaultProfilesFile))
            {
                throw new FileNotFoundException("The file " + defaultProfilesFile + " does not exist.");
            }

            var json = CrystalJson.ParseObjectFrom(defaultProfilesFile);
            return json.Get<List<ScanProfile>>("Profiles");
        }

        #endregion
    }
}
