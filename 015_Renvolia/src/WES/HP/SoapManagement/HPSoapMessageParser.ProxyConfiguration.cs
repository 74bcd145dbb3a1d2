/*
 * Turns the GetConfiguration SOAP response held on a request into an
 * HPSoapMessageBuilder.ProxyConfiguration. It reads the result from the request's result message,
 * parses the authorization agent's binding text with HPSoapMessageBuilder.TryParse, and converts
 * the localized texts and the URI with BuildLocalizedPropertyFromSoap and ToUri from the same
 * partial class. All other values are copied across field by field.
 */
using System;
using Renvolia.Web.Soap;

namespace Renvolia.WES.HP.SoapManagement
{
    public static partial class HPSoapMessageParser
    {

        /// <summary>
        /// Returns a new ProxyConfiguration object each call and does not change the request.
        /// </summary>
        public static HPSoapMessageBuilder.ProxyConfiguration GetProxyConfiguration(SoapRequest getConfigurationRequest)
        {
            // Reads the response already stored on the request, so ResultMessage and each level
            // under it must be filled in before this is called.
            var proxyConfiguration = getConfigurationRequest.ResultMessage.Body.GetConfigurationResponse.GetConfigurationResult;
            // The authorization agent is the one nested web resource; it supplies the URI, the
            // binding text and both timeouts.
            var rawWebResource = proxyConfiguration.authorizationAgent;
            string webResource = rawWebResource.binding;

            HPSoapMessageBuilder.WebApplicationBinding selectedBinding;
            // Binding gets whatever value TryParse writes to selectedBinding, and the bool that
            // TryParse returns is not used.
            HPSoapMessageBuilder.TryParse(webResource, out selectedBinding);

            // Only the localized name, the localized description and the URI are converted; the
            // timeouts, retry settings and flags keep the values from the response.
            var outputProxyConfiguration = new HPSoapMessageBuilder.ProxyConfiguration
                                           {
                                               Id = proxyConfiguration.id,
                                               Name = proxyConfiguration.name,
                                               NameLocalized = BuildLocalizedPropertyFromSoap(proxyConfiguration.localizedName),
                                               Description =
                                                                         BuildLocalizedPropertyFromSoap(proxyConfiguration.localizedDescription),
                                               AuthorizationAgent = new HPSoapMessageBuilder.WebResourceWithTimeout
                                                                    {
                                                                        Uri =
                                                                            ToUri(rawWebResource.uri),
                                                                        Binding = selectedBinding,
                                                                        ConnectionTimeout =
                                                                            rawWebResource.connectionTimeout,
                                                                        ResponseTimeout = rawWebResource.responseTimeout
                                                                    },
                                               AddNewPermissionToGuestPermissionSet =
                                                                         proxyConfiguration.addNewPermissionToGuestPermissionSet,
                                               DefaultSignInMethod = proxyConfiguration.defaultSignInMethod,
                                               EnableSignInChoice = proxyConfiguration.enableSignInChoice,
                                               EnableChangeNotification = proxyConfiguration.enableChangeNotification,
                                               ChangeNotificationMaxRetries =
                                                                         proxyConfiguration.changeNotificationMaxRetries,
                                               ChangeNotificationRetryInterval =
                                                                         proxyConfiguration.changeNotificationRetryInterval,
                                               ServerContextId = proxyConfiguration.serverContextId
                                           };

            return outputProxyConfiguration;
        }

    }
}
