/*
 * Converts the parsed response of a get-authentication-agent-records SOAP call into a list of
 * AuthenticationAgentRecord objects. Each response entry is mapped field by field. The localized
 * name and description and the agent URI are converted through helpers imported statically from
 * HPSoapMessageBuilder, while timeouts, signout settings and the server context id are copied as
 * they are.
 */
using System;
using System.Collections.Generic;
using System.Web;
 
using Renvolia.Web.Soap;

namespace Renvolia.WES.HP.SoapManagement
{
    using static HPSoapMessageBuilder;

    public static partial class HPSoapMessageParser
    {
        public static List<AuthenticationAgentRecord> GetAuthenticationAgentRecords(SoapRequest getAuthenticationAgentRecordsRequest)
        {
            // The records are read from the request's ResultMessage, not from the request object
            // itself.
            var body = getAuthenticationAgentRecordsRequest.ResultMessage;

            List<AuthenticationAgentRecord> records = new List<AuthenticationAgentRecord>();

            // Entries are appended in response order, so the returned list keeps the server's
            // ordering. A response with no entries gives an empty list.
            foreach (var record in body.Body.GetAuthenticationAgentRecordsResponse.GetAuthenticationAgentRecordsResult.AuthenticationAgentRecord)
            {
                var authenticationAgent = record.authenticationAgent;
                var userPromptTarget = record.userPromptTarget;

                WebApplicationBinding binding;
                // The cast passes TryParse a string. Its success result is not checked, so the
                // record gets whatever binding value TryParse leaves in the out parameter.
                HPSoapMessageBuilder.TryParse((string)authenticationAgent.binding, out binding);

                AuthenticationAgentRecord newRecord = new AuthenticationAgentRecord
                {
                    Id = record.id,
                    Name = record.name,
                    NameLocalized = BuildLocalizedPropertyFromSoap(record.localizedName),
                    Description = BuildLocalizedPropertyFromSoap(record.localizedDescription),
                    AuthenticationAgent = new WebResourceWithTimeout
                    {
                        Uri = ToUri(authenticationAgent.uri),
                        Binding = binding,
                        ConnectionTimeout = authenticationAgent.connectionTimeout,
                        ResponseTimeout = authenticationAgent.responseTimeout
                    },
                    EnablePrePromptCheck = record.enablePrePromptCheck,
                    UserPromptTarget = new BrowserTarget
                    {
                        InitialPostQueryFormatString = userPromptTarget.initialPostQueryFormatString
                    },
                    EnableSignoutNotification = record.enableSignoutNotification,
                    SignoutNotificationMaxRetries = record.signoutNotificationMaxRetries,
                    SignoutNotificationRetryInterval = record.signoutNotificationRetryInterval,
                    ServerContextId = record.serverContextId
                };
                records.Add(newRecord);
            }
            return records;
        }
    }
}
