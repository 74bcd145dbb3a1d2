namespace Renvolia.Monitoring.ExpertSystem
{
	using Renvolia.Networking.Snmp;

	/// <summary>
	/// Catalogue of fixed OIDs grouped by MIB or by enterprise subtree. Static readonly fields in
	/// one class are initialized in the order they are written. A field built with Add from another
	/// field of the same class must therefore stay below it; if it were moved above, it would read
	/// that field while it is still null. Fields given as full FromOid literals do not follow a
	/// later change to the field they sit under.
	/// </summary>
	public static class KnownOids
	{

		/// <summary>
		/// Resolves to 1.3.6.1.2.1. Fields built from it with Add follow a change here, while the
		/// FromOid literals in Host and PrintMib repeat the prefix and do not.
		/// </summary>
		public static readonly Oid Mib2 = Oid.FromOid("1.3.6.1.2.1");

		/// <summary>
		/// Resolves to 1.3.6.1.4.1. The Hp, KonicaMinolta and Brother roots are built from it; the
		/// other vendor roots repeat it literally.
		/// </summary>
		public static readonly Oid Enterprises = Oid.FromOid("1.3.6.1.4.1");

		/// <summary>
		/// The entry resolves to 1.3.6.1.2.1.2.2.1, so column 2 of a row is 1.3.6.1.2.1.2.2.1.2.
		/// </summary>
		public static class Interfaces
		{

			/// <summary>Logical OID of the first row of the table of interfaces</summary>
			/// <example>1.3.6.1.2.1.2.2.1</example>
			public static readonly Oid InterfacesEntries = Mib2.Add(2, 2, 1);

		}

		/// <summary>
		/// Inside KnownOids the simple name System binds to this nested class, not to the System
		/// namespace. Code in this file that needs the namespace must write global::System.
		/// </summary>
		public static class System
		{

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.1. Uptime is this plus arc 3; a reading of 360000 is one
			/// hour.
			/// </summary>
			public static readonly Oid Root = Mib2.Add(1);

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.1.2. The value a device returns here is itself an OID.
			/// </summary>
			public static readonly Oid ObjectOid = Root.Add(2);

			/// <summary>Elapsed time (in 100th of second) since the system was first initialized</summary>
			/// <remarks>https://www.rfc-editor.org/rfc/rfc1213#page-16</remarks>
			public static readonly Oid Uptime = Root.Add(3);

		}

		/// <summary>
		/// DeviceTypeRoot and DeviceDescRoot equal HrDeviceTableEntry plus 2 and 3, but they are
		/// literals. The storage fields are columns 2 to 7 of StorageTableEntries. Neither group
		/// follows a change to Root.
		/// </summary>
		public static class Host
		{

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.25. Only HrDevice and the fields chained from it follow this
			/// value.
			/// </summary>
			public static readonly Oid Root = Mib2.Add(25);

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.25.3. HrDeviceTypes (.1) and HrDeviceTable (.2) are built
			/// from it and must stay below it.
			/// </summary>
			public static readonly Oid HrDevice = Root.Add(3);

			/// <summary>Logical OID of the root of all device types</summary>
			/// <example>1.3.6.1.2.1.25.3.1</example>
			public static readonly Oid HrDeviceTypes = HrDevice.Add(1);

			/// <summary>Logical OID of the root of all devices</summary>
			/// <example>1.3.6.1.2.1.25.3.2</example>
			public static readonly Oid HrDeviceTable = HrDevice.Add(2);

			/// <summary>Logical OID of the first row of the table of devices</summary>
			/// <example>1.3.6.1.2.1.25.3.2.1</example>
			public static readonly Oid HrDeviceTableEntry = HrDeviceTable.Add(1);

			/// <summary>Logical OID of the root of all device types</summary>
			/// <example>1.3.6.1.2.1.25.3.2.1.2</example>
			public static readonly Oid DeviceTypeRoot = Oid.FromOid("1.3.6.1.2.1.25.3.2.1.2");

			/// <summary>Logical OID of the root of device descriptions</summary>
			/// <example>1.3.6.1.2.1.25.3.2.1.3</example>
			public static readonly Oid DeviceDescRoot = Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3");

			/// <summary>Logical OID of the root of all storage types</summary>
			/// <example>1.3.6.1.2.1.25.2.1</example>
			public static readonly Oid HrStorageTypes = Oid.FromOid("1.3.6.1.2.1.25.2.1");

			/// <summary>Logical OID of the root of storage types</summary>
			/// <example>1.3.6.1.2.1.25.2.3.1.2</example>
			public static readonly Oid HrStorageType = Oid.FromOid("1.3.6.1.2.1.25.2.3.1.2");

			/// <summary>Logical OID of the root of storage descriptions</summary>
			/// <example>1.3.6.1.2.1.25.2.3.1.3</example>
			public static readonly Oid HrStorageDescr = Oid.FromOid("1.3.6.1.2.1.25.2.3.1.3");

			/// <summary>Logical OID of the root of storage allocation units</summary>
			/// <example>1.3.6.1.2.1.25.2.3.1.4</example>
			public static readonly Oid HrStorageAllocationUnit = Oid.FromOid("1.3.6.1.2.1.25.2.3.1.4");

			/// <summary>Logical OID of the root of storage sizes</summary>
			/// <example>1.3.6.1.2.1.25.2.3.1.5</example>
			public static readonly Oid HrStorageSize = Oid.FromOid("1.3.6.1.2.1.25.2.3.1.5");

			/// <summary>Logical OID of the root of amount used</summary>
			/// <example>1.3.6.1.2.1.25.2.3.1.6</example>
			public static readonly Oid HrStorageUsed = Oid.FromOid("1.3.6.1.2.1.25.2.3.1.6");

			/// <summary>Logical OID of the root of the number of times a storage allocation failure</summary>
			/// <example>1.3.6.1.2.1.25.2.3.1.7</example>
			public static readonly Oid HrStorageAllocationFailure = Oid.FromOid("1.3.6.1.2.1.25.2.3.1.7");

			/// <summary>Logical OID of the root of disk storage access modes</summary>
			/// <example>1.3.6.1.2.1.25.3.6.1.1</example>
			public static readonly Oid DiskStorageAccessRoot = Oid.FromOid("1.3.6.1.2.1.25.3.6.1.1");

			/// <summary>Logical OID of the root of all HR media type</summary>
			/// <example>1.3.6.1.2.1.25.3.6.1.2</example>
			public static readonly Oid DiskStorageMediaRoot = Oid.FromOid("1.3.6.1.2.1.25.3.6.1.2");

			/// <summary>Logical OID of the root of disk storage removable flags</summary>
			/// <example>1.3.6.1.2.1.25.3.6.1.3</example>
			public static readonly Oid DiskStorageRemovableRoot = Oid.FromOid("1.3.6.1.2.1.25.3.6.1.3");

			/// <summary>Logical OID of the root of disk storage capacities</summary>
			/// <example>1.3.6.1.2.1.25.3.6.1.4</example>
			public static readonly Oid DiskStorageCapacityRoot = Oid.FromOid("1.3.6.1.2.1.25.3.6.1.4");

			/// <summary>Logical OID of the first row of the table of RH printers</summary>
			/// <example>1.3.6.1.2.1.25.3.5.1</example>
			public static readonly Oid HrPrinterTableEntries = Oid.FromOid("1.3.6.1.2.1.25.3.5.1");

			/// <summary>Logical OID of the first row of the table of RH Storages</summary>
			/// <example>1.3.6.1.2.1.25.2.3.1</example>
			public static readonly Oid StorageTableEntries = Oid.FromOid("1.3.6.1.2.1.25.2.3.1");

			/// <summary>Logical OID of the first row of the table of RH disk storage</summary>
			/// <example>1.3.6.1.2.1.25.3.6.1</example>
			public static readonly Oid DiskStorageTableEntries = Oid.FromOid("1.3.6.1.2.1.25.3.6.1");

			/// <summary>
			/// Each value is HrDeviceTypes plus one arc, for example Printer =
			/// 1.3.6.1.2.1.25.3.1.5. A device row's type column, under DeviceTypeRoot, holds one of
			/// these OIDs as its value, so they are matched by equality, not queried. Reading the
			/// outer HrDeviceTypes from here initializes Host first, so this class does not depend
			/// on where it sits in Host.
			/// </summary>
			public static class HrDevicesTypes
			{

				public static readonly Oid Other = HrDeviceTypes.Add(1);

				public static readonly Oid Unknown = HrDeviceTypes.Add(2);

				public static readonly Oid Processor = HrDeviceTypes.Add(3);

				public static readonly Oid Network = HrDeviceTypes.Add(4);

				/// <summary>
				/// Rows whose type equals this value are the ones HrPrinterTableEntries describes,
				/// under the same device index.
				/// </summary>
				public static readonly Oid Printer = HrDeviceTypes.Add(5);

				/// <summary>
				/// Rows whose type equals this value are the ones DiskStorageTableEntries
				/// describes, under the same device index.
				/// </summary>
				public static readonly Oid DiskStorage = HrDeviceTypes.Add(6);

				/// <summary>
				/// The arcs are fixed identifiers, not a sequence. Video is 10, so a new entry
				/// takes the arc the MIB assigns, never the next free number.
				/// </summary>
				public static readonly Oid Video = HrDeviceTypes.Add(10);

				public static readonly Oid Audio = HrDeviceTypes.Add(11);

				public static readonly Oid Coprocessor = HrDeviceTypes.Add(12);

				public static readonly Oid Keyboard = HrDeviceTypes.Add(13);

				public static readonly Oid Modem = HrDeviceTypes.Add(14);

				public static readonly Oid ParallelPort = HrDeviceTypes.Add(15);

				public static readonly Oid Pointing = HrDeviceTypes.Add(16);

				public static readonly Oid SerialPort = HrDeviceTypes.Add(17);

				public static readonly Oid Tape = HrDeviceTypes.Add(18);

				public static readonly Oid Clock = HrDeviceTypes.Add(19);

				public static readonly Oid VolatileMemory = HrDeviceTypes.Add(20);

				public static readonly Oid NonVolatileMemory = HrDeviceTypes.Add(21);
			}

		}

		/// <summary>
		/// Mixes fields built from PrintRoot with full literals. Only the former follow a change to
		/// PrintRoot. PrtMarkerLifeCount already carries the row index 1.1, unlike the Root columns
		/// beside it.
		/// </summary>
		public static class PrintMib
		{

			/// <summary>Logical OID of the root of all printer info</summary>
			/// <example>1.3.6.1.2.1.43</example>
			public static readonly Oid PrintRoot = Mib2.Add(43);

			/// <summary>Logical OID of the first row of the table of Gereral printer info</summary>
			/// <example>1.3.6.1.2.1.43.5.1.1</example>
			public static readonly Oid PrtGeneralTableEntry = PrintRoot.Add(5, 1, 1);

			/// <summary>Logical OID of the root of the number of critical events</summary>
			/// <example>1.3.6.1.2.1.43.5.1.1.18</example>
			public static readonly Oid PrtAlertCriticalEvents = PrtGeneralTableEntry.Add(18);

			/// <summary>Logical OID of the root of the number of events</summary>
			/// <example>1.3.6.1.2.1.43.5.1.1.19</example>
			public static readonly Oid PrtAlertAllEvents = PrtGeneralTableEntry.Add(19);

			/// <summary>Logical OID of the root of the cover description</summary>
			/// <example>1.3.6.1.2.1.43.6.1.1.2</example>
			public static readonly Oid CoverDescriptionRoot = Oid.FromOid("1.3.6.1.2.1.43.6.1.1.2");

			/// <summary>Logical OID of the root of status covers</summary>
			/// <example>1.3.6.1.2.1.43.6.1.1.3</example>
			public static readonly Oid CoverStatusRoot = Oid.FromOid("1.3.6.1.2.1.43.6.1.1.3");

			/// <summary>Logical OID of the first row of the table of Trayss</summary>
			/// <example>1.3.6.1.2.1.43.8</example>
			public static readonly Oid PrtInput = Oid.FromOid("1.3.6.1.2.1.43.8");

			/// <summary>Logical OID of the first row of the table of Trayss</summary>
			/// <example>1.3.6.1.2.1.43.8.2</example>
			public static readonly Oid PrtInputTable = Oid.FromOid("1.3.6.1.2.1.43.8.2");

			/// <summary>Logical OID of the first row of the table of Trayss</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1</example>
			public static readonly Oid PrtInputTableEntries = Oid.FromOid("1.3.6.1.2.1.43.8.2.1");

			/// <summary>Logical OID of the root of Tray types</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.2</example>
			public static readonly Oid PrtInputTypeRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.2");

			/// <summary>Logical OID of the root of Tray dimension units</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.3</example>
			public static readonly Oid PrtInputDimUnitRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.3");

			/// <summary>Logical OID of the root of Tray media dimension feed directions declared</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.4</example>
			public static readonly Oid PrtInputMediaDimFeedDirDeclaredRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.4");

			/// <summary>Logical OID of the root of Tray media dimension x-feed directions declared</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.5</example>
			public static readonly Oid PrtInputMediaDimXFeedDirDeclaredRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.5");

			/// <summary>Logical OID of the root of Tray media dimension feed directions chosen </summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.6</example>
			public static readonly Oid PrtInputMediaDimFeedDirChosenRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.6");

			/// <summary>Logical OID of the root of Tray media dimension x-feed directions chosen </summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.7</example>
			public static readonly Oid PrtInputMediaDimXFeedDirChosenRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.7");

			/// <summary>Logical OID of the root of Tray capacity units</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.8</example>
			public static readonly Oid PrtInputCapaUnitRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.8");

			/// <summary>Logical OID of the root of Tray capacity</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.9</example>
			public static readonly Oid PrtInputMaxCapaRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.9");

			/// <summary>Logical OID of the root of Tray current level</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.10</example>
			public static readonly Oid PrtInputCurrentLevelRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.10");

			/// <summary>Logical OID of the root of status Trays</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.11</example>
			public static readonly Oid PrtInputStatusRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.11");

			/// <summary>Logical OID of the root of Tray media name</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.12</example>
			public static readonly Oid PrtInputMediaNameRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.12");

			/// <summary>Logical OID of the root of Tray names</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.13</example>
			public static readonly Oid PrtInputNameRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.13");

			/// <summary>Logical OID of the root of Tray vendors</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.14</example>
			public static readonly Oid PrtInputVendorRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.14");

			/// <summary>Logical OID of the root of Tray models</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.15</example>
			public static readonly Oid PrtInputModelRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.15");

			/// <summary>Logical OID of the root of Tray versions</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.16</example>
			public static readonly Oid PrtInputVersionRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.16");

			/// <summary>Logical OID of the root of Tray serials</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.17</example>
			public static readonly Oid PrtInputSerialRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.17");

			/// <summary>Logical OID of the root of Tray descriptions</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.18</example>
			public static readonly Oid PrtInputDescRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.18");

			/// <summary>Logical OID of the root of Tray securities</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.19</example>
			public static readonly Oid PrtInputSecurityRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.19");

			/// <summary>Logical OID of the root of Tray media weights</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.20</example>
			public static readonly Oid PrtInputMediaWeightRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.20");

			/// <summary>Logical OID of the root of Tray media types</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.21</example>
			public static readonly Oid PrtInputMediaTypeRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.21");

			/// <summary>Logical OID of the root of Tray media colors</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.22</example>
			public static readonly Oid PrtInputMediaColorRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.22");

			/// <summary>Logical OID of the root of Tray media form parts</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.23</example>
			public static readonly Oid PrtInputMediaFormPartsRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.23");

			/// <summary>Logical OID of the root of Tray media load timeouts</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.24</example>
			public static readonly Oid PrtInputMediaLoadTimeoutRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.24");

			/// <summary>Logical OID of the root of Tray next indexes</summary>
			/// <example>1.3.6.1.2.1.43.8.2.1.25</example>
			public static readonly Oid PrtInputNextIdxRoot = Oid.FromOid("1.3.6.1.2.1.43.8.2.1.25");

			/// <summary>Logical OID of the first row of the table of Output</summary>
			/// <example>1.3.6.1.2.1.43.9</example>
			public static readonly Oid PrtOutput = Oid.FromOid("1.3.6.1.2.1.43.9");

			/// <summary>Logical OID of the first row of the table of Output</summary>
			/// <example>1.3.6.1.2.1.43.9.2</example>
			public static readonly Oid PrtOutputTable = Oid.FromOid("1.3.6.1.2.1.43.9.2");

			/// <summary>Logical OID of the first row of the table of Output</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1</example>
			public static readonly Oid PrtOutputTableEntries = Oid.FromOid("1.3.6.1.2.1.43.9.2.1");
	
			/// <summary>Logical OID of the root of Output types</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.2</example>
			public static readonly Oid PrtOutputTypeRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.2");

			/// <summary>Logical OID of the root of Output capacity units</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.3</example>
			public static readonly Oid PrtOutputCapaUnitRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.3");

			/// <summary>Logical OID of the root of Output capacity</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.4</example>
			public static readonly Oid PrtOutputMaxCapaRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.4");

			/// <summary>Logical OID of the root of Output current level</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.5</example>
			public static readonly Oid PrtOutputRemainingCapaRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.5");

			/// <summary>Logical OID of the root of status Outputs</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.6</example>
			public static readonly Oid PrtOutputStatusRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.6");

			/// <summary>Logical OID of the root of Output names</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.7</example>
			public static readonly Oid PrtOutputNameRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.7");

			/// <summary>Logical OID of the root of Output vendors</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.8</example>
			public static readonly Oid PrtOutputVendorRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.8");

			/// <summary>Logical OID of the root of Output models</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.9</example>
			public static readonly Oid PrtOutputModelRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.9");

			/// <summary>Logical OID of the root of Output versions</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.10</example>
			public static readonly Oid PrtOutputVersionRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.10");

			/// <summary>Logical OID of the root of Output serials</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.11</example>
			public static readonly Oid PrtOutputSerialRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.11");

			/// <summary>Logical OID of the root of Output descriptions</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.12</example>
			public static readonly Oid PrtOutputDescRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.12");

			/// <summary>Logical OID of the root of Output securities</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.13</example>
			public static readonly Oid PrtOutputSecurityRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.13");

			/// <summary>Logical OID of the root of Output dimension units</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.14</example>
			public static readonly Oid PrtOutputDimUnitRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.14");

			/// <summary>Logical OID of the root of Output Max Dimension Feed Dir</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.15</example>
			public static readonly Oid PrtOutputMaxDimFeedDirRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.15");

			/// <summary>Logical OID of the root of Output Max Dimension X-Feed Dir</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.16</example>
			public static readonly Oid PrtOutputMaxDimXFeedDirRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.16");

			/// <summary>Logical OID of the root of Output Min Dimension Feed Dir</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.17</example>
			public static readonly Oid PrtOutputMinDimFeedDirRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.17");

			/// <summary>Logical OID of the root of Output Min Dimension X-Feed Dir</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.18</example>
			public static readonly Oid PrtOutputMinDimXFeedDirRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.18");

			/// <summary>Logical OID of the root of Output stacking order</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.19</example>
			public static readonly Oid PrtOutputStackingOrderRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.19");

			/// <summary>Logical OID of the root of Output Page Delivery Orientation</summary>
			/// <example>1.3.6.1.2.1.43.9.2.1.20</example>
			public static readonly Oid PrtOutputPageDeliveryOrientationRoot = Oid.FromOid("1.3.6.1.2.1.43.9.2.1.20");

			/// <summary>Logical OID of the first row of the table of Coverss</summary>
			/// <example>1.3.6.1.2.1.43.6</example>
			public static readonly Oid PrtCover = PrintRoot.Add(6);

			/// <summary>Logical OID of the first row of the table of Covers</summary>
			/// <example>1.3.6.1.2.1.43.6.1</example>
			public static readonly Oid PrtCoverTable = PrtCover.Add(1);

			/// <summary>Logical OID of the first row of the table of Covers</summary>
			/// <example>1.3.6.1.2.1.43.6.1.1</example>
			public static readonly Oid PrtCoverTableEntries = PrtCoverTable.Add(1);

			/// <summary>Logical OID of the root of the markers</summary>
			/// <example>1.3.6.1.2.1.43.10</example>
			public static readonly Oid PrtMarker = PrintRoot.Add(10);

			/// <summary>Logical OID of the table of Markers</summary>
			/// <example>1.3.6.1.2.1.43.10.2</example>
			public static readonly Oid PrtMarkerTable = PrtMarker.Add(2);

			/// <summary>Logical OID of the first row of the table of Markers</summary>
			/// <example>1.3.6.1.2.1.43.10.2.1</example>
			public static readonly Oid PrtMarkerTableEntries = PrtMarkerTable.Add(1);

			/// <summary>Logical OID of the root of colorants of processes</summary>
			/// <example>1.3.6.1.2.1.43.10.2.1.6</example>
			public static readonly Oid PtrMarkerProcessColorants = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.6");

			/// <summary>Logical OID of the root of marker units</summary>
			/// <example>1.3.6.1.2.1.43.10.2.1.3</example>
			public static readonly Oid PrtMarkerCounterUnit = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.3");

			/// <summary>Logical OID of the root of life count</summary>
			/// <example>1.3.6.1.2.1.43.10.2.1.4</example>
			public static readonly Oid PrtMarkerLifeCountRoot = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4");

			/// <summary>Logical OID of the root of life count index</summary>
			/// <example>1.3.6.1.2.1.43.10.2.1.4.1.1</example>
			public static readonly Oid PrtMarkerLifeCount = Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1");

			/// <summary>Logical OID of the table of Supply Markers</summary>
			/// <example>1.3.6.1.2.1.43.11.1</example>
			public static readonly Oid PrtMarkerSuppliesTable = Oid.FromOid("1.3.6.1.2.1.43.11.1");

			/// <summary>Logical OID of the first row of the table of Supply Markers</summary>
			/// <example>1.3.6.1.2.1.43.11.1.1</example>
			public static readonly Oid PrtMarkerSuppliesTableEntries = Oid.FromOid("1.3.6.1.2.1.43.11.1.1");

			/// <summary>Logical OID of the root of Marker supplies colorant indexes</summary>
			/// <example>1.3.6.1.2.1.43.11.1.1.3</example>
			public static readonly Oid PrtMarkerSuppliesColorantIndexRoot = Oid.FromOid("1.3.6.1.2.1.43.11.1.1.3");

			/// <summary>Logical OID of the root of Marker supplies classes</summary>
			/// <example>1.3.6.1.2.1.43.11.1.1.4</example>
			public static readonly Oid PrtMarkerSuppliesClassRoot = Oid.FromOid("1.3.6.1.2.1.43.11.1.1.4");

			/// <summary>Logical OID of the root of Marker supplies types</summary>
			/// <example>1.3.6.1.2.1.43.11.1.1.5</example>
			public static readonly Oid PrtMarkerSuppliesTypeRoot = Oid.FromOid("1.3.6.1.2.1.43.11.1.1.5");

			/// <summary>Logical OID of the root of Marker supplies description</summary>
			/// <example>1.3.6.1.2.1.43.11.1.1.6</example>
			public static readonly Oid PrtMarkerSuppliesDescriptionRoot = Oid.FromOid("1.3.6.1.2.1.43.11.1.1.6");

			/// <summary>Logical OID of the root of Marker supplies units</summary>
			/// <example>1.3.6.1.2.1.43.11.1.1.7</example>
			public static readonly Oid PrtMarkerSuppliesUnitRoot = Oid.FromOid("1.3.6.1.2.1.43.11.1.1.7");

			/// <summary>Logical OID of the root of Marker supplies capacity</summary>
			/// <example>1.3.6.1.2.1.43.11.1.1.8</example>
			public static readonly Oid PrtMarkerSuppliesMaxCapacityRoot = Oid.FromOid("1.3.6.1.2.1.43.11.1.1.8");

			/// <summary>Logical OID of the root of Marker supplies level</summary>
			/// <example>1.3.6.1.2.1.43.11.1.1.9</example>
			public static readonly Oid PrtMarkerSuppliesLevelRoot = Oid.FromOid("1.3.6.1.2.1.43.11.1.1.9");

			/// <summary>Logical OID of the table of Marker colorants</summary>
			/// <example>1.3.6.1.2.1.43.12.1</example>
			public static readonly Oid PrtMarkerColorantTable = Oid.FromOid("1.3.6.1.2.1.43.12.1");

			/// <summary>Logical OID of the first row of the table of Marker colorants</summary>
			/// <example>1.3.6.1.2.1.43.12.1.1</example>
			public static readonly Oid PrtMarkerColorantTableEntries = Oid.FromOid("1.3.6.1.2.1.43.12.1.1");

			/// <summary>Logical OID of the root of Marker colorant values</summary>
			/// <example>1.3.6.1.2.1.43.12.1.1.4</example>
			public static readonly Oid PrtMarkerColorantValueRoot = Oid.FromOid("1.3.6.1.2.1.43.12.1.1.4");

			/// <summary>Logical OID of the root of media path types</summary>
			/// <example>1.3.6.1.2.1.43.13.4.1.9</example>
			public static readonly Oid PrtMediaPathType = Oid.FromOid("1.3.6.1.2.1.43.13.4.1.9");

			/// <summary>Logical OID of the root of media path descriptions</summary>
			/// <example>1.3.6.1.2.1.43.13.4.1.10</example>
			public static readonly Oid PrtMediaPathDescription = Oid.FromOid("1.3.6.1.2.1.43.13.4.1.10");

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.43.16. The table and entry fields below are built from it in
			/// order, so it must stay above them.
			/// </summary>
			public static readonly Oid PrtConsoleDisplayBuffer = PrintRoot.Add(16);

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.43.16.5.
			/// </summary>
			public static readonly Oid PrtConsoleDisplayBufferTable = PrtConsoleDisplayBuffer.Add(5);

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.43.16.5.1. Column n of a display buffer row is this plus n.
			/// </summary>
			public static readonly Oid PrtConsoleDisplayBufferTableEntries = PrtConsoleDisplayBufferTable.Add(1);

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.43.17.
			/// </summary>
			public static readonly Oid PrtConsoleLights = PrintRoot.Add(17);

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.43.17.6.
			/// </summary>
			public static readonly Oid PrtConsoleLightTable = PrtConsoleLights.Add(6);

			/// <summary>
			/// Resolves to 1.3.6.1.2.1.43.17.6.1. Column n of a light row is this plus n.
			/// </summary>
			public static readonly Oid PrtConsoleLightTableEntries = PrtConsoleLightTable.Add(1);

			/// <summary>Logical OID of the table of Alerts</summary>
			/// <example>1.3.6.1.2.1.43.18.1</example>
			public static readonly Oid PrtAlertTable = Oid.FromOid("1.3.6.1.2.1.43.18.1");

			/// <summary>Logical OID of the first row of the table of Alerts</summary>
			/// <example>1.3.6.1.2.1.43.18.1.1</example>
			public static readonly Oid PrtAlertTableEntries = Oid.FromOid("1.3.6.1.2.1.43.18.1.1");

			/// <summary>Logical OID of the root of the severity of alert</summary>
			/// <example>1.3.6.1.2.1.43.18.1.1.2</example>
			public static readonly Oid PrtAlertSeverityRoot = Oid.FromOid("1.3.6.1.2.1.43.18.1.1.2");

			/// <summary>Logical OID of the root of the level training of alert</summary>
			/// <example>1.3.6.1.2.1.43.18.1.1.3</example>
			public static readonly Oid PrtAlertTrainingLevelRoot = Oid.FromOid("1.3.6.1.2.1.43.18.1.1.3");

			/// <summary>Logical OID of the root of the groups of alert</summary>
			/// <example>1.3.6.1.2.1.43.18.1.1.4</example>
			public static readonly Oid PrtAlertGroupRoot = Oid.FromOid("1.3.6.1.2.1.43.18.1.1.4");

			/// <summary>Logical OID of the root of the group indexes of alert</summary>
			/// <example>1.3.6.1.2.1.43.18.1.1.5</example>
			public static readonly Oid PrtAlertGroupIndexRoot = Oid.FromOid("1.3.6.1.2.1.43.18.1.1.5");

			/// <summary>Logical OID of the root of the locations of alert</summary>
			/// <example>1.3.6.1.2.1.43.18.1.1.6</example>
			public static readonly Oid PrtAlertLocationRoot = Oid.FromOid("1.3.6.1.2.1.43.18.1.1.6");

			/// <summary>Logical OID of the root of the codes of alert</summary>
			/// <example>1.3.6.1.2.1.43.18.1.1.7</example>
			public static readonly Oid PrtAlertCodeRoot = Oid.FromOid("1.3.6.1.2.1.43.18.1.1.7");

			/// <summary>Logical OID of the root of the alert description</summary>
			/// <example>1.3.6.1.2.1.43.18.1.1.8</example>
			public static readonly Oid PrtAlertDescriptionRoot = Oid.FromOid("1.3.6.1.2.1.43.18.1.1.8");

		}

		/// <summary>
		/// Both named fields are columns of PrinterTableEntries: PrinterName is column 2 and
		/// DeviceId is column 3. All three are literals.
		/// </summary>
		public static class PrinterWorkingGroup
		{

			/// <summary>Logical OID of the first row of the table of Printers</summary>
			/// <example>1.3.6.1.4.1.2699.1.2.1.2.1.1</example>
			public static readonly Oid PrinterTableEntries = Oid.FromOid("1.3.6.1.4.1.2699.1.2.1.2.1.1");

			/// <summary>OID of the printer name</summary>
			/// <example>1.3.6.1.4.1.2699.1.2.1.2.1.1.2</example>
			public static readonly Oid PrinterName = Oid.FromOid("1.3.6.1.4.1.2699.1.2.1.2.1.1.2");

			/// <summary>OID of the device identifier</summary>
			/// <example>1.3.6.1.4.1.2699.1.2.1.2.1.1.3</example>
			public static readonly Oid DeviceId = Oid.FromOid("1.3.6.1.4.1.2699.1.2.1.2.1.1.3");

		}

		/// <summary>
		/// Only Root is derived from nothing here; every other field is a full literal under
		/// 1.3.6.1.4.1.1248.
		/// </summary>
		public static class Epson
		{

			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.1248");

			public static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.1.1.1.5");

			/// <summary>
			/// Columns 2, 4, 5, 7, 8 and 9 of the entry 1.3.6.1.4.1.1248.1.2.2.6.1.1. A row index
			/// read under this column addresses the same row under the count columns below it.
			/// </summary>
			public static readonly Oid PaperSizeDefRoot = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.6.1.1.2");

			public static readonly Oid PaperSizeTotalCntRoot = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.6.1.1.4");

			public static readonly Oid PaperSizeColorCntRoot = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.6.1.1.5");

			public static readonly Oid PaperSizeTotalSimplexCntRoot = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.6.1.1.7");

			public static readonly Oid PaperSizeTotalDimplexCntRoot = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.6.1.1.8");

			public static readonly Oid PaperSizeTotalColorSimplexCntRoot = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.6.1.1.9");

			/// <summary>
			/// Already ends in the index 1.1, so it names a single instance rather than a column.
			/// The same holds for TotalColor, which differs only in the arc after 27.1.1 (4 instead
			/// of 3).
			/// </summary>
			public static readonly Oid TotalBw = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.1.1.3.1.1");

			public static readonly Oid TotalColor = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.1.1.4.1.1");

			/// <summary>
			/// The Total fields end ...27.6.1.4.1.1 and the Color fields ...27.6.1.5.1.1, each with
			/// a last arc of 1, 2 or 4. A new pair keeps that shared last arc.
			/// </summary>
			public static readonly Oid TotalDirectPrint = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.6.1.4.1.1.1");

			public static readonly Oid TotalCopy = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.6.1.4.1.1.2");

			public static readonly Oid TotalUsbPrint = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.6.1.4.1.1.4");

			public static readonly Oid ColorDirectPrint = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.6.1.5.1.1.1");

			public static readonly Oid ColorCopy = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.6.1.5.1.1.2");

			public static readonly Oid ColorUsbPrint = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.27.6.1.5.1.1.4");

			/// <summary>
			/// This field and FirmwareLibelleRoot differ only in the arc after ...2.1.1, which is 2
			/// or 3. Each is already followed by arc 1.
			/// </summary>
			public static readonly Oid FirmwareVersionRoot = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.2.1.1.2.1");

			public static readonly Oid FirmwareLibelleRoot = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.2.1.1.3.1");
		}

		public static class Hp
		{

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.11. As text it is a character prefix of the root declared
			/// for enterprise 1129, so string-prefix matching cannot separate the two. Every other
			/// field in this class is built from this one through Add, so changing it moves all of
			/// them.
			/// </summary>
			public static readonly Oid Root = Enterprises.Add(11);

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.11.2.3.9.1.
			/// </summary>
			public static readonly Oid NetPrinter = Root.Add(2, 3, 9, 1);

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.11.2.3.9.4.2.1. System, DestinationSubsystem and the
			/// supplies string are built from it.
			/// </summary>
			public static readonly Oid Device = Root.Add(2, 3, 9, 4, 2, 1);

			/// <summary>
			/// Resolves to ...4.2.1.1. Within Hp the simple name System binds to this field.
			/// SystemId, FirmwareDownload and Accounting read it, so it must stay above them.
			/// </summary>
			public static readonly Oid System = Device.Add(1);

			public static readonly Oid SystemId = System.Add(3);
			
			/// <summary>
			/// Resolves to 1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.2.
			/// </summary>
			public static readonly Oid DeviceName = SystemId.Add(2);

			/// <summary>
			/// Resolves to ...4.2.1.4. The print engine and consumables fields chain from it.
			/// </summary>
			public static readonly Oid DestinationSubsystem = Device.Add(4);

			/// <summary>Logical OID of the root of all things to do with printer engines</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.4.1</example>
			public static readonly Oid PrintEngine = DestinationSubsystem.Add(1);

			/// <summary>Logical OID of the root of all printer engine status</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2</example>
			public static readonly Oid PrintEngineStatus = PrintEngine.Add(2);

			/// <summary>Logical OID of the root of all consumables since instalation</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10</example>
			public static readonly Oid Consumables = PrintEngine.Add(10);

			/// <summary>Logical OID of the root of all consumables's status</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.1.1</example>
			public static readonly Oid ConsumablesStatus = Consumables.Add(1, 1);

			/// <summary>Logical OID of the root of all consumables's life</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1</example>
			public static readonly Oid ConsumablesLife = Consumables.Add(5, 1);

			/// <summary>Hidden supplies information string</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.127.20</example>
			public static readonly Oid SecretSuppliesString = Device.Add(127, 20);

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.11.2.3.9.4.2.1.1.18. FirmwareDownloadName adds arc 6.
			/// </summary>
			public static readonly Oid FirmwareDownload = System.Add(18);

			public static readonly Oid FirmwareDownloadName = FirmwareDownload.Add(6);

			/// <summary>
			/// Resolves to ...4.2.1.1.16. The six accounting groups below are its arcs 1 to 6.
			/// </summary>
			public static readonly Oid Accounting = System.Add(16);

			/// <summary>
			/// Resolves to ...1.16.1. The meters are its arcs 1, 20, 26, 32, 38, 44 and 47.
			/// </summary>
			public static readonly Oid PrinterAccouting = Accounting.Add(1);

			/// <summary>Number of print impressions</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.20</example>
			public static readonly Oid PrintMeterImpression = PrinterAccouting.Add(20);

			/// <summary>Number of copy impressions</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.26</example>
			public static readonly Oid CopyMeterImpression = PrinterAccouting.Add(26);

			/// <summary>Number of fax impressions</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.32</example>
			public static readonly Oid FaxMeterImpression = PrinterAccouting.Add(32);

			/// <summary>Number of total impressions</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.38</example>
			public static readonly Oid TotalMeterImpression = PrinterAccouting.Add(38);

			/// <summary>Number of equivalent impressions</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.44</example>
			public static readonly Oid EquivalentMeterImpression = PrinterAccouting.Add(44);

			/// <summary>Total number of equivalent impressions</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.47</example>
			public static readonly Oid TotalEquivalentMeterImpression = PrinterAccouting.Add(47);

			/// <summary>Usage of printed media</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.1.1</example>
			public static readonly Oid PrintedMediaUsage = PrinterAccouting.Add(1);

			/// <summary>
			/// Resolves to ...1.16.2.
			/// </summary>
			public static readonly Oid ScannerAccouting = Accounting.Add(2);

			/// <summary>Usage of scanned media</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.2.1</example>
			public static readonly Oid ScannedMediaUsage = ScannerAccouting.Add(1);

			/// <summary>
			/// Resolves to ...1.16.3.
			/// </summary>
			public static readonly Oid PrinterColorAccouting = Accounting.Add(3);

			/// <summary>Usage of printed media colors</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.3.1</example>
			public static readonly Oid PrintedMediaColorUsage = PrinterColorAccouting.Add(1);

			/// <summary>Usage of printed modes</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.4</example>
			public static readonly Oid PrintedModesAccouting = Accounting.Add(4);

			/// <summary>Usage of source tray</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.5</example>
			public static readonly Oid SourceTrayAccouting = Accounting.Add(5);

			/// <summary>Usage of Destination Bin</summary>
			/// <example>1.3.6.1.4.1.11.2.3.9.4.2.1.1.16.6</example>
			public static readonly Oid DestinationBinAccouting = Accounting.Add(6);
		}

		/// <summary>
		/// Fields above ModelName1 are chained with Add from Root. From ModelName1 on they are
		/// literals under 1.3.6.1.4.1.641.
		/// </summary>
		public static class Lexmark
		{
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.641");

			public static readonly Oid Printer = Root.Add(2);

			public static readonly Oid PrinterGen = Printer.Add(1);

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.641.2.1.2.1.
			/// </summary>
			public static readonly Oid PrinterGenInfosTableEntry = PrinterGen.Add(2, 1);

			public static readonly Oid Mps = Root.Add(6);

			public static readonly Oid AdminInfo = Mps.Add(1);

			public static readonly Oid Device = Mps.Add(2);

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.641.6.2.3.1.
			/// </summary>
			public static readonly Oid DeviceTableEntry = Device.Add(3, 1);

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.641.6.3. The three inventory fields below are its arcs 1.1,
			/// 2.1 and 3.1.
			/// </summary>
			public static readonly Oid Inventory = Mps.Add(3);

			/// <summary>Hardware information</summary>
			/// <example>1.3.6.1.4.1.641.6.3.1.1</example>
			public static readonly Oid HardwareInventoryOid = Inventory.Add(1, 1);

			/// <summary>Supply level (black or color)</summary>
			/// <example>1.3.6.1.4.1.641.6.3.2.1</example>
			public static readonly Oid SupplyInventoryOid = Inventory.Add(2, 1);

			/// <summary>Software base level</summary>
			/// <example>1.3.6.1.4.1.641.6.3.3.1</example>
			public static readonly Oid SoftwareInventoryOid = Inventory.Add(3, 1);

			/// <summary>Name of the main part</summary>
			/// <example>1.3.6.1.4.1.641.6.3.3.1.6</example>
			public static readonly Oid PartNameRoot = Oid.FromOid("1.3.6.1.4.1.641.6.3.3.1.6");

			/// <summary>Firmware of the main part</summary>
			/// <example>1.3.6.1.4.1.641.6.3.3.1.7</example>
			public static readonly Oid PartFirmwareRoot = Oid.FromOid("1.3.6.1.4.1.641.6.3.3.1.7");

			/// <summary>
			/// Column 2 of PrinterGenInfosTableEntry, written as a literal. ModelName2 is column 4
			/// of DeviceTableEntry. Neither follows a change to the fields they sit under.
			/// </summary>
			public static readonly Oid ModelName1 = Oid.FromOid("1.3.6.1.4.1.641.2.1.2.1.2");
			public static readonly Oid ModelName2 = Oid.FromOid("1.3.6.1.4.1.641.6.2.3.1.4");

			/// <summary>
			/// Column 6 of PrinterGenInfosTableEntry. Serial2 is column 5 of DeviceTableEntry; both
			/// are literals.
			/// </summary>
			public static readonly Oid Serial1 = Oid.FromOid("1.3.6.1.4.1.641.2.1.2.1.6");
			public static readonly Oid Serial2 = Oid.FromOid("1.3.6.1.4.1.641.6.2.3.1.5");

			/// <summary>
			/// All three share the entry 1.3.6.1.4.1.641.6.4.2.2.1 and differ only in the column
			/// arc (2, 6, 7), each followed by arc 1. An index appended to one must be appended
			/// unchanged to the others to address the same row.
			/// </summary>
			public static readonly Oid PaperSizeBase = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.2.1.2.1");
			public static readonly Oid PaperSizeMonoSafe = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.2.1.6.1");
			public static readonly Oid PaperSizeColorSafe = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.2.1.7.1");

		}

		/// <summary>
		/// Only Root sits on this line. The model fields are literals, and the four supply fields
		/// are columns 5, 6, 7 and 19 of the entry 1.3.6.1.4.1.236.11.5.11.53.61.5.2.1. A supply
		/// row index must be appended identically to each.
		/// </summary>
		public static class Samsung
		{

			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.236");

			/// <summary>Model name: Samsung M4075 / Xpress Server</summary>
			/// <example>1.3.6.1.4.1.236.11.5.11.53.31.1.4</example>
			public static readonly Oid ModelName1 = Oid.FromOid("1.3.6.1.4.1.236.11.5.11.53.31.1.4");
			/// <summary>Model name: C2670W (Xpress Server?)</summary>
			/// <example>1.3.6.1.4.1.236.11.5.1.1.1.1</example>
			public static readonly Oid ModelName2 = Oid.FromOid("1.3.6.1.4.1.236.11.5.1.1.1.1");
			/// <summary>Model name SLC480 series / Xpress Server</summary>
			/// <example>1.3.6.1.4.1.236.11.5.1.1.1.26</example>
			public static readonly Oid ModelName3 = Oid.FromOid("1.3.6.1.4.1.236.11.5.1.1.1.26");

			/// <example>1.3.6.1.4.1.236.11.5.11.53.61.5.2.1.5</example>
			public static readonly Oid SupplyVendorRoot = Oid.FromOid("1.3.6.1.4.1.236.11.5.11.53.61.5.2.1.5");
			
			/// <example>1.3.6.1.4.1.236.11.5.11.53.61.5.2.1.19</example>
			public static readonly Oid SupplyModelRoot = Oid.FromOid("1.3.6.1.4.1.236.11.5.11.53.61.5.2.1.19");

			/// <example>1.3.6.1.4.1.236.11.5.11.53.61.5.2.1.6</example>
			public static readonly Oid SupplySupplierIdRoot = Oid.FromOid("1.3.6.1.4.1.236.11.5.11.53.61.5.2.1.6");

			/// <example>1.3.6.1.4.1.236.11.5.11.53.61.5.2.1.7</example>
			public static readonly Oid SupplySerialNumberRoot = Oid.FromOid("1.3.6.1.4.1.236.11.5.11.53.61.5.2.1.7");
		}

		/// <summary>
		/// CountersRoot and the model and serial fields are literals under 1.3.6.1.4.1.1602. They
		/// do not follow Root.
		/// </summary>
		public static class Canon
		{

			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.1602");

			public static readonly Oid CountersRoot = Oid.FromOid("1.3.6.1.4.1.1602.1.11.1.4.1.4");

			/// <summary>OID of model name</summary>
			/// <example>1.3.6.1.4.1.1602.1.1.1.1</example>
			public static readonly Oid ModelName = Oid.FromOid("1.3.6.1.4.1.1602.1.1.1.1");

			/// <summary>OID for serial</summary>
			/// <example>1.3.6.1.4.1.1602.1.2.1.8.1.3.1</example>
			public static readonly Oid Serial1 = Oid.FromOid("1.3.6.1.4.1.1602.1.2.1.8.1.3.1");

			/// <summary>OID for serial</summary>
			/// <example>1.3.6.1.4.1.1602.1.2.1.4</example>
			public static readonly Oid Serial2 = Oid.FromOid("1.3.6.1.4.1.1602.1.2.1.4");

		}

		/// <summary>
		/// All three fields are literals under 1.3.6.1.4.1.1347 and do not follow Root.
		/// </summary>
		public static class Kyocera
		{

			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.1347");

			public static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.1347.43.5.1.1.28");

			public static readonly Oid CoverageCntsRoot = Oid.FromOid("1.3.6.1.4.1.1347.42.2.4.1.1");

			public static readonly Oid ScanCounterTable = Oid.FromOid("1.3.6.1.4.1.1347.42.3.1.3.1.1");
		}

		/// <summary>
		/// The four string constants in this class end with a dot so a caller can append the
		/// remaining arcs as text. CounterBothIrrelevantClick followed by "5.1" gives
		/// 1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.5.1, the value in its example. Without the dot,
		/// column 5 and the suffix would fuse into ...2.2.1.55.1. Each one is PrintAndCopyCounters
		/// plus column 5, 6, 7 or 8, but it is written out and does not follow a change to Root.
		/// Being const, the text is copied into every assembly that reads it, so a change reaches
		/// those assemblies only after they are rebuilt.
		/// </summary>
		public static class KonicaMinolta
		{
			/// <summary>OID root to find details about mono impression</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.5.1</example>
			public const string CounterBothIrrelevantClick = "1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.";

			/// <summary>OID root to find details about color impression</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.6.5.1</example>
			public const string CounterDuplexIrrelevantSheet = "1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.6.";

			/// <summary>OID root to find details about mono big size impression</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.5.1</example>
			public const string CounterBothBigSizePage = "1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.";


			/// <summary>OID root to find details about big size color impression</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.8.5.1</example>
			public const string CounterDuplexBigSizeSheet = "1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.8.";

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.18334. Counters and everything below it derive from here.
			/// The string constants above repeat this prefix literally.
			/// </summary>
			public static readonly Oid Root = Enterprises.Add(18334);

			/// <summary>Root OID of the counters sub-tree</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7</example>
			public static readonly Oid Counters = Root.Add(1, 1, 1, 5, 7);

			/// <summary>Root OID of the configuration counters</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.1</example>
			public static readonly Oid CountersConfig = Counters.Add(1);

			/// <summary>Root OID of the general counters</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.1</example>
			public static readonly Oid GeneralCounters = Counters.Add(2, 1);

			/// <summary>Root OID of the Print and Copy counters</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1</example>
			public static readonly Oid PrintAndCopyCounters = Counters.Add(2, 2, 1);

			/// <summary>Root OID of the Scan and Fax counters</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1</example>
			public static readonly Oid ScanAndFaxCounters = Counters.Add(2, 3, 1);

			/// <summary>Root OID of the Size counters</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1</example>
			public static readonly Oid SizeCounters = Counters.Add(2, 4, 1);

			/// <summary>Specification OID for scan counters</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.2</example>
			public static readonly Oid ScanCounterSpecsBase = Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.2");

			/// <summary>Specification OID for size counters</summary>
			/// <example>1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.4</example>
			public static readonly Oid SizeCounterSpecsBase = Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.4");
		}

		/// <summary>
		/// Each consumable field is Engine plus one arc from 1000 to 1007. For example,
		/// ConsumableLevel = 1.3.6.1.4.1.480.1.304.1001. A new one must stay below Engine, which it
		/// reads during initialization.
		/// </summary>
		public static class Qms
		{

			/// <example>1.3.6.1.4.1.480</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.480");

			/// <example>1.3.6.1.4.1.480.1.1</example>
			public static readonly Oid System = Root.Add(1, 1);

			/// <example>1.3.6.1.4.1.480.1.304</example>
			public static readonly Oid Engine = Root.Add(1, 304);

			/// <example>1.3.6.1.4.1.480.1.304.1000</example>
			public static readonly Oid ConsumableName = Engine.Add(1000);

			/// <example>1.3.6.1.4.1.480.1.304.1001</example>
			public static readonly Oid ConsumableLevel = Engine.Add(1001);

			/// <example>1.3.6.1.4.1.480.1.304.1002</example>
			public static readonly Oid ConsumableMaxLevel = Engine.Add(1002);

			/// <example>1.3.6.1.4.1.480.1.304.1003</example>
			public static readonly Oid ConsumableUnit = Engine.Add(1003);

			/// <example>1.3.6.1.4.1.480.1.304.1004</example>
			public static readonly Oid ConsumableType = Engine.Add(1004);

			/// <example>1.3.6.1.4.1.480.1.304.1005</example>
			public static readonly Oid ConsumableNote1 = Engine.Add(1005);

			/// <example>1.3.6.1.4.1.480.1.304.1006</example>
			public static readonly Oid ConsumableNote2 = Engine.Add(1006);

			/// <example>1.3.6.1.4.1.480.1.304.1007</example>
			public static readonly Oid ConsumableIndex = Engine.Add(1007);
		}

		/// <summary>
		/// Root and MaintenanceInformations are built with Add, giving
		/// 1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8. The rest are literals under the same ...5.5 prefix
		/// and do not follow Root. The page and scan fields come in pairs that differ only in a
		/// last arc of 2 or 3 under one entry. A row index read under the first of a pair addresses
		/// the same row under the second.
		/// </summary>
		public static class Brother
		{

			/// <example>1.3.6.1.4.1.2435</example>
			public static readonly Oid Root = Enterprises.Add(2435);

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8</example>
			public static readonly Oid MaintenanceInformations = Root.Add(2, 3, 9, 4, 2, 1, 5, 5, 8);

			/// <summary>OID of the device's serial number</summary>
			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.1</example>
			public static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.1");

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.1.1.2</example>
			public static readonly Oid PrintPagePaperSizeRoot = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.1.1.2");

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.1.1.3</example>
			public static readonly Oid PrintPagePerSizeRoot = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.1.1.3");

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.2.1.2</example>
			public static readonly Oid PrintPagesClassifiedSxDxSizeRoot = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.2.1.2");

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.2.1.3</example>
			public static readonly Oid PrintPagesClassifiedSxDxCounterRoot = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.2.1.3");

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.2</example>
			public static readonly Oid PrintPagesFuncTypeRoot = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.2");

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3</example>
			public static readonly Oid PrintPagesPerFuncRoot = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3");

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2.1.2</example>
			public static readonly Oid ScanTypeRoot = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2.1.2");

			/// <example>1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2.1.3</example>
			public static readonly Oid ScanCountRoot = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2.1.3");

		}

		/// <summary>
		/// Both string constants are columns 2 and 9 of the entry 1.3.6.1.4.1.367.3.2.1.2.19.5.1.
		/// Unlike the constants in KonicaMinolta they carry no trailing dot, so a caller appending
		/// a row index must add the dot itself. A type read at column 2 pairs with the value at
		/// column 9 only under the same index. Being const, they are copied into referencing
		/// assemblies at build time.
		/// </summary>
		public static class Ricoh
		{

			/// <summary>Root OID of the Ricoh devices</summary>
			/// <example>1.3.6.1.4.1.367</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.367");

			/// <summary>OID for the root of the serial number</summary>
			/// <example>1.3.6.1.4.1.367.3.2.1.2.1.4</example>
			public static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.1.4");

			/// <summary>OID for the name of the printer</summary>
			/// <example>1.3.6.1.4.1.367.3.2.1.6.1.1.7</example>
			public static readonly Oid PrinterName = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.6.1.1.7");

			/// <summary>OID for the type of each engine counter</summary>
			/// <example>1.3.6.1.4.1.367.3.2.1.2.19.5.1.2</example>
			public const string RicohEngCounterType = "1.3.6.1.4.1.367.3.2.1.2.19.5.1.2";

			/// <summary>OID for the value of each engine counter</summary>
			/// <example>1.3.6.1.4.1.367.3.2.1.2.19.5.1.9</example>
			public const string RicohEngCounterValue = "1.3.6.1.4.1.367.3.2.1.2.19.5.1.9";
		}

		/// <summary>
		/// The three counter fields share the prefix 1.3.6.1.4.1.1129.2.3.50.1.3.21 and differ in
		/// the arcs after it: 1.1, 2.1 or 6.1.
		/// </summary>
		public static class Toshiba
		{

			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.1129");

			/// <summary>
			/// Resolves to 1.3.6.1.4.1.1129.1.2.1.1.1.
			/// </summary>
			public static readonly Oid BarcodeDeviceGeneralTable = Root.Add(1, 2, 1, 1, 1);

			/// <summary>
			/// Resolves to ...1.1.1.1.
			/// </summary>
			public static readonly Oid BarcodeDeviceTableProductEntry = BarcodeDeviceGeneralTable.Add(1);

			/// <summary>
			/// Resolves to ...1.1.1.2.
			/// </summary>
			public static readonly Oid BarcodeDeviceTableDeviceEntry = BarcodeDeviceGeneralTable.Add(2);

			///<summary>Logical OID of the general infrmation for toshiba printer</summary>
			public static readonly Oid GeneralInfos = Root.Add(2, 3, 50, 1, 2, 4, 1);

			/// <summary>Logical OID of the component counters</summary>
			/// <example>1.3.6.1.4.1.1129.2.3.50.1.3.21.1.1</example>
			public static readonly Oid ComponentCounters = Root.Add(2, 3, 50, 1, 3, 21, 1, 1);

			/// <summary>Logical OID of the component scan and print counters</summary>
			/// <example>1.3.6.1.4.1.1129.2.3.50.1.3.21.2.1</example>
			public static readonly Oid ComponentScanPrintCounters = Root.Add(2, 3, 50, 1, 3, 21, 2, 1);

			/// <summary>Logical OID of the page counters</summary>
			/// <example>1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1</example>
			public static readonly Oid PageCounters = Root.Add(2, 3, 50, 1, 3, 21, 6, 1);
		}

		/// <summary>
		/// Vendor and Serial are literals under 1.3.6.1.4.1.2001 and do not follow Root.
		/// </summary>
		public static class Oki
		{

			/// <example>1.3.6.1.4.1.2001</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.2001");

			public static readonly Oid Vendor = Oid.FromOid("1.3.6.1.4.1.2001.1.3.1.1.11.1");

			public static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.45");

		}

		/// <summary>Invariant element identifiers for Fuji Xerox products</summary>
		public static class Xerox
		{

			/// <summary>Root OID of the Xerox devices</summary>
			/// <example>1.3.6.1.4.1.253</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.253");

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid Scanner = Root.Add(8, 52, 2, 102);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid Copier = Root.Add(8, 52, 2, 103);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid Fax = Root.Add(8, 52, 2, 104);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid InternetFaxService = Root.Add(8, 52, 2, 118);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid ServerFaxService = Root.Add(8, 52, 2, 119);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid EmbeddedFax = Root.Add(8, 52, 2, 119);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid ScannerAdf = Root.Add(8, 52, 2, 126);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid ScannerPlaten = Root.Add(8, 52, 2, 127);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid ColorScanningCard = Root.Add(8, 52, 2, 128);

			/// <remarks>https://www.inkjetwholesale.com.au/media/36/993/Xerox%20MIB_C5890B_5895ICB_WC65xx_WC75xx.pdf</remarks>
			public static readonly Oid UsbPort = Root.Add(8, 52, 2, 250);

			/// <summary>OID pour le numero de serie</summary>
			/// <example>1.3.6.1.4.1.253.8.53.3.2.1.3</example>
			public static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.253.8.53.3.2.1.3");

		}

		/// <summary>
		/// The fields ending in arc 0 (BasicInterpreterVersion2 and 3) already carry the instance
		/// suffix SNMP uses for a scalar. The others do not carry it.
		/// </summary>
		public static class Zebra
		{

			/// <summary>Zebra root OID</summary>
			/// <example>1.3.6.1.4.1.10642</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.10642");

			public static readonly Oid FirmwareVersion1 = Oid.FromOid("1.3.6.1.4.1.10642.1.2");

			public static readonly Oid FirmwareVersion2 = Oid.FromOid("1.3.6.1.4.1.10642.200.18.2");

			public static readonly Oid BasicInterpreterVersion1 = Oid.FromOid("1.3.6.1.4.1.10642.40.2");

			public static readonly Oid BasicInterpreterVersion2 = Oid.FromOid("1.3.6.1.4.1.10642.200.39.2.0");

			public static readonly Oid BasicInterpreterVersion3 = Oid.FromOid("1.3.6.1.4.1.10642.20.3.14.0");

			public static readonly Oid Serial1 = Oid.FromOid("1.3.6.1.4.1.10642.200.19.5");

			public static readonly Oid Serial2 = Oid.FromOid("1.3.6.1.4.1.10642.200.19.28");
		}

		/// <summary>
		/// Serial is a literal under Root and does not follow it.
		/// </summary>
		public static class Riso
		{

			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.24807");

			public static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.24807.1.2.2.1.1.2.1.2");
		}

		/// <summary>
		/// Serial is a literal column 2 of the entry 1.3.6.1.4.1.2699.1.2.1.2.1.1.
		/// </summary>
		public static class DataCard
		{

			/// <summary>Root OID of the Data Card devices</summary>
			/// <example>1.3.6.1.4.1.2699</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.2699");

			/// <summary>OID du numéro de série</summary>
			/// <example>1.3.6.1.4.1.2699.1.2.1.2.1.1.2</example>
			public static readonly Oid Serial = Oid.FromOid("1.3.6.1.4.1.2699.1.2.1.2.1.1.2");

		}

		/// <summary>
		/// ModelName is a literal under 1.3.6.1.4.1.1963.
		/// </summary>
		public static class Intermec
		{

			/// <summary>Root OID of the Intermec devices</summary>
			/// <example>1.3.6.1.4.1.1963</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.1963");

			/// <summary>OID for model name for some printers</summary>
			/// <example>1.3.6.1.4.1.1963.20.10.5.4</example>
			public static readonly Oid ModelName = Oid.FromOid("1.3.6.1.4.1.1963.20.10.5.4");

		}

		public static class Sharp
		{

			/// <summary>Root OID of the Sharp devices</summary>
			/// <example>1.3.6.1.4.1.2385</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.2385");
		}

		/// <summary>
		/// The arcs under PrinterRoot.Add(100) repeat the layout of the Lexmark class one level
		/// deeper. Printer is .2, PrinterGen .2.1, Mps .6, Device .6.2 and DeviceTableEntry
		/// .6.2.3.1. Model and Serial are built from Root with a dotted string tail. They come out
		/// as DeviceTableEntry column 4 (1.3.6.1.4.1.674.10898.100.6.2.3.1.4) and
		/// PrinterGenInfosTableEntry column 6, but they do not follow a change to those fields.
		/// Inside this class the simple name Lexmark binds to the field, not to KnownOids.Lexmark.
		/// </summary>
		public static class Dell
		{

			/// <summary>OID racine des imprimantes Dell</summary>
			/// <example>1.3.6.1.4.1.674</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.674");

			/// <summary>OID racine des imprimantes Dell</summary>
			/// <example>1.3.6.1.4.1.674.10898</example>
			public static readonly Oid PrinterRoot = Root.Add(10898);

			/// <summary>OID racine des imprimantes Dell</summary>
			/// <example>1.3.6.1.4.1.674.10898.100</example>
			public static readonly Oid Lexmark = PrinterRoot.Add(100);

			/// <summary>Logical OID of the root of all printer info classes</summary>
			/// <example>1.3.6.1.4.1.674.10898.100.2</example>
			public static readonly Oid Printer = Lexmark.Add(2);

			/// <summary>OID racine des infos générales d'une imprimante</summary>
			/// <example>1.3.6.1.4.1.674.10898.100.2.1</example>
			public static readonly Oid PrinterGen = Printer.Add(1);

			/// <summary>OID racine des tables des infos générales d'une imprimante</summary>
			/// <example>1.3.6.1.4.1.674.10898.100.2.1.2.1</example>
			public static readonly Oid PrinterGenInfosTableEntry = PrinterGen.Add(2, 1);

			/// <summary>OID racine des infos spécifiques à un modèle d'imprimante</summary>
			public static readonly Oid Mps = Lexmark.Add(6);

			/// <summary>OID racine des infos sur le matériel d'une imprimante</summary>
			/// <example>1.3.6.1.4.1.674.10898.100.6.2</example>
			public static readonly Oid Device = Mps.Add(2);

			/// <summary>OID racine des entrées d'infos sur le matériel d'une imprimante</summary>
			/// <example>1.3.6.1.4.1.674.10898.100.6.2.3.1</example>
			public static readonly Oid DeviceTableEntry = Device.Add(3, 1);

			/// <summary>OID du nom de modèle d'une imprimante</summary>
			/// <example>1.3.6.1.4.1.674.10898.100.6.2.3.1.4</example>
			public static readonly Oid Model = Root.Add("10898.100.6.2.3.1.4");

			/// <summary>OID du numéro de série d'une imprimante</summary>
			/// <example>1.3.6.1.4.1.674.10898.100.2.1.2.1.6</example>
			public static readonly Oid Serial = Root.Add("10898.100.2.1.2.1.6");

		}

		/// <summary>
		/// Resolves to 1.3.6.1.4.1.279.
		/// </summary>
		public static class Olivetti
		{
			/// <summary>Root OID of the Olivetti devices</summary>
			/// <example>1.3.6.1.4.1.279</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.279");
		}

		public static class Oce
		{

			/// <summary>Root OID of the Oce devices</summary>
			/// <example>1.3.6.1.4.1.1552</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.1552");

		}

		/// <summary>
		/// The dotted text 1.3.6.1.4.1.2 is a character prefix of the roots declared here for
		/// enterprises 236, 253, 2001, 2136, 2385, 2435, 2699 and 24807. A plain string StartsWith
		/// test against it matches all of those devices as well; only an arc-by-arc comparison
		/// tells them apart.
		/// </summary>
		public static class Ibm
		{
			/// <summary>Root OID of the IBM devices</summary>
			/// <example>1.3.6.1.4.1.2</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.2");

		}

		public static class Efi
		{

			/// <summary>SNMP ent root OID of EFI</summary>
			/// <example>1.3.6.1.4.1.2136</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.2136");

		}

		/// <summary>
		/// Serial is built from Root as 1.3.6.1.4.1.40093.1.1.1.5, so it follows a change to Root.
		/// </summary>
		public static class Pantum
		{

			/// <summary>Pantum root OID</summary>
			/// <example>1.3.6.1.4.1.40093</example>
			public static readonly Oid Root = Oid.FromOid("1.3.6.1.4.1.40093");

			/// <example>1.3.6.1.4.1.40093.1.1.1.5</example>
			public static readonly Oid Serial = Root.Add(1, 1, 1, 5);
		}
	}
}
