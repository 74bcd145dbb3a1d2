/*
 * Parses an OpenAPI method element received from a device into its name, function version and
 * result status. Any ResultInfo other than 1 marks the message as failed, including a missing one,
 * which is read as -1; the ErrorInfo code and description are then captured. ThrowIfFailed turns
 * known error codes into InvalidOperationException messages. DeviceNode and DeviceId are looked up
 * in the stored node each time they are read.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
  
    /// <summary>Represents a received response from a OpenAPI device</summary>
    [DebuggerDisplay("Method={m_methodName}, Version={m_version}, Failed={m_hasFailed}, Error={m_errorCode}/{m_errorMessage}")]
    public sealed class KmOpenApiMessage
    {

        /// <summary>
        /// The node is kept so that Result, DeviceNode and DeviceId can read from it later.
        /// </summary>
        private readonly XmlNode m_node;

        /// <summary>
        /// XmlNode.Name is the qualified name, so it keeps any prefix, for example "m:AppReqX".
        /// </summary>
        private readonly string m_methodName;
        private readonly KmFunctionVersion m_version;

        private readonly bool m_hasFailed;
        private readonly int m_errorCode;
        private readonly string m_errorMessage;

        public KmOpenApiMessage(XmlNode node)
        {
            Contract.NotNull(node, nameof(node));

            m_node = node;
            m_methodName = node.Name;
            m_version = new KmFunctionVersion(node["FunctionVersion"]);
         
            XmlNode result = node["Result"];
            int status = result.GetTagInt("ResultInfo", -1);
            // A ResultInfo of 2 or a missing ResultInfo (-1) both count as failure; only 1 counts
            // as success.
            if (status != 1)
            {
                m_hasFailed = true;
                // When ErrorInfo is absent, the code is -1 and the description is an empty string.
                m_errorCode = result.GetTagInt("ErrorInfo/Code", -1);
                m_errorMessage = result.GetTag("ErrorInfo/Description", string.Empty);
            }
        }

        public string MethodName
        {
            [DebuggerNonUserCode]
            get { return m_methodName; }
        }

        public KmFunctionVersion Version
        {
            [DebuggerNonUserCode]
            get { return m_version; }
        }

        public bool HasFailed
        {
            [DebuggerNonUserCode]
            get { return m_hasFailed; }
        }

        /// <summary>Error code (if HasFailed is true)</summary>
        public int ErrorCode
        {
            [DebuggerNonUserCode]
            get { return m_errorCode; }
        }

        /// <summary>Error description (if HasFailed is true)</summary>
        public string ErrorMessage
        {
            [DebuggerNonUserCode]
            get { return m_errorMessage; }
        }

        /// <summary>Original XmlNode of the OpenAPI response</summary>
        public XmlNode Result
        {
            [DebuggerNonUserCode]
            get { return m_node; }
        }

        /// <summary>
        /// Returns null when ApplicationRegistration/Node is missing; the request handler rejects
        /// such messages.
        /// </summary>
        [CanBeNull]
        public string DeviceNode
        {
            [DebuggerNonUserCode]
            get { return m_node.GetTag("ApplicationRegistration/Node", null); }
        }

        [CanBeNull]
        public string DeviceId
        {
            [DebuggerNonUserCode]
            get { return m_node.GetTag("DeviceInformation/DeviceID", null); }
        }

        /// <summary>
        /// The constructor never fills this property; it is set only from outside.
        /// </summary>
        public string Attachment
        {
            [DebuggerNonUserCode]
            get;
            set;
        }

        /// <summary>Throw an exception if the request has failed</summary>
        public void ThrowIfFailed()
        {
            // Does nothing when the message did not fail.
            if (m_hasFailed)
            {
                switch (m_errorCode)
                {
                    case 1: throw new InvalidOperationException("The remote OpenAPI device has failed with a MissingParameter (1) error: " + m_errorMessage);
                    case 3: throw new InvalidOperationException("The remote OpenAPI device has failed with an InvalidArgument (3) error: " + m_errorMessage);
                    case 8: throw new InvalidOperationException("The remote OpenAPI device has failed with a OpenApiAuth (8) error: " + m_errorMessage);
                    // For code 9, an exact "DuringAdminMode" match is tested first, then an
                    // ordinal search for "DeviceLock" anywhere in the text, and otherwise the raw
                    // description is used.
                    case 9:
                        if (m_errorMessage == "DuringAdminMode") throw new InvalidOperationException("The remote OpenAPI device has failed with a DeviceLock (9) error: Could not lock the console panel, because an Administrator is currently connected. Please retry in a few seconds.");
                        if (m_errorMessage != null && m_errorMessage.IndexOf("DeviceLock", StringComparison.Ordinal) >= 0) throw new InvalidOperationException("The remote OpenAPI device has failed with a DeviceLock (9) error: Could not lock the console panel. Either a user is currently using the device, or it is in deep sleep mode.");
                        throw new InvalidOperationException("The remote OpenAPI device has failed with a DeviceLock (9) error: " + m_errorMessage);
                    case 10: throw new InvalidOperationException("The remote OpenAPI device has failed with an IllegalAuthKey (10) error: " + m_errorMessage);
                    case 14: throw new InvalidOperationException("The remote OpenAPI device has failed with an IllegalAuth (14) error: " + m_errorMessage);
                    case 16: throw new InvalidOperationException("The remote OpenAPI device has failed with a NotConnected (16) error: " + m_errorMessage);
                    case 18: throw new InvalidOperationException("The remote OpenAPI device has failed with a NotDeleted (18) error: " + m_errorMessage);
                    case 21:
                        // Only this exact description gets the extended text; any other code-21
                        // description is passed through as is.
                        if (m_errorMessage == "There is no Memory") throw new InvalidOperationException("The remote OpenAPI device has failed with a ErrorInvalidState (21) error: Hard drive or extended memory is missing (" + m_errorMessage + ")");
                        throw new InvalidOperationException("The remote OpenAPI device has failed with a ErrorInvalidState (21) error: " + m_errorMessage);
                    case 22: throw new InvalidOperationException("The remote OpenAPI device has failed with a SystemFailed (22) error: " + m_errorMessage);
                    // This branch also covers -1, which is the code used when the device sent no
                    // ErrorInfo code.
                    default: throw new InvalidOperationException("The remote OpenAPI device has failed with error code " + m_errorCode + ": " + m_errorMessage); 
                }
            }
        }

    }
}
