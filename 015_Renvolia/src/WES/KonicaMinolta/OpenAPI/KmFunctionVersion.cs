/*
 * Describes which application function a multifunction device exposes over OpenAPI and decides
 * whether a given protocol version supports it. KmApplicationType holds the numeric application
 * codes. KmFunctionVersion pairs one of those codes with a major, a minor and an optional special
 * string, and predefines instances for common combinations. Instances are read from a
 * FunctionVersion XML element and written back in the same shape by SerializeToXml. They are
 * compared by value on all four fields and checked against the Version constants by IsSupportedBy,
 * which can only answer true for the Setup, Authentication and JobManagement types.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Xml;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Type d'application KMOpenAPI</summary>
	public enum KmApplicationType
	{
		/// <summary>
		/// No member has the value 0, so default(KmApplicationType), as in KmFunctionVersion.Empty,
		/// matches no name and IsEmpty treats it as empty. Members without an explicit value follow
		/// the previous one: Authentication is 0x11 and BrowserAuthentication 0x12.
		/// </summary>
		Setup = 0x10,
		Authentication,
		BrowserAuthentication,
		/// <summary>
		/// BrowserPullPrint follows at 0x41.
		/// </summary>
		PullPrint = 0x40,
		BrowserPullPrint,
		JobManagement = 0x80,
		/// <summary>
		/// Takes 0x81, one after JobManagement.
		/// </summary>
		BrowserJobManagement,
		SimulatedAuthentication = 0x90,
		/// <summary>
		/// AuthenticationRequest follows at 0x151.
		/// </summary>
		WatermarkOutput = 0x150,
		AuthenticationRequest,
		OtherA = 0x200,
		ClientAuthentication = 0x400,
		BrowserClientAuthentication,
		/// <summary>
		/// The fifteen members after this one count up from it, ending with
		/// BrowserAuthenticationSimpleLogon2 at 0x100F.
		/// </summary>
		BrowserAuthenticationV23 = 0x1000,
		BrowserAuthenticationAD,
		BrowserAuthenticationLDAP,
		BrowserAuthenticationNTLM,
		BrowserAuthenticationDevice,
		BrowserAuthenticationAppFit,
		BrowserAuthenticationLogon,
		BrowserAuthenticationWindowsLogon,
		BrowserAuthenticationLogonAD,
		BrowserAuthenticationLogonLDAP,
		BrowserAuthenticationLogonNTLM,
		BrowserAuthenticationLogonDevice,
		BrowserAuthenticationTempUser,
		BrowserAuthenticationLogon2,
		BrowserAuthenticationSimple,
		BrowserAuthenticationSimpleLogon2,
		/// <summary>
		/// BrowserJobISIS becomes 0x1022, so ScanUtility restates 0x1023 without a clash.
		/// SimpleScan and BrowserScanNotification follow at 0x1024 and 0x1025.
		/// </summary>
		BrowserScan = 0x1021,
		BrowserJobISIS,
		ScanUtility = 0x1023,
		SimpleScan,
		BrowserScanNotification,
		/// <summary>
		/// BrowserPullPrintV2 and BrowserScanV2 follow at 0x1281 and 0x1282.
		/// </summary>
		BrowserSetupV2 = 0x1280,
		BrowserPullPrintV2,
		BrowserScanV2,
		OpenAPIClient = 0x1300,
		OpenAPIClientEx = 0x1301,
		/// <summary>
		/// The next four members run from 0x1381 to 0x1384, leaving a gap before
		/// SimulatedAuthenticationV2 at 0x1393.
		/// </summary>
		ApplicationLinkShortcut = 0x1380,
		IPPSC,
		BrowserScan2,
		BrowserSetup2,
		BrowserPullPrint2,
		SimulatedAuthenticationV2 = 0x1393,

		/// <summary>
		/// The XmlNode constructor assigns this value when the node is null or not named
		/// FunctionVersion, and IsEmpty reports it as empty.
		/// </summary>
		Invalid = 0xffff
	}

	/// <summary>Version d'un service KMOpenAPI</summary>
	[DebuggerDisplay("{" + nameof(Type) + "}-{" + nameof(Major) + "}.{" + nameof(Minor) + "} {" + nameof(Special) + "}")]
	public readonly struct KmFunctionVersion
	{

		/// <summary>Retourne une version vide (fonction inconnue/non supportée)</summary>
		public static readonly KmFunctionVersion Empty = default;

		/// <summary>
		/// These are the protocol version thresholds used by IsSupportedBy. System.Version compares
		/// component by component and treats an unset build as lower than any set one, so
		/// OpenAPI_3_7_2 sorts above OpenAPI_3_7 and below OpenAPI_3_8.
		/// </summary>
		public static readonly Version OpenAPI_1_0 = new Version(1, 0);

		public static readonly Version OpenAPI_1_1 = new Version(1, 1);

		public static readonly Version OpenAPI_1_5 = new Version(1, 5);

		public static readonly Version OpenAPI_2_0 = new Version(2, 0);

		public static readonly Version OpenAPI_2_1 = new Version(2, 1);

		public static readonly Version OpenAPI_2_2 = new Version(2, 2);

		public static readonly Version OpenAPI_2_3 = new Version(2, 3);

		public static readonly Version OpenAPI_2_4 = new Version(2, 4);

		public static readonly Version OpenAPI_2_5 = new Version(2, 5);

		public static readonly Version OpenAPI_3_0 = new Version(3, 0);

		public static readonly Version OpenAPI_3_1 = new Version(3, 1);

		public static readonly Version OpenAPI_3_5 = new Version(3, 5);

		public static readonly Version OpenAPI_3_6 = new Version(3, 6);

		public static readonly Version OpenAPI_3_7 = new Version(3, 7);

		public static readonly Version OpenAPI_3_7_2 = new Version(3, 7, 2);

		public static readonly Version OpenAPI_3_8 = new Version(3, 8);

		public static readonly Version OpenAPI_4_0 = new Version(4, 0);
		public static readonly Version OpenAPI_4_1 = new Version(4, 1);
		public static readonly Version OpenAPI_4_2 = new Version(4, 2);
		public static readonly Version OpenAPI_4_5 = new Version(4, 5);
		public static readonly Version OpenAPI_4_6 = new Version(4, 6);
		public static readonly Version OpenAPI_4_7 = new Version(4, 7);
		public static readonly Version OpenAPI_4_8 = new Version(4, 8);
		public static readonly Version OpenAPI_4_9 = new Version(4, 9);
		public static readonly Version OpenAPI_4_10 = new Version(4, 10);

		public static readonly Version OpenAPI_5_0 = new Version(5, 0);

		public static readonly Version OpenAPI_5_1 = new Version(5, 1);

		/// <summary>
		/// Ready-made versions per application type. All have a null Special, so under == they
		/// match only instances whose Special is also null, not an empty string.
		/// </summary>
		public static readonly KmFunctionVersion Authentication_1_0 = new KmFunctionVersion(KmApplicationType.Authentication, 1, 0, null);
		public static readonly KmFunctionVersion Authentication_1_1 = new KmFunctionVersion(KmApplicationType.Authentication, 1, 1, null);
		public static readonly KmFunctionVersion Authentication_2_0 = new KmFunctionVersion(KmApplicationType.Authentication, 2, 0, null);
		public static readonly KmFunctionVersion Authentication_2_1 = new KmFunctionVersion(KmApplicationType.Authentication, 2, 1, null);
		public static readonly KmFunctionVersion Authentication_2_5 = new KmFunctionVersion(KmApplicationType.Authentication, 2, 5, null);
		public static readonly KmFunctionVersion Authentication_3_5 = new KmFunctionVersion(KmApplicationType.Authentication, 3, 5, null);
		public static readonly KmFunctionVersion Authentication_3_6 = new KmFunctionVersion(KmApplicationType.Authentication, 3, 6, null);
		public static readonly KmFunctionVersion Authentication_3_7 = new KmFunctionVersion(KmApplicationType.Authentication, 3, 7, null);
		public static readonly KmFunctionVersion Authentication_4_0 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 0, null);
		public static readonly KmFunctionVersion Authentication_4_1 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 1, null);
		public static readonly KmFunctionVersion Authentication_4_2 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 2, null);
		public static readonly KmFunctionVersion Authentication_4_5 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 5, null);
		public static readonly KmFunctionVersion Authentication_4_6 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 6, null);
		public static readonly KmFunctionVersion Authentication_4_7 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 7, null);
		public static readonly KmFunctionVersion Authentication_4_8 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 8, null);
		public static readonly KmFunctionVersion Authentication_4_9 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 9, null);
		public static readonly KmFunctionVersion Authentication_4_10 = new KmFunctionVersion(KmApplicationType.Authentication, 4, 10, null);
		public static readonly KmFunctionVersion Authentication_5_0 = new KmFunctionVersion(KmApplicationType.Authentication, 5, 0, null);
		public static readonly KmFunctionVersion Authentication_5_1 = new KmFunctionVersion(KmApplicationType.Authentication, 5, 1, null);
		public static readonly KmFunctionVersion AuthenticationWeb_1_0 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 1, 0, null);
		public static readonly KmFunctionVersion AuthenticationWeb_1_1 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 1, 1, null);
		public static readonly KmFunctionVersion AuthenticationWeb_2_0 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 2, 0, null);
		public static readonly KmFunctionVersion AuthenticationWeb_2_1 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 2, 1, null);
		public static readonly KmFunctionVersion AuthenticationWeb_2_5 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 2, 5, null);
		public static readonly KmFunctionVersion AuthenticationWeb_3_5 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 3, 5, null);
		public static readonly KmFunctionVersion AuthenticationWeb_3_6 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 3, 6, null);
		public static readonly KmFunctionVersion AuthenticationWeb_3_7 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 3, 7, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_0 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 0, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_1 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 1, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_2 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 2, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_5 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 5, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_6 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 6, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_7 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 7, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_8 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 8, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_9 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 9, null);
		public static readonly KmFunctionVersion AuthenticationWeb_4_10 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 4, 10, null);
		public static readonly KmFunctionVersion AuthenticationWeb_5_0 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 5, 0, null);
		public static readonly KmFunctionVersion AuthenticationWeb_5_1 = new KmFunctionVersion(KmApplicationType.BrowserAuthentication, 5, 1, null);
		public static readonly KmFunctionVersion Setup_1_0 = new KmFunctionVersion(KmApplicationType.Setup, 1, 0, null);
		public static readonly KmFunctionVersion Setup_1_1 = new KmFunctionVersion(KmApplicationType.Setup, 1, 1, null);
		public static readonly KmFunctionVersion Setup_1_2 = new KmFunctionVersion(KmApplicationType.Setup, 1, 2, null);
		public static readonly KmFunctionVersion Setup_1_3 = new KmFunctionVersion(KmApplicationType.Setup, 1, 3, null);
		public static readonly KmFunctionVersion Setup_2_0 = new KmFunctionVersion(KmApplicationType.Setup, 2, 0, null);
		public static readonly KmFunctionVersion Setup_2_1 = new KmFunctionVersion(KmApplicationType.Setup, 2, 1, null);
		public static readonly KmFunctionVersion Setup_2_5 = new KmFunctionVersion(KmApplicationType.Setup, 2, 5, null);
		public static readonly KmFunctionVersion Setup_3_5 = new KmFunctionVersion(KmApplicationType.Setup, 3, 5, null);
		public static readonly KmFunctionVersion Setup_3_6 = new KmFunctionVersion(KmApplicationType.Setup, 3, 6, null);
		public static readonly KmFunctionVersion Setup_3_7 = new KmFunctionVersion(KmApplicationType.Setup, 3, 7, null);
		public static readonly KmFunctionVersion Setup_3_8 = new KmFunctionVersion(KmApplicationType.Setup, 3, 8, null);
		public static readonly KmFunctionVersion Setup_4_0 = new KmFunctionVersion(KmApplicationType.Setup, 4, 0, null);
		public static readonly KmFunctionVersion Setup_4_1 = new KmFunctionVersion(KmApplicationType.Setup, 4, 1, null);
		public static readonly KmFunctionVersion Setup_4_2 = new KmFunctionVersion(KmApplicationType.Setup, 4, 2, null);
		public static readonly KmFunctionVersion Setup_4_5 = new KmFunctionVersion(KmApplicationType.Setup, 4, 5, null);
		public static readonly KmFunctionVersion Setup_4_6 = new KmFunctionVersion(KmApplicationType.Setup, 4, 6, null);
		public static readonly KmFunctionVersion Setup_4_7 = new KmFunctionVersion(KmApplicationType.Setup, 4, 7, null);
		public static readonly KmFunctionVersion Setup_4_8 = new KmFunctionVersion(KmApplicationType.Setup, 4, 8, null);
		public static readonly KmFunctionVersion Setup_4_9 = new KmFunctionVersion(KmApplicationType.Setup, 4, 9, null);
		public static readonly KmFunctionVersion Setup_4_10 = new KmFunctionVersion(KmApplicationType.Setup, 4, 10, null);
		public static readonly KmFunctionVersion Setup_5_0 = new KmFunctionVersion(KmApplicationType.Setup, 5, 0, null);
		public static readonly KmFunctionVersion Setup_5_1 = new KmFunctionVersion(KmApplicationType.Setup, 5, 1, null);
		public static readonly KmFunctionVersion PullPrint_1_0 = new KmFunctionVersion(KmApplicationType.PullPrint, 1, 0, null);
		public static readonly KmFunctionVersion PullPrint_1_1 = new KmFunctionVersion(KmApplicationType.PullPrint, 1, 1, null);
		public static readonly KmFunctionVersion PullPrint_2_0 = new KmFunctionVersion(KmApplicationType.PullPrint, 2, 0, null);
		public static readonly KmFunctionVersion PullPrint_2_5 = new KmFunctionVersion(KmApplicationType.PullPrint, 2, 5, null);
		public static readonly KmFunctionVersion PullPrint_3_5 = new KmFunctionVersion(KmApplicationType.PullPrint, 3, 5, null);
		public static readonly KmFunctionVersion PullPrint_3_6 = new KmFunctionVersion(KmApplicationType.PullPrint, 3, 6, null);
		public static readonly KmFunctionVersion PullPrint_4_0 = new KmFunctionVersion(KmApplicationType.PullPrint, 4, 0, null);
		public static readonly KmFunctionVersion PullPrint_4_5 = new KmFunctionVersion(KmApplicationType.PullPrint, 4, 5, null);
		public static readonly KmFunctionVersion PullPrint_4_6 = new KmFunctionVersion(KmApplicationType.PullPrint, 4, 6, null);
		public static readonly KmFunctionVersion PullPrint_4_7 = new KmFunctionVersion(KmApplicationType.PullPrint, 4, 7, null);
		public static readonly KmFunctionVersion PullPrint_4_8 = new KmFunctionVersion(KmApplicationType.PullPrint, 4, 8, null);
		public static readonly KmFunctionVersion PullPrint_4_9 = new KmFunctionVersion(KmApplicationType.PullPrint, 4, 9, null);
		public static readonly KmFunctionVersion PullPrint_4_10 = new KmFunctionVersion(KmApplicationType.PullPrint, 4, 10, null);
		public static readonly KmFunctionVersion PullPrint_5_0 = new KmFunctionVersion(KmApplicationType.PullPrint, 5, 0, null);
		public static readonly KmFunctionVersion PullPrint_5_1 = new KmFunctionVersion(KmApplicationType.PullPrint, 5, 1, null);
		public static readonly KmFunctionVersion PullPrintWeb_1_0 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 1, 0, null);
		public static readonly KmFunctionVersion PullPrintWeb_1_5 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 1, 5, null);
		public static readonly KmFunctionVersion PullPrintWeb_3_5 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 3, 5, null);
		public static readonly KmFunctionVersion PullPrintWeb_3_6 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 3, 6, null);
		public static readonly KmFunctionVersion PullPrintWeb_4_0 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 4, 0, null);
		public static readonly KmFunctionVersion PullPrintWeb_4_5 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 4, 5, null);
		public static readonly KmFunctionVersion PullPrintWeb_4_8 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 4, 8, null);
		public static readonly KmFunctionVersion PullPrintWeb_4_9 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 4, 9, null);
		public static readonly KmFunctionVersion PullPrintWeb_4_10 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 4, 10, null);
		public static readonly KmFunctionVersion PullPrintWeb_5_0 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 5, 0, null);
		public static readonly KmFunctionVersion PullPrintWeb_5_1 = new KmFunctionVersion(KmApplicationType.BrowserPullPrint, 5, 1, null);
		public static readonly KmFunctionVersion OtherA_1_0 = new KmFunctionVersion(KmApplicationType.OtherA, 1, 0, null);
		public static readonly KmFunctionVersion OtherA_3_5 = new KmFunctionVersion(KmApplicationType.OtherA, 3, 5, null);
		public static readonly KmFunctionVersion OtherA_4_0 = new KmFunctionVersion(KmApplicationType.OtherA, 4, 0, null);
		public static readonly KmFunctionVersion JobManagement_1_0 = new KmFunctionVersion(KmApplicationType.JobManagement, 1, 0, null);
		public static readonly KmFunctionVersion JobManagement_3_5 = new KmFunctionVersion(KmApplicationType.JobManagement, 3, 5, null);
		public static readonly KmFunctionVersion JobManagement_3_6 = new KmFunctionVersion(KmApplicationType.JobManagement, 3, 6, null);
		public static readonly KmFunctionVersion JobManagement_4_0 = new KmFunctionVersion(KmApplicationType.JobManagement, 4, 0, null);
		public static readonly KmFunctionVersion ScanWeb_1_0 = new KmFunctionVersion(KmApplicationType.BrowserScan, 1, 0, null);
		public static readonly KmFunctionVersion ScanWeb_1_5 = new KmFunctionVersion(KmApplicationType.BrowserScan, 1, 5, null);
		public static readonly KmFunctionVersion ScanWeb_3_5 = new KmFunctionVersion(KmApplicationType.BrowserScan, 3, 5, null);
		public static readonly KmFunctionVersion ScanWeb_3_6 = new KmFunctionVersion(KmApplicationType.BrowserScan, 3, 6, null);
		public static readonly KmFunctionVersion ScanWeb_4_0 = new KmFunctionVersion(KmApplicationType.BrowserScan, 4, 0, null);
		public static readonly KmFunctionVersion ScanWeb_4_5 = new KmFunctionVersion(KmApplicationType.BrowserScan, 4, 5, null);
		public static readonly KmFunctionVersion ScanWeb_4_8 = new KmFunctionVersion(KmApplicationType.BrowserScan, 4, 8, null);
		public static readonly KmFunctionVersion ScanWeb_4_9 = new KmFunctionVersion(KmApplicationType.BrowserScan, 4, 9, null);
		public static readonly KmFunctionVersion ScanWeb_4_10 = new KmFunctionVersion(KmApplicationType.BrowserScan, 4, 10, null);
		public static readonly KmFunctionVersion ScanWeb_5_0 = new KmFunctionVersion(KmApplicationType.BrowserScan, 5, 0, null);
		public static readonly KmFunctionVersion ScanWeb_5_1 = new KmFunctionVersion(KmApplicationType.BrowserScan, 5, 1, null);

		/// <summary>
		/// When read from XML, the integer is cast without a check, so this can hold a value
		/// outside the named members.
		/// </summary>
		public readonly KmApplicationType Type;

		/// <summary>
		/// Major and Minor are not range-checked. They drive the branches of IsSupportedBy and are
		/// packed into GetHashCode.
		/// </summary>
		public readonly int Major;

		public readonly int Minor;

		/// <summary>
		/// Printed after the number by ToString and compared by ==. Null and empty differ for
		/// equality, but both serialize as an empty Special element.
		/// </summary>
		public readonly string Special;

		/// <summary>
		/// Stores the values as given. A type of 0 yields an instance that IsEmpty reports as
		/// empty.
		/// </summary>
		public KmFunctionVersion(KmApplicationType type, int major, int minor, string special)
		{
			this.Type = type;
			this.Major = major;
			this.Minor = minor;
			this.Special = special;
		}

		/// <summary>
		/// Reads the ApplicationType, Major, Minor and Special child tags of a FunctionVersion
		/// element, with 0 or null as the default arguments. Any other node, including null, yields
		/// Invalid with zero numbers and a null Special.
		/// </summary>
		public KmFunctionVersion(System.Xml.XmlNode node)
		{
			if (node != null && node.Name == "FunctionVersion")
			{
				this.Type = (KmApplicationType) node.GetTagInt("ApplicationType", 0);
				this.Major = node.GetTagInt("Major", 0);
				this.Minor = node.GetTagInt("Minor", 0);
				this.Special = node.GetTag("Special", default(string));
			}
			else
			{
				this.Type = KmApplicationType.Invalid;
				this.Major = 0;
				this.Minor = 0;
				this.Special = null;
			}
		}

		/// <summary>Retourne true si cette instance de version est invalide</summary>
		public bool IsEmpty => this.Type == KmApplicationType.Invalid || this.Type == default(KmApplicationType);

		/// <summary>Retourne la portion Major.Minor de la version</summary>
		public string MajorMinor => StringConverters.ToString(this.Major) + "." + StringConverters.ToString(this.Minor);

		/// <summary>
		/// True only for Setup from 3.5 upward: 3.4 gives false, 3.5 and 3.9 give true, and any
		/// major of 4 or more gives true whatever the minor.
		/// </summary>
		public bool SlkNeeded => this.Type == KmApplicationType.Setup && ((this.Major == 3 && this.Minor >= 5) || this.Major >= 4);

		/// <summary>
		/// Yields for example "Setup-3.5", with a space and the Special text appended when Special
		/// is non-empty.
		/// </summary>
		public override string ToString() => this.Type.ToString() + "-" + StringConverters.ToString(this.Major) + "." + StringConverters.ToString(this.Minor) + (string.IsNullOrEmpty(this.Special) ? string.Empty : " " + this.Special);

		/// <summary>Sérialisation en XML</summary>
		public void SerializeToXml(StringBuilder sb)
		{
			// The type is written as its integer so the XmlNode constructor can cast it back, and
			// the element names match the ones that constructor reads.
			sb.Append("<FunctionVersion><ApplicationType>").Append((int)this.Type).Append("</ApplicationType><Major>").Append(this.Major).Append("</Major><Minor>").Append(this.Minor).Append("</Minor>");
			// A null or empty Special becomes a self-closed element; otherwise the text is
			// XML-encoded by XmlEncoder.
			if (string.IsNullOrEmpty(this.Special)) sb.Append("<Special />");
			else XmlEncoder.AppendXmlEncoded(sb.Append("<Special>"), this.Special).Append("</Special>");
			sb.Append("</FunctionVersion>");
		}

		/// <summary>
		/// Value equality over all four fields. Special uses the ordinal string ==, so null and ""
		/// are not equal.
		/// </summary>
		public static bool operator ==(KmFunctionVersion a, KmFunctionVersion b)
		{
			return a.Type == b.Type
				&& a.Major == b.Major
				&& a.Minor == b.Minor
				&& a.Special == b.Special;
		}

		/// <summary>
		/// The exact negation of ==, written out field by field.
		/// </summary>
		public static bool operator !=(KmFunctionVersion a, KmFunctionVersion b)
		{
			return a.Type != b.Type
				|| a.Major != b.Major
				|| a.Minor != b.Minor
				|| a.Special != b.Special;
		}

		/// <summary>
		/// Packs the type into the upper bits and major and minor below it, ignoring Special. For
		/// example, Setup 3.5 gives (0x10 &lt;&lt; 16) + (3 &lt;&lt; 8) + 5 = 0x100305. Values
		/// differing only in Special share a hash, which stays consistent with == because equal
		/// values always share Type, Major and Minor.
		/// </summary>
		public override int GetHashCode() => ((int)this.Type << 16) + (this.Major << 8) + (this.Minor);

		/// <summary>
		/// A boxed KmFunctionVersion is unboxed and compared with ==; any other object, including
		/// null, is unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is KmFunctionVersion)
			{
				var other = (KmFunctionVersion)obj;
				return (other == this);
			}
			return false;
		}

		/// <summary>Vérifie si la version spécifiée est supportée nativement par une version donnée de KMOpenAPI</summary>
		public bool IsSupportedBy(Version openAPIVersion)
		{
			Contract.NotNull(openAPIVersion, nameof(openAPIVersion));
			// Every type other than Setup, Authentication and JobManagement falls to the default
			// branch and returns false, including the browser and pull-print versions predefined
			// above.
			switch (this.Type)
			{
				case KmApplicationType.Setup:
					#region Setup
				{
					// A major of 0 or below, as in Empty or an Invalid parse, is never supported.
					if (this.Major <= 0) return false; // invalid version !

					// 8300 / 7801 / 7692 / 7791
					if (this.Major == 1)
					{ // AMQuattro 1.3, est proche de la 2.0 sans l'actu des printers et scanner

						// For Setup 1.x, minors 0, 1 and 2 need protocol 2.0, 2.1 and 2.2
						// respectively; minor 3 or anything higher needs 2.3.
						if (this.Minor == 0)
						{ // ??? pas trouvé sur le C554
							return openAPIVersion >= OpenAPI_2_0;
						}

						if (this.Minor == 1)
						{ // 7801
							return openAPIVersion >= OpenAPI_2_1;
						}

						if (this.Minor == 2)
						{ // 7692
							return openAPIVersion >= OpenAPI_2_2;
						}

						// 1.3 AKA AMQ4 + AMQ5
						return openAPIVersion >= OpenAPI_2_3;
					}

					// C658 / C554 / C754 / C3080
					if (this.Major == 2)
					{


						// Setup 2.0 needs 2.4, 2.5 is handled next, and any other 2.x minor needs
						// 3.1.
						if (this.Minor == 0)
						{ // C458 / C554 / C754 / C3300
							return openAPIVersion >= OpenAPI_2_4;
						}

						// Setup 2.5 uses == rather than >=, so only OpenAPI 3.5 matches: 3.6
						// returns false, and so does a Version built as 3.5.0, because its build
						// of 0 differs from the unset build of OpenAPI_3_5.
						if (this.Minor == 5)
						{ // C454 / C554 / C554 sans XCD
							return openAPIVersion == OpenAPI_3_5;
						}

						// 2.x => AMQ6 or AFQ5 (C452 / C452sys / C554 / C554 sys / C654)
						return openAPIVersion >= OpenAPI_3_1;

					}

					// For Setup 3.x, minors up to 4 need 3.1, 5 needs 3.5, 6 needs 3.6, and 7 or
					// higher needs 3.7. A major of 4 or more, reached after this block, needs a
					// version strictly above 3.6: 3.7 and 3.6.1 pass, while 3.6 fails.
					if (this.Major == 3)
					{

						// 3.0, 3.1, 3.2, 3.3, 3.4 => AFQ5, AM
						if (this.Minor <= 4)
						{ // 
							return openAPIVersion >= OpenAPI_3_1;
						}

						// 3.5 => AMQ7
						if (this.Minor == 5)
						{ // C458 / C558 / C659+ / C759 / C759+ / C3320
							return openAPIVersion >= OpenAPI_3_5;
						}

						if (this.Minor == 6)
						{ // C458 CS / C(K)360 / C550i / C650i / C750i / C750i / C750i / C800i 
							return openAPIVersion >= OpenAPI_3_6;
						}

						// 3.7 => PROTOTYPE
						return openAPIVersion >= OpenAPI_3_7;
					}

					// 4.0 => C308
					//   plus généralement .4.x (ex: 4.9.x) => AM_11
					return this.Major >= 4 && openAPIVersion > OpenAPI_3_6;
					}
				#endregion

				case KmApplicationType.Authentication:
				#region Authentication
				{
					// This gate runs before any major check, so every Authentication version is
					// rejected below protocol 2.1.
					if (openAPIVersion < OpenAPI_2_1) return false; // ActiveExec non supporté sur KMOpenAPI en dessous de 2.1

					if (this.Major <= 0) return false; // invalid version !

					// Authentication 1.0 needs 2.1, 1.1 needs 2.2, and any other 1.x minor is
					// never supported.
					if (this.Major == 1)
					{
						// C652/C552 sys
						if (this.Minor == 0)
						{
							return openAPIVersion >= OpenAPI_2_1;
						}

						// C452sys / C554 sys / C654 sys
						if (this.Minor == 1)
						{
							return openAPIVersion >= OpenAPI_2_2;
						}

						return false;
					}
					else if (this.Major == 2)
					{ // C452/ C554/ C754 (AFQ5)

						// Authentication 2.0 needs 3.0 or higher. 2.5 is bounded at both ends,
						// accepting 3.0 through 3.5 inclusive, so 3.6 and 3.5.1 return false. Any
						// other 2.x minor returns false.
						if (this.Minor == 0)
						{ // C452 sys, C554 sys, C654 sys
							return openAPIVersion >= OpenAPI_3_0;
						}

						if (this.Minor == 5)
						{ // C554
							return openAPIVersion >= OpenAPI_3_0 && openAPIVersion <= OpenAPI_3_5;
						}

						return false;
					}
					else
					{ // ??? (AMQ7)
						// Any major of 3 or more is accepted from protocol 3.5 whatever the minor,
						// so Authentication_5_1 passes on 3.5.
						return this.Major >= 3 && openAPIVersion >= OpenAPI_3_5;
					}
				}
				#endregion

				case KmApplicationType.JobManagement:
				#region Job management
				{
					// JobManagement 1.0 needs 2.4 and 3.5 needs 3.5. Every other pair returns
					// false, including JobManagement_3_6 and JobManagement_4_0.
					if (this.Major == 1 && this.Minor == 0)
					{
						return openAPIVersion >= OpenAPI_2_4;
					}

					// AMQ7
					return this.Major == 3 && this.Minor == 5 && openAPIVersion >= OpenAPI_3_5;
				}
				#endregion

				default:
				#region Not Supported
				{
					return false; // not supported
				}
				#endregion
			}
		}

	}

}
