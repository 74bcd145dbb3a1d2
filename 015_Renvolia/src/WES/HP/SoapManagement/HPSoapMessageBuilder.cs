/*
 * Builds the SOAP commands this server sends to HP devices. These are OXPd requests for
 * certificates, UI configuration, proxy authorization and authentication, accessories and
 * scanning; agent responses that carry a RelatesTo message id; and WS-Management job accounting
 * requests. Each public method that returns an HPSoapCommand first calls CreateOXPdSoapCommand or
 * CreateJediSoapCommand, which set the SOAP action and namespace declarations on a fresh message
 * builder, and then writes the body (and, for job accounting, the header) element by element.
 * Service definitions and namespace strings are static and fixed once the type is initialised.
 * Shared writers emit localized text, user overrides and authentication info, while the nested
 * classes and enums carry the data, with enum values sent as their names via ToString.
 */
namespace Renvolia.WES.HP.SoapManagement
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Xml;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;
	using Renvolia.Serialization;
	using Renvolia.WES.Scan.HP;
	using Renvolia.Web.Soap;

	/// <summary>
	/// Helper class to support construction of SOAP commands used by HP devices
	/// </summary>
	public static class HPSoapMessageBuilder
	{
		#region Sioux...

		/// <summary>
		/// Diagnostics sink for this builder, tagged with the WESHP feature and the class name.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink( SiouxFeature.WESHP, "HPSoapMessageBuilder" );

		#endregion

		#region Constants...

		/// <summary>
		/// Nine placeholders, {0} to {8}, are filled by the static constructor with the namespace
		/// bases of common, UI configuration, authorization, authentication, authentication agent,
		/// accessories, security, scan and certificate, in that order. Element names written by the
		/// builders use these prefixes, so a prefix used in a new element must also be declared
		/// here.
		/// </summary>
		public const string OXPdAllNamespacesPattern = "xmlns:common=\"{0}\" xmlns:uiconfiguration=\"{1}\" xmlns:authorization=\"{2}\" xmlns:authentication=\"{3}\" xmlns:authenticationagent=\"{4}\" xmlns:accessories=\"{5}\" xmlns:security=\"{6}\" xmlns:scan=\"{7}\" xmlns:cert=\"{8}\"";
		/// <summary>
		/// The wsman and eventing URIs are fixed; only {0} is filled, with the job accounting
		/// namespace. The result becomes the custom namespace declarations of every job accounting
		/// command.
		/// </summary>
		public const string JediAllNamespacesPattern = "xmlns:wsman=\"http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd\" xmlns:eventing=\"http://schemas.xmlsoap.org/ws/2004/08/eventing\" xmlns:jobaccounting=\"{0}\"";

		#endregion

		#region Public Classes...

		/// <summary>
		/// Describes one device service: its XML namespace, the SOAP action prefix, the URL path on
		/// the device and, for the WS-Management service, a resource URI base.
		/// </summary>
		public class HPSoapServiceDefinition
		{
			public readonly string NamespaceBase;
			public readonly string SoapActionBase;
			public readonly string UrlPath;
			/// <summary>
			/// Empty for every OXPd service; only the job accounting definition sets it.
			/// </summary>
			public readonly string ResourceURIBase;

			public HPSoapServiceDefinition(string namespaceBase, string soapActionSuffix, string urlPath, string resourceURIBase)
			{
				this.NamespaceBase = namespaceBase;
				// The action base is the namespace plus the suffix, so an empty suffix leaves it
				// equal to the namespace. For UI configuration, CreateOXPdSoapCommand later
				// appends '/' and the command name, giving the namespace followed by
				// /IUIConfigurationService/GetUIAttributes.
				this.SoapActionBase = namespaceBase + soapActionSuffix;
				this.UrlPath = urlPath;
				this.ResourceURIBase = resourceURIBase;
			}
		}

		/// <summary>
		/// One translation: the culture's Name (for example fr-FR) becomes the code and Value the
		/// text. WriteLocalizedProperty skips entries whose Code is null.
		/// </summary>
		public class LocalizedString
		{
			public CultureInfo Code { get; set; }
			public string Value { get; set; }
		}

		public class LocalizedProperty
		{
			public List<LocalizedString> Values { get; set; }
		}

		public class UIProfile
		{
			public int ButtonIconWidth { get; set; }
			public int ButtonIconHeight { get; set; }
			public bool IsColor { get; set; }
			public string LookAndFeel { get; set; }
		}

		public class EmailAddressWithDisplayName
		{
			public string EmailAddress { get; set; }
			public string EmailDisplayName { get; set; }
		}

		public class HomescreenMessage
		{
			public LocalizedProperty Message { get; set; }
			public HomescreenMessageVisibility Visibility { get; set; }
		}

		public class NetworkCredentials
		{
			public string UserName { get; set; }
			public string Password { get; set; }
			public string Domain { get; set; }
		}

		public class WebResource
		{
			public Uri Uri { get; set; }
			public WebApplicationBinding Binding { get; set; }
			public NetworkCredentials NetworkCredentials { get; set; }

			/// <summary>
			/// Writes the root element, then binding before uri, then an optional
			/// networkCredentials block in domain, userName, password order. nsName sets the prefix
			/// of every child and defaults to common. Binding goes out as its enum name, Plain or
			/// Soap12. Uri must be set, since calling ToString on a null reference throws
			/// NullReferenceException.
			/// </summary>
			public virtual void SerializeTo(CrystalXmlBuilder builder, string rooNodeNameWithNs, string nsName = "common")
			{
				builder.BeginElement(rooNodeNameWithNs)
					.WriteField(nsName + ":binding", this.Binding.ToString())
					.WriteField(nsName + ":uri", this.Uri.ToString());
				if (this.NetworkCredentials != null)
				{
					builder.BeginElement(nsName + ":networkCredentials")
						.WriteField(nsName + ":domain", this.NetworkCredentials.Domain)
						.WriteField(nsName + ":userName", this.NetworkCredentials.UserName)
						.WriteField(nsName + ":password", this.NetworkCredentials.Password)
						.EndElement(nsName + ":networkCredentials");
				}
				builder.EndElement(rooNodeNameWithNs);
			}
		}

		public class WebResourceWithTimeout : WebResource
		{
			public int ConnectionTimeout { get; set; }
			public int ResponseTimeout { get; set; }

			/// <summary>
			/// Same shape as the base method, except that uri comes before binding and the two
			/// timeouts follow it; credentials, when set, close the element. The base method is not
			/// called, so a layout change there has to be repeated here and in the retry subclass.
			/// </summary>
			public override void SerializeTo(CrystalXmlBuilder builder, string rooNodeNameWithNs, string nsName = "common")
			{
				builder.BeginElement(rooNodeNameWithNs)
					.WriteField(nsName + ":uri", this.Uri.ToString())
					.WriteField(nsName + ":binding", this.Binding.ToString())
					.WriteField(nsName + ":connectionTimeout", this.ConnectionTimeout)
					.WriteField(nsName + ":responseTimeout", this.ResponseTimeout);
				if (this.NetworkCredentials != null)
				{
					builder.BeginElement(nsName + ":networkCredentials")
						.WriteField(nsName + ":domain", this.NetworkCredentials.Domain)
						.WriteField(nsName + ":userName", this.NetworkCredentials.UserName)
						.WriteField(nsName + ":password", this.NetworkCredentials.Password)
						.EndElement(nsName + ":networkCredentials");
				}
				builder.EndElement(rooNodeNameWithNs);
			}
		}

		public class WebResourceWithTimeoutAndRetry : WebResourceWithTimeout
		{
			public ushort MaxConsecutiveRetries { get; set; }
			public ushort RetryInterval { get; set; }

			/// <summary>
			/// Extends the timeout layout with maxConsecutiveRetries and retryInterval after
			/// responseTimeout. Both are ushort, so each lies in 0 to 65535.
			/// </summary>
			public override void SerializeTo(CrystalXmlBuilder builder, string rooNodeNameWithNs, string nsName = "common")
			{
				builder.BeginElement(rooNodeNameWithNs)
					.WriteField(nsName + ":uri", this.Uri.ToString())
					.WriteField(nsName + ":binding", this.Binding.ToString())
					.WriteField(nsName + ":connectionTimeout", this.ConnectionTimeout)
					.WriteField(nsName + ":responseTimeout", this.ResponseTimeout)
					.WriteField(nsName + ":maxConsecutiveRetries", this.MaxConsecutiveRetries)
					.WriteField(nsName + ":retryInterval", this.RetryInterval);
				if (this.NetworkCredentials != null)
				{
					builder.BeginElement(nsName + ":networkCredentials")
						.WriteField(nsName + ":domain", this.NetworkCredentials.Domain)
						.WriteField(nsName + ":userName", this.NetworkCredentials.UserName)
						.WriteField(nsName + ":password", this.NetworkCredentials.Password)
						.EndElement(nsName + ":networkCredentials");
				}
				builder.EndElement(rooNodeNameWithNs);
			}
		}

		public class BrowserTarget
		{
			/// <summary>
			/// RegisterTopLevelButton writes this only when it is non-empty, but
			/// RegisterAuthenticationAgent writes it even when null or empty.
			/// </summary>
			public string InitialPostQueryFormatString { get; set; }
			public WebResource WebApplication { get; set; }
		}

		public class TopLevelButton
		{
			public Guid Id { get; set; }
			public LocalizedProperty Title { get; set; }
			public LocalizedProperty Description { get; set; }
			/// <summary>
			/// RegisterTopLevelButton sends this only for 1 through 65535. 0, negative values and
			/// anything above 0xFFFF, such as 70000, are left out of the message.
			/// </summary>
			public int RequestedPosition { get; set; }
			public BrowserTarget BrowserTarget { get; set; }
			/// <summary>
			/// Raw image bytes, sent as a single Base64 string and only when the array is
			/// non-empty.
			/// </summary>
			public byte[] Icon { get; set; }
		}

		public class UiAttributes
		{
			public Dictionary<string, string> KeyValuePairs { get; set; }
		}

		public class AuthenticationAgentRecord
		{
			public Guid Id { get; set; }
			public string Name { get; set; }
			public LocalizedProperty NameLocalized { get; set; }
			public LocalizedProperty Description { get; set; }
			public WebResourceWithTimeout AuthenticationAgent { get; set; }
			public bool EnablePrePromptCheck { get; set; }
			public BrowserTarget UserPromptTarget { get; set; }
			public bool EnableSignoutNotification { get; set; }
			public int SignoutNotificationMaxRetries { get; set; }
			public int SignoutNotificationRetryInterval { get; set; }
			public string ServerContextId { get; set; }
		}

		/// <summary>
		/// Identifies an accessory by vendor ID, product ID and serial number, and caches a
		/// combined UniqueId that each of those three setters clears when its value changes.
		/// </summary>
		public class Accessory
		{
			private int vendorId;
			private int productId;
			private string serialNumber;

			private string uniqueId;

			public int VendorId
			{
				get { return this.vendorId; }

				set
				{
					// Setting the same value keeps the cached id; any real change clears it, so
					// the next UniqueId read recomputes.
					if (this.vendorId == value)
					{
						return;
					}
					this.vendorId = value;
					this.uniqueId = null;
				}
			}

			public int ProductId
			{
				get { return this.productId; }

				set
				{
					if (this.productId == value)
					{
						return;
					}
					this.productId = value;
					this.uniqueId = null;
				}
			}

			public string SerialNumber
			{
				get { return this.serialNumber; }

				set
				{
					// string.Equals compares ordinally and treats two nulls as equal, so assigning
					// null over null keeps the cache.
					if (string.Equals(this.serialNumber, value))
					{
						return;
					}
					this.serialNumber = value;
					this.uniqueId = null;
				}
			}

			public string UniqueId
			{
				get
				{
					// A null field marks the cache as stale. It is filled here from the current
					// three properties on the first read after a change.
					if (this.uniqueId == null)
					{
						this.uniqueId = ComputeUniqueId(this.VendorId, this.ProductId, this.SerialNumber);
					}
					return this.uniqueId;
				}
			}

			public string Description { get; set; }
			public string Manufacturer { get; set; }
			public AccessoryClass AccessoryClass { get; set; }
			public bool IsOwned { get; set; }

			/// <summary>
			/// Builds VENDOR_PRODUCT_SERIAL, with both ids as eight uppercase hex digits and the
			/// serial left-padded with '0' to 20 characters. Example: vendorId 0x1A2B, productId
			/// 0x42 and serial ABC give 00001A2B_00000042_00000000000000000ABC. A null serial
			/// becomes twenty zeros, and a serial longer than 20 characters is kept whole rather
			/// than cut. Negative ids print in two's complement, so -1 gives FFFFFFFF.
			/// </summary>
			public static string ComputeUniqueId(int vendorId, int productId, string serialNumber)
			{
				var uid = new System.Text.StringBuilder((8 * 2) + 1 + (8 * 2) + 1 + 20);
				uid.Append(vendorId.ToString("X8")).Append('_').Append(productId.ToString("X8")).Append('_');
				uid.AppendFormat((serialNumber ?? string.Empty).PadLeft(20, '0'));
				return uid.ToString();
			}
		}

		/// <summary>
		/// An accessory this server registers as owned, together with the context id and callback
		/// that RegisterOwnedAccessory sends to the device.
		/// </summary>
		public class OwnedAccessoryRecord : Accessory
		{
			public string ServerContextId { get; set; }
			public WebResourceWithTimeout Callback { get; set; }
		}

		/// <summary>
		/// User identity placed in prompt results. WriteAuthenticationInfo writes the
		/// authentication type, fully qualified name, user name, display name, SID, domain, email
		/// and KeyValuePairs.
		/// </summary>
		public class AuthenticatedUserInfo
		{
			public AuthenticationType AuthenticationType { get; set; }
			public string FullyQualifiedUserName { get; set; }
			public string UserName { get; set; }
			public string DisplayName { get; set; }
			public string SidString { get; set; }
			public string LdapBindUser { get; set; }
			public string UserPrincipalName { get; set; }
			public string SAMAccountName { get; set; }
			public string HomeFolderPath { get; set; }
			public string UserDomain { get; set; }
			public string NdsContext { get; set; }
			public string NdsTreeName { get; set; }
			public string EmailAddress { get; set; }
			public string ExchangeMailboxUri { get; set; }
			public List<(string, string)> KeyValuePairs { get; set; }

			public AuthenticatedUserInfo()
			{
				// Starts with an empty list so callers can Add pairs without a null check.
				// WriteAuthenticationInfo leaves the keyValuePairs element out while the list
				// stays empty.
				this.KeyValuePairs = new List<(string, string)>();
			}
		}

		public class UserPreferences
		{
			public string AutoLaunchAppAccessPointId { get; set; }
			/// <summary>
			/// When null, WriteAuthenticationInfo sends en-US as the language code.
			/// </summary>
			public CultureInfo LanguageCode { get; set; }
		}

		/// <summary>
		/// Fax and email values written by WriteUserOverrides. Null addresses and empty address
		/// lists are dropped there rather than sent as empty elements.
		/// </summary>
		public class UserOverrides
		{
			public string FaxCompanyName { get; set; }
			public string FaxBillingCode { get; set; }
			public EmailAddressWithDisplayName EmailFromAddress { get; set; }
			public List<EmailAddressWithDisplayName> EmailToAddresses { get; set; }
			public List<EmailAddressWithDisplayName> EmailCCAddresses { get; set; }
			public List<EmailAddressWithDisplayName> EmailBCCAddresses { get; set; }
			public string EmailSubject { get; set; }
			public string EmailMessage { get; set; }
		}

		public class AuthenticationInfo
		{
			public AuthenticatedUserInfo AuthenticatedUserInfo { get; set; }
			public string BrowserCookie { get; set; }
			public string OpaqueAuthenticationToken { get; set; }
			public string Password { get; set; }
			public UserPreferences UserPreferences { get; set; }
			public UserOverrides UserOverrides { get; set; }
		}

		/// <summary>
		/// Pre-prompt outcome sent back by GetPrePromptResult. ResultCode is written by name, and
		/// FailureMessage only when it has non-whitespace text.
		/// </summary>
		public class PrePromptResult
		{
			public PrePromptResultCode ResultCode { get; set; }
			public AuthenticationInfo AuthenticationInfo { get; set; }
			public string FailureMessage { get; set; }
		}

		/// <summary>
		/// Post-prompt counterpart of PrePromptResult, serialized the same way by
		/// GetPostPromptResult.
		/// </summary>
		public class PostPromptResult
		{
			public PostPromptResultCode ResultCode { get; set; }
			public AuthenticationInfo AuthenticationInfo { get; set; }
			public string FailureMessage { get; set; }
		}

		/// <summary>
		/// Proxy authorization settings serialized by SetConfiguration. GuestPermissionSet is a
		/// HashSet, so a permission id added twice is sent once. PermissionToSignInMethodMap pairs
		/// Item1 (permission) with Item2 (sign-in method).
		/// </summary>
		public class ProxyConfiguration
		{
			public Guid Id { get; set; }
			public string Name { get; set; }
			public LocalizedProperty NameLocalized { get; set; }
			public LocalizedProperty Description { get; set; }
			public WebResourceWithTimeout AuthorizationAgent { get; set; }
			public HashSet<string> GuestPermissionSet { get; set; }
			public bool AddNewPermissionToGuestPermissionSet { get; set; }
			public UserOverrides GuestUserOverrides { get; set; }
			public List<Tuple<Guid, Guid>> PermissionToSignInMethodMap { get; set; }
			public Guid DefaultSignInMethod { get; set; }
			public bool EnableSignInChoice { get; set; }
			public bool EnableChangeNotification { get; set; }
			public int ChangeNotificationMaxRetries { get; set; }
			public int ChangeNotificationRetryInterval { get; set; }
			public string ServerContextId { get; set; }
		}

		public class UserAuthorizationResult
		{
			public HashSet<string> UserPermissionSet { get; set; }
			public UserOverrides AuthorizedUserOverrides { get; set; }
		}

		public class Permission
		{
			public string Id { get; set; }
			public string Name { get; set; }
			public LocalizedProperty NameLocalized { get; set; }
		}

		/// <summary>
		/// A closed set of two WS-Eventing delivery modes, identified by URI. The constructor is
		/// private, so Push and PushWithAck are the only instances. ToString returns the URI, which
		/// JobAccountingSubscribe writes as the Delivery Mode attribute.
		/// </summary>
		public sealed class WseDeliveryMode : IEquatable<WseDeliveryMode>, IEquatable<string>
		{
			public static readonly WseDeliveryMode Push = new WseDeliveryMode(@"http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push");
			public static readonly WseDeliveryMode PushWithAck = new WseDeliveryMode(@"http://schemas.dmtf.org/wbem/wsman/1/wsman/PushWithAck");

			/// <summary>
			/// The delivery mode URI; it is also the source of the hash code and the ToString
			/// result.
			/// </summary>
			private readonly string Url;

			private WseDeliveryMode(string url)
			{
				this.Url = url;
			}

			/// <summary>
			/// Culture-invariant, case-sensitive comparison of the URI text. A null value compares
			/// unequal to the non-null Url of either instance.
			/// </summary>
			private static bool Equals(WseDeliveryMode deliveryMode, string value)
			{
				return string.Equals(deliveryMode.Url, value, StringComparison.InvariantCulture);
			}

			/// <summary>
			/// Maps a URI string back to one of the two instances. Any other text, including null
			/// or the same URI in a different letter case, returns false with deliveryMode set to
			/// null.
			/// </summary>
			public static bool TryParse(string value, out WseDeliveryMode deliveryMode)
			{
				if (Equals(WseDeliveryMode.Push, value))
				{
					deliveryMode = WseDeliveryMode.Push;
					return true;
				}
				if (Equals(WseDeliveryMode.PushWithAck, value))
				{
					deliveryMode = WseDeliveryMode.PushWithAck;
					return true;
				}
				deliveryMode = null;
				return false;
			}

			public override bool Equals(object other)
			{
				// The == operator is not overloaded for this type, so this is a reference check;
				// the URI comparison further down handles the remaining cases.
				if (other == this)
				{
					return true;
				}
				if (other == null)
				{
					return false;
				}
				if (!(other is WseDeliveryMode))
				{
					return false;
				}
				return this.Equals((WseDeliveryMode)other);
			}

			public bool Equals(string other)
			{
				return Equals(this, other);
			}

			public bool Equals(WseDeliveryMode other)
			{
				if (other == this)
				{
					return true;
				}
				if (other == null)
				{
					return false;
				}
				// Falls back to comparing the two URIs through the private static helper.
				return Equals(this, other.Url);
			}

			public override int GetHashCode()
			{
				return this.Url.GetHashCode();
			}

			public override string ToString()
			{
				return this.Url;
			}
		}

		/// <summary>
		/// Parameters for JobAccountingSubscribe. Callback is written as both the EndTo and
		/// NotifyTo address, and EventCookie as a reference parameter in each. Callback and
		/// DeliveryMode must be non-null, because ToString is called on both.
		/// </summary>
		public class JobAccountingSubscription
		{
			public string Identifier { get; set; }
			public string EventCookie { get; set; }
			public Uri Callback { get; set; }
			public WseDeliveryMode DeliveryMode { get; set; }
			public string ExpiresString { get; set; }
			public DateTime Expires { get; set; }
		}

		public class JobAccountingServiceDefaults
		{
			public JobAccountingServiceDefaults()
			{
				// Unknown is the first member of both enums, so these assignments make the
				// starting state explicit. Left unchanged, JobAccountingSetServiceDefaults would
				// send Unknown and unknown.
				this.Level = JobAccountingLevel.Unknown;
				this.DataIntegrityLevel = JobAccountingDataIntegrityLevel.Unknown;
			}

			public JobAccountingLevel Level { get; set; }
			public JobAccountingDataIntegrityLevel DataIntegrityLevel { get; set; }
		}

		#endregion

		#region Public Enums...

		/// <summary>
		/// The names of this and the following enums are written verbatim by ToString in outgoing
		/// messages and parsed back case-insensitively by TryParse, so renaming a member changes
		/// what goes on the wire.
		/// </summary>
		public enum HomescreenMessageVisibility
		{
			Always,
			GuestUsers
		}

		/// <summary>
		/// Continued exists only in the pre-prompt result; the post-prompt enum has no such member.
		/// </summary>
		public enum PrePromptResultCode
		{
			Canceled,
			Continued,
			Failed,
			Succeeded
		}

		public enum PostPromptResultCode
		{
			Canceled,
			Failed,
			Succeeded
		}

		/// <summary>
		/// Sent by name as the reportType of HidReadReport.
		/// </summary>
		public enum HidReportType
		{
			Input,
			Output,
			Feature
		}

		/// <summary>
		/// Unsupported has value 0, so a failed TryParse leaves the out value at Unsupported.
		/// </summary>
		public enum AccessoryClass
		{
			Unsupported,
			Hid,
			Ccid,
			MassStorage
		}

		/// <summary>
		/// Written as authenticationType inside authenticatedUserInfo, for example
		/// WindowsSmartCard.
		/// </summary>
		public enum AuthenticationType
		{
			Windows,
			WindowsSmartCard,
			Novell,
			LDAP,
			PIN,
			Other
		}

		/// <summary>
		/// Written as the binding field by name: Plain or Soap12.
		/// </summary>
		public enum WebApplicationBinding
		{
			Plain,
			Soap12
		}

		/// <summary>
		/// WS-Transfer and WS-Eventing action URIs used as the SOAP action of job accounting
		/// commands. Get is also the default action of CreateJediSoapCommand.
		/// </summary>
		public static class WSManagementActions
		{
			public const string Get = @"http://schemas.xmlsoap.org/ws/2004/09/transfer/Get";
			public const string Put = @"http://schemas.xmlsoap.org/ws/2004/09/transfer/Put";
			public const string Subscribe = @"http://schemas.xmlsoap.org/ws/2004/08/eventing/Subscribe";
			public const string Unsubscribe = @"http://schemas.xmlsoap.org/ws/2004/08/eventing/Unsubscribe";
		}

		/// <summary>
		/// Sent by JobAccountingSetServiceDefaults exactly as named, for example Level2.
		/// </summary>
		public enum JobAccountingLevel
		{
			Unknown,
			Level1,
			Level2,
			Level3
		}

		/// <summary>
		/// JobAccountingSetServiceDefaults lowercases these names, sending job or page.
		/// </summary>
		public enum JobAccountingDataIntegrityLevel
		{
			Unknown,
			Job,
			Page
		}

		#endregion

		#region Private Members...

		/// <summary>
		/// Namespace declaration strings, set once in the static constructor from the two patterns
		/// above and attached to every OXPd or job accounting command.
		/// </summary>
		private static readonly string OXPdAllNamespaces;
		private static readonly string JediAllNamespaces;

		#endregion

		#region Services...

		/// <summary>
		/// Static field initializers run in declaration order before the static constructor body,
		/// so every definition below exists by the time the constructor reads NamespaceBase. The
		/// common, security and two agent definitions have an empty URL path; the agent ones are
		/// used for Response messages built with a RelatesTo id.
		/// </summary>
		private static readonly HPSoapServiceDefinition OXPdCommon = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/common/2010/04/14", soapActionSuffix: string.Empty, urlPath: string.Empty, resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdUIConfiguration = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/uiconfiguration/2010/04/14", soapActionSuffix: @"/IUIConfigurationService", urlPath: @"/hp/device/webservices/OXPd/UIConfigurationService", resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdAuthorization = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/authorization/2013/03/01", soapActionSuffix: @"/IAuthorizationService", urlPath: @"/hp/device/webservices/OXPd/AuthorizationService", resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdAuthorizationAgent = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/authorizationagent/2013/03/01", soapActionSuffix: @"/IAuthorizationAgentService", urlPath: string.Empty, resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdAuthentication = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/authentication/2013/03/01", soapActionSuffix: @"/IAuthenticationService", urlPath: @"/hp/device/webservices/OXPd/AuthenticationService", resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdAuthenticationAgent = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/authenticationagent/2013/03/01", soapActionSuffix: @"/IAuthenticationAgentService", urlPath: string.Empty, resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdAccessories = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/accessories/2010/04/14", soapActionSuffix: @"/IAccessoriesService", urlPath: @"/hp/device/webservices/OXPd/AccessoriesService", resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdSecurity = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/domain/security/2013/03/01", soapActionSuffix: string.Empty, urlPath: string.Empty, resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdScan = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/scan/2010/04/14", soapActionSuffix: @"/IScanService", urlPath: @"/hp/device/webservices/OXPd/ScanService", resourceURIBase: string.Empty);
		private static readonly HPSoapServiceDefinition OXPdCertificate = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/certificatemanagement/2010/04/14", soapActionSuffix: @"/ICertificateManagementService", urlPath: @"/hp/device/webservices/OXPd/CertificateManagementService", resourceURIBase: string.Empty);
		/// <summary>
		/// The only WS-Management service. Its action suffix is empty because actions come from
		/// WSManagementActions, and job accounting builders extend its resource URI base with ':'
		/// and the command name.
		/// </summary>
		private static readonly HPSoapServiceDefinition JediJobAccounting = new HPSoapServiceDefinition(namespaceBase: @"http://www.hp.com/schemas/imaging/OXPd/service/jobaccounting/2009/01/13", soapActionSuffix: string.Empty, urlPath: @"/jobaccounting", resourceURIBase: @"urn:hp:imaging:OXPd:service:jobaccounting:JobAccountingService");

		#endregion

		#region Public Properties...

		/// <summary>
		/// Prefix table for the same namespaces that OXPdAllNamespaces declares, filled once by the
		/// static constructor. Callers can use it to resolve these prefixes in XPath queries.
		/// </summary>
		public static readonly XmlNamespaceManager OXPdNamespaces = new XmlNamespaceManager(new NameTable());

		#endregion

		#region Constructors...

		static HPSoapMessageBuilder()
		{
			OXPdNamespaces.AddNamespace("common", OXPdCommon.NamespaceBase);
			OXPdNamespaces.AddNamespace("uiconfiguration", OXPdUIConfiguration.NamespaceBase);
			OXPdNamespaces.AddNamespace("authorization", OXPdAuthorization.NamespaceBase);
			OXPdNamespaces.AddNamespace("authentication", OXPdAuthentication.NamespaceBase);
			OXPdNamespaces.AddNamespace("authenticationagent", OXPdAuthenticationAgent.NamespaceBase);
			OXPdNamespaces.AddNamespace("accessories", OXPdAccessories.NamespaceBase);
			// Both scurity and security are bound to the security namespace, so a query written
			// with either prefix resolves to the same URI.
			OXPdNamespaces.AddNamespace("scurity", OXPdSecurity.NamespaceBase);
			OXPdNamespaces.AddNamespace("security", OXPdSecurity.NamespaceBase);
			OXPdNamespaces.AddNamespace("scan", OXPdScan.NamespaceBase);
			OXPdNamespaces.AddNamespace("cert", OXPdCertificate.NamespaceBase);

			// Argument order must follow the placeholder order in OXPdAllNamespacesPattern;
			// swapping two arguments would bind a prefix to the wrong service namespace.
			OXPdAllNamespaces = string.Format(OXPdAllNamespacesPattern, OXPdCommon.NamespaceBase, OXPdUIConfiguration.NamespaceBase, OXPdAuthorization.NamespaceBase, OXPdAuthentication.NamespaceBase, OXPdAuthenticationAgent.NamespaceBase, OXPdAccessories.NamespaceBase, OXPdSecurity.NamespaceBase, OXPdScan.NamespaceBase, OXPdCertificate.NamespaceBase);
			JediAllNamespaces = string.Format(JediAllNamespacesPattern, JediJobAccounting.NamespaceBase);
		}

		#endregion

		#region Certificate Management Services...

		/// <summary>
		/// The Base64 certificate text goes into cert:certificate as given; this method neither
		/// checks nor decodes it.
		/// </summary>
		public static HPSoapCommand ImportCertificate(string b64Cert)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"ImportCertificate", OXPdCertificate);

			command.SoapMessageBuilder.Body
				.BeginElement(@"cert:ImportCertificate")
					.BeginElement(@"cert:certificate")
					.Write(b64Cert)
					.EndElement(@"cert:certificate")
				.EndElement(@"cert:ImportCertificate");

			return command;
		}

		public static HPSoapCommand ExportCertificates()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"ExportCertificates", OXPdCertificate);

			command.SoapMessageBuilder.Body
				.BeginElement(@"cert:ExportCertificates")
				.EndElement(@"cert:ExportCertificates");

			return command;
		}

		/// <summary>
		/// Same body shape as ImportCertificate, wrapped in RemoveCertificate instead.
		/// </summary>
		public static HPSoapCommand RemoveCertificate(string b64Cert)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"RemoveCertificate", OXPdCertificate);

			command.SoapMessageBuilder.Body
				.BeginElement(@"cert:RemoveCertificate")
					.BeginElement(@"cert:certificate")
					.Write(b64Cert)
					.EndElement(@"cert:certificate")
				.EndElement(@"cert:RemoveCertificate");

			return command;
		}

		#endregion

		#region Device UI Configuration Services...

		/// <summary>
		/// Parameterless request: the body is a single empty element whose name matches the last
		/// segment of the SOAP action.
		/// </summary>
		public static HPSoapCommand GetUIAttributes()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetUIAttributes", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body
				.WriteElement(@"uiconfiguration:GetUIAttributes");

			return command;
		}

		public static HPSoapCommand GetTopLevelButtonRecords()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetTopLevelButtonRecords", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body
				.WriteElement(@"uiconfiguration:GetTopLevelButtonRecords");

			return command;
		}

		public static HPSoapCommand GetTopLevelButtonRecord(Guid buttonId)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetTopLevelButtonRecord", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body
				.BeginElement(@"uiconfiguration:GetTopLevelButtonRecord")
				.WriteField(@"uiconfiguration:buttonId", buttonId)
				.EndElement(@"uiconfiguration:GetTopLevelButtonRecord");

			return command;
		}

		/// <summary>
		/// Writes topLevelButtonRecord in a fixed order: id, title, description, requestedPosition,
		/// browserTarget, icon. Optional parts are left out when null or empty, so a button with
		/// only an Id yields a record holding just the id.
		/// </summary>
		public static HPSoapCommand RegisterTopLevelButton(TopLevelButton button)
		{
			Contract.NotNull(button, nameof(button));

			HPSoapCommand command = CreateOXPdSoapCommand(@"RegisterTopLevelButton", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body.BeginElement(@"uiconfiguration:RegisterTopLevelButton");
			command.SoapMessageBuilder.Body.BeginElement(@"uiconfiguration:topLevelButtonRecord")
				.WriteField(@"uiconfiguration:id", button.Id);
			WriteLocalizedProperty(command, @"uiconfiguration:title", button.Title);
			WriteLocalizedProperty(command, @"uiconfiguration:description", button.Description);

			// Only 1 through 65535 is sent. 0 means no requested position, and values above 0xFFFF
			// are dropped rather than clamped.
			if (button.RequestedPosition > 0 && button.RequestedPosition <= 0xFFFF)
			{
				command.SoapMessageBuilder.Body.WriteField(@"uiconfiguration:requestedPosition", button.RequestedPosition);
			}

			if (button.BrowserTarget != null)
			{
				command.SoapMessageBuilder.Body.BeginElement(@"uiconfiguration:browserTarget");
				if (!string.IsNullOrEmpty(button.BrowserTarget.InitialPostQueryFormatString))
				{
					command.SoapMessageBuilder.Body.WriteField(@"uiconfiguration:initialPostQueryFormatString", button.BrowserTarget.InitialPostQueryFormatString);
				}
				if (button.BrowserTarget.WebApplication != null)
				{
					// The web application is written inline with uri and binding only. Unlike
					// WebResource.SerializeTo, no credentials block is emitted, and the wrapper
					// uses the uiconfiguration prefix.
					command.SoapMessageBuilder.Body
						.BeginElement(@"uiconfiguration:webApplication")
						.WriteField(@"common:uri", button.BrowserTarget.WebApplication.Uri.ToString())
						.WriteField(@"common:binding", button.BrowserTarget.WebApplication.Binding.ToString())
						.EndElement(@"uiconfiguration:webApplication");
				}
				command.SoapMessageBuilder.Body.EndElement(@"uiconfiguration:browserTarget");
			}

			if (button.Icon != null && button.Icon.Length > 0)
			{
				command.SoapMessageBuilder.Body.WriteField(@"uiconfiguration:icon", Convert.ToBase64String(button.Icon));
			}

			command.SoapMessageBuilder.Body.EndElement(@"uiconfiguration:topLevelButtonRecord");

			command.SoapMessageBuilder.Body.EndElement(@"uiconfiguration:RegisterTopLevelButton");

			return command;
		}

		public static HPSoapCommand UnregisterTopLevelButton(Guid buttonId)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"UnregisterTopLevelButton", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body
				.BeginElement(@"uiconfiguration:UnregisterTopLevelButton")
				.WriteField(@"uiconfiguration:buttonId", buttonId)
				.EndElement(@"uiconfiguration:UnregisterTopLevelButton");

			return command;
		}

		/// <summary>
		/// Unlike GetPermissions, a null culture goes to the Contract.NotNull check instead of
		/// falling back to a default. The culture's Name, such as de-DE, is what gets sent.
		/// </summary>
		public static HPSoapCommand GetApplicationAccessPoints(CultureInfo cultureInfo)
		{
			Contract.NotNull(cultureInfo, nameof(cultureInfo));

			HPSoapCommand command = CreateOXPdSoapCommand(@"GetApplicationAccessPoints", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body
				.BeginElement(@"uiconfiguration:GetApplicationAccessPoints")
				.WriteField(@"uiconfiguration:languageCode", cultureInfo.Name)
				.EndElement(@"uiconfiguration:GetApplicationAccessPoints");

			return command;
		}

		public static HPSoapCommand GetHomescreenMessage()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetHomescreenMessage", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body
				.WriteElement(@"uiconfiguration:GetHomescreenMessage");

			return command;
		}

		/// <summary>
		/// A null message still produces an empty SetHomescreenMessage element with no
		/// homescreenMessage child.
		/// </summary>
		public static HPSoapCommand SetHomescreenMessage(HomescreenMessage homescreenMessage)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"SetHomescreenMessage", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body.BeginElement(@"uiconfiguration:SetHomescreenMessage");
			if (homescreenMessage != null)
			{
				command.SoapMessageBuilder.Body.BeginElement(@"uiconfiguration:homescreenMessage");
				WriteLocalizedProperty(command, @"uiconfiguration:message", homescreenMessage.Message);
				// Visibility is sent as Always or GuestUsers, even when Message had no entries and
				// WriteLocalizedProperty wrote nothing.
				command.SoapMessageBuilder.Body.WriteField(@"uiconfiguration:visibility", homescreenMessage.Visibility.ToString()).EndElement(@"uiconfiguration:homescreenMessage");
			}
			command.SoapMessageBuilder.Body.EndElement(@"uiconfiguration:SetHomescreenMessage");

			return command;
		}

		/// <summary>
		/// applicationId is passed to WriteField as given, with no null or empty check here.
		/// </summary>
		public static HPSoapCommand SetDefaultApplication(string applicationId)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"SetDefaultApplication", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body.BeginElement(@"uiconfiguration:SetDefaultApplication");
			command.SoapMessageBuilder.Body.WriteField(@"uiconfiguration:applicationId", applicationId);
			command.SoapMessageBuilder.Body.EndElement(@"uiconfiguration:SetDefaultApplication");

			return command;
		}

		public static HPSoapCommand GetCustomMessage()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetCustomMessage", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body
				.WriteElement(@"uiconfiguration:GetCustomMessage");

			return command;
		}

		/// <summary>
		/// With a null or empty property, WriteLocalizedProperty writes nothing and the request
		/// carries an empty SetCustomMessage element.
		/// </summary>
		public static HPSoapCommand SetCustomMessage(LocalizedProperty message)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"SetCustomMessage", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body.BeginElement(@"uiconfiguration:SetCustomMessage");
			WriteLocalizedProperty(command, @"uiconfiguration:message", message);
			command.SoapMessageBuilder.Body.EndElement(@"uiconfiguration:SetCustomMessage");

			return command;
		}

		public static HPSoapCommand EndUserSession(string uiContextId)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"EndUserSession", OXPdUIConfiguration);

			command.SoapMessageBuilder.Body
				.BeginElement(@"uiconfiguration:EndUserSession")
				.WriteField(@"uiconfiguration:uiContextId", uiContextId)
				.EndElement(@"uiconfiguration:EndUserSession");

			return command;
		}

		#endregion

		#region Proxy Authorization Services...

		public static HPSoapCommand GetConfiguration()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetConfiguration", OXPdAuthorization);

			command.SoapMessageBuilder.Body
				.WriteElement(@"authorization:GetConfiguration");

			return command;
		}

		/// <summary>
		/// A null configuration sends an empty SetConfiguration element. Otherwise the fields
		/// follow a fixed order: id, name, localized name and description, agent, guest
		/// permissions, the add-new flag, guest overrides, the sign-in map, and then the scalar
		/// settings ending with serverContextId.
		/// </summary>
		public static HPSoapCommand SetConfiguration(ProxyConfiguration proxyConfiguration)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"SetConfiguration", OXPdAuthorization);

			command.SoapMessageBuilder.Body.BeginElement(@"authorization:SetConfiguration");
			if (proxyConfiguration != null)
			{
				command.SoapMessageBuilder.Body.BeginElement(@"authorization:proxyConfiguration").WriteField(@"authorization:id", proxyConfiguration.Id).WriteField(@"authorization:name", proxyConfiguration.Name);
				WriteLocalizedProperty(command, @"authorization:localizedName", proxyConfiguration.NameLocalized);
				WriteLocalizedProperty(command, @"authorization:localizedDescription", proxyConfiguration.Description);
				if (proxyConfiguration.AuthorizationAgent != null)
				{
					// The agent block is written inline rather than through
					// WebResourceWithTimeout.SerializeTo. Credentials come right after binding, in
					// userName, password, domain order, and the timeouts follow them; switching to
					// SerializeTo would change this element order.
					command.SoapMessageBuilder.Body.BeginElement(@"authorization:authorizationAgent").WriteField(@"common:uri", proxyConfiguration.AuthorizationAgent.Uri.ToString()).WriteField(@"common:binding", proxyConfiguration.AuthorizationAgent.Binding.ToString());
					if (proxyConfiguration.AuthorizationAgent.NetworkCredentials != null)
					{
						command.SoapMessageBuilder.Body.BeginElement(@"common:networkCredentials").WriteField(@"common:userName", proxyConfiguration.AuthorizationAgent.NetworkCredentials.UserName).WriteField(@"common:password", proxyConfiguration.AuthorizationAgent.NetworkCredentials.Password).WriteField(@"common:domain", proxyConfiguration.AuthorizationAgent.NetworkCredentials.Domain).EndElement(@"common:networkCredentials");
					}
					command.SoapMessageBuilder.Body.WriteField(@"common:connectionTimeout", proxyConfiguration.AuthorizationAgent.ConnectionTimeout).WriteField(@"common:responseTimeout", proxyConfiguration.AuthorizationAgent.ResponseTimeout).EndElement(@"authorization:authorizationAgent");
				}
				// A null or empty permission set omits guestPermissionSet entirely. Otherwise each
				// id becomes a security:PermissionId child, in HashSet enumeration order.
				if (proxyConfiguration.GuestPermissionSet != null && proxyConfiguration.GuestPermissionSet.Count > 0)
				{
					command.SoapMessageBuilder.Body.BeginElement(@"authorization:guestPermissionSet");
					foreach (string permissionId in proxyConfiguration.GuestPermissionSet)
					{
						command.SoapMessageBuilder.Body.WriteField(@"security:PermissionId", permissionId);
					}
					command.SoapMessageBuilder.Body.EndElement(@"authorization:guestPermissionSet");
				}
				// Written as true or false in every case, even when no guest permissions are
				// listed.
				command.SoapMessageBuilder.Body.WriteField(@"authorization:addNewPermissionToGuestPermissionSet", proxyConfiguration.AddNewPermissionToGuestPermissionSet);
				// guestUserOverrides takes the authorization namespace as its default xmlns;
				// nothing is written when GuestUserOverrides is null.
				WriteUserOverrides(command, proxyConfiguration.GuestUserOverrides, "guestUserOverrides", OXPdAuthorization);
				if (proxyConfiguration.PermissionToSignInMethodMap != null && proxyConfiguration.PermissionToSignInMethodMap.Count > 0)
				{
					command.SoapMessageBuilder.Body.BeginElement(@"authorization:permissionToSignInMethodMap");
					// Each tuple becomes one PermissionToSignInMethod, with permissionId taken
					// from Item1 and signInMethodId from Item2.
					foreach (Tuple<Guid, Guid> permissionToSignInMethod in proxyConfiguration.PermissionToSignInMethodMap)
					{
						command.SoapMessageBuilder.Body.BeginElement(@"authorization:PermissionToSignInMethod").WriteField(@"authorization:permissionId", permissionToSignInMethod.Item1).WriteField(@"authorization:signInMethodId", permissionToSignInMethod.Item2).EndElement(@"authorization:PermissionToSignInMethod");
					}
					command.SoapMessageBuilder.Body.EndElement(@"authorization:permissionToSignInMethodMap");
				}
				command.SoapMessageBuilder.Body.WriteField(@"authorization:defaultSignInMethod", proxyConfiguration.DefaultSignInMethod).WriteField(@"authorization:enableSignInChoice", proxyConfiguration.EnableSignInChoice).WriteField(@"authorization:enableChangeNotification", proxyConfiguration.EnableChangeNotification).WriteField(@"authorization:changeNotificationMaxRetries", proxyConfiguration.ChangeNotificationMaxRetries).WriteField(@"authorization:changeNotificationRetryInterval", proxyConfiguration.ChangeNotificationRetryInterval).WriteField(@"authorization:serverContextId", proxyConfiguration.ServerContextId).EndElement(@"authorization:proxyConfiguration");
			}
			command.SoapMessageBuilder.Body.EndElement(@"authorization:SetConfiguration");

			return command;
		}

		public static HPSoapCommand GetPermissions(CultureInfo cultureInfo)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetPermissions", OXPdAuthorization);

			// A null culture falls back to en-us. CultureInfo normalises the name, so Name sends
			// en-US.
			if (cultureInfo == null)
			{
				cultureInfo = new CultureInfo(@"en-us");
			}

			command.SoapMessageBuilder.Body
				.BeginElement(@"authorization:GetPermissions")
				.WriteField(@"authorization:languageCode", cultureInfo.Name)
				.EndElement(@"authorization:GetPermissions");

			return command;
		}

		public static HPSoapCommand GetSignInMethods(CultureInfo cultureInfo)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetSignInMethods", OXPdAuthorization);

			if (cultureInfo == null)
			{
				cultureInfo = new CultureInfo(@"en-us");
			}

			command.SoapMessageBuilder.Body
				.BeginElement(@"authorization:GetSignInMethods")
				.WriteField(@"authorization:languageCode", cultureInfo.Name)
				.EndElement(@"authorization:GetSignInMethods");

			return command;
		}

		/// <summary>
		/// Builds the AuthorizeUserResponse for the device message identified by messageId, which
		/// becomes RelatesTo. Elements here carry unprefixed names with explicit xmlns attributes
		/// instead of the prefixes declared in OXPdAllNamespaces.
		/// </summary>
		public static HPSoapCommand AuthorizeUser(string messageId, UserAuthorizationResult userAuthorizationResult)
		{
			Contract.NotNull(userAuthorizationResult, nameof(userAuthorizationResult));

			HPSoapCommand command = CreateOXPdSoapCommand(@"AuthorizeUser", OXPdAuthorizationAgent, messageId);

			command.SoapMessageBuilder.Body.BeginElementWithAttribute(@"AuthorizeUserResponse", @"xmlns", OXPdAuthorizationAgent.NamespaceBase).BeginElementWithAttribute(@"AuthorizeUserResult", @"xmlns", OXPdAuthorizationAgent.NamespaceBase);
			// A null or empty permission set omits userPermissionSet. Each PermissionId is placed
			// in the security namespace through its own xmlns attribute.
			if (userAuthorizationResult.UserPermissionSet != null && userAuthorizationResult.UserPermissionSet.Count > 0)
			{
				command.SoapMessageBuilder.Body.BeginElementWithAttribute(@"userPermissionSet", @"xmlns", OXPdAuthorizationAgent.NamespaceBase);
				foreach (string permissionId in userAuthorizationResult.UserPermissionSet)
				{
					command.SoapMessageBuilder.Body.WriteFieldWithAttribute(@"PermissionId", @"xmlns", OXPdSecurity.NamespaceBase, permissionId.ToString());
				}
				command.SoapMessageBuilder.Body.EndElement(@"userPermissionSet");
			}
			WriteUserOverrides(command, userAuthorizationResult.AuthorizedUserOverrides, "authorizedUserOverrides", OXPdAuthorizationAgent);
			command.SoapMessageBuilder.Body.EndElement(@"AuthorizeUserResult").EndElement(@"AuthorizeUserResponse");

			return command;
		}

		#endregion

		#region Proxy Authentication Services...

		public static HPSoapCommand GetAuthenticationAgentRecords()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetAuthenticationAgentRecords", OXPdAuthentication);

			command.SoapMessageBuilder.Body
				.WriteElement(@"authentication:GetAuthenticationAgentRecords");

			return command;
		}

		/// <summary>
		/// Record fields follow a fixed order: id, name, localized name and description, agent,
		/// enablePrePromptCheck, userPromptTarget, then the sign-out settings and serverContextId.
		/// The record and the request element are both closed by the final chained call.
		/// </summary>
		public static HPSoapCommand RegisterAuthenticationAgent(AuthenticationAgentRecord authenticationAgentRecord)
		{
			Contract.NotNull(authenticationAgentRecord, nameof(authenticationAgentRecord));

			HPSoapCommand command = CreateOXPdSoapCommand(@"RegisterAuthenticationAgent", OXPdAuthentication);

			command.SoapMessageBuilder.Body.BeginElement(@"authentication:RegisterAuthenticationAgent");
			command.SoapMessageBuilder.Body.BeginElement(@"authentication:authenticationAgentRecord").WriteField(@"authentication:id", authenticationAgentRecord.Id).WriteField(@"authentication:name", authenticationAgentRecord.Name);
			WriteLocalizedProperty(command, @"authentication:localizedName", authenticationAgentRecord.NameLocalized);
			WriteLocalizedProperty(command, @"authentication:localizedDescription", authenticationAgentRecord.Description);
			if (authenticationAgentRecord.AuthenticationAgent != null)
			{
				// Same agent layout as SetConfiguration: uri, binding, optional credentials in
				// userName, password, domain order, then both timeouts.
				command.SoapMessageBuilder.Body.BeginElement(@"authentication:authenticationAgent").WriteField(@"common:uri", authenticationAgentRecord.AuthenticationAgent.Uri.ToString()).WriteField(@"common:binding", authenticationAgentRecord.AuthenticationAgent.Binding.ToString());
				if (authenticationAgentRecord.AuthenticationAgent.NetworkCredentials != null)
				{
					command.SoapMessageBuilder.Body.BeginElement(@"common:networkCredentials").WriteField(@"common:userName", authenticationAgentRecord.AuthenticationAgent.NetworkCredentials.UserName).WriteField(@"common:password", authenticationAgentRecord.AuthenticationAgent.NetworkCredentials.Password).WriteField(@"common:domain", authenticationAgentRecord.AuthenticationAgent.NetworkCredentials.Domain).EndElement(@"common:networkCredentials");
				}
				command.SoapMessageBuilder.Body.WriteField(@"common:connectionTimeout", authenticationAgentRecord.AuthenticationAgent.ConnectionTimeout).WriteField(@"common:responseTimeout", authenticationAgentRecord.AuthenticationAgent.ResponseTimeout).EndElement(@"authentication:authenticationAgent");
			}
			command.SoapMessageBuilder.Body.WriteField(@"authentication:enablePrePromptCheck", authenticationAgentRecord.EnablePrePromptCheck);
			if (authenticationAgentRecord.UserPromptTarget != null)
			{
				// initialPostQueryFormatString is written even when null or empty, whereas
				// RegisterTopLevelButton skips it in that case.
				command.SoapMessageBuilder.Body.BeginElement(@"authentication:userPromptTarget").WriteField(@"common:initialPostQueryFormatString", authenticationAgentRecord.UserPromptTarget.InitialPostQueryFormatString);
				if (authenticationAgentRecord.UserPromptTarget.WebApplication != null)
				{
					// Here webApplication carries credentials when they are present, but no
					// timeouts.
					command.SoapMessageBuilder.Body.BeginElement(@"common:webApplication").WriteField(@"common:uri", authenticationAgentRecord.UserPromptTarget.WebApplication.Uri.ToString()).WriteField(@"common:binding", authenticationAgentRecord.UserPromptTarget.WebApplication.Binding.ToString());
					if (authenticationAgentRecord.UserPromptTarget.WebApplication.NetworkCredentials != null)
					{
						command.SoapMessageBuilder.Body.BeginElement(@"common:networkCredentials").WriteField(@"common:userName", authenticationAgentRecord.UserPromptTarget.WebApplication.NetworkCredentials.UserName).WriteField(@"common:password", authenticationAgentRecord.UserPromptTarget.WebApplication.NetworkCredentials.Password).WriteField(@"common:domain", authenticationAgentRecord.UserPromptTarget.WebApplication.NetworkCredentials.Domain).EndElement(@"common:networkCredentials");
					}
					command.SoapMessageBuilder.Body.EndElement(@"common:webApplication");
				}
				command.SoapMessageBuilder.Body.EndElement(@"authentication:userPromptTarget");
			}
			command.SoapMessageBuilder.Body.WriteField(@"authentication:enableSignoutNotification", authenticationAgentRecord.EnableSignoutNotification).WriteField(@"authentication:signoutNotificationMaxRetries", authenticationAgentRecord.SignoutNotificationMaxRetries).WriteField(@"authentication:signoutNotificationRetryInterval", authenticationAgentRecord.SignoutNotificationRetryInterval).WriteField(@"authentication:serverContextId", authenticationAgentRecord.ServerContextId).EndElement(@"authentication:authenticationAgentRecord").EndElement(@"authentication:RegisterAuthenticationAgent");

			return command;
		}

		public static HPSoapCommand UnregisterAuthenticationAgent(Guid agentId)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"UnregisterAuthenticationAgent", OXPdAuthentication);

			command.SoapMessageBuilder.Body
				.BeginElement(@"authentication:UnregisterAuthenticationAgent")
				.WriteField(@"authentication:agentId", agentId)
				.EndElement(@"authentication:UnregisterAuthenticationAgent");

			return command;
		}

		/// <summary>
		/// Response to a device's pre-prompt request. messageId becomes RelatesTo and resultCode is
		/// the enum name; authenticationInfo follows when set, and failureMessage only when it has
		/// visible text.
		/// </summary>
		public static HPSoapCommand GetPrePromptResult(string messageId, PrePromptResult prePromptResult)
		{
			Contract.NotNull(prePromptResult, nameof(prePromptResult));

			HPSoapCommand command = CreateOXPdSoapCommand(@"GetPrePromptResult", OXPdAuthenticationAgent, messageId);

			command.SoapMessageBuilder.Body.BeginElementWithAttribute(@"GetPrePromptResultResponse", @"xmlns", OXPdAuthenticationAgent.NamespaceBase).BeginElementWithAttribute(@"GetPrePromptResultResult", @"xmlns", OXPdAuthenticationAgent.NamespaceBase).WriteField(@"resultCode", prePromptResult.ResultCode.ToString());
			WriteAuthenticationInfo(command, prePromptResult.AuthenticationInfo);
			if (!string.IsNullOrWhiteSpace(prePromptResult.FailureMessage))
			{
				command.SoapMessageBuilder.Body.WriteFieldWithAttribute(@"failureMessage", @"xmlns", OXPdAuthenticationAgent.NamespaceBase, prePromptResult.FailureMessage);
			}
			command.SoapMessageBuilder.Body.EndElement(@"GetPrePromptResultResult").EndElement(@"GetPrePromptResultResponse");

			return command;
		}

		/// <summary>
		/// Same layout as GetPrePromptResult, for the post-prompt stage, where ResultCode is
		/// Canceled, Failed or Succeeded.
		/// </summary>
		public static HPSoapCommand GetPostPromptResult(string messageId, PostPromptResult postPromptResult)
		{
			Contract.NotNull(postPromptResult, nameof(postPromptResult));

			HPSoapCommand command = CreateOXPdSoapCommand(@"GetPostPromptResult", OXPdAuthenticationAgent, messageId);

			command.SoapMessageBuilder.Body.BeginElementWithAttribute(@"GetPostPromptResultResponse", @"xmlns", OXPdAuthenticationAgent.NamespaceBase).BeginElementWithAttribute(@"GetPostPromptResultResult", @"xmlns", OXPdAuthenticationAgent.NamespaceBase).WriteField(@"resultCode", postPromptResult.ResultCode.ToString());
			WriteAuthenticationInfo(command, postPromptResult.AuthenticationInfo);
			if (!string.IsNullOrWhiteSpace(postPromptResult.FailureMessage))
			{
				command.SoapMessageBuilder.Body.WriteFieldWithAttribute(@"failureMessage", @"xmlns", OXPdAuthenticationAgent.NamespaceBase, postPromptResult.FailureMessage);
			}
			command.SoapMessageBuilder.Body.EndElement(@"GetPostPromptResultResult").EndElement(@"GetPostPromptResultResponse");

			return command;
		}

		/// <summary>
		/// Takes the agent Guid, while ReleaseAuthenticationContext below takes a context id
		/// string.
		/// </summary>
		public static HPSoapCommand ReserveAuthenticationContext(Guid authenticationAgentId)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"ReserveAuthenticationContext", OXPdAuthentication);

			command.SoapMessageBuilder.Body
				.BeginElement(@"authentication:ReserveAuthenticationContext")
				.WriteField(@"authentication:agentId", authenticationAgentId)
				.EndElement(@"authentication:ReserveAuthenticationContext");

			return command;
		}

		public static HPSoapCommand ReleaseAuthenticationContext(string authContextId)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"ReleaseAuthenticationContext", OXPdAuthentication);

			command.SoapMessageBuilder.Body
				.BeginElement(@"authentication:ReleaseAuthenticationContext")
				.WriteField(@"authentication:authenticationContextId", authContextId)
				.EndElement(@"authentication:ReleaseAuthenticationContext");

			return command;
		}

		/// <summary>
		/// Writes authenticationInfo inside a prompt result, in this order: user info, browser
		/// cookie, token, password, preferences, overrides. A null argument writes nothing, so the
		/// result then holds only its code and optional failure message.
		/// </summary>
		private static void WriteAuthenticationInfo(HPSoapCommand soapCommand, AuthenticationInfo authenticationInfo)
		{
			if (authenticationInfo == null)
			{
				return;
			}

			soapCommand.SoapMessageBuilder.Body.BeginElementWithAttribute(@"authenticationInfo", @"xmlns", OXPdAuthenticationAgent.NamespaceBase);
			if (authenticationInfo.AuthenticatedUserInfo != null)
			{
				// User fields take the security namespace as default xmlns, while their wrapper
				// uses the authentication agent namespace. authenticationType is written in every
				// case, as the enum name.
				soapCommand.SoapMessageBuilder.Body
					.BeginElementWithAttribute(@"authenticatedUserInfo", @"xmlns", OXPdAuthenticationAgent.NamespaceBase)
					.WriteFieldWithAttribute(@"authenticationType", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.AuthenticatedUserInfo.AuthenticationType.ToString())
					.WriteFieldWithAttribute(@"fullyQualifiedUserName", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.AuthenticatedUserInfo.FullyQualifiedUserName, true)
					.WriteFieldWithAttribute(@"userName", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.AuthenticatedUserInfo.UserName, true)
					.WriteFieldWithAttribute(@"displayName", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.AuthenticatedUserInfo.DisplayName, true)
					.WriteFieldWithAttribute(@"sidString", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.AuthenticatedUserInfo.SidString, true)
					.WriteFieldWithAttribute(@"userDomain", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.AuthenticatedUserInfo.UserDomain, true)
					.WriteFieldWithAttribute(@"emailAddress", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.AuthenticatedUserInfo.EmailAddress, true);
				// Each pair becomes a KeyValuePair in the common namespace, with key from Item1
				// and valueString from Item2. An empty list leaves keyValuePairs out.
				if (authenticationInfo.AuthenticatedUserInfo.KeyValuePairs != null && authenticationInfo.AuthenticatedUserInfo.KeyValuePairs.Count > 0)
				{
					soapCommand.SoapMessageBuilder.Body.BeginElementWithAttribute(@"keyValuePairs", @"xmlns", OXPdSecurity.NamespaceBase);
					foreach ((string, string) keyValuePair in authenticationInfo.AuthenticatedUserInfo.KeyValuePairs)
					{
						soapCommand.SoapMessageBuilder.Body.BeginElementWithAttribute(@"KeyValuePair", @"xmlns", OXPdCommon.NamespaceBase).WriteFieldWithAttribute(@"key", @"xmlns", OXPdCommon.NamespaceBase, keyValuePair.Item1).WriteFieldWithAttribute(@"valueString", @"xmlns", OXPdCommon.NamespaceBase, keyValuePair.Item2).EndElement(@"KeyValuePair");
					}
					soapCommand.SoapMessageBuilder.Body.EndElement(@"keyValuePairs");
				}
				soapCommand.SoapMessageBuilder.Body.EndElement(@"authenticatedUserInfo");
			}
			// These three fields use the authentication agent namespace and sit between
			// authenticatedUserInfo and userPreferences.
			soapCommand.SoapMessageBuilder.Body
				.WriteFieldWithAttribute(@"browserCookie", @"xmlns", OXPdAuthenticationAgent.NamespaceBase, authenticationInfo.BrowserCookie, true)
				.WriteFieldWithAttribute(@"opaqueAuthenticationToken", @"xmlns", OXPdAuthenticationAgent.NamespaceBase, authenticationInfo.OpaqueAuthenticationToken, true)
				.WriteFieldWithAttribute(@"password", @"xmlns", OXPdAuthenticationAgent.NamespaceBase, authenticationInfo.Password, true);

			if (authenticationInfo.UserPreferences != null)
			{
				// languageCode is always present in userPreferences: the culture name, or en-US
				// when none is set.
				soapCommand.SoapMessageBuilder.Body
					.BeginElementWithAttribute(@"userPreferences", @"xmlns", OXPdAuthenticationAgent.NamespaceBase)
					.WriteFieldWithAttribute(@"languageCode", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.UserPreferences.LanguageCode != null ? authenticationInfo.UserPreferences.LanguageCode.Name : @"en-US")
					.WriteFieldWithAttribute(@"autoLaunchAppAccessPointId", @"xmlns", OXPdSecurity.NamespaceBase, authenticationInfo.UserPreferences.AutoLaunchAppAccessPointId, true)
					.EndElement(@"userPreferences");
			}

			// userOverrides closes the info block in the authentication agent namespace; null
			// overrides write nothing.
			WriteUserOverrides(soapCommand, authenticationInfo.UserOverrides, "userOverrides", OXPdAuthenticationAgent);

			soapCommand.SoapMessageBuilder.Body.EndElement(@"authenticationInfo");
		}

		#endregion

		#region Accessory Management Services...

		/// <summary>
		/// This and the next three queries send only an empty element named after the command.
		/// </summary>
		public static HPSoapCommand GetSupportedAccessoryClasses()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetSupportedAccessoryClasses", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.WriteElement(@"accessories:GetSupportedAccessoryClasses");

			return command;
		}

		public static HPSoapCommand GetSharedAccessoryRecords()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetSharedAccessoryRecords", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.WriteElement(@"accessories:GetSharedAccessoryRecords");

			return command;
		}

		public static HPSoapCommand GetOwnedAccessoryRecords()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetOwnedAccessoryRecords", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.WriteElement(@"accessories:GetOwnedAccessoryRecords");

			return command;
		}

		public static HPSoapCommand EnumerateAccessories()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"EnumerateAccessories", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.WriteElement(@"accessories:EnumerateAccessories");

			return command;
		}

		/// <summary>
		/// Sends vendorId, productId and serialNumber as separate fields rather than the combined
		/// UniqueId, followed by serverContextId and an optional callback.
		/// </summary>
		public static HPSoapCommand RegisterOwnedAccessory(OwnedAccessoryRecord ownedAccessoryRecord)
		{
			Contract.NotNull(ownedAccessoryRecord, nameof(ownedAccessoryRecord));

			HPSoapCommand command = CreateOXPdSoapCommand(@"RegisterOwnedAccessory", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:RegisterOwnedAccessory")
				.BeginElement(@"accessories:ownedAccessoryRecord")
				.WriteField(@"accessories:vendorId", ownedAccessoryRecord.VendorId)
				.WriteField(@"accessories:productId", ownedAccessoryRecord.ProductId)
				.WriteField(@"accessories:serialNumber", ownedAccessoryRecord.SerialNumber)
				.WriteField(@"accessories:serverContextId", ownedAccessoryRecord.ServerContextId);

			// Callback layout: uri, binding, optional credentials in userName, password, domain
			// order, then both timeouts.
			if (ownedAccessoryRecord.Callback != null)
			{
				command.SoapMessageBuilder.Body.BeginElement(@"accessories:callback")
					.WriteField(@"common:uri", ownedAccessoryRecord.Callback.Uri.ToString())
					.WriteField(@"common:binding", ownedAccessoryRecord.Callback.Binding.ToString());
				if (ownedAccessoryRecord.Callback.NetworkCredentials != null)
				{
					command.SoapMessageBuilder.Body.BeginElement(@"common:networkCredentials")
						.WriteField(@"common:userName", ownedAccessoryRecord.Callback.NetworkCredentials.UserName)
						.WriteField(@"common:password", ownedAccessoryRecord.Callback.NetworkCredentials.Password)
						.WriteField(@"common:domain", ownedAccessoryRecord.Callback.NetworkCredentials.Domain)
						.EndElement(@"common:networkCredentials");
				}
				command.SoapMessageBuilder.Body
					.WriteField(@"common:connectionTimeout", ownedAccessoryRecord.Callback.ConnectionTimeout)
					.WriteField(@"common:responseTimeout", ownedAccessoryRecord.Callback.ResponseTimeout)
					.EndElement(@"accessories:callback");
			}

			command.SoapMessageBuilder.Body
				.EndElement(@"accessories:ownedAccessoryRecord")
				.EndElement(@"accessories:RegisterOwnedAccessory");

			return command;
		}

		/// <summary>
		/// Accepts any Accessory, including an OwnedAccessoryRecord; only the three identifying
		/// fields are sent.
		/// </summary>
		public static HPSoapCommand ResendOwnedAccessoryEvent(Accessory accessory)
		{
			Contract.NotNull(accessory, nameof(accessory));

			HPSoapCommand command = CreateOXPdSoapCommand(@"ResendOwnedAccessoryEvent", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:ResendOwnedAccessoryEvent")
				.WriteField(@"accessories:vendorId", accessory.VendorId)
				.WriteField(@"accessories:productId", accessory.ProductId)
				.WriteField(@"accessories:serialNumber", accessory.SerialNumber)
				.EndElement(@"accessories:ResendOwnedAccessoryEvent");

			return command;
		}

		/// <summary>
		/// Same three identifying fields as ResendOwnedAccessoryEvent, under UnregisterAccessory.
		/// </summary>
		public static HPSoapCommand UnregisterAccessory(Accessory accessory)
		{
			Contract.NotNull(accessory, nameof(accessory));

			HPSoapCommand command = CreateOXPdSoapCommand(@"UnregisterAccessory", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:UnregisterAccessory")
				.WriteField(@"accessories:vendorId", accessory.VendorId)
				.WriteField(@"accessories:productId", accessory.ProductId)
				.WriteField(@"accessories:serialNumber", accessory.SerialNumber)
				.EndElement(@"accessories:UnregisterAccessory");

			return command;
		}

		/// <summary>
		/// Each HID command identifies the accessory by the context id string, which passes through
		/// Contract.NotNull before the command is built.
		/// </summary>
		public static HPSoapCommand HidOpen(string accessoryContextId)
		{
			Contract.NotNull(accessoryContextId, nameof(accessoryContextId));

			HPSoapCommand command = CreateOXPdSoapCommand(@"HidOpen", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:HidOpen")
				.WriteField(@"accessories:accessoryContextId", accessoryContextId)
				.EndElement(@"accessories:HidOpen");

			return command;
		}

		public static HPSoapCommand HidClose(string accessoryContextId)
		{
			Contract.NotNull(accessoryContextId, nameof(accessoryContextId));

			HPSoapCommand command = CreateOXPdSoapCommand(@"HidClose", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:HidClose")
				.WriteField(@"accessories:accessoryContextId", accessoryContextId)
				.EndElement(@"accessories:HidClose");

			return command;
		}

		public static HPSoapCommand HidGetInfo(string accessoryContextId)
		{
			Contract.NotNull(accessoryContextId, nameof(accessoryContextId));

			HPSoapCommand command = CreateOXPdSoapCommand(@"HidGetInfo", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:HidGetInfo")
				.WriteField(@"accessories:accessoryContextId", accessoryContextId)
				.EndElement(@"accessories:HidGetInfo");

			return command;
		}

		/// <summary>
		/// reportType is sent by name: Input, Output or Feature.
		/// </summary>
		public static HPSoapCommand HidReadReport(string accessoryContextId, HidReportType reportType)
		{
			Contract.NotNull(accessoryContextId, nameof(accessoryContextId));

			HPSoapCommand command = CreateOXPdSoapCommand(@"HidReadReport", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:HidReadReport")
				.WriteField(@"accessories:accessoryContextId", accessoryContextId)
				.WriteField(@"accessories:reportType", reportType.ToString())
				.EndElement(@"accessories:HidReadReport");

			return command;
		}

		/// <summary>
		/// serverContextId is not checked and is written even when null. The optional callback
		/// block has the same layout as the one in RegisterOwnedAccessory.
		/// </summary>
		public static HPSoapCommand HidStartReading(string accessoryContextId, string serverContextId, WebResourceWithTimeout callback)
		{
			Contract.NotNull(accessoryContextId, nameof(accessoryContextId));

			HPSoapCommand command = CreateOXPdSoapCommand(@"HidStartReading", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:HidStartReading")
				.WriteField(@"accessories:accessoryContextId", accessoryContextId)
				.WriteField(@"accessories:serverContextId", serverContextId);
			if (callback != null)
			{
				command.SoapMessageBuilder.Body.BeginElement(@"accessories:callback")
					.WriteField(@"common:uri", callback.Uri.ToString())
					.WriteField(@"common:binding", callback.Binding.ToString());
				if (callback.NetworkCredentials != null)
				{
					command.SoapMessageBuilder.Body.BeginElement(@"common:networkCredentials")
						.WriteField(@"common:userName", callback.NetworkCredentials.UserName)
						.WriteField(@"common:password", callback.NetworkCredentials.Password)
						.WriteField(@"common:domain", callback.NetworkCredentials.Domain)
						.EndElement(@"common:networkCredentials");
				}
				command.SoapMessageBuilder.Body
					.WriteField(@"common:connectionTimeout", callback.ConnectionTimeout)
					.WriteField(@"common:responseTimeout", callback.ResponseTimeout)
					.EndElement(@"accessories:callback");
			}
			command.SoapMessageBuilder.Body.EndElement(@"accessories:HidStartReading");

			return command;
		}

		public static HPSoapCommand HidStopReading(string accessoryContextId)
		{
			Contract.NotNull(accessoryContextId, nameof(accessoryContextId));

			HPSoapCommand command = CreateOXPdSoapCommand(@"HidStopReading", OXPdAccessories);

			command.SoapMessageBuilder.Body
				.BeginElement(@"accessories:HidStopReading")
				.WriteField(@"accessories:accessoryContextId", accessoryContextId)
				.EndElement(@"accessories:HidStopReading");

			return command;
		}

		#endregion

		#region Device Scan Services...

		public static HPSoapCommand GetScannerStatus()
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetScannerStatus", OXPdScan);

			command.SoapMessageBuilder.Body.WriteElement(@"scan:GetScannerStatus");

			return command;
		}

		/// <summary>
		/// The command name GetBasicOptionsProfile2 differs from the method name and sets both the
		/// SOAP action and the body element; transMode goes out by its enum name.
		/// </summary>
		public static HPSoapCommand GetBasicOptionProfile(TransmissionMode transMode)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetBasicOptionsProfile2", OXPdScan);

			command.SoapMessageBuilder.Body
				.BeginElement(@"scan:GetBasicOptionsProfile2")
				.WriteField(@"scan:transmissionMode", transMode.ToString())
				.EndElement(@"scan:GetBasicOptionsProfile2");

			return command;
		}

		/// <summary>
		/// fileType and colorMode are both sent by their enum names.
		/// </summary>
		public static HPSoapCommand GetFileOptionProfile(FileType fileType, ScanColorMode colorMode)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"GetFileOptionsProfile", OXPdScan);

			command.SoapMessageBuilder.Body
				.BeginElement(@"scan:GetFileOptionsProfile")
				.WriteField(@"scan:fileType", fileType.ToString())
				.WriteField(@"scan:colorMode", colorMode.ToString())
				.EndElement(@"scan:GetFileOptionsProfile");

			return command;
		}

		/// <summary>
		/// scanTicket must be non-null, because its SerializeTo is called directly. It receives
		/// scanTicket as the root name and scan as the prefix, inside ValidateScanTicket2.
		/// </summary>
		public static HPSoapCommand ValidateScanTicket(ScanTicket scanTicket)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"ValidateScanTicket2", OXPdScan);

			command.SoapMessageBuilder.Body.BeginElement(@"scan:ValidateScanTicket2");
			scanTicket.SerializeTo(command.SoapMessageBuilder.Body, @"scanTicket", @"scan");
			command.SoapMessageBuilder.Body.EndElement(@"scan:ValidateScanTicket2");

			return command;
		}

		/// <summary>
		/// uiContextId and serverContextId come before the ticket. The command name StartScanJob2
		/// sets both the action and the body element.
		/// </summary>
		public static HPSoapCommand StartScanJob(string uiContextId, string serverContextId, ScanTicket scanTicket)
		{
			HPSoapCommand command = CreateOXPdSoapCommand(@"StartScanJob2", OXPdScan);

			command.SoapMessageBuilder.Body.BeginElement(@"scan:StartScanJob2");
			command.SoapMessageBuilder.Body.WriteField(@"scan:uiContextId", uiContextId).WriteField(@"scan:serverContextId", serverContextId);
			scanTicket.SerializeTo(command.SoapMessageBuilder.Body, @"scanTicket", @"scan");
			command.SoapMessageBuilder.Body.EndElement(@"scan:StartScanJob2");

			return command;
		}

		#endregion

		#region Job Accounting Services...

		/// <summary>
		/// Job accounting commands use the WS-Management form: the SOAP action is a WS-Transfer or
		/// WS-Eventing URI, and the target resource goes into the header as wsman:ResourceURI. This
		/// command reads the eventing subscription list, whose resource URI is fixed rather than
		/// built from ResourceURIBase.
		/// </summary>
		public static HPSoapCommand JobAccountingSubscriptionList()
		{
			HPSoapCommand command = CreateJediSoapCommand(@"SubscriptionList", JediJobAccounting, WSManagementActions.Get);

			command.SoapMessageBuilder.Header
				.WriteField(@"wsman:ResourceURI", @"urn:hp:imaging:con:service:eventing:SubscriptionList");

			command.SoapMessageBuilder.Body
				.WriteElement(@"jobaccounting:Subscriptions");

			return command;
		}

		public static HPSoapCommand JobAccountingSubscribe(JobAccountingSubscription jobAccountingSubscription)
		{
			Contract.NotNull(jobAccountingSubscription, nameof(jobAccountingSubscription));

			// The action is the WS-Eventing Subscribe URI, the same text as
			// WSManagementActions.Subscribe.
			HPSoapCommand command = CreateJediSoapCommand(@"Subscribe", JediJobAccounting, @"http://schemas.xmlsoap.org/ws/2004/08/eventing/Subscribe");

			// The header selects the HPEvent resource and narrows it with a Selector named EventID
			// whose value is jobComplete.
			command.SoapMessageBuilder.Header
				.WriteField(@"wsman:ResourceURI", @"urn:hp:eventing:HPEvent")
				.BeginElement(@"wsman:SelectorSet")
				.WriteFieldWithAttribute(@"wsman:Selector", @"Name", @"EventID", @"jobComplete")
				.EndElement(@"wsman:SelectorSet");

			// The body writes the callback address twice, under EndTo and under NotifyTo, each
			// with the event cookie as a reference parameter whose prefix is declared on that
			// element. The Delivery Mode attribute is the URI from WseDeliveryMode.ToString.
			command.SoapMessageBuilder.Body
				.BeginElement(@"eventing:Subscribe")
				.BeginElement(@"eventing:EndTo")
				.WriteField(@"wsa:Address", jobAccountingSubscription.Callback.ToString())
				.BeginElement(@"wsa:ReferenceParameters")
				.WriteFieldWithAttribute(@"EventCookie:EventCookie", @"xmlns:EventCookie", @"watchdocEventCookie", jobAccountingSubscription.EventCookie)
				.EndElement(@"wsa:ReferenceParameters")
				.EndElement(@"eventing:EndTo")
				.BeginElementWithAttribute(@"eventing:Delivery", @"Mode", jobAccountingSubscription.DeliveryMode.ToString())
				.BeginElementWithAttribute(@"eventing:NotifyTo", @"xmlns", jobAccountingSubscription.Callback.ToString())
				.WriteField(@"wsa:Address", jobAccountingSubscription.Callback.ToString())
				.BeginElement(@"wsa:ReferenceParameters")
				.WriteFieldWithAttribute(@"EventCookie:EventCookie", @"xmlns:EventCookie", @"watchdocEventCookie", jobAccountingSubscription.EventCookie)
				.EndElement(@"wsa:ReferenceParameters")
				.EndElement(@"eventing:NotifyTo")
				.EndElement(@"eventing:Delivery")
				.EndElement(@"eventing:Subscribe");

			return command;
		}

		/// <summary>
		/// The subscription identifier goes into the header as eventing:Identifier, alongside the
		/// same jobComplete selector; the body is an empty Unsubscribe element.
		/// </summary>
		public static HPSoapCommand JobAccountingUnsubscribe(string identifier)
		{
			HPSoapCommand command = CreateJediSoapCommand(@"Unsubscribe", JediJobAccounting, WSManagementActions.Unsubscribe);

			command.SoapMessageBuilder.Header
				.WriteField(@"eventing:Identifier", identifier)
				.BeginElement(@"wsman:SelectorSet")
				.WriteFieldWithAttribute(@"wsman:Selector", @"Name", @"EventID", @"jobComplete")
				.EndElement(@"wsman:SelectorSet");

			command.SoapMessageBuilder.Body
				.WriteElement(@"eventing:Unsubscribe");

			return command;
		}

		public static HPSoapCommand JobAccountingTable()
		{
			HPSoapCommand command = CreateJediSoapCommand(@"JobAccountingTable", JediJobAccounting, WSManagementActions.Get);

			// ResourceURI is the base, then ':', then CommandName, so here it ends in
			// :JobAccountingTable.
			command.SoapMessageBuilder.Header
				.WriteField(@"wsman:ResourceURI", JediJobAccounting.ResourceURIBase + ':' + command.CommandName);

			command.SoapMessageBuilder.Body
				.WriteElement(@"jobaccounting:JobAccountingTable");

			return command;
		}

		public static HPSoapCommand JobAccountingGetServiceDefaults()
		{
			// ServiceDefaults is read with Get here and written with Put by
			// JobAccountingSetServiceDefaults; both use the resource URI ending in
			// :ServiceDefaults.
			HPSoapCommand command = CreateJediSoapCommand(@"ServiceDefaults", JediJobAccounting, WSManagementActions.Get);

			command.SoapMessageBuilder.Header
				.WriteField(@"wsman:ResourceURI", JediJobAccounting.ResourceURIBase + ':' + command.CommandName);

			command.SoapMessageBuilder.Body
				.WriteElement(@"jobaccounting:ServiceDefaults");

			return command;
		}

		public static HPSoapCommand JobAccountingSetServiceDefaults(JobAccountingServiceDefaults jobAccountingServiceDefaults)
		{
			Contract.NotNull(jobAccountingServiceDefaults, nameof(jobAccountingServiceDefaults));

			HPSoapCommand command = CreateJediSoapCommand(@"ServiceDefaults", JediJobAccounting, WSManagementActions.Put);

			command.SoapMessageBuilder.Header
				.WriteField(@"wsman:ResourceURI", JediJobAccounting.ResourceURIBase + ':' + command.CommandName);

			// Level is sent as named (Level1 to Level3, or Unknown), while the integrity level is
			// lowercased, so Page is sent as page.
			command.SoapMessageBuilder.Body
				.BeginElement(@"jobaccounting:ServiceDefaults")
				.WriteField(@"jobaccounting:JobAccountingLevel", jobAccountingServiceDefaults.Level.ToString())
				.WriteField(@"jobaccounting:JobAccountingDataIntegrityLevel", jobAccountingServiceDefaults.DataIntegrityLevel.ToString().ToLowerInvariant())
				.EndElement(@"jobaccounting:ServiceDefaults");

			return command;
		}

		#endregion

		#region Private Members...

		/// <summary>
		/// Builds the SOAP action from the service's action base, '/', and the command name, for
		/// example the scan namespace followed by /IScanService/GetScannerStatus. It also attaches
		/// every OXPd namespace declaration. relatesTo stays null for requests and carries the
		/// device message id for agent responses.
		/// </summary>
		private static HPSoapCommand CreateOXPdSoapCommand(string commandName, HPSoapServiceDefinition soapServiceDefinition, string relatesTo = null)
		{
			Contract.NotNull(soapServiceDefinition, nameof(soapServiceDefinition));

			string soapAction = soapServiceDefinition.SoapActionBase + '/' + commandName;

			return CreateSoapCommand(commandName, soapServiceDefinition, OXPdAllNamespaces, soapAction, relatesTo);
		}

		/// <summary>
		/// Job accounting commands take their action from the caller, defaulting to WS-Transfer
		/// Get, and declare the wsman, eventing and jobaccounting prefixes.
		/// </summary>
		private static HPSoapCommand CreateJediSoapCommand(string commandName, HPSoapServiceDefinition soapServiceDefinition, string soapAction = WSManagementActions.Get, string relatesTo = null)
		{
			Contract.NotNull(soapServiceDefinition, nameof(soapServiceDefinition));

			return CreateSoapCommand(commandName, soapServiceDefinition, JediAllNamespaces, soapAction, relatesTo);
		}

		/// <summary>
		/// Every command gets a fresh builder from SoapMessageBuilder.EmptyNotIndented, so commands
		/// share no message state. UrlPath comes from the service definition and is empty for the
		/// agent and common ones. WS-Addressing headers are switched on for all commands, and the
		/// caller then writes header and body content through the returned command.
		/// </summary>
		private static HPSoapCommand CreateSoapCommand(string commandName, HPSoapServiceDefinition soapServiceDefinition, string customNamespaces, string soapAction, string relatesTo = null)
		{
			Contract.NotNull(soapServiceDefinition, nameof(soapServiceDefinition));

			var soapCommand = new HPSoapCommand()
			{
				CommandName = commandName,
				UrlPath = soapServiceDefinition.UrlPath,
				SoapMessageBuilder = SoapMessageBuilder.EmptyNotIndented()
			};
			soapCommand.SoapMessageBuilder.CustomNamespaces = customNamespaces;
			soapCommand.SoapMessageBuilder.IncludeWsaHeaders = true;
			soapCommand.SoapMessageBuilder.RelatesTo = relatesTo;
			soapCommand.SoapMessageBuilder.SoapAction = soapAction;

			return soapCommand;
		}

		/// <summary>
		/// Writes name containing one common:LocalizedString per entry, with code (the culture
		/// name) and value. A null property, null list or empty list writes nothing, and entries
		/// with a null Code are skipped, so a list made only of such entries yields an empty
		/// wrapper element. Entries en-US and fr-FR give two children in list order.
		/// </summary>
		private static void WriteLocalizedProperty(HPSoapCommand soapCommand, string name, LocalizedProperty localizedProperty)
		{
			Contract.NotNull(soapCommand, nameof(soapCommand));

			if (localizedProperty == null || localizedProperty.Values == null || localizedProperty.Values.Count == 0)
			{
				return;
			}

			soapCommand.SoapMessageBuilder.Body.OpenElement(name).EndAttributes();
			foreach (LocalizedString localizedString in localizedProperty.Values)
			{
				if (localizedString.Code != null)
				{
					soapCommand.SoapMessageBuilder.Body.OpenElement(@"common:LocalizedString").EndAttributes().WriteField(@"common:code", localizedString.Code.Name).WriteField(@"common:value", localizedString.Value).EndElement(@"common:LocalizedString");
				}
			}
			soapCommand.SoapMessageBuilder.Body.EndElement(name);
		}

		/// <summary>
		/// Writes a user overrides block called name, whose default xmlns is the given service's
		/// namespace; this lets the same code serve both authorization and authentication agent
		/// messages. Scalar fields and address wrappers use the security namespace, and address
		/// parts use the common namespace. Null overrides write nothing.
		/// </summary>
		private static void WriteUserOverrides(HPSoapCommand soapCommand, UserOverrides userOverrides, string name, HPSoapServiceDefinition soapServiceDefinition)
		{
			Contract.NotNull(soapCommand, nameof(soapCommand));

			if (userOverrides == null)
			{
				return;
			}

			// Local helper that captures soapCommand. A null address writes nothing rather than an
			// empty element.
			void WriteEmailAddressWithDisplayName(string emailAddressName, EmailAddressWithDisplayName emailAddress)
			{
				if (emailAddress != null)
				{
					soapCommand.SoapMessageBuilder.Body.BeginElementWithAttribute(emailAddressName, @"xmlns", OXPdSecurity.NamespaceBase).WriteFieldWithAttribute(@"emailAddress", @"xmlns", OXPdCommon.NamespaceBase, emailAddress.EmailAddress, true).WriteFieldWithAttribute(@"emailDisplayName", @"xmlns", OXPdCommon.NamespaceBase, emailAddress.EmailDisplayName, true).EndElement(emailAddressName);
				}
			}

			// Null or empty lists are left out. Inside a list each entry is named
			// EmailAddressWithDisplayName and null entries are skipped, so a list of only nulls
			// gives an empty wrapper.
			void WriteEmailAddressesWithDisplayName(string emailAddressesName, List<EmailAddressWithDisplayName> emailAddresses)
			{
				if (emailAddresses != null && emailAddresses.Count > 0)
				{
					soapCommand.SoapMessageBuilder.Body.BeginElementWithAttribute(emailAddressesName, @"xmlns", OXPdSecurity.NamespaceBase);
					foreach (EmailAddressWithDisplayName emailAddress in emailAddresses)
					{
						WriteEmailAddressWithDisplayName(@"EmailAddressWithDisplayName", emailAddress);
					}
					soapCommand.SoapMessageBuilder.Body.EndElement(emailAddressesName);
				}
			}

			soapCommand.SoapMessageBuilder.Body
				.BeginElementWithAttribute(name, @"xmlns", soapServiceDefinition.NamespaceBase)
				.WriteFieldWithAttribute(@"faxCompanyName", @"xmlns", OXPdSecurity.NamespaceBase, userOverrides.FaxCompanyName, true)
				.WriteFieldWithAttribute(@"faxBillingCode", @"xmlns", OXPdSecurity.NamespaceBase, userOverrides.FaxBillingCode, true);

			// Element order is fixed: fax fields, from, to, cc, bcc, subject, message.
			WriteEmailAddressWithDisplayName(@"emailFromAddress", userOverrides.EmailFromAddress);
			WriteEmailAddressesWithDisplayName(@"emailToAddresses", userOverrides.EmailToAddresses);
			WriteEmailAddressesWithDisplayName(@"emailCCAddresses", userOverrides.EmailCCAddresses);
			WriteEmailAddressesWithDisplayName(@"emailBCCAddresses", userOverrides.EmailBCCAddresses);

			soapCommand.SoapMessageBuilder.Body
				.WriteFieldWithAttribute(@"emailSubject", @"xmlns", OXPdSecurity.NamespaceBase, userOverrides.EmailSubject, true)
				.WriteFieldWithAttribute(@"emailMessage", @"xmlns", OXPdSecurity.NamespaceBase, userOverrides.EmailMessage, true)
				.EndElement(name);
		}

		#endregion

		#region TryParse...

		/// <summary>converts string value to <see cref="HomescreenMessageVisibility"/> equivalent</summary>
		public static bool TryParse(string value, out HomescreenMessageVisibility result)
		{
			// Enum.TryParse ignores case here, so guestusers maps to GuestUsers. It also accepts
			// numeric text, so 5 succeeds with an undefined value. Null or unknown text returns
			// false with result left at 0, which is Always.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		/// <summary>converts string value to <see cref="WebApplicationBinding"/> equivalent</summary>
		public static bool TryParse(string value, out WebApplicationBinding result)
		{
			// A failed parse leaves result at Plain, the zero member.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		/// <summary>converts string value to <see cref="PrePromptResultCode"/> equivalent</summary>
		public static bool TryParse(string value, out PrePromptResultCode result)
		{
			// A failed parse leaves result at Canceled, the zero member.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		/// <summary>converts string value to <see cref="PostPromptResultCode"/> equivalent</summary>
		public static bool TryParse(string value, out PostPromptResultCode result)
		{
			// A failed parse leaves result at Canceled, the zero member of the post-prompt codes.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		/// <summary>converts string value to <see cref="HidReportType"/> equivalent</summary>
		public static bool TryParse(string value, out HidReportType result)
		{
			// A failed parse leaves result at Input, the zero member.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		/// <summary>converts string value to <see cref="AccessoryClass"/> equivalent</summary>
		public static bool TryParse(string value, out AccessoryClass result)
		{
			// A failed parse leaves result at Unsupported, so the out value alone cannot tell
			// failure from a real Unsupported.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		/// <summary>converts string value to <see cref="AuthenticationType"/> equivalent</summary>
		public static bool TryParse(string value, out AuthenticationType result)
		{
			// A failed parse leaves result at Windows, the zero member, so the return value must
			// be checked.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		/// <summary>converts string value to <see cref="JobAccountingLevel"/> equivalent</summary>
		public static bool TryParse(string value, out JobAccountingLevel result)
		{
			// A failed parse leaves result at Unknown, the zero member.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		/// <summary>converts string value to <see cref="JobAccountingDataIntegrityLevel"/> equivalent</summary>
		public static bool TryParse(string value, out JobAccountingDataIntegrityLevel result)
		{
			// Case is ignored, so the lowercase job and page values written by
			// JobAccountingSetServiceDefaults parse back to Job and Page.
			return Enum.TryParse(value, ignoreCase: true, result: out result);
		}

		#endregion

	}

}
