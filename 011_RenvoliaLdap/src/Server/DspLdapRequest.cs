/*
 * Wraps one LDAP message received on a DspLdapConnection and produces the reply bytes for it.
 * Decoding turns the data into an LdapMessage that counts as valid only for request operations.
 * Static helpers find a message's BER length prefix in the connection's receive buffer and copy
 * the message out. The Process methods build a DspLdapResponse for a bind, a search or an error,
 * hand its bytes to the connection's SendDataHolder and return a RequestState. Two further methods
 * walk the raw ASN.1 tree of a search to pull out a filter attribute and its value.
 */
using Renvolia.Diagnostics;
using Renvolia.Ldap.Common;
using Renvolia.Serialization.Asn1;
using Renvolia.Tools;
using Renvolia.Tools.Serialization.BER;
using Mono.Security;
using System;
using System.Net;
using System.Text;

namespace Renvolia.Ldap.Server
{
	/// <summary>
	/// Base class for an LDAP Request.
	/// </summary>
	public class DspLdapRequest
    {

        #region private static members

        private static readonly SiouxSink Sioux = new SiouxSink("LDAP", "DspLdapRequest");

        #endregion

        #region private members

        private byte[] _data;
        private bool _isValid;
        private DspLdapConnection _connection;

        private LdapMessage _message;
        private DspLdapResponse _response;

        #endregion

        #region constructor | destructor

        /// <summary>
        /// Has no connection and empty data and is not parsed, so IsValid stays false and Message
        /// null.
        /// </summary>
        public DspLdapRequest()
            : this(null, Array.Empty<byte>()) { }

        public DspLdapRequest(DspLdapConnection connection, byte[] data, bool parse = false)
        {
            _connection = connection;
            _data = data;
            _isValid = false;
            // Without parse the request stays invalid until ParseData is called.
            if (parse)
                ParseData();
        }

        #endregion

        #region properties

        public DspLdapConnection Connection
        {
            get { return _connection; }
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public bool IsValid
        {
            get { return _isValid; }
        }

        public LdapMessage Message
        {
            get { return _message; }
        }

        public DspLdapResponse Response
        {
            get { return _response; }
        }

        #endregion

        #region public methods

        public bool ParseData()
        {
            try
            {
                ASN1 asn = new ASN1(_data);
                _message = Asn1Visitor.Read(asn, Asn1Tag.Sequence, LdapMessage.Parse);
                // A message that decodes but carries a non-request operation is kept in Message
                // yet marked invalid.
                _isValid = _message.ProtocolOp is ILdapProtocolRequest;
            }
            catch (Exception ex)
            {
                // Callers check IsValid before using Message, which is not reliably set after a
                // failed decode.
                _isValid = false;
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Error during ParseData of a LdapRequest with data length '" + (_data != null ? _data.Length.ToString() : "<null>") + "'", ex);
                }
            }
            return _isValid;
        }



        #endregion

        #region internal methods

        internal static bool TryGetMessagePrefix(byte[] buffer, int offset, out int messageLength)
        {
            bool result = false;
            messageLength = 0;
            try
            {
                // 0x30 is the BER tag of a constructed SEQUENCE, which every LDAP message starts
                // with.
                if (buffer[offset] != 0x30)
                {
                    return false;
                }

                byte lcontrol = buffer[offset + 1];
                // Short form: the byte is the content length, and 2 is added for the tag and
                // length bytes, so 30 0C gives 14.
                if (lcontrol < 128) // Single message length byte
                {
                    messageLength = lcontrol + 2;
                    return true;
                }

                // Multi byte message length
                int bytesMessageLength = lcontrol - 128;
                // Long form: the low seven bits count the following length bytes, and more than
                // four cannot fit an int. A length byte of exactly 0x80 gives zero length bytes
                // and a result of 2.
                if (bytesMessageLength > sizeof(int))
                {
                    return false;
                }
                for (int i = 0; i < bytesMessageLength; i++)
                {
                    // Big-endian accumulation: for 30 82 01 F4 the loop yields 0x01F4, which is
                    // 500.
                    messageLength = messageLength << 8;
                    messageLength = messageLength | buffer[offset + 2 + i];
                }

                // A fourth length byte with its high bit set makes the value negative; that, or a
                // total past int.MaxValue once the header is added, is refused.
                if (messageLength < 0 || messageLength > int.MaxValue - (2 + bytesMessageLength))
                {
                    messageLength = 0;
                    return false;
                }

                // The result covers the whole message with tag and length bytes, e.g. 500 + 4 =
                // 504 for the example above.
                messageLength += (2 + bytesMessageLength);
                return true;
            }
            catch (Exception ex)
            {
                // Reading past the end of a short buffer lands here; callers only see false.
                messageLength = -1;
                result = false;
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("LdapRequest::TryGetMessagePrefix -> " + ex.Message, ex);
                }
            }
            return result;
        }

