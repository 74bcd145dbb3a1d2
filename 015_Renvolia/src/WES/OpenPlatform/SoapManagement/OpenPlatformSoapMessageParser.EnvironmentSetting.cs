/*
 * Builds an ApplicationEnvironmentSetting from the result message of a SOAP request. The home
 * page, history, proxy PAC and boot-up URL values are copied across, the trusted server items are
 * gathered into a new list, and each URL entry becomes an ApplicationNameAddress. Returns null
 * when the request has no result message.
 */
using System.Collections.Generic;
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform.SoapManagement
{
    public partial class OpenPlatformSoapMessageParser
    {
        /// <summary>
        /// Extrait la configuration des applications de watchdoc
        /// </summary>
        /// <param name="getApplicationEnvironmentSettingRequest"></param>
        /// <returns></returns>
        public ApplicationEnvironmentSetting GetApplicationEnvironmentSetting(SoapRequest getApplicationEnvironmentSettingRequest)
        {
            ApplicationEnvironmentSetting applicationEnvironmentSetting = new ApplicationEnvironmentSetting();
            // The list is created before the null check so the loop below can append to it.
            applicationEnvironmentSetting.URLList = new List<ApplicationNameAddress>();
            var resultMessage = getApplicationEnvironmentSettingRequest.ResultMessage;
            // With no result message there is nothing to read, so the caller gets null rather than
            // an empty setting.
            if (resultMessage == null)
                return null;
            applicationEnvironmentSetting.HomePage = resultMessage.Method.ApplicationEnvironmentSetting.HomePage;
            applicationEnvironmentSetting.EnableEWBHistory =
                resultMessage.Method.ApplicationEnvironmentSetting.EnableEWBHistory;
            applicationEnvironmentSetting.ProxyPacEnable =
                resultMessage.Method.ApplicationEnvironmentSetting.ProxyPac.Enable;
            applicationEnvironmentSetting.BootupURL =
                resultMessage.Method.ApplicationEnvironmentSetting.MDS.BootUpURL;

            List<string> trustedServerList = new List<string>();
            // Each trusted server item is added in response order to a fresh list, which then
            // replaces the setting's list.
            foreach (var servers in resultMessage.Method.ApplicationEnvironmentSetting.TrustedServerList.Item)
                trustedServerList.Add(servers);
            applicationEnvironmentSetting.TrustedServerList = trustedServerList;

            foreach (var application in resultMessage.Method.ApplicationEnvironmentSetting.URLList.URL)
            {
                ApplicationNameAddress app = new ApplicationNameAddress()
                {
                    Id = application.ID,
                    Name = application.Name,
                    Address = application.Address,
                    HardKey = Parse(application.HardKey, HardKeys.None)
                };

                // Applications keep the order in which the response lists them.
                applicationEnvironmentSetting.URLList.Add(app);


            }

            return applicationEnvironmentSetting;
        }
    }
}
