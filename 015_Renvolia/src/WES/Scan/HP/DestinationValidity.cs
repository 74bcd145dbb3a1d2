/*
 * Reads the validation codes a response node gives for each destination setting and prints them as
 * text. ParseFrom checks the node, builds an instance and fills all nine properties from
 * "scan:destination_<setting>_validity" tags, looked up with the OXPd namespace set and
 * ValidationCode.Ignored as the default. DumpTo appends the stored codes to a StringBuilder, one
 * line each, in declaration order. The settings match the callback ones, plus a retry count and a
 * retry interval.
 */
using System.Text;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.HP.SoapManagement;

namespace Renvolia.WES.Scan.HP
{
	/// <summary>
	/// Properties are public get/set codes that start at default(ValidationCode) until ParseFrom or
	/// a caller assigns them.
	/// </summary>
	public class DestinationValidity
    {
        /// <summary>
        /// Binding
        /// binding.
        /// </summary>
        public ValidationCode BindingValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Connection Timeout
        /// connection_timeout.
        /// </summary>
        public ValidationCode ConnectionTimeout
        {
            // Unlike its neighbours, this property has no "Validity" suffix. It is still filled
            // from destination_connectionTimeout_validity, and DumpTo labels it
            // "ConnectionTimeout".
            get;
            set;
        }
        /// <summary>
        /// Max Consecutive Retries
        /// max_consecutive_retries.
        /// </summary>
        public ValidationCode MaxConsecutiveRetriesValidity
        {
            // The retry count code and the retry interval code below it appear only here, not in
            // CallbackValidity.
            get;
            set;
        }
        /// <summary>
        /// Domain
        /// domain.
        /// </summary>
        public ValidationCode NetworkCredentialsDomainValidity
        {
            // The credential codes are read from tags named "networkCredentials_domain",
            // "networkCredentials_password" and "networkCredentials_userName". The Pwd and
            // Username spellings belong only to the properties.
            get;
            set;
        }
        /// <summary>
        /// Password
        /// password.
        /// </summary>
        public ValidationCode NetworkCredentialsPwdValidity
        {
            get;
            set;
        }
        /// <summary>
        /// User Name
        /// userName.
        /// </summary>
        public ValidationCode NetworkCredentialsUsernameValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Response Timeout
        /// response_timeout.
        /// </summary>
        public ValidationCode ResponseTimeoutValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Retry Interval
        /// retry_interval.
        /// </summary>
        public ValidationCode RetryIntervalValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Uri
        /// uri.
        /// </summary>
        public ValidationCode UriValidity
        {
            get;
            set;
        }
        /// <summary>
        /// ParseFrom
        /// </summary>
        /// <param name="node">XMLNode</param>
        /// <returns>DestinationValidity</returns>
        public static DestinationValidity ParseFrom(XmlNode node)
        {
            // Checks the node before the instance is created or any tag is read.
            Contract.NotNull(node, "node");
            DestinationValidity destinationValidity = new DestinationValidity();
            // All nine lookups share the node, the namespace set and the Ignored default. They are
            // independent, so reordering them does not change the result.
            destinationValidity.BindingValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_binding_validity", ValidationCode.Ignored);
            destinationValidity.ConnectionTimeout = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_connectionTimeout_validity", ValidationCode.Ignored);
            destinationValidity.MaxConsecutiveRetriesValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_maxConsecutiveRetries_validity", ValidationCode.Ignored);
            destinationValidity.NetworkCredentialsDomainValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_networkCredentials_domain_validity", ValidationCode.Ignored);
            destinationValidity.NetworkCredentialsPwdValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_networkCredentials_password_validity", ValidationCode.Ignored);
            destinationValidity.NetworkCredentialsUsernameValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_networkCredentials_userName_validity", ValidationCode.Ignored);
            destinationValidity.ResponseTimeoutValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_responseTimeout_validity", ValidationCode.Ignored);
            destinationValidity.RetryIntervalValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_retryInterval_validity", ValidationCode.Ignored);
            destinationValidity.UriValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:destination_uri_validity", ValidationCode.Ignored);
            // Returns a new instance per call. Nothing is cached between calls.
            return destinationValidity;
        }
        /// <summary>
        /// DumpTo
        /// </summary>
        /// <param name="sb">Builder</param>
        public void DumpTo(StringBuilder sb)
        {
            Contract.NotNull(sb, "sb");
            // Appends a "DestinationValidity : " header and nine tab-indented lines after whatever
            // sb already holds. The connection timeout line reads "\tConnectionTimeout : <code>",
            // without the suffix the other labels carry.
            sb
				.AppendLine("DestinationValidity : ")
				.AppendLine(string.Format("\tBindingValidity : {0}", this.BindingValidity))
				.AppendLine(string.Format("\tConnectionTimeout : {0}", this.ConnectionTimeout))
				.AppendLine(string.Format("\tMaxConsecutiveRetriesValidity : {0}", this.MaxConsecutiveRetriesValidity))
				.AppendLine(string.Format("\tNetworkCredentialsDomainValidity : {0}", this.NetworkCredentialsDomainValidity))
				.AppendLine(string.Format("\tNetworkCredentialsPwdValidity : {0}", this.NetworkCredentialsPwdValidity))
				.AppendLine(string.Format("\tNetworkCredentialsUsernameValidity : {0}", this.NetworkCredentialsUsernameValidity))
				.AppendLine(string.Format("\tResponseTimeoutValidity : {0}", this.ResponseTimeoutValidity))
				.AppendLine(string.Format("\tRetryIntervalValidity : {0}", this.RetryIntervalValidity))
				.AppendLine(string.Format("\tUriValidity : {0}", this.UriValidity))
				;
        }
    }
}
