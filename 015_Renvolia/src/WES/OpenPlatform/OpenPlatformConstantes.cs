/*
 * Compile-time settings shared by the OpenPlatform code: screen-size names, default SOAP and LDAP
 * connection values, timeouts, request dialects, an embedded resource name and the supported
 * platform versions. Callers copy const values into their own code when they are compiled, so a
 * changed const only takes effect once those callers are rebuilt.
 */
namespace Renvolia.WES.OpenPlatform
{
	public static class OpenPlatformConstantes
	{
		public const string ScreenSizeName1 = "wvga1";
		public const string ScreenSizeName1Old = "wvga1Old";
		public const string ScreenSizeName2 = "wvga2";
		public const string ScreenSizeName3 = "wvga3";

		/// <summary>
		/// Lists all four screen names, including the Old variant; the array is static readonly, so
		/// only the reference is fixed and its elements can still be overwritten.
		/// </summary>
		public static readonly string[] AllScreenSizeNames = new[] { ScreenSizeName1, ScreenSizeName1Old, ScreenSizeName2, ScreenSizeName3 };

		public const bool DefaultWebUiUseSsl = false;
		public const bool MfpDefaultSoapUseSsl = false;
		public const int MfpDefaultServicePort = 49629;
		public const int MfpDefaultSslServicePort = 49630;
		public const string MfpDefaultServicePath = "/OutputManagementService";
		public const string MfpDefaultAdminLogin = "admin";
		public const string MfpDefaultAdminPassword = "123456";

		/// <summary>
		/// The LDAP responder treats any login ending in this pattern's fixed suffix as a bind
		/// login and takes the second comma-separated part, minus its three-character "OU=" prefix,
		/// as the queue id; "CN=x,OU=Q1,CN=Authentication,DC=LDAP" yields "Q1".
		/// </summary>
		public const string LdapBindDefaultCNPattern = "CN={0},OU={1},CN=Authentication,DC=LDAP";
		public const string LdapBindDefaultPassword = "123456";
		/// <summary>
		/// 1000 * 40 evaluates to 40000.
		/// </summary>
		public const int SoapRequestTimeout = (1000 * 40);
		public const int SoapTokenValidityDurationInSeconds = 90;
		public const int TimeBetwwenNotificationSubscriptionCheckInHours = 5;
		public const int RenewSubscriptionIfLessInHours = 5;
		public const bool ForceUnsubscription = true;
		public const int LdapMaxSearchTimeout = 5;

		public const string DialectOkiV1 = "Oki_V1";
		public const string DialectToshibaV1 = "Toshiba_V1";
		public const string DefaultSearchRequestCardParameterName = "eBMUserCard";
		public const string DefaultSearchRequestPINParameterName = "eBMUserPin";

		public const string RoleInfoFileResourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.OpenPlatform.OpenPlatformRoles.xml";
	
		public const string OpenPlatformVersionInvalid = "INVALID";
		public const string OpenPlatformVersion23 = "2.3";
		public const string OpenPlatformVersion24 = "2.4";
		public const string OpenPlatformVersion30 = "3.0";

		/// <summary>
		/// An alias of the 2.3 constant, which is also the first entry of OpenPlatformVersions.
		/// </summary>
		public const string OpenPlatformVersionMimnimum = OpenPlatformVersion23;

		/// <summary>
		/// Ordered from lowest to highest; the INVALID marker is deliberately not part of this
		/// list.
		/// </summary>
		public static readonly string[] OpenPlatformVersions = { OpenPlatformVersion23, OpenPlatformVersion24, OpenPlatformVersion30 };
	}
}
