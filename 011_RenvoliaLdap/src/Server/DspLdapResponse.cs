/*
 * Builds the BER-encoded LDAP replies to one parsed request and appends them to a growing byte
 * buffer for the connection to send. A bind is checked through the server responder's LdapBind and
 * answered with a BindResponse. A search is either treated as a delegated bind or passed to
 * LdapSearch, may yield one SearchResultEntry, and ends with a success SearchResultDone unless an
 * exception escapes first. A request that cannot be served gets a generic result built from its
 * raw bytes. Each append raises the byte counters, and ResetData clears them along with the
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Text;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Ldap.Common;
using Renvolia.Threading.Tasks;
using Renvolia.Tools.Serialization.BER;

namespace Renvolia.Ldap.Server
{
	/// <summary>
	/// Holds one request's reply as two things filled independently: a queue of LdapMessage objects
	/// and the encoded bytes.
	/// </summary>
	public class DspLdapResponse
	{

		/// <summary>Shared logs.</summary>
		private static readonly SiouxSink Sioux = new("Ldap", nameof(DspLdapResponse));

		/// <summary>Byte content.</summary>
		private byte[] _data;
		/// <summary>
		/// Only CreateBindResponse enqueues here; the search and error paths write bytes without
		/// recording a message.
		/// </summary>
		private Queue<LdapMessage> _messages;
		private DspLdapRequest _request;
		/// <summary>
		/// Both counters grow by the byte count of every append and drop to zero in ResetData;
		/// RemainingBytesToSend can also be set from outside.
		/// </summary>
		private int _totalBytesWrite;
		private int _remainingBytesToSend;

		/// <summary>
		/// Constructeur.
		/// </summary>
		public DspLdapResponse()
			: this( null )
		{
		}

		/// <summary>
		/// Constructeur.
		/// </summary>
		public DspLdapResponse( DspLdapRequest request )
		{
			// Starts as an empty array rather than null, so the first AddToBuffer can lock on it
			// and copy from it.
			this._data = Array.Empty<byte>();
			this._request = request;
			this._messages = new Queue<LdapMessage>();
		}

		public DspLdapRequest Request
		{
			get { return this._request; }
		}

		public IList<LdapMessage> Messages
		{
			// Returns an array copy, so callers get a snapshot and cannot change the queue.
			get { return this._messages.ToArray(); }
		}

		public byte[] Data
		{
			get { return this._data; }
		}

		public int RemainingBytesToSend
		{
			get { return this._remainingBytesToSend; }
			set { this._remainingBytesToSend = value; }
		}

		/// <summary>
		/// Expects the request to carry a BindRequest with simple authentication; any other shape
		/// fails a cast with InvalidCastException before any byte is written.
		/// </summary>
		internal void CreateBindResponse()
		{
			IPAddress ipAddress = ((IPEndPoint) this._request.Connection.Socket.RemoteEndPoint).Address;
			BindRequest bindRequest = (BindRequest) this._request.Message.ProtocolOp;
			LdapSimpleAuthentication simpleAuthentication = (LdapSimpleAuthentication) bindRequest.Authentication;
			LdapUserInfos userInfos = new LdapUserInfos()
			{
				Login = bindRequest.Name,
				Password = simpleAuthentication.Password
			};
			if ( Sioux.IsInfo ) Sioux.Info( $"Receiving LDAP Bind Request from device {ipAddress} and for user {userInfos.Login}" );

			// Blocks on the responder's asynchronous bind; the user info it returns replaces the
			// local one and decides the result code.
			userInfos = this._request.Connection.LdapServer.LdapResponder.LdapBind( LdapResponderLoginMode.UserPassword, ipAddress, userInfos, CancellationToken.None ).AwaitResult();

			// The enqueued message only records the result; the bytes that are sent are encoded by
			// hand below.
			LdapMessage message = new LdapMessage();
			message.MessageId = this._request.Message.MessageId;
			LdapResultInfos infos = new LdapResultInfos()
			{
				ResultCode = (userInfos.IsAuthenticated ? LdapResultCode.Success : LdapResultCode.InvalidCredentials)
			};
			message.ProtocolOp = new BindResponse( infos );
			this._messages.Enqueue( message );

			// Layout per RFC 4511: a SEQUENCE (0x30) of the message id INTEGER (0x02) and a
			// BindResponse (0x61) that holds a resultCode ENUMERATED (0x0a) followed by matchedDN
			// and diagnosticMessage OCTET STRINGs (0x04).
			Asn1Node root = new Asn1Node()
			{
				Tag = 0x30
			};
			Asn1Node messageIdNode = new Asn1Node()
			{
				Tag = 0x02,
				RawData = DspLdapResponse.NumericToByteArray( this._request.Message.MessageId )
			};
			Asn1Node responseNode = new Asn1Node()
			{
				Tag = 0x61
			};
			root.AddChild( messageIdNode );
			root.AddChild( responseNode );

			// Success sends result code 0 with two empty strings.
			if ( userInfos.IsAuthenticated )
			{
				Asn1Node resultCodeNode = new Asn1Node()
				{
					Tag = 0x0a,
					RawData = new byte[] { 0x00 }
				};
				root.ChildNodes[ 1 ].AddChild( resultCodeNode );
				root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x04 } );
				root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x04 } );
			}
			else
			{
				// Failure sends 0x31, which is 49 (invalidCredentials in RFC 4511), with a French
				// diagnostic text.
				Asn1Node resultCodeNode = new Asn1Node()
				{
					Tag = 0x0a,
					RawData = new byte[] { 0x31 }
				};
				root.ChildNodes[ 1 ].AddChild( resultCodeNode );
				root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x04 } );
				root.ChildNodes[ 1 ].AddChild( new Asn1Node()
				{
					Tag = 0x04,
					RawData = DspLdapResponse.Utf8StringToByteArray( "Impossible d'authentifier l'utilisateur." )
				} );
			}

			this.AddToBuffer( root.SaveData() );
		}

		/// <summary>
		/// Answers a search whose filter asks for a delegated bind. The responder authenticates the
		/// named user with no password, in the filter's login mode, and on success the result is a
		/// SearchResultEntry (0x64) for that user. Returns null when authentication fails or any
		/// step throws; the caller then writes only the SearchResultDone.
		/// </summary>
		internal Asn1Node CreateDelegateBindRequest( DspLdapSearchRequestFilterAttribute filter )
		{
			Asn1Node root = null;
			try
			{
				IPAddress ipAddress = ((IPEndPoint) this._request.Connection.Socket.RemoteEndPoint).Address;

				// Each requested attribute name is seeded with a null value for the responder to
				// fill.
				LdapUserInfos userInfos = new LdapUserInfos() { Login = filter.AssertionValue, Password = null };
				foreach ( string attribute in ((SearchRequest) this._request.Message.ProtocolOp).Attributes )
				{
					userInfos.Attributes.Add( attribute, null );
				}
				if ( Sioux.IsInfo ) Sioux.Info( $"Receiving LDAP DelegateBind Request from device {ipAddress} and for user {userInfos.Login}, attributes={String.Join( ", ", userInfos.Attributes.Keys )}" );

				userInfos = this._request.Connection.LdapServer.LdapResponder.LdapBind( filter.LoginMode, ipAddress, userInfos, CancellationToken.None ).AwaitResult();

				// The connection's authenticated state follows this outcome, so a failed delegated
				// bind also clears it.
				this._request.Connection.IsAuthenticated = userInfos.IsAuthenticated;
				if ( userInfos.IsAuthenticated )
				{
					root = new Asn1Node { Tag = 0x30 };
					root.AddChild( new Asn1Node { Tag = 0x02, RawData = DspLdapResponse.NumericToByteArray( this._request.Message.MessageId ) } );
					root.AddChild( new Asn1Node { Tag = 0x64 } );
					// The entry's objectName is the login followed directly by the search base,
					// with no separator added: login "jdoe" and base ",dc=x" give "jdoe,dc=x".
					root.GetChildNode( 1 ).AddChild( new Asn1Node { Tag = 0x04, RawData = DspLdapResponse.Utf8StringToByteArray( userInfos.Login + ( (SearchRequest) this._request.Message.ProtocolOp ).BaseObject ) } );
					Asn1Node attrsNode = new Asn1Node { Tag = 0x30 };
					foreach ( string attributeKey in userInfos.Attributes.Keys )
					{
						// Attributes left null or empty by the responder are dropped. The
						// attribute list is added even when no value remains (RFC 4511).
						if ( !String.IsNullOrEmpty( userInfos.Attributes[ attributeKey ] ) )
						{
							Asn1Node attrNode = new Asn1Node { Tag = 0x30 };
							attrNode.AddChild( new Asn1Node { Tag = 0x04, RawData = DspLdapResponse.Utf8StringToByteArray( attributeKey ) } );
							attrNode.AddChild( new Asn1Node { Tag = 0x31 } );
							attrNode.GetChildNode( 1 ).AddChild( new Asn1Node { Tag = 0x04, RawData = DspLdapResponse.Utf8StringToByteArray( userInfos.Attributes[ attributeKey ] ) } );
							attrsNode.AddChild( attrNode );
						}
					}
					root.GetChildNode( 1 ).AddChild( attrsNode );
				}
				else
				{
					root = null;
				}
			}
			catch ( Exception ex )
			{
				// The address is read with "as" and "?." so that logging does not itself throw
				// when the endpoint is not an IPEndPoint.
				if ( Sioux.IsError ) Sioux.Error( $"LDAP error on CreateDelegateBindRequest for device {(this._request.Connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}.", ex );
				root = null;
			}

			return root;
		}

		/// <summary>
		/// LDAP ends a search with SearchResultDone, so any entry or delegated-bind result is
		/// appended to the buffer before it.
		/// </summary>
		internal void CreateSearchResponse()
		{
			if ( this._request.IsDelegateBindRequest( out DspLdapSearchRequestFilterAttribute filter ) )
			{
				Asn1Node delegateBindRequest = this.CreateDelegateBindRequest( filter );
				if ( delegateBindRequest is not null )
				{
					AddToBuffer( delegateBindRequest.SaveData() );
				}
			}
			else
			{
				IPAddress ipAddress = ((IPEndPoint) this._request.Connection.Socket.RemoteEndPoint).Address;
				DspLdapSearchRequestFilterAttribute searchFilter = this._request.GetSearchFilter();
				SearchRequest searchRequest = (SearchRequest) this._request.Message.ProtocolOp;
				// A search whose filter yields no user stops here with
				// NotSupportedLdapRequestException, and nothing is written to the buffer for it.
				if ( searchFilter is null ) throw new NotSupportedLdapRequestException( $"LDAP Search Request from device {ipAddress} names no user: {searchRequest.Filter.Value}" );
				LdapUserInfos userInfos = new LdapUserInfos() { Login = searchFilter.AssertionValue };
				// The list is cleared before seeding, so only the attributes the client asked for
				// reach LdapSearch.
				userInfos.Attributes.Clear();
				foreach ( string attribute in searchRequest.Attributes )
				{
					userInfos.Attributes[ attribute ] = null;
				}
				if ( Sioux.IsInfo ) Sioux.Info( $"Receiving LDAP Search Request from device {ipAddress} and for user {userInfos.Login}, attributes={String.Join( ", ", searchRequest.Attributes )}" );

				userInfos = this._request.Connection.LdapServer.LdapResponder.LdapSearch( ipAddress, userInfos, CancellationToken.None ).AwaitResult();

				this._request.Connection.IsAuthenticated = userInfos.IsAuthenticated;
				// A null entry, meaning its building threw, still leads to the SearchResultDone
				// below, so the client sees a successful search with no entries.
				Asn1Node searchResEntry = this.CreateSearchResEntry( userInfos );
				if ( searchResEntry is not null )
				{
					AddToBuffer( searchResEntry.SaveData() );
				}
			}
			// Builds a SearchResultDone (0x65) with result code 0 and empty matchedDN and
			// diagnosticMessage, whatever the lookup above returned.
			Asn1Node root = new Asn1Node()
			{
				Tag = 0x30
			};
			root.AddChild( new Asn1Node()
			{
				Tag = 0x02,
				RawData = DspLdapResponse.NumericToByteArray( this._request.Message.MessageId )
			} );
			root.AddChild( new Asn1Node { Tag = 0x65 } );
			root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x0a, RawData = new byte[] { 0x00 } } );
			root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x04 } );
			root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x04 } );
			this.AddToBuffer( root.SaveData() );
		}

		/// <summary>
		/// Encodes a SearchResultEntry for the user. Its objectName is the login plus the search
		/// base, followed by one PartialAttribute per attribute with a non-empty value; each
		/// PartialAttribute is a SEQUENCE of the name and a SET (0x31) holding the value. Returns
		/// null if any step throws.
		/// </summary>
		internal Asn1Node CreateSearchResEntry( LdapUserInfos userInfos )
		{
			Asn1Node root = null;
			try
			{
				root = new Asn1Node { Tag = 0x30 };			root.AddChild( new Asn1Node { Tag = 0x02, RawData = DspLdapResponse.NumericToByteArray( this._request.Message.MessageId ) } );
				root.AddChild( new Asn1Node { Tag = 0x64 } );
				root.GetChildNode( 1 ).AddChild( new Asn1Node { Tag = 0x04, RawData = DspLdapResponse.Utf8StringToByteArray( userInfos.Login + ( (SearchRequest) this._request.Message.ProtocolOp ).BaseObject ) } );
				Asn1Node attrsNode = new Asn1Node { Tag = 0x30 };
				foreach ( string attributeKey in userInfos.Attributes.Keys )
				{
					if ( !String.IsNullOrEmpty( userInfos.Attributes[ attributeKey ] ) )
					{
						Asn1Node attrNode = new Asn1Node { Tag = 0x30 };
						attrNode.AddChild( new Asn1Node { Tag = 0x04, RawData = DspLdapResponse.Utf8StringToByteArray( attributeKey ) } );
						attrNode.AddChild( new Asn1Node { Tag = 0x31 } );
						attrNode.GetChildNode( 1 ).AddChild( new Asn1Node { Tag = 0x04, RawData = DspLdapResponse.Utf8StringToByteArray( userInfos.Attributes[ attributeKey ] ) } );
						attrsNode.AddChild( attrNode );
					}
				}
				root.GetChildNode( 1 ).AddChild( attrsNode );
			}
			catch ( Exception ex )
			{
				if ( Sioux.IsError ) Sioux.Error( $"Error while preparing LDAP Search response for device {(this._request.Connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}, user={userInfos.Login}.", ex );
				root = null;
			}

			return root;
		}

		/// <summary>
		/// Writes the result that answers the request's operation (RFC 4511: a bind with a
		/// BindResponse, a search with a SearchResultDone, an extended request with an
		/// ExtendedResponse, ...) with the given code. The message id and the operation are read
		/// from the request's bytes, so that a request that did not parse is answered too. Returns
		/// false when the operation has no result (unbind, abandon) or the bytes hold no message.
		/// </summary>
		internal bool CreateErrorResponse( LdapResultCode code )
		{
			Asn1Node request = new Asn1Node();
			// Gives up when the stored bytes do not parse, when the outer node lacks both an id
			// and an operation, or when the operation's tag has no entry in ResultTags.
			if ( !request.LoadData( this._request.Data ) || request.ChildNodeCount < 2 || !ResultTags.TryGetValue( request.GetChildNode( 1 ).Tag, out byte resultTag ) )
			{
				return false;
			}
			Asn1Node root = new Asn1Node { Tag = 0x30 };
			// The id's bytes are copied unchanged from the request, so the reply repeats the
			// client's own encoding of the id.
			root.AddChild( new Asn1Node { Tag = 0x02, RawData = request.GetChildNode( 0 ).RawData } );
			root.AddChild( new Asn1Node { Tag = resultTag } );
			// The result code is written as its enum value cast to a single byte.
			root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x0a, RawData = new byte[] { (byte) code } } );
			root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x04 } );
			root.ChildNodes[ 1 ].AddChild( new Asn1Node { Tag = 0x04 } );
			this.AddToBuffer( root.SaveData() );
			return true;
		}

		/// <summary>Tag of each request that has a result, and the tag of that result</summary>
		private static readonly Dictionary<byte, byte> ResultTags = new Dictionary<byte, byte>()
		{
			{ 0x60, 0x61 }, // bind
			{ 0x63, 0x65 }, // search: SearchResultDone
			{ 0x66, 0x67 }, // modify
			{ 0x68, 0x69 }, // add
			{ 0x4a, 0x6b }, // delete
			{ 0x6c, 0x6d }, // modify DN
			{ 0x6e, 0x6f }, // compare
			{ 0x77, 0x78 }, // extended
		};

		internal void AddToBuffer( byte[] buffer )
		{
			this.AddToBuffer( buffer, 0, buffer.Length );
		}

		/// <summary>
		/// Allocates a new array of the old length plus count and copies both parts, so each call
		/// copies the whole buffer. With a 10-byte buffer and count 5, the new array has 15 bytes
		/// and the new bytes sit at indexes 10 to 14.
		/// </summary>
		internal void AddToBuffer( byte[] buffer, int offset, int count )
		{
			lock ( this._data )
			{
				byte[] data = new byte[this._data.Length + count];
				Buffer.BlockCopy( this._data, 0, data, 0, this._data.Length );
				Buffer.BlockCopy( buffer, offset, data, this._data.Length, count );
				this._data = data;
			}

			// The counters are updated with Interlocked after the copy, outside the lock.
			Interlocked.Add( ref this._totalBytesWrite, count );
			Interlocked.Add( ref this._remainingBytesToSend, count );
		}

		/// <summary>
		/// Clears the buffer and both counters; the message queue is left as it is.
		/// </summary>
		public void ResetData()
		{
			lock ( this._data )
			{
				this._data = Array.Empty<byte>();
			}
			Interlocked.Exchange( ref this._totalBytesWrite, 0 );
			Interlocked.Exchange( ref this._remainingBytesToSend, 0 );
		}

		/// <summary>
		/// Expects hexadecimal text with two digits per byte.
		/// </summary>
		public static byte[] HexaStringToByteArray( string hexaString )
		{
			return SoapHexBinary.Parse( hexaString ).Value;
		}

		/// <summary>
		/// Writes the value as big-endian bytes, padding the hex to an even length so that every
		/// byte gets two digits. For example, 300 gives "12c", which becomes "012c" and then {
		/// 0x01, 0x2C }. Zero gives { 0x00 }. The bytes are those of a BER INTEGER, which is signed:
		/// a positive value whose high bit is set takes a leading zero, so 128 gives { 0x00, 0x80 }.
		/// </summary>
		public static byte[] NumericToByteArray( Int64 value )
		{
			String hexaString = value.ToString( "x" );
			if ( hexaString.Length % 2 != 0 )
			{
				hexaString = hexaString.Insert( 0, "0" );
			}
			// The characters 'a' to 'f' sort after '8', so this test catches any first digit from
			// 8 to f, which is the case where the high bit is set. Negative values skip it: their
			// "x" text is the full 16-digit two's complement, so -1 gives eight 0xFF bytes.
			if ( value > 0 && hexaString[ 0 ] >= '8' )
			{
				hexaString = hexaString.Insert( 0, "00" );
			}
			return DspLdapResponse.HexaStringToByteArray( hexaString );
		}

		/// <summary>
		/// Gives the UTF-8 bytes used as OCTET STRING contents; a null string makes GetBytes throw.
		/// </summary>
		public static byte[] Utf8StringToByteArray( string value )
		{
			return Encoding.UTF8.GetBytes( value );
		}
	}
}
