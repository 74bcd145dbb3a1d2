using System;
using System.Diagnostics;

namespace Renvolia.Watchdoc.HAL
{

	/// <summary>Holds informations about a change in the supplies status of a device</summary>
	[DebuggerDisplay("Device={Device}, Message={Message}, Since={StartDate}")]
	public sealed class PrinterSuppliesEventArgs : EventArgs
	{
		/// <summary>Printer Wdoc Id</summary>
		public string Device { get; }

		/// <summary>Queue Wdoc Id</summary>
		public string PrinterId { get; }

		/// <summary>Status of the device when this happened</summary>
		public HALDeviceStatus Status { get; }

		/// <summary>Which supplies flag changed</summary>
		public PrinterSuppliesFlag StatusChanged { get; }

		/// <summary>Counter prior to the last snmp update</summary>
		public HALQueuesCounters CountersBefore { get; }

		/// <summary>Counter after the last snmp update</summary>
		public HALQueuesCounters CountersNow { get; }

		/// <summary>Engine-Created (english) summary message</summary>
		public string Message { get; }

		/// <summary>Engine-Created (english) summary of groupd ink messages</summary>
		public string InkMessage { get; set; }

		/// <summary>Engine-Created (english) summary of Paper messages</summary>
		public string PaperMessage { get; set; }

		/// <summary>Supply warning level for this printer</summary>
		public int SupplyWarningLevel { get; }

		/// <summary>Duration for which the printer has been in this state</summary>
		public TimeSpan Duration => DateTime.Now.Subtract(this.StartDate);

		/// <summary>Date when the printer entered the current state</summary>
		public DateTime StartDate { get; }

		/// <summary>The printer object</summary>
		public IPrinter Printer { get; set; }

		/// <summary>Ink on one of the inner bins is low</summary>
		public bool IsInkLow => (this.StatusChanged & PrinterSuppliesFlag.InkLow) == PrinterSuppliesFlag.InkLow;

		/// <summary>One of the devices is empty of toner</summary>
		public bool IsInkOut => (this.StatusChanged & PrinterSuppliesFlag.InkOut) == PrinterSuppliesFlag.InkOut;

		/// <summary>One of the drums is almost empty</summary>
		public bool IsInkDrumLow => (this.StatusChanged & PrinterSuppliesFlag.InkDrumLow) == PrinterSuppliesFlag.InkDrumLow;

		/// <summary>One of the drums is empty</summary>
		public bool IsInkDrumOut => (this.StatusChanged & PrinterSuppliesFlag.InkDrumOut) == PrinterSuppliesFlag.InkDrumOut;

		/// <summary>Other ink is almost empty (low waste, low staple)</summary>
		public bool IsOtherLow => (this.StatusChanged & PrinterSuppliesFlag.InkOtherLow) == PrinterSuppliesFlag.InkOtherLow;

		/// <summary>Other ink is empty (full waste, empty stapling)</summary>
		public bool IsOtherOut => (this.StatusChanged & PrinterSuppliesFlag.InkOtherOut) == PrinterSuppliesFlag.InkOtherOut;

		/// <summary>A paper tray is empty</summary>
		public bool IsPaperOut => (this.StatusChanged & PrinterSuppliesFlag.PaperOut) == PrinterSuppliesFlag.PaperOut;

		/// <summary>A paper tray is almost empty</summary>
		public bool IsPaperLow => (this.StatusChanged & PrinterSuppliesFlag.PaperLow) == PrinterSuppliesFlag.PaperLow;

		/// <summary>The output bin of the printer is full</summary>
		public bool IsOutBinFull => (this.StatusChanged & PrinterSuppliesFlag.OutBinFull) == PrinterSuppliesFlag.OutBinFull;

		/// <summary>
		/// InkMessage, PaperMessage and Printer are not set here and stay null until assigned after
		/// construction. All other values are fixed at construction. Both counter objects are kept
		/// as references, not copied.
		/// </summary>
		public PrinterSuppliesEventArgs(string deviceId, string printerId, HALDeviceStatus status, PrinterSuppliesFlag suppliesFlags, HALQueuesCounters countersBefore, HALQueuesCounters countersNow, DateTime since, string message, int supplyWarningLevel)
		{
			this.Device = deviceId;
			this.PrinterId = printerId;
			// Each Is… property is true when every bit of its flag is set in StatusChanged, so
			// several can be true at once. Example, assuming distinct bits: InkLow | PaperOut
			// makes IsInkLow and IsPaperOut true and all the others false.
			this.StatusChanged = suppliesFlags;
			this.CountersBefore = countersBefore;
			this.CountersNow = countersNow;
			// Duration subtracts StartDate from local DateTime.Now, so since is expected in local
			// time. A UTC value would shift Duration by the local offset.
			this.StartDate = since;
			this.Message = message;
			this.Status = status;
			this.SupplyWarningLevel = supplyWarningLevel;
		}
	}

}
