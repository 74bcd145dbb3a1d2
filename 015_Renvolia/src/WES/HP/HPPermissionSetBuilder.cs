/*
 * Works out which HP device permission identifiers a guest, or a signed-in user, may reach on a
 * device. Permissions holds the identifiers as strings. HPPermissionSetBuilder asks the device
 * which identifiers it reports, through GetPermissionsSetOnDevice. It keeps only candidates that
 * the device reports and that are not listed in the locking configuration's CustomsAlwaysLocked. A
 * user's set is built from the persona's rights, then merged with the guest set and with
 * CustomsAlwaysGranted. Both async entry points read the locking configuration from
 * device.HPSession after querying the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.Watchdoc.Profiles;

namespace Renvolia.WES.HP
{
	/// <summary>
	/// Identifier strings that are matched by exact, case-sensitive ordinal string equality against
	/// the Id.ToString() values that the device reports. A value takes part in a computed set only
	/// if the device returns the same text.
	/// </summary>
	public static class Permissions
	{
		#region Watchdoc specifics menus

		/// <summary> Watchdoc pull print menu. </summary>
		public static readonly string WatchdocPullPrint = HPConstantes.WatchdocPullPrintTopLevelButtonId.ToString();

		/// <summary> Watchdoc auth landing page. </summary>
		public static readonly string WatchdocAuthLanding = HPConstantes.WatchdocAuthTopLevelButtonId.ToString();

		/// <summary> IPP Scan menu. </summary>
		public static readonly string WatchdocScan = HPConstantes.WatchdocScanTopLevelButtonId.ToString();

		#endregion

		#region Hp Apps

		/// <summary>
		/// Identifiers for HP apps. The builder below never uses these as candidates, although
		/// CustomsUnlocked or CustomsAlwaysGranted can still contain them.
		/// </summary>
		public static readonly string Administration = "3dfe6950-5cf9-41c2-a3b2-6154868ab45d";
		public static readonly string Reports = "34876b06-05be-4044-b61c-40cca9dfe4cb";

		#endregion

		#region Hp Menus

		/// <summary>
		/// Top-level device menus. Copy, EMail, Fax, JobStatus, Supplies, Trays and the
		/// Save/Retrieve entries are each granted by exactly one right in ComputeUserPermissionSet,
		/// and JobStatus and Trays are granted to services-mode guests as well.
		/// </summary>
		public static readonly string Copy = "cedab422-33b3-4638-b6a1-604e54525215";
		public static readonly string DeviceMaintenance = "1d370ecf-fb74-44ae-8934-39740a6911ed";
		public static readonly string EMail = "b8460c9e-43c8-4290-a0f8-8ce450867f09";
		public static readonly string Fax = "44aa632b-cfa3-4c10-8cab-697a9bef610b";
		public static readonly string JobStatus = "56ce9217-377d-4d5c-a950-a2ad37c07882";
		public static readonly string RetrieveFromMemory = "87550e5e-f927-11df-950b-00306e48bff7";
		public static readonly string RetrieveFromUSB = "12642a24-5e74-41a2-a154-20d20436abee";
		public static readonly string SaveToDeviceMemory = "d6c8dbb4-0cea-4147-b8a7-0cffd9c3ca90";
		public static readonly string SaveToNetworkFolder = "65acca51-619d-4e29-b1d0-6414e52f908b";
		public static readonly string SaveToSharePoint = "a3d696df-b7ff-4d3d-9969-5cd7f18c0c92";
		public static readonly string SaveToUSB = "09866970-7133-404f-bb20-440b9148e8e2";
		public static readonly string Supplies = "a5e59604-d216-4977-a901-4774fcacbcb4";
		public static readonly string Trays = "d41cc382-c023-46dc-b722-4178a599901a";

		#endregion

		#region Copy settings

		/// <summary>
		/// Granted through the Copy right only.
		/// </summary>
		public static readonly string OneSidedCopyOutput = "7deecd46-5c05-4ce7-9c23-0c6fa1d5fc01";

		#endregion

		#region Job Status

		/// <summary>
		/// Granted through the Access right only.
		/// </summary>
		public static readonly string AbilityToPromoteAnyUsersJob = "4068badd-7fa0-4c8f-b875-bf7e04dec26e";

		#endregion

		#region Fax & SendTo

		/// <summary>
		/// Settings and sub-feature identifiers. Only some of them are candidates for a right in
		/// ComputeUserPermissionSet. The rest can reach a computed set only through
		/// ExportGuestPermissions, CustomsUnlocked, CustomsAlwaysGranted, or an administrator's
		/// full device set.
		/// </summary>
		public static readonly string AbilityToEditASpeedDial = "ed979c88-86e4-422a-9842-6da6d53b431b";
		public static readonly string AbilityToEditTheBCCFieldForEMail = "1502c3b6-db02-4010-ab27-a9a11f353ff0";
		public static readonly string AbilityToEditTheCCFieldForEMail = "eb70fc52-81a7-4261-9978-f31c09ed87dc";
		public static readonly string AbilityToEditTheFromFieldForEMail = "5a707440-966b-4598-9c9b-29b08838d9a7";
		public static readonly string AbilityToEditTheSubjectFieldForEMail = "e56b78b2-5081-4473-9761-f90c79cca974";
		public static readonly string AbilityToEditTheToFieldForEMail = "b35a7519-0680-46cd-834c-3096ab8a8692";
		public static readonly string AbilityToEditTheBillingCode = "922cd28d-77a8-47a8-85c4-f117f5f69c82";
		public static readonly string AbilityToEditTheBodyOfAnEMail = "1d073e3c-7bd1-4269-b029-4e26c17c65b8";
		public static readonly string AbilityToEditTheNetworkFolderPath = "ee19ffb2-d93c-42ab-a23b-b868a63304a3";
		public static readonly string AbilityToManageContactsInAPrivateAddressBook = "1047e094-c564-4bcc-8a14-370bfddfb796";
		public static readonly string AbilityToManageContactsInSharedAddressBooks = "6d777dcb-f62b-4cec-b536-c39078e14fc5";
		public static readonly string AbilityToModifyTraySizeAndTypeSettings = "e402dfff-566a-45c9-a0d3-18350436666e";
		public static readonly string AbilityToviewAllJobsInTheJobLogForAllUsers = "ef4dbcd9-34d5-46e2-af53-1bacda9e2a34";
		public static readonly string BillingCodesReport = "84fc50f6-338d-4f5c-baba-e3a90418f364";
		public static readonly string BlockedFaxList = "5d1f0b3f-131e-4901-9807-a17d21ed11ba";
		public static readonly string BlockedFaxNumbers = "5f85357c-1202-4d1b-8445-e0224456c57a";
		public static readonly string ColorUsageJobLog = "ff217942-3d41-4c9d-b270-a49b987fe104";
		public static readonly string ConfigurationPage = "c4fc5dcf-d03f-46e0-8e42-085ec5c3c108";
		public static readonly string ConfigurationStatusPages = "7bb1b399-d731-4f3e-a013-82ce9ea9434f";
		public static readonly string CopySettings = "57325ed2-49cd-4253-86f4-dc9af7103bda";
		public static readonly string DateTime = "defd075a-d6a7-498e-9efb-4b9465a8c091";
		public static readonly string DefaultJobOptionsFaxReceive = "3a9de7c7-5e0d-469c-849a-5920881810b4";
		public static readonly string DefaultJobOptionsFaxSend = "016d46c6-5a3a-4646-910d-0ede122b949e";
		public static readonly string DefaultJobSettingsEmailSettings = "d5e988c7-c39c-4e77-b53f-51c6fdea210a";
		public static readonly string DefaultJobSettingsNetworkFolder = "f69557b5-82f6-4269-894c-1b4046a0a92a";
		public static readonly string DefaultPrintOptions = "07799ea1-52ea-4cc8-8dbf-1458dc2f39d1";
		public static readonly string DeleteAnyStoredJobSharedOrPrivate = "a4dfaedc-7724-48ea-948a-5cd7b11407f0";
		public static readonly string DetailsOrCancelAnyUsersJob = "3c40cf32-1d3d-4051-9ba2-0a7b839b0288";
		public static readonly string DigitalSendServiceSetup = "c980a35a-3e93-4971-b8c6-f76cbfbeedcf";
		public static readonly string DisplaySettings = "cdd8157e-c605-473d-939b-98994607a436";
		public static readonly string EMailSettings = "a639160a-7b18-4c02-b4a4-00b9026f00d6";
		public static readonly string EMailSetup = "52099d81-6fd5-481f-84ef-588c8ce39a3c";
		public static readonly string EnableDeviceUSB = "74425807-8557-49ae-820c-ce203f15e96b";
		public static readonly string EnableRetrieveFromUSB = "7b8e9297-1c88-4316-b1c8-ed7a5b8eb4c7";
		public static readonly string EnergySettings = "fdc59fb8-3a54-426d-9f5a-2d9087233bb0";
		public static readonly string FaxActivityLog = "8591cb93-584c-43db-af22-eb9a817add9c";
		public static readonly string FaxForwarding = "aa531833-f8e7-453b-b81d-fb827098c5f0";
		public static readonly string FaxPrintingSchedule = "68147198-5521-46ed-bec1-1b395f993f1a";
		public static readonly string FaxReceiveSettings = "91241b7e-cc42-11d7-b4b1-00306e482828";
		public static readonly string FaxReceiveSetup = "cca06313-14f0-4e13-a2cf-97c38abb1d73";
		public static readonly string FaxReports = "f22bab25-0bde-4983-9e28-24e536f13981";
		public static readonly string FaxSendSettings = "eca4c819-4f03-458c-9aff-62f4be730e0b";
		public static readonly string FaxSendSetup = "c5cb898c-f0ea-4bbe-9873-9ab0315c3495";
		public static readonly string FaxSettings = "965dabb4-8d1a-42df-943a-74c368a4c144";
		public static readonly string FaxSetupWizard = "bca81cac-3f14-4f32-ac00-185dd58dc3e1";
		public static readonly string FileDirectory = "a12676bb-aa09-44bf-9608-a8d14cde50d7";
		public static readonly string GeneralFaxSendSettings = "69dd2781-34e5-4abe-b170-c7bf2ef5696c";
		public static readonly string GeneralPrintSettings = "7389ff49-20e5-41ff-9b96-5c1df60d7e67";
		public static readonly string GeneralSettings = "a062b6d9-8475-4663-8bbf-c9ed15e8d460";
		public static readonly string LastFaxCallReport = "d13fe446-6403-40c4-8f95-c734978d3dd3";
		public static readonly string MakeAColorCopy = "8a31ba78-dd0d-11d9-83a3-00306e2bb999";
		public static readonly string ManageStoredJobs = "fbd10c44-f550-498a-bfa0-b7e634afa551";
		public static readonly string ManageSupplies = "1a2d31a0-b6c8-4497-a708-707792bd2609";
		public static readonly string NetworkProtocols = "4692a241-8998-4aa8-9d31-1f8ccb43ea14";
		public static readonly string NetworkSettings = "4fdcd8b2-6e7e-44da-924a-85981a727c1b";
		public static readonly string OtherPages = "81fbf819-ac36-481d-8736-c66a20a3ce75";
		public static readonly string PrintQualityMenu = "dceabb35-81d0-4c5f-a2f8-4c9c318b043b";
		public static readonly string PrintInColor = "68bccf58-bfd7-422e-9788-29a36dc061cd";
		public static readonly string ResetSupplies = "8e5bbd50-c488-4791-9bd1-c84b339014e5";
		public static readonly string RestoreFactorySettings = "b532012c-4017-472a-97d7-625f628bf75b";
		public static readonly string RetrieveDiagnosticData = "e4835c1f-7f0e-446b-9fc2-f18ef145698f";
		public static readonly string RetrieveFaxDiagnosticData = "efb5ad4c-591c-4c94-bacf-be5d87c917a3";
		public static readonly string SaveToNetworkFolderSettings = "74d83bcd-0cd0-4f89-aca5-39df93cb0b0d";
		public static readonly string SaveToUSBJobSettings = "00aed7aa-fc3b-4d18-81dd-e46365576f6a";
		public static readonly string SaveToUSBSettings = "4d1dc259-0d38-4bfd-b121-b11c22bc67bc";
		public static readonly string ScanDigitalSendSettings = "2565f335-e4ad-4cde-966d-30d9f3f1999f";
		public static readonly string SpeedDialList = "0a4f2d18-cc69-4736-bbca-4432b2d48489";
		public static readonly string StaplerStackerSettings = "e8f5236e-b6ec-4b91-a99f-938d57755c6c";
		public static readonly string StoredFaxes = "d544b0ba-a3fb-4911-a82b-bf4f891b3308";
		public static readonly string SuppliesStatusPage = "978af7de-4501-4709-b4e6-ecc056d41917";
		public static readonly string TroubleshootingMenu = "a9e3da1b-8173-419f-bd6a-2cc325567c4c";
		public static readonly string UsagePage = "7e162dc5-a9af-4af2-b3a3-48c2d6e6bb7b";
		public static readonly string AppGallery = "4443c06a-0b8a-4442-aad7-ac773c9b9cee";
		public static readonly string RemoteScanReq = "573619b2-7527-48b7-9ef7-ea0dcca519b5";
		public static readonly string LoadCopyQuickSet = "1fc3f42a-f887-461c-a27a-66a73156308a";
		public static readonly string LoadFaxQuickSet = "8b99a8ad-9432-48a1-baca-22b0df6c65e4";
		public static readonly string LoadMailQuickSet = "d8a96619-9aba-4249-afac-b2db90d0ca8b";
		public static readonly string LoadNetScanQuickSet = "3ecf76a7-4ebe-4265-8cdf-22f4f359daf9";
		public static readonly string LoadScan2UsbQuickSet = "1bd63e89-82c9-4360-82c6-1fe9b4241247";
		public static readonly string Scancare = "6781e152-ed95-4449-8642-56f94239956e";
		public static readonly string Scanshare = "D4507FC4-FFFF-8888-FFFF-06F9BADCC98C";
		#endregion
	}

	/// <summary>
	/// Stateless helper with only static members. Every computation re-queries the device, so
	/// results reflect the device's current permission list rather than a cached one.
	/// </summary>
	public class HPPermissionSetBuilder
	{
		/// <summary>Get set of allowed permissions a guest should have</summary>
		/// <param name="device">The HP device</param>
		/// <param name="culture">The culture</param>
		/// <param name="ct">As for all API this is here to support operation cancellation through the use of a cancellation token.</param>
		/// <returns>A Future of Set, the result of the computation.</returns>
		public static async Task<HashSet<string>> ComputeGuestPermissionSet(HPDevice device, string culture, CancellationToken ct)
		{
			// Both checks run before any device call, so invalid arguments fail without touching
			// the network.
			Contract.NotNull(device, nameof(device));
			Contract.NotNullOrEmpty(culture, nameof(culture));

			// A fresh set is built per call from the device's permission list for the given
			// culture.
			var availablePermissions = await GetPermissionsSetOnDevice(device, culture, ct);

			// The synchronous overload does the filtering. This wrapper only supplies the device's
			// locking configuration and the freshly fetched identifiers.
			return ComputeGuestPermissionSet(device.HPSession.LockingConfiguration, availablePermissions);
		}

		/// <summary>Get set of allowed permissions a guest should have</summary>
		/// <param name="lockingConfiguration">The device HP locking configuration</param>
		/// <param name="availablePermissions">The available permission list on device</param>
		/// <returns>The set of allowed permissions.</returns>
		public static HashSet<string> ComputeGuestPermissionSet(HPLockingConfiguration lockingConfiguration, HashSet<String> availablePermissions)
		{
			// availablePermissions may be empty. In that case only WatchdocAuthLanding survives,
			// because every other candidate must be present in it.
			Contract.NotNull(lockingConfiguration, nameof(lockingConfiguration));
			Contract.NotNull(availablePermissions, nameof(availablePermissions));

			// WatchdocAuthLanding is seeded unconditionally. It is never checked against
			// availablePermissions or CustomsAlwaysLocked, so every returned set contains at least
			// this identifier, even under full locking.
			var permissionSet = new HashSet<string> { Permissions.WatchdocAuthLanding };

			// Full locking returns early, so a guest sees only the auth landing page.
			if (lockingConfiguration.IsFull())
			{
				return permissionSet;
			}

			// A null always-locked list is treated as empty, so nothing is excluded by it.
			var customAlwaysLocked = lockingConfiguration.CustomsAlwaysLocked ?? new HashSet<string>();

			// Services mode offers a fixed list of four candidates: JobStatus, Trays,
			// MakeAColorCopy and PrintInColor. Each is added only if the device reports it and it
			// is not always-locked.
			if (lockingConfiguration.IsServices())
			{
				if (availablePermissions.Contains(Permissions.JobStatus) && !customAlwaysLocked.Contains(Permissions.JobStatus))
				{
					permissionSet.Add(Permissions.JobStatus);
				}
				if (availablePermissions.Contains(Permissions.Trays) && !customAlwaysLocked.Contains(Permissions.Trays))
				{
					permissionSet.Add(Permissions.Trays);
				}
				if (availablePermissions.Contains(Permissions.MakeAColorCopy) && !customAlwaysLocked.Contains(Permissions.MakeAColorCopy))
				{
					permissionSet.Add(Permissions.MakeAColorCopy);
				}
				if (availablePermissions.Contains(Permissions.PrintInColor) && !customAlwaysLocked.Contains(Permissions.PrintInColor))
				{
					permissionSet.Add(Permissions.PrintInColor);
				}
				
			} else { // CUSTOM
				// Any mode that is neither full nor services lands here. The candidates are the
				// exported guest permissions followed by CustomsUnlocked, and both sources are
				// treated the same way.
				var guestPermissions = lockingConfiguration.ExportGuestPermissions();
				guestPermissions.AddRange(lockingConfiguration.CustomsUnlocked);
				// Duplicates across the two sources collapse in the HashSet. For example, with
				// candidates [Copy, Fax, Copy], a device reporting Copy and Fax, and Fax
				// always-locked, the result is {WatchdocAuthLanding, Copy}.
				foreach (var permission in guestPermissions)
				{
					if (availablePermissions.Contains(permission) && !customAlwaysLocked.Contains(permission))
					{
						permissionSet.Add(permission);
					}
				}
			}
			
			return permissionSet;
		}

		/// <summary>
		/// Builds a signed-in user's set. It maps each held right to candidate identifiers,
		/// filtered by device availability and CustomsAlwaysLocked. It then adds the guest set and
		/// finally CustomsAlwaysGranted. Administrators bypass all filtering.
		/// </summary>
		public static async Task<HashSet<string>> ComputeUserPermissionSet(Persona rights, HPDevice device, string culture, CancellationToken ct) {
			Contract.NotNull(device, nameof(device));
			Contract.NotNullOrEmpty(culture, nameof(culture));

			// An empty set here means no access at all. Unlike the guest set, it does not even
			// contain WatchdocAuthLanding.
			var res = new HashSet<string>();

			// This runs before the device is queried: a null persona, or one without Access, costs
			// no device call and yields an empty set.
			if (rights == null || !rights[Rights.Access])
			{
				return res;
			}

			var availablePermissions = await GetPermissionsSetOnDevice(device, culture, ct);
			// A null always-locked list is again treated as empty. The same locking configuration
			// is read again below for the guest set and the always-granted list.
			var customAlwaysLocked = device.HPSession.LockingConfiguration.CustomsAlwaysLocked ?? new HashSet<string>();

			// Administrators get the device's whole reported set as is. CustomsAlwaysLocked is not
			// applied, and the guest set and always-granted entries are not merged.
			// WatchdocAuthLanding is included only if the device itself reports it.
			if (rights[Rights.Admin])
			{
				return availablePermissions;
			}

			// Only rights for which HasRight(right, false) is true add anything. Rights with no
			// matching case below contribute nothing.
			foreach (var right in rights.Rights)
			{
				if (rights.HasRight(right, false))
				{
					// The guards compare with ==, and the first matching case wins. Every branch
					// applies the same two filters, device-reported and not always-locked, so each
					// permission is granted only when both hold.
					switch (right)
					{
						// LargeFormat is recognised but maps to no identifier.
						case var r when r == Rights.LargeFormat:
							break; // Nothing for now
						// Access, which every user reaching this point holds, gives the job
						// status, supplies, trays, job promotion, job details or cancel, display
						// settings and app gallery entries.
						case var r when r == Rights.Access:
							if (availablePermissions.Contains(Permissions.JobStatus) && !customAlwaysLocked.Contains(Permissions.JobStatus))
							{
								res.Add(Permissions.JobStatus);
							}
							if (availablePermissions.Contains(Permissions.Supplies) && !customAlwaysLocked.Contains(Permissions.Supplies))
							{
								res.Add(Permissions.Supplies);
							}
							if (availablePermissions.Contains(Permissions.Trays) && !customAlwaysLocked.Contains(Permissions.Trays))
							{
								res.Add(Permissions.Trays);
							}
							if (availablePermissions.Contains(Permissions.AbilityToPromoteAnyUsersJob) && !customAlwaysLocked.Contains(Permissions.AbilityToPromoteAnyUsersJob))
							{
								res.Add(Permissions.AbilityToPromoteAnyUsersJob);
							}
							if (availablePermissions.Contains(Permissions.DetailsOrCancelAnyUsersJob) && !customAlwaysLocked.Contains(Permissions.DetailsOrCancelAnyUsersJob))
							{
								res.Add(Permissions.DetailsOrCancelAnyUsersJob);
							}
							if (availablePermissions.Contains(Permissions.DisplaySettings) && !customAlwaysLocked.Contains(Permissions.DisplaySettings))
							{
								res.Add(Permissions.DisplaySettings);
							}
							if (availablePermissions.Contains(Permissions.AppGallery) && !customAlwaysLocked.Contains(Permissions.AppGallery))
							{
								res.Add(Permissions.AppGallery);
							}
							break;
						// Print gives the pull-print menu together with the default, general and
						// print-quality settings.
						case var r when r == Rights.Print:
							if (availablePermissions.Contains(Permissions.WatchdocPullPrint) && !customAlwaysLocked.Contains(Permissions.WatchdocPullPrint))
							{
								res.Add(Permissions.WatchdocPullPrint);
							}
							if (availablePermissions.Contains(Permissions.DefaultPrintOptions) && !customAlwaysLocked.Contains(Permissions.DefaultPrintOptions))
							{
								res.Add(Permissions.DefaultPrintOptions);
							}
							if (availablePermissions.Contains(Permissions.GeneralPrintSettings) && !customAlwaysLocked.Contains(Permissions.GeneralPrintSettings))
							{
								res.Add(Permissions.GeneralPrintSettings);
							}
							if (availablePermissions.Contains(Permissions.PrintQualityMenu) && !customAlwaysLocked.Contains(Permissions.PrintQualityMenu))
							{
								res.Add(Permissions.PrintQualityMenu);
							}
							break;
						// Copy gives the copy menu, retrieve from memory or USB, one-sided output,
						// copy settings and the copy quick set.
						case var r when r == Rights.Copy:
							if (availablePermissions.Contains(Permissions.Copy) && !customAlwaysLocked.Contains(Permissions.Copy))
							{
								res.Add(Permissions.Copy);
							}
							if (availablePermissions.Contains(Permissions.RetrieveFromMemory) && !customAlwaysLocked.Contains(Permissions.RetrieveFromMemory))
							{
								res.Add(Permissions.RetrieveFromMemory);
							}
							if (availablePermissions.Contains(Permissions.RetrieveFromUSB) && !customAlwaysLocked.Contains(Permissions.RetrieveFromUSB))
							{
								res.Add(Permissions.RetrieveFromUSB);
							}
							if (availablePermissions.Contains(Permissions.OneSidedCopyOutput) && !customAlwaysLocked.Contains(Permissions.OneSidedCopyOutput))
							{
								res.Add(Permissions.OneSidedCopyOutput);
							}
							if (availablePermissions.Contains(Permissions.CopySettings) && !customAlwaysLocked.Contains(Permissions.CopySettings))
							{
								res.Add(Permissions.CopySettings);
							}
							if (availablePermissions.Contains(Permissions.LoadCopyQuickSet) && !customAlwaysLocked.Contains(Permissions.LoadCopyQuickSet))
							{
								res.Add(Permissions.LoadCopyQuickSet);
							}
							break;
						// Scan gives the scan menu, save to device memory, the network scan and
						// mail quick sets, remote scan requests and the Scancare and Scanshare
						// entries.
						case var r when r == Rights.Scan:
							if (availablePermissions.Contains(Permissions.WatchdocScan) && !customAlwaysLocked.Contains(Permissions.WatchdocScan))
							{
								res.Add(Permissions.WatchdocScan);
							}
							if (availablePermissions.Contains(Permissions.SaveToDeviceMemory) && !customAlwaysLocked.Contains(Permissions.SaveToDeviceMemory))
							{
								res.Add(Permissions.SaveToDeviceMemory);
							}
							if (availablePermissions.Contains(Permissions.LoadNetScanQuickSet) && !customAlwaysLocked.Contains(Permissions.LoadNetScanQuickSet))
							{
								res.Add(Permissions.LoadNetScanQuickSet);
							}
							if (availablePermissions.Contains(Permissions.RemoteScanReq) && !customAlwaysLocked.Contains(Permissions.RemoteScanReq))
							{
								res.Add(Permissions.RemoteScanReq);
							}
							if (availablePermissions.Contains(Permissions.LoadMailQuickSet) && !customAlwaysLocked.Contains(Permissions.LoadMailQuickSet))
							{
								res.Add(Permissions.LoadMailQuickSet);
							}
							if (availablePermissions.Contains(Permissions.Scancare) && !customAlwaysLocked.Contains(Permissions.Scancare))
							{
								res.Add(Permissions.Scancare);
							}
							if (availablePermissions.Contains(Permissions.Scanshare) && !customAlwaysLocked.Contains(Permissions.Scanshare))
							{
								res.Add(Permissions.Scanshare);
							}
							break;
						// Fax gives only the fax menu and its quick set.
						case var r when r == Rights.Fax:
							if (availablePermissions.Contains(Permissions.Fax) && !customAlwaysLocked.Contains(Permissions.Fax))
							{
								res.Add(Permissions.Fax);
							}
							if (availablePermissions.Contains(Permissions.LoadFaxQuickSet) && !customAlwaysLocked.Contains(Permissions.LoadFaxQuickSet))
							{
								res.Add(Permissions.LoadFaxQuickSet);
							}
							break;
						// ScanToUsb gives the USB save menu, its settings and job settings, and
						// the USB quick set.
						case var r when r == Rights.ScanToUsb:
							if (availablePermissions.Contains(Permissions.SaveToUSB) && !customAlwaysLocked.Contains(Permissions.SaveToUSB))
							{
								res.Add(Permissions.SaveToUSB);
							}
							if (availablePermissions.Contains(Permissions.SaveToUSBSettings) && !customAlwaysLocked.Contains(Permissions.SaveToUSBSettings))
							{
								res.Add(Permissions.SaveToUSBSettings);
							}
							if (availablePermissions.Contains(Permissions.SaveToUSBJobSettings) && !customAlwaysLocked.Contains(Permissions.SaveToUSBJobSettings))
							{
								res.Add(Permissions.SaveToUSBJobSettings);
							}
							if (availablePermissions.Contains(Permissions.LoadScan2UsbQuickSet) && !customAlwaysLocked.Contains(Permissions.LoadScan2UsbQuickSet))
							{
								res.Add(Permissions.LoadScan2UsbQuickSet);
							}
							break;
						// Scan2Email gives the e-mail menu and the ability to edit the from, to,
						// CC, BCC, subject and body fields.
						case var r when r == Rights.Scan2Email:
							if (availablePermissions.Contains(Permissions.EMail) && !customAlwaysLocked.Contains(Permissions.EMail))
							{
								res.Add(Permissions.EMail);
							}
							if (availablePermissions.Contains(Permissions.AbilityToEditTheFromFieldForEMail) && !customAlwaysLocked.Contains(Permissions.AbilityToEditTheFromFieldForEMail))
							{
								res.Add(Permissions.AbilityToEditTheFromFieldForEMail);
							}
							if (availablePermissions.Contains(Permissions.AbilityToEditTheToFieldForEMail) && !customAlwaysLocked.Contains(Permissions.AbilityToEditTheToFieldForEMail))
							{
								res.Add(Permissions.AbilityToEditTheToFieldForEMail);
							}
							if (availablePermissions.Contains(Permissions.AbilityToEditTheCCFieldForEMail) && !customAlwaysLocked.Contains(Permissions.AbilityToEditTheCCFieldForEMail))
							{
								res.Add(Permissions.AbilityToEditTheCCFieldForEMail);
							}
							if (availablePermissions.Contains(Permissions.AbilityToEditTheBCCFieldForEMail) && !customAlwaysLocked.Contains(Permissions.AbilityToEditTheBCCFieldForEMail))
							{
								res.Add(Permissions.AbilityToEditTheBCCFieldForEMail);
							}
							if (availablePermissions.Contains(Permissions.AbilityToEditTheSubjectFieldForEMail) && !customAlwaysLocked.Contains(Permissions.AbilityToEditTheSubjectFieldForEMail))
							{
								res.Add(Permissions.AbilityToEditTheSubjectFieldForEMail);
							}
							if (availablePermissions.Contains(Permissions.AbilityToEditTheBodyOfAnEMail) && !customAlwaysLocked.Contains(Permissions.AbilityToEditTheBodyOfAnEMail))
							{
								res.Add(Permissions.AbilityToEditTheBodyOfAnEMail);
							}
							break;
						// Scan2Smb gives save to network folder and SharePoint, the network folder
						// settings, and editing of the folder path.
						case var r when r == Rights.Scan2Smb:
							if (availablePermissions.Contains(Permissions.SaveToNetworkFolder) && !customAlwaysLocked.Contains(Permissions.SaveToNetworkFolder))
							{
								res.Add(Permissions.SaveToNetworkFolder);
							}
							if (availablePermissions.Contains(Permissions.SaveToSharePoint) && !customAlwaysLocked.Contains(Permissions.SaveToSharePoint))
							{
								res.Add(Permissions.SaveToSharePoint);
							}
							if (availablePermissions.Contains(Permissions.SaveToNetworkFolderSettings) && !customAlwaysLocked.Contains(Permissions.SaveToNetworkFolderSettings))
							{
								res.Add(Permissions.SaveToNetworkFolderSettings);
							}
							if (availablePermissions.Contains(Permissions.AbilityToEditTheNetworkFolderPath) && !customAlwaysLocked.Contains(Permissions.AbilityToEditTheNetworkFolderPath))
							{
								res.Add(Permissions.AbilityToEditTheNetworkFolderPath);
							}
							break;
						// Color gives the same two colour identifiers that a services-mode guest
						// can receive. If both paths grant them, the HashSet keeps a single copy.
						case var r when r == Rights.Color:
							if (availablePermissions.Contains(Permissions.MakeAColorCopy) && !customAlwaysLocked.Contains(Permissions.MakeAColorCopy))
							{
								res.Add(Permissions.MakeAColorCopy);
							}
							if (availablePermissions.Contains(Permissions.PrintInColor) && !customAlwaysLocked.Contains(Permissions.PrintInColor))
							{
								res.Add(Permissions.PrintInColor);
							}
							break;
					}
				}
			}

			// Merging the guest set means a user keeps everything a guest would get. This includes
			// WatchdocAuthLanding, the four services-mode entries, or the custom guest list,
			// depending on the locking mode.
			var guestPermissions = ComputeGuestPermissionSet(device.HPSession.LockingConfiguration, availablePermissions);
			if (guestPermissions != null)
			{
				foreach (var permission in guestPermissions)
				{
					res.Add(permission);
				}
			}

			// Always-granted entries are added last and without any check. They are kept even when
			// the device does not report them, and even when CustomsAlwaysLocked also lists them.
			// For example, an identifier in both lists still ends up in the result.
			var customAlwaysGranted = device.HPSession.LockingConfiguration.CustomsAlwaysGranted;
			if (customAlwaysGranted != null && customAlwaysGranted.Count > 0)
			{
				foreach (var permission in customAlwaysGranted)
				{
					res.Add(permission);
				}
			}
			
			return res;
		}

		/// <summary>
		/// Queries the device for its permissions in the given culture. It converts each Id to a
		/// string and returns them as a new set, so repeated ids collapse into one entry. An empty
		/// device list gives an empty set.
		/// </summary>
		static async Task<HashSet<string>> GetPermissionsSetOnDevice(HPDevice device, string culture, CancellationToken ct)
		{
			var permisssions = await device.GetPermissions(culture, ct);

			var availablePermissions = new HashSet<string>(permisssions.Select(p => p.Id.ToString()));

			return availablePermissions;
		}
	}
}