        internal static bool TryGetMessage(byte[] buffer, int offset, int length, out byte[] message)
        {

            message = null;
            // Range checks come first, so a message that is not yet fully received fails without
            // an exception or log entry.
            if (buffer == null || offset < 0 || length <= 0 || offset > buffer.Length || length > buffer.Length - offset)
            {
                return false;
            }
            try
            {
                message = new byte[length];
                Buffer.BlockCopy(buffer, offset, message, 0, length);
                return true;
            }
            catch (Exception ex)
            {
                message = null;
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("LdapRequest::TryGetMessage -> " + ex.Message, ex);
                }
            }
            return false;
        }

        internal RequestState ProcessBind()
        {
            try
            {
                _response = new DspLdapResponse(this);
                _response.CreateBindResponse();
                // The response bytes replace any earlier SendDataHolder on the connection; sending
                // them is left to the caller.
                _connection.SendDataHolder = new DataHolder(_response.Data, DataHolder.DataHolderDirection.Send);
                return RequestState.Success;
            }
            catch (Exception ex)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("LdapRequest::ProcessBind -> " + ex.Message, ex);
                }
                // On failure SendDataHolder is untouched and still holds whatever was set before.
                _response = null;
            }
            return RequestState.Failed;
        }

        /// <summary>
        /// Same as ProcessBind, but with a search response. A search that it does not take gives
        /// NotSupported.
        /// </summary>
        internal RequestState ProcessSearch()
        {
            try
            {
                _response = new DspLdapResponse(this);
                _response.CreateSearchResponse();
                _connection.SendDataHolder = new DataHolder(_response.Data, DataHolder.DataHolderDirection.Send);
                return RequestState.Success;
            }
            catch (Exception ex)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("LdapRequest::ProcessSearch -> " + ex.Message, ex);
                }
                _response = null;
                return ex is NotSupportedLdapRequestException ? RequestState.NotSupported : RequestState.Failed;
            }
        }

        /// <summary>
        /// Same as ProcessBind, with the result of the request's operation whose code says why it
        /// failed (RFC 4511): protocolError for a request that could not be read or an extended
        /// operation not taken, unwillingToPerform for another operation not taken, operationsError
        /// for one that failed. None when nothing is to be sent.
        /// </summary>
        internal RequestState ProcessError(RequestState state)
        {
            try
            {
                // Short-circuiting means Message is only read for NotSupported, so an
                // InvalidRequest, whose Message may be null, goes straight to ProtocolError.
                LdapResultCode code = state == RequestState.Failed ? LdapResultCode.OperationsError
                    : state == RequestState.NotSupported && !(_message.ProtocolOp is ExtendedRequest) ? LdapResultCode.UnwillingToPerform
                    : LdapResultCode.ProtocolError;
                _response = new DspLdapResponse(this);
                // False means there is no error reply to send; None tells the caller to send
                // nothing, and SendDataHolder is left alone.
                if (!_response.CreateErrorResponse(code))
                {
                    _response = null;
                    return RequestState.None;
                }
                _connection.SendDataHolder = new DataHolder(_response.Data, DataHolder.DataHolderDirection.Send);
                return RequestState.Success;
            }
            catch (Exception ex)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("LdapRequest::ProcessError -> " + ex.Message, ex);
                }
                _response = null;
            }
            // An exception while building the error reply also yields None rather than Failed.
            return RequestState.None;
        }

        internal bool IsDelegateBindRequest(out DspLdapSearchRequestFilterAttribute searchRequestFilter)
        {
            searchRequestFilter = null;

            try
            {
                // We decoded an LDAP Search Tag(160) -> Objectclass(135), only an 'and filter' (163) with pin or cardserial as desc.
                byte SearchTag = 0xA0;
                byte AttributeTypeObjectClass = 0x87;
                string StrObjectClass = "objectclass";
                byte AttributeTypePIN = 0xa3;
                string PINFilter = _connection.LdapServer.PINSearchAttributeName;
                string CardFilter = _connection.LdapServer.CardSearchAttributeName;

                Asn1Node ldap = new Asn1Node();
                // Reads the raw bytes as a generic ASN.1 tree rather than using the decoded
                // Message.
                ldap.LoadData(_data);
                // Child 1 of the LDAPMessage sequence is the protocol operation, following the
                // message ID at child 0.
                if (ldap.GetChildNode(1) == null || ldap.GetChildNode(1).ChildNodeCount == 0)
                {
                    return false;
                }

                Asn1Node ldapSearchContext = null;
                foreach (IAsn1Node node in ldap.GetChildNode(1).ChildNodes)
                {
                    // The first child of the operation with a tag of 0xA0 or above is taken as the
                    // search context; the following filter checks look only among its children.
                    if (node.Tag >= SearchTag)
                    {
                        ldapSearchContext = node as Asn1Node;
                        break;
                    }
                }
                if (ldapSearchContext == null)
                {
                    return false;
                }

                bool objectClassFoundInSearch = false;
                foreach (IAsn1Node filter in ldapSearchContext.ChildNodes)
                {
                    // Requires a 0x87 child whose raw content reads "objectclass" in any letter
                    // case; without it the request is not treated as delegating.
                    if (filter.Tag == AttributeTypeObjectClass && Encoding.UTF8.GetString(filter.RawData).Equals(StrObjectClass, StringComparison.InvariantCultureIgnoreCase))
                    {
                        objectClassFoundInSearch = true;
                        break;
                    }
                }
                if (!objectClassFoundInSearch)
                {
                    return false;
                }

                foreach (IAsn1Node filter in ldapSearchContext.ChildNodes)
                {
                    // In each 0xa3 child, child 0 holds the attribute name and child 1 the value;
                    // the PIN name is compared before the card name, and the first match ends the
                    // loop.
                    if (filter.Tag == AttributeTypePIN)
                    {
                        string filterDesc = Encoding.UTF8.GetString(filter.GetChildNode(0).RawData);
                        if (filterDesc.Equals(PINFilter, StringComparison.InvariantCultureIgnoreCase))
                        {
                            string filterAssertionValue = Encoding.UTF8.GetString(filter.GetChildNode(1).RawData);
                            searchRequestFilter = new DspLdapSearchRequestFilterAttribute()
                            { LoginMode = LdapResponderLoginMode.DelegateKeyboard, AttributeDesc = filterDesc, AssertionValue = filterAssertionValue };
                            break;
                        }
                        if (filterDesc.Equals(CardFilter, StringComparison.InvariantCultureIgnoreCase))
                        {
                            string filterAssertionValue = Encoding.UTF8.GetString(filter.GetChildNode(1).RawData);
                            searchRequestFilter = new DspLdapSearchRequestFilterAttribute()
                            { LoginMode = LdapResponderLoginMode.Card, AttributeDesc = filterDesc, AssertionValue = filterAssertionValue };
                            break;
                        }
                    }
                }

                // Reached whenever the objectclass filter exists, even if no PIN or card attribute
                // matched, so searchRequestFilter may be null with a true result.
                return true;

            }
            catch (Exception ex)
            {
                if (Sioux.IsError)
                {
                    // Decoding errors are logged with the client address and reported as false.
                    Sioux.Error($"LDAP parsing error in IsDelegateBindRequest for device {(_connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}.", ex);
                    Sioux.Error("data length=" + (_data != null ? _data.Length : 0));
                }
            }

            searchRequestFilter = null;
            return false;
        }

        internal DspLdapSearchRequestFilterAttribute GetSearchFilter()
        {
            DspLdapSearchRequestFilterAttribute dspLdapSearchRequestFilterAttribute = null;

            try
            {
                // We decoded an LDAP Search Tag(160) -> and filter(163).
                const byte AttributeTypeFilter = 0xa3;

                Asn1Node ldap = new Asn1Node();
                ldap.LoadData(_data);
                if (ldap.GetChildNode(1) == null || ldap.GetChildNode(1).ChildNodeCount == 0)
                {
                    return null;
                }

                Asn1Node ldapSearchFilter = null;
                foreach (IAsn1Node node in ldap.GetChildNode(1).ChildNodes)
                {
                    // Unlike IsDelegateBindRequest, the 0xa3 node is looked for directly among the
                    // operation's children, and the first one found is used.
                    if (node.Tag == AttributeTypeFilter)
                    {
                        ldapSearchFilter = (Asn1Node) node;
                        break;
                    }
                }
                // Two children are needed, for the attribute description and the value; any
                // further children are ignored.
                if (ldapSearchFilter == null || ldapSearchFilter.ChildNodeCount < 2)
                {
                    return null;
                }

                IAsn1Node typeDescNode = ldapSearchFilter.GetChildNode(0);
                IAsn1Node typeValueNode = ldapSearchFilter.GetChildNode(1);

                string typeDesc = Encoding.UTF8.GetString(typeDescNode.RawData);
                string typeValue = Encoding.UTF8.GetString(typeValueNode.RawData);

                // LoginMode stays at its default here; only the description and value text are
                // filled in.
                dspLdapSearchRequestFilterAttribute = new DspLdapSearchRequestFilterAttribute
                {
                    AttributeDesc = typeDesc,
                    AssertionValue = typeValue
                };
            }
            catch (Exception ex)
            {
                if (Sioux.IsError)
                {
                    Sioux.Error($"Error while parsing SearchFilter for device {(_connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}.", ex);
                    Sioux.Error("data length=" + (_data != null ? _data.Length : 0));
                }
                dspLdapSearchRequestFilterAttribute = null;
            }
            // Null covers a missing operation, no 0xa3 filter, too few children or an exception.
            return dspLdapSearchRequestFilterAttribute;
        }

        internal static RequestState ProcessBindRequest(DspLdapRequest request)
        {
            // Static entry points used by DspLdapConnection.ProcessPendingRequest to dispatch by
            // operation type.
            return request.ProcessBind();
        }

        internal static RequestState ProcessSearchRequest(DspLdapRequest request)
        {
            return request.ProcessSearch();
        }

        #endregion

        #region public enums

        /// <summary>
        /// Result of handling one request; None (0) also means nothing was pending or nothing is to
        /// be sent.
        /// </summary>
        public enum RequestState
        {
            None = 0,
            InvalidRequest,
            NotSupported,
            Success,
            Failed,
            WrongCredentials,
            UnbindRequested
        }

        #endregion


    } // end of class DspLdapRequest
}
