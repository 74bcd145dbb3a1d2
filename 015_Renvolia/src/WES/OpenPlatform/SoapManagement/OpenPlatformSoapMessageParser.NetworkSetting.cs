/*
 * Turns the result of a network-setting SOAP request into a NetworkSetting holding one ODCA
 * service block and a list of directory services. Each NetworkSetting element of the response
 * method is read in turn: its directory-service children become DirectoryService items, while an
 * element with none fills the shared ODCAService fields. A faulted or failed request, or one
 * without a result message, yields null rather than an empty setting.
 */
using System.Collections.Generic;
using Renvolia.WES.OpenPlatform.SoapManagement;
using NodaTime;
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform.SoapManagement
{
    public partial class OpenPlatformSoapMessageParser
    {

        public NetworkSetting GetNetworkSetting(SoapRequest getNetworkSettingRequest)
        {
            // The result is built with a non-null ODCAService and list, so a successful response
            // with no elements still returns both defaults.
            var networkSetting = new NetworkSetting
            {
                ODCAService = new ODCAService(),
                DirectoryServices = new List<DirectoryService>()
            };
            var message = getNetworkSettingRequest.ResultMessage;
            // Null, not an empty setting, signals failure, so callers must check for it.
            if (message == null || getNetworkSettingRequest.HasFaulted || getNetworkSettingRequest.HasFailed)
                return null;

            foreach (var param in message.Method.NetworkSetting)
            {
                // Set once this element holds any directory service; only elements where it stays
                // false are read as the ODCA service.
                bool isDirectoryService = false;
                foreach (var param2 in param.DirectoryService)
                {
                    DirectoryService directoryService = new DirectoryService();
                    directoryService.Enable = param2.Enable;
                    directoryService.Name = param2.Name;
                    directoryService.IPAddress = param2.IPAddress;
                    directoryService.Port = param2.PortNumber;

                    string authenticationType = param2.Authentication;
                    DirectoryServiceAuthenticationType type;
                    // An authentication string that the builder's TryParse rejects falls back to
                    // Auto instead of failing the whole parse.
                    if (OpenPlatformSoapMessageBuilder.TryParse(authenticationType, out type))
                        directoryService.Authentication = type;
                    else directoryService.Authentication = DirectoryServiceAuthenticationType.Auto;

                    directoryService.SearchBase = param2.SearchBase;
                    directoryService.UserName = param2.UserName;
                    directoryService.Password = param2.Password;
                    directoryService.SearchTimeout = param2.SearchTimeout;
                    directoryService.EnableSsl = param2.EnableSSL;
                    directoryService.PortSsl = param2.SSLPortNumber;
                    directoryService.Default = param2.Default;
                    directoryService.Id = param2.ID;
                    networkSetting.DirectoryServices.Add(directoryService);
                    isDirectoryService = true;
                }
                // When several elements have no directory services, each overwrites the same
                // ODCAService, so the last one wins.
                if (!isDirectoryService)
                {
                    networkSetting.ODCAService.Enable = param.Enable;
                    networkSetting.ODCAService.SessionTimeout = param.SessionTimeout;
                    networkSetting.ODCAService.EnableHttpPort = param.EnableHTTPPort;
                    networkSetting.ODCAService.HttpPort = param.HTTPPortNumber;
                    networkSetting.ODCAService.EnableSslPort = param.EnableSSLPort;
                    networkSetting.ODCAService.SslPort = param.SSLPortNumber;
                    networkSetting.ODCAService.SupportVersion = param.SupportVersion;
                }
            }
            return networkSetting;
        }
    }
}
