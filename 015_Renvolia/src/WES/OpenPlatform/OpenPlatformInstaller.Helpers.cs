/*
 * Helpers for the installer: reading an icon ID from device configuration XML, probing whether a
 * device accepts an MDS token login, comparing X.Y firmware versions, loading embedded text
 * resources and fetching the "wes" language pack. The methods share no instance state; only the
 * static log sink is shared. The login probe is the only method that talks to the device, and it
 * reports its outcome as an ActionResult.
 */
using System;
using System.Linq;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using System.IO;
using Renvolia.Serialization.Json;
using Renvolia.Web.Soap;
using Renvolia.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvolia.Security.Cryptography;
using Renvolia.Security.Certificates;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Globalization;
using Renvolia.Threading.Tasks;
using Renvolia.WES.Models;
using System.Threading.Channels;
using System.Reflection;
using Renvolia.Threading;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.OpenPlatform
{
    public partial class OpenPlatformInstaller
    {
        /// <summary>
        /// Shared static log sink; ReadResourceString writes to it only when info logging is
        /// enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WES", "OpenPlatformInstaller");

        /// <summary>
        /// Scans ImageFile entries whose FileName equals appName and returns the ImageID of the
        /// last match, or 0 when none match. A non-numeric ImageID makes Convert.ToInt32 throw.
        /// </summary>
        private int GetIconId(XmlNode methodNode, string appName)
        {
            Contract.NotNull(methodNode, nameof(methodNode));
            Contract.NotNull(appName, nameof(appName));

            // The prefix must be mapped so the XPath steps below can select elements in the device
            // configuration namespace.
            var nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("deviceConfig", "http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceConfiguration");

            int res = 0;
            var imageFileNodes = methodNode.SelectNodes("deviceConfig:FileList/deviceConfig:ImageFile", nsmgr);
            if (imageFileNodes != null)
            {
                foreach (XmlNode node in imageFileNodes)
                {
                    var fileNameNode = node.SelectSingleNode("deviceConfig:FileName", nsmgr);
                    // The match is exact and case-sensitive, and a later match overwrites the
                    // result of an earlier one.
                    if (fileNameNode != null && fileNameNode.InnerText == appName)
                    {
                        var imageIdNode = node.SelectSingleNode("deviceConfig:ImageID", nsmgr);
                        if (imageIdNode != null)
                        {
                            res = Convert.ToInt32(imageIdNode.InnerText);
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Tries the MDS token login up to five times. A client fault whose reason contains "not
        /// implemented" returns at once with the initial Warn result. Otherwise the status is
        /// Success, followed by a logout, or Failure, which carries the last fault reason.
        /// </summary>
        private async Task<ActionResult> AttemptLoginMdsToken(OpenPlatformDevice dev, WesLogger logger, string culture, CancellationToken ct)
        {
            var res = new ActionResult {
                Name = "high tolerence test",
                Status = ActionStatus.Warn,
                MessageKey = "Device does not support high tolerence configuration",

            };
            var pc = new ProfileAclChain("PT_QUEUE_USAGE").GetChain();
            var rights = pc.ComputeUserRights(this.Context, Token.Create(), null, null);
            int attempts = 0;
            SoapRequest req = null;
            // The loop ends after the first call that neither fails nor faults, or after five
            // calls.
            while (attempts < 5 && (req is null || req.HasFailed || req.HasFaulted))
            {
                req = await dev.LoginMdsTokenAsync("testUser", "", null, rights, culture, logger, ct);
                var f = req.ResultFault;
                if (f?.FaultCode == "SOAP-ENV:Client" && f?.ReasonText.Contains("not implemented") == true)
                {
                    return res;
                }
                // The wait grows linearly: 0, 200, 400, 600 and 800 ms after calls one to five. It
                // also follows the successful call, and cancelling ct makes it throw.
                await Task.Delay(TimeSpan.FromMilliseconds(attempts * 200), ct);
                attempts++;
            }
            // The status is decided from the last request only.
            res.Status = req != null && !req.HasFailed && !req.HasFaulted ? ActionStatus.Success : ActionStatus.Failure;
            if (!res.Success)
            {
                res.MessageKey = "Could not check high tolerence availability, device responded with : " + req?.ResultFault?.ReasonText;
                return res;
            }
            // Logout runs only on the success path.
            await dev.LogoutMds(logger, ct);
            res.MessageKey = "Device supports high tolerence configuration";
            return res;
        }

        /// <summary>
        /// Returns the language pack for culture from the "wes" resolver; a null or empty culture
        /// fails the contract check.
        /// </summary>
        public static WmlLanguagePack GetLangPack(string culture)
        {
            Contract.NotNullOrEmpty(culture, nameof(culture));
            WmlResolver wmlResolver = WmlMessages.GetResolver("wes");
            return wmlResolver.GetLanguagePack(culture, false);
        }

        /// <summary>
        /// True when the device's major.minor is at least versionToMatch. A leading "V" is dropped
        /// and parts after the second are ignored. For example, "V2.10" against "2.9" has equal
        /// majors and minors 10 &gt;= 9, so the result is true. Fewer than two parts, or a
        /// non-numeric part that has to be parsed, throws InvalidOperationException.
        /// </summary>
        private bool MatchesVersions(string deviceVersion, string versionToMatch)
        {
            Contract.NotNull(deviceVersion, nameof(deviceVersion));
            Contract.NotNull(versionToMatch, nameof(versionToMatch));

            var fdeviceVersion = deviceVersion.StartsWith("V", StringComparison.Ordinal) ? deviceVersion.Substring(1).Split('.') : deviceVersion.Split('.');
            var fVersion = versionToMatch.StartsWith("V", StringComparison.Ordinal) ? versionToMatch.Substring(1).Split('.') : versionToMatch.Split('.');
            if(fdeviceVersion.Length < 2 || fVersion.Length < 2)
            {
                throw new InvalidOperationException( "wrong version string... expectine X.Y but got " + deviceVersion + " and " + versionToMatch);
            }
            // Textual equality is checked before parsing, so identical non-numeric parts still
            // match, while "02" and "2" fall through to the numeric comparison.
            if(fdeviceVersion[0] == fVersion[0] && fdeviceVersion[1] == fVersion[1])
            {
                return true;
            }
            int x;
            int y;
            if(!int.TryParse(fdeviceVersion[0], out x)||
                !int.TryParse(fVersion[0], out y))
            {
                throw new InvalidOperationException("wrong version string... expectine X.Y but got " + deviceVersion + " and " + versionToMatch);
            }
            if(x > y)
            {
                return true;
            }
            if(y > x)
            {
                return false;
            }
            // The majors are numerically equal here, so the minors decide.
            if (!int.TryParse(fdeviceVersion[1], out x) ||
                !int.TryParse(fVersion[1], out y))
            {
                throw new InvalidOperationException("wrong version string... expectine X.Y but got " + deviceVersion + " and " + versionToMatch);
            }
            return y <= x;
        }

        /// <summary>
        /// Returns the full text of an embedded resource, or null when it is absent or a non-fatal
        /// error occurs; fatal errors are rethrown.
        /// </summary>
        private string ReadResourceString(string resourcePath)
        {
            try
            {
                var assembly = typeof(OpenPlatformInstaller).Assembly;
                using (var input = assembly.GetManifestResourceStream(resourcePath))
                {
                    // GetManifestResourceStream gives null for an unknown resource name, which
                    // leads to the null return below.
                    if (input != null)
                    {
                        using (var reader = new StreamReader(input))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (e.IsFatalError())
                {
                    throw;
                }
                if (Sioux.IsInfo)
                {
                    Sioux.Info("could not read assembly resource " + resourcePath + " : " + e.Message);
                }
            }
            return null;
        }

    }
}
