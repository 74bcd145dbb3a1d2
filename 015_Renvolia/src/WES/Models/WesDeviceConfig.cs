using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.WES.Models
{
	/// <summary>Description of a WES device configuration</summary>
	[DebuggerDisplay("QueueId={" + nameof(QueueId) + "}, ETag={" + nameof(ETag) + "}")]
	public sealed class WesDeviceConfig
    {
        /// <summary>Configuration tag</summary>
        public string ETag { get; set; }

        /// <summary>WES Server Id</summary>
        public string ServerId { get; set; }

        /// <summary>WES Server Name</summary>
        public string ServerName { get; set; }

        /// <summary>WES Server / Watchdoc version</summary>
        public string ServerVersion { get; set; }

        /// <summary>Queue associated to the device</summary>
        public string QueueId { get; set; }

        /// <summary>A valid WES license is available</summary>
        public bool LicenseValid { get; set; }

        /// <summary>Culture code (eg: "fr-FR")</summary>
        public string Culture { get; set; }

        /// <summary>Casda self-registration is enabled</summary>
        public bool AuthCEnabled { get; set; }

        /// <summary>Knox authentication is enabled</summary>
        public bool AuthKEnabled { get; set; }

        /// <summary>Active Domain (for Casda device)</summary>
        public string AuthCDomain { get; set; }

        /// <summary>Active Knox Server (for Knox device)</summary>
        public string AuthKDomain { get; set; }

        /// <summary>Knox connection mode (Kerberos, form, etc..)</summary>
        public string AuthKMode { get; set; }

        /// <summary>Casda self-registration mode</summary>
        public string AuthCSelfRegMode { get; set; }

        /// <summary>Casda self-registration time-out</summary>
        public int SelfRegTimeoutMs { get; set; }

        /// <summary>Google SPOC connection time out for Knox authentification</summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>Google SPOC connection time out for Knox authentification</summary>
        public int SocketTimeout { get; set; }

        /// <summary>Logout policy</summary>
        /// <remarks>
        /// Possible values :
        /// "OnStartJob" : at the start of a print job,
        /// "OnEndJob" : at the end of a print job,
        /// "OnTimeout" : after a session timeout time,
        /// "OnCopying" : at the end of a copy job,
        /// "OnScanning" : at the end of a scan job,
        /// "OnFax" : at the end of a fax job,
        /// "OnAccount" : at the retrieve of job account
        /// </remarks>
        public string LogoutPolicy { get; set; }

        /// <summary>Session time-out</summary>
        public int SessionTimeout { get; set; }

        /// <summary>Redirect mode</summary>
        /// <remarks>
        /// Possible values :
        /// "No" : No redirect query,
        /// "Yes" : Redirection query,
        /// "UsePortal" : Redirection to the User Portal
        /// </remarks>
        public string RedirectMode { get; set; }

        /// <summary>Trace mode</summary>
        public string TraceMode { get; set; }

        /// <summary>Trace logging level</summary>
        /// <remarks>
        /// Possible values :
        /// LogLevel5 : Everything is logged,
        /// LogLevel4 : Only warnings, error and critical entries are logged,
        /// LogLevel3 : Only error and critical entries are logged,
        /// LogLevel2 : Only critical entries are logged,
        /// LogLevel1 : Nothing is logged
        /// </remarks>
        public int TraceLevel { get; set; }

        /// <summary>Zoom page enabled</summary>
        public bool ZoomPageEnabled { get; set; }

        /// <summary>Edit page enabled</summary>
        public bool EditPageEnabled { get; set; }

        /// <summary>The preview is available when detail job is displayed</summary>
        public bool EnablePreview { get; set; }

        /// <summary>Enable price rouding when set device precision</summary>
        public bool OverridePrecision { get; set; }

        /// <summary>Price display mode</summary>
        /// <remarks>
        /// Possible values :
        /// "Full" : All prices are displayed,
        /// "Brief" : Only the global job price is displayed,
        /// "Hidden" : Prices are hidden
        /// </remarks>
        public string PriceDisplayMode { get; set; }

        /// <summary>Debug info page enabled</summary>
        public bool DebugPageEnabled { get; set; }

        /// <summary>Price precision expected</summary>
        public int PricePrecision { get; set; }

        /// <summary>Multiply coeff</summary>
        public double PriceFactor { get; set; }

        /// <summary>Price displayed Unit</summary>
        public string PriceUnit { get; set; }

        /// <summary>Cost precision expected</summary>
        public int CostPrecision { get; set; }

        /// <summary>Cost unit (Dollar or Points)</summary>
        public string CostUnit { get; set; }

        /// <summary>Timeout pull print</summary>
        public int PullPrintTimeout { get; set; }

        /// <summary>Name administrator</summary>
        public string AdminName { get; set; }

        /// <summary>Phone administrator</summary>
        public string AdminPhone { get; set; }

        /// <summary>Mail administrator</summary>
        public string AdminMail { get; set; }

        /// <summary>Scan To mode</summary>
        public string ScanToMode { get; set; }
    }

	/// <summary>Description of a WES device configuration</summary>
	[DebuggerDisplay("QueueId={" + nameof(QueueId) + "}, ETag={" + nameof(ETag) + "}")]
	public sealed class WesDeviceConfigV3
    {
	    /// <summary>
	    /// These three values are copied into WaterPerSheet, CO2PerSheet and EnergyPerSheet when an
	    /// instance is built. A property that is never assigned afterwards keeps them. New values
	    /// here only affect instances created after the change.
	    /// </summary>
	    public static readonly double WATER_PER_SHEET = 1.25;

	    public static readonly double CO2_PER_SHEET = 10.0841;

	    public static readonly double ENERGY_PER_SHEET = 23.75;

        /// <summary>Configuration tag</summary>
        public string ETag { get; set; }

        /// <summary>WES Server Id</summary>
        public string ServerId { get; set; }

        /// <summary>WES Server Name</summary>
        public string ServerName { get; set; }

        /// <summary>WES Server / Watchdoc version</summary>
        public string ServerVersion { get; set; }

        /// <summary>Queue associated to the device</summary>
        public string QueueId { get; set; }

        /// <summary>A valid WES license is available</summary>
        public bool LicenseValid { get; set; }

        /// <summary>Culture code (eg: "fr-FR")</summary>
        public string Culture { get; set; }

        /// <summary>Casda self-registration is enabled</summary>
        public bool AuthCEnabled { get; set; }

        /// <summary>Knox authentication is enabled</summary>
        public bool AuthKEnabled { get; set; }

	    /// <summary>Casda self-registration time-out</summary>
	    public int SelfRegTimeoutMs { get; set; }

	    /// <summary>Pinkut screen is enabled</summary>
	    public bool IsAuthPUKEnabled { get; set; }

	    /// <summary>PIN on login is enabled</summary>
	    public bool IsAuthLoginPINEnabled { get; set; }

	    /// <summary>Password on login is enabled</summary>
	    public bool IsAuthLoginPwdEnabled { get; set; }

	    /// <summary>PINuk screen is enabled</summary>
	    public bool IsSelfregPUKEnabled { get; set; }

	    /// <summary>PIN during self-registration is enabled</summary>
	    public bool IsSelfregLoginPINEnabled { get; set; }

	    /// <summary>Password during self-registration is enabled</summary>
	    public bool IsSelfregLoginPwdEnabled { get; set; }

	    /// <summary>Button anonymous connection is enabled</summary>
	    public bool IsAuthAnonymousEnabled { get; set; }
	    
	    /// <summary>Text of button anonymous connection</summary>
	    public string AnonymousButtonText { get; set; }

	    /// <summary>Color of all buttons</summary>
	    public string ButtonColor { get; set; }

        /// <summary>Google SPOC connection timeout for Knox authentification</summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>Google SPOC connection timeout for Knox authentification</summary>
        public int SocketTimeout { get; set; }

        /// <summary>Session timeout</summary>
        public int SessionTimeout { get; set; }

        /// <summary>Logout policy</summary>
        /// <remarks>
        /// Possible values :
        /// "OnStartJob" : at the start of a print job,
        /// "OnEndJob" : at the end of a print job,
        /// "OnTimeout" : after a session timeout time,
        /// "OnCopying" : at the end of a copy job,
        /// "OnScanning" : at the end of a scan job,
        /// "OnFax" : at the end of a fax job,
        /// "OnAccount" : at the retrieve of job account
        /// </remarks>
        public string LogoutPolicy { get; set; }
	    
	    /// <summary>Display policy messages</summary>
	    public bool DisplayPolicyMsgs { get; set; }

        /// <summary>Redirect mode</summary>
        /// <remarks>
        /// Possible values :
        /// "No" : No redirect query,
        /// "Yes" : Redirection query,
        /// "UsePortal" : Redirection to the User Portal
        /// </remarks>
        public string RedirectMode { get; set; }

        /// <summary>Trace mode</summary>
        public string TraceMode { get; set; }

        /// <summary>Trace logging level</summary>
        /// <remarks>
        /// Possible values :
        /// LogLevel5 : Everything is logged,
        /// LogLevel4 : Only warnings, error and critical entries are logged,
        /// LogLevel3 : Only error and critical entries are logged,
        /// LogLevel2 : Only critical entries are logged,
        /// LogLevel1 : Nothing is logged
        /// </remarks>
        public int TraceLevel { get; set; }

        /// <summary>Zoom page enabled</summary>
        public bool ZoomPageEnabled { get; set; }

        /// <summary>Edit page enabled</summary>
        public bool EditPageEnabled { get; set; }

        /// <summary>The preview is available when detail job is displayed</summary>
        public bool EnablePreview { get; set; }

        /// <summary>Enable price rouding when set device precision</summary>
        public bool OverridePrecision { get; set; }

        /// <summary>Price display mode</summary>
        /// <remarks>
        /// Possible values :
        /// "Full" : All prices are displayed,
        /// "Brief" : Only the global job price is displayed,
        /// "Hidden" : Prices are hidden
        /// </remarks>
        public string PriceDisplayMode { get; set; }

        /// <summary>Debug info page enabled</summary>
        public bool DebugPageEnabled { get; set; }

        /// <summary>Price precision expected</summary>
        public int PricePrecision { get; set; }

        /// <summary>Multiply coeff</summary>
        public double PriceFactor { get; set; }

        /// <summary>Price displayed Unit</summary>
        public string PriceUnit { get; set; }

        /// <summary>Cost precision expected</summary>
        public int CostPrecision { get; set; }

        /// <summary>Cost unit (Dollar or Points)</summary>
        public string CostUnit { get; set; }

        /// <summary>Display price before the value</summary>
        public bool IsCurrencyDisplayBefore { get; set; }

        /// <summary>Quota management active</summary>
        public bool IsQuotaEnabled { get; set; }

        /// <summary>Water per sheet of paper</summary>
        public double WaterPerSheet { get; set; } = WATER_PER_SHEET;

        /// <summary>CO2 per sheet of paper</summary>
        public double CO2PerSheet { get; set; } = CO2_PER_SHEET;

        /// <summary>Energy per sheet of paper</summary>
        public double EnergyPerSheet { get; set; } = ENERGY_PER_SHEET;

        /// <summary>Timeout pull print</summary>
        public int PullPrintTimeout { get; set; }

        /// <summary>Name administrator</summary>
        public string AdminName { get; set; }

        /// <summary>Phone administrator</summary>
        public string AdminPhone { get; set; }

        /// <summary>Mail administrator</summary>
        public string AdminMail { get; set; }

        /// <summary>Scan To mode</summary>
        public string ScanToMode { get; set; }

	    /// <summary>Scan To domain</summary>
	    public string ScanToFolderDomain { get; set; }

	    /// <summary>Scan To username</summary>
	    public string ScanToFolderUsername { get; set; }

	    /// <summary>Scan To password</summary>
	    public string ScanToFolderPassword { get; set; }
	}
}
