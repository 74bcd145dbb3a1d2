/*
 * Reads the HP device locking settings from a WES instance's configuration node once, at
 * construction, and exposes them as read-only flags and GUID string sets. Each service flag
 * defaults to true when its element is absent, and the mode string defaults to "selective". The
 * mode is tested only through IsFull, IsServices and IsSelective. Custom permission GUIDs are
 * gathered into locked, unlocked, always-locked and always-granted sets. ExportGuestPermissions
 * turns each false flag into one or more permission names from Permissions and does not read any
 * of the GUID sets.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Watchdoc.Instances;


namespace Renvolia.WES.HP
{
	public class HPLockingConfiguration
	{
		/// <summary>
		/// Private, so callers see it only through the three Is* methods; a value matching none of
		/// "full", "services" or "selective" makes all three return false.
		/// </summary>
		string Mode { get; }
		public bool Administration { get; }
		public bool Reports { get; }
		public bool OtherPages { get; }
		public bool ColorUsageJobLog { get; }
		public bool SuppliesStatusPage { get; }

		public bool ConfigPage { get; }
		public bool StatusPage { get; }
		public bool Copy { get; }
		public bool DeviceMaintenance { get; }
		public bool EMail { get; }
		public bool Fax { get; }
		public bool JobStatus { get; }
		public bool RetrieveFromMemory { get; }
		public bool RetrieveFromUSB { get; }
		public bool SaveToDeviceMemory { get; }
		public bool SaveToNetworkFolder { get; }
		public bool SaveToSharePoint { get; }
		public bool SaveToUSB { get; }
		public bool Supplies { get; }
		public bool Trays { get; }
		/// <summary>
		/// A GUID that appears in two customs/permission nodes with different locked attributes
		/// ends up in both CustomsUnlocked and CustomsLocked.
		/// </summary>
		public HashSet<string> CustomsUnlocked { get; }
		public HashSet<string> CustomsLocked { get; }
		public HashSet<string> CustomsAlwaysLocked { get; }
		public HashSet<string> CustomsAlwaysGranted { get; }
		public HPLockingConfiguration(WesInstance instance)
		{
			// Checked before ConfigNode is read, since every setting below is taken from it.
			Contract.NotNull(instance, nameof(instance));

			var config = instance.ConfigNode;

			// Only the mode has a non-boolean default; every service flag below defaults to true,
			// so an empty locking section yields all flags true and an empty guest permission
			// list.
			this.Mode = config.GetString("device/locking/mode", "selective");
			this.Administration = config.GetBoolean("device/locking/services/administration", true);
			this.Reports = config.GetBoolean("device/locking/services/reports", true);
			this.StatusPage = config.GetBoolean("device/locking/services/statuspage", true);
			this.ConfigPage = config.GetBoolean("device/locking/services/configpage", true);
			this.Copy = config.GetBoolean("device/locking/services/copy", true);
			this.DeviceMaintenance = config.GetBoolean("device/locking/services/devicemaintenance", true);
			this.EMail = config.GetBoolean("device/locking/services/email", true);
			this.Fax = config.GetBoolean("device/locking/services/fax", true);
			this.JobStatus = config.GetBoolean("device/locking/services/jobstatus", true);
			this.RetrieveFromMemory = config.GetBoolean("device/locking/services/retrievefrommemory", true);
			this.RetrieveFromUSB = config.GetBoolean("device/locking/services/retrievefromusb", true);
			this.SaveToDeviceMemory = config.GetBoolean("device/locking/services/savetodevicememory", true);
			this.SaveToNetworkFolder = config.GetBoolean("device/locking/services/savetonetworkfolder", true);
			this.SaveToSharePoint = config.GetBoolean("device/locking/services/savetosharepoint", true);
			this.SaveToUSB = config.GetBoolean("device/locking/services/savetousb", true);
			this.Supplies = config.GetBoolean("device/locking/services/supplies", true);
			this.Trays = config.GetBoolean("device/locking/services/trays", true);
			this.OtherPages = config.GetBoolean("device/locking/services/otherpages", true);
			// The configuration key is "colorusagejob", which differs from the property name.
			this.ColorUsageJobLog = config.GetBoolean("device/locking/services/colorusagejob", true);
			this.SuppliesStatusPage = config.GetBoolean("device/locking/services/suppliesstatuspage", true);



			var customsUnlocked = new HashSet<string>();
			var customsLocked = new HashSet<string>();
			// Each permission node under customs is sorted by its own "locked" attribute into one
			// of the two sets.
			foreach (XmlNode node in config.SelectNodes("device/locking/customs/permission"))
			{
				// The default is the empty GUID's text, so a node without a value attribute fails
				// the check below and is skipped. The set stores the raw attribute text rather
				// than a normalized GUID, so the same GUID written in different case or with
				// braces gives separate entries.
				var guid = node.GetAttribute("value", Guid.Empty.ToString());
				Guid g;
				if (Guid.TryParse(guid, out g) && g != Guid.Empty)
				{
					// A missing "locked" attribute counts as locked.
					bool locked = node.GetAttributeBool("locked", true);
					if (locked)
						customsLocked.Add(guid);
					else
						customsUnlocked.Add(guid);
				}
			}
			this.CustomsUnlocked = customsUnlocked;
			this.CustomsLocked = customsLocked;

			var customsAlwaysLocked = new HashSet<string>();
			// Same filtering as the customs loop, but every valid GUID goes into one set with no
			// locked attribute read.
			foreach (XmlNode node in config.SelectNodes("device/locking/alwayslocked/permission"))
			{
				var guid = node.GetAttribute("value", Guid.Empty.ToString());
				Guid g;
				if (Guid.TryParse(guid, out g) && g != Guid.Empty)
				{
					customsAlwaysLocked.Add(guid);
				}
			}
			this.CustomsAlwaysLocked = customsAlwaysLocked;

			var customsAlwaysGranted = new HashSet<string>();
			// Same filtering again, for the always-granted list.
			foreach (XmlNode node in config.SelectNodes("device/locking/alwaysgranted/permission"))
			{
				var guid = node.GetAttribute("value", Guid.Empty.ToString());
				Guid g;
				if (Guid.TryParse(guid, out g) && g != Guid.Empty)
				{
					customsAlwaysGranted.Add(guid);
				}
			}
			this.CustomsAlwaysGranted = customsAlwaysGranted;
		}

		public bool IsFull()
		{
			return string.Equals(Mode, "full", StringComparison.OrdinalIgnoreCase);
		}

		public bool IsServices()
		{
			return string.Equals(Mode, "services", StringComparison.OrdinalIgnoreCase);
		}

		public bool IsSelective()
		{
			return string.Equals(Mode, "selective", StringComparison.OrdinalIgnoreCase);
		}

		public List<string> ExportGuestPermissions()
		{
			// The capacity is only a starting size: with every flag false the list holds 35 names,
			// because Administration expands to 8, EMail to 7, and SaveToNetworkFolder and Trays
			// to 2 each.
			var guestPermissions = new List<string>(15);
			if (!this.StatusPage)
				guestPermissions.Add(Permissions.ConfigurationStatusPages);
			if (!this.ConfigPage)
				guestPermissions.Add(Permissions.ConfigurationPage);
			if (!this.OtherPages)
				guestPermissions.Add(Permissions.OtherPages);
			if (!this.ColorUsageJobLog)
				guestPermissions.Add(Permissions.ColorUsageJobLog);
			if (!this.SuppliesStatusPage)
				guestPermissions.Add(Permissions.SuppliesStatusPage);
			// Clearing the single Administration flag adds eight names. For example, a
			// configuration with only administration set to false returns exactly these eight
			// entries.
			if (!this.Administration)
			{
				guestPermissions.Add(Permissions.Administration);
				guestPermissions.Add(Permissions.GeneralSettings);
				guestPermissions.Add(Permissions.CopySettings);
				guestPermissions.Add(Permissions.ScanDigitalSendSettings);
				guestPermissions.Add(Permissions.FaxSettings);
				guestPermissions.Add(Permissions.ManageSupplies);
				guestPermissions.Add(Permissions.GeneralPrintSettings);
				guestPermissions.Add(Permissions.NetworkSettings);
			}
			if (!this.Reports)
				guestPermissions.Add(Permissions.Reports);
			if (!this.Copy)
				guestPermissions.Add(Permissions.Copy);
			if (!this.DeviceMaintenance)
				guestPermissions.Add(Permissions.DeviceMaintenance);
			// The e-mail service name is followed by the six field-editing permissions.
			if (!this.EMail)
			{
				guestPermissions.Add(Permissions.EMail);
				guestPermissions.Add(Permissions.AbilityToEditTheBCCFieldForEMail);
				guestPermissions.Add(Permissions.AbilityToEditTheBodyOfAnEMail);
				guestPermissions.Add(Permissions.AbilityToEditTheCCFieldForEMail);
				guestPermissions.Add(Permissions.AbilityToEditTheFromFieldForEMail);
				guestPermissions.Add(Permissions.AbilityToEditTheSubjectFieldForEMail);
				guestPermissions.Add(Permissions.AbilityToEditTheToFieldForEMail);
			}
			if (!this.Fax)
				guestPermissions.Add(Permissions.Fax);
			if (!this.JobStatus)
				guestPermissions.Add(Permissions.JobStatus);
			if (!this.RetrieveFromMemory)
				guestPermissions.Add(Permissions.RetrieveFromMemory);
			if (!this.RetrieveFromUSB)
				guestPermissions.Add(Permissions.RetrieveFromUSB);
			if (!this.SaveToDeviceMemory)
				guestPermissions.Add(Permissions.SaveToDeviceMemory);
			// The folder path editing permission goes with the network folder service.
			if (!this.SaveToNetworkFolder)
			{
				guestPermissions.Add(Permissions.SaveToNetworkFolder);
				guestPermissions.Add(Permissions.AbilityToEditTheNetworkFolderPath);
			}
			if (!this.SaveToSharePoint)
				guestPermissions.Add(Permissions.SaveToSharePoint);
			if (!this.SaveToUSB)
				guestPermissions.Add(Permissions.SaveToUSB);
			if (!this.Supplies)
				guestPermissions.Add(Permissions.Supplies);
			// The tray size and type permission is added along with Trays.
			if (!this.Trays)
			{
				guestPermissions.Add(Permissions.Trays);
				guestPermissions.Add(Permissions.AbilityToModifyTraySizeAndTypeSettings);
			}
			// Names appear in the order of the checks above, not in configuration order.
			return guestPermissions;
		}

	}
}
