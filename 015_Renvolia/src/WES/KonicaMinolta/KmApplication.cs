/*
 * Registration types for Konica Minolta applications: an interface for detail settings that report
 * their KmApplicationType and write their own XML, plus numbered enums for application kinds,
 * registration modes, controls, edit modes, icons, keyboards, languages, screens and usage scope.
 */
namespace Renvolia.WES.KonicaMinolta
{
	using System;
	using System.CodeDom;
	using System.Diagnostics.Contracts;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Logging.Distributed;
	using Renvolia.Monitoring;
	using Renvolia.Serialization;
	using Renvolia.Threading;
	using Renvolia.WES.KonicaMinolta.OpenAPI;

#pragma warning disable 1591

	public interface IKmDetailSettings
	{
		KmApplicationType Type { get; }

		/// <summary>
		/// Appends to the caller's builder, so the caller owns the buffer and the order in which
		/// settings land in the body.
		/// </summary>
		void SerializeToXml(StringBuilder body);
	}

	/// <summary>
	/// Starts at 0, while the other enums here start at 1.
	/// </summary>
	public enum KmAppType
	{
		auth = 0,
		authWeb = 1,
		pullPrint = 2,
		pullPrintWeb = 3,
		jobManagement = 4,
		scan = 5,
	}

	internal enum KmApplicationRegistrationType
	{
		AutomaticRegistration = 1,
		NumberSpecifiedRegistration = 2,
		OverwriteRegistrationNumber = 3,
	}

	/// <summary>
	/// Three-state: False is 1 and True is 2, so default(KmBool) is Null, and a bool converted to 0
	/// or 1 does not map onto these values.
	/// </summary>
	internal enum KmBool
	{
		Null = 0,
		False = 1,
		True = 2,
	}

	internal enum KmControlType
	{
		StringControl = 1,
		NumericControl = 2,
		ToggleControl = 3,
		DateAndTimeControl = 4,
		TextControl = 5,
		StaticSelectionControl = 6,
		StaticMultipleSelectionControl = 7,
		DynamicSelectionControl = 8,
		StringSelectionControl = 9,
		SearchStringControl = 10,
	}

	internal enum KmEditType
	{
		Show = 1,
		Hide = 2,
		Mandatory = 3,
		Protect = 4,
	}

	public enum KmIconType
	{
		ApplicationLogo = 1,
		CommonIcon = 2,
	}

	internal enum KmInputType
	{
		NumericKeyPad = 1,
		VirtualNumericKeyboard = 2,
	}

	internal enum KmKeyboardType
	{
		LocationDependent = 1,
		Ascii = 2,
		AlphaNum = 3,
	}

	/// <summary>
	/// Numbers jump from Spanish=7 to Arabic=25, and English is 2 here but 6 in the Kyocera
	/// Language enum.
	/// </summary>
	public enum KmLanguageCode
	{
		/// <summary>Unknown</summary>
		Unknown = 0,
		/// <summary>Japanese</summary>
		Japanese = 1,
		/// <summary>English</summary>
		English = 2,
		/// <summary>German</summary>
		German = 3,
		/// <summary>French</summary>
		French = 4,
		/// <summary>Italian</summary>
		Italian = 5,
		/// <summary>Dutch</summary>
		Dutch = 6,
		/// <summary>Spanish</summary>
		Spanish = 7,
		/// <summary>Arabic</summary>
		Arabic = 25,
		/// <summary>Bulgarian</summary>
		Bulgarian = 30,
	}

	internal enum KmMeaningType
	{
		Other = 1,
		UserName = 2,
		UserPassword = 3,
		Project = 4,
		ProjectPassword = 5,
		ServerName = 6,
		GroupNo = 7,
	}

	/// <summary>
	/// Only 2, 3 and 5 exist, the same numbers that KMScreenType gives Authentication, Message and
	/// CustomSettings.
	/// </summary>
	internal enum KmScreenType
	{
		AuthenticationScreen = 2,
		MessageScreen = 3,
		CustomSettingScreen = 5,
	}

	internal enum KmUsageType
	{
		All = 1,
		PanelOnly = 2,
		HostOnly = 3,
	}

#pragma warning restore 1591
}
