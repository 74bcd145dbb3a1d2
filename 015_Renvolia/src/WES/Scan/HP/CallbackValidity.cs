/*
 * Reads the validation codes a response node gives for each callback setting (binding, timeouts,
 * network credentials and URI) and prints them as text. ParseFrom checks the node, builds an
 * instance and fills all seven properties from "scan:callback_<setting>_validity" tags, looked up
 * with the OXPd namespace set and ValidationCode.Ignored as the default. DumpTo appends the stored
 * codes to a StringBuilder, one line each, in declaration order.
 */
using System.Text;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.HP.SoapManagement;

namespace Renvolia.WES.Scan.HP
{
	/// <summary>
	/// The properties are plain public get/set codes. They start at default(ValidationCode) on a
	/// new instance and can be changed after parsing.
	/// </summary>
	public class CallbackValidity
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
        public ValidationCode ConnectionTimeoutValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Domain
        /// domain.
        /// </summary>
        public ValidationCode NetworkCredentialsDomainValidity
        {
            // The three credential codes come from tags named "networkCredentials_domain",
            // "networkCredentials_password" and "networkCredentials_userName". The Pwd and
            // Username spellings exist only in the property names.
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
        /// <returns>CallbackValidity</returns>
        public static CallbackValidity ParseFrom(XmlNode node)
        {
            // Checks the node before the instance is created or any tag is read.
            Contract.NotNull(node, "node");
            CallbackValidity callbackValidity = new CallbackValidity();
            // Each of the seven lookups uses the same node, namespace set and Ignored default.
            // They are independent, so their order does not affect the result.
            callbackValidity.BindingValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:callback_binding_validity", ValidationCode.Ignored);
            callbackValidity.ConnectionTimeoutValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:callback_connectionTimeout_validity", ValidationCode.Ignored);
            callbackValidity.NetworkCredentialsDomainValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:callback_networkCredentials_domain_validity", ValidationCode.Ignored);
            callbackValidity.NetworkCredentialsPwdValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:callback_networkCredentials_password_validity", ValidationCode.Ignored);
            callbackValidity.NetworkCredentialsUsernameValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:callback_networkCredentials_userName_validity", ValidationCode.Ignored);
            callbackValidity.ResponseTimeoutValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:callback_responseTimeout_validity", ValidationCode.Ignored);
            callbackValidity.UriValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:callback_uri_validity", ValidationCode.Ignored);
            // Returns a new instance on every call. Nothing is kept between calls.
            return callbackValidity;
        }
        /// <summary>
        /// DumpTo
        /// </summary>
        /// <param name="sb">Builder</param>
        public void DumpTo(StringBuilder sb)
        {
            Contract.NotNull(sb, "sb");
            // Appends a "CallbackValidity : " header and seven tab-indented lines with literal
            // labels after whatever sb already holds, for example "\tUriValidity : Ignored".
            sb
				.AppendLine("CallbackValidity : ")
				.AppendLine(string.Format("\tBindingValidity : {0}", this.BindingValidity))
				.AppendLine(string.Format("\tConnectionTimeoutValidity : {0}", this.ConnectionTimeoutValidity))
				.AppendLine(string.Format("\tNetworkCredentialsDomainValidity : {0}", this.NetworkCredentialsDomainValidity))
				.AppendLine(string.Format("\tNetworkCredentialsPwdValidity : {0}", this.NetworkCredentialsPwdValidity))
				.AppendLine(string.Format("\tNetworkCredentialsUsernameValidity : {0}", this.NetworkCredentialsUsernameValidity))
				.AppendLine(string.Format("\tResponseTimeoutValidity : {0}", this.ResponseTimeoutValidity))
				.AppendLine(string.Format("\tUriValidity : {0}", this.UriValidity))
				;
        }
    }
}
