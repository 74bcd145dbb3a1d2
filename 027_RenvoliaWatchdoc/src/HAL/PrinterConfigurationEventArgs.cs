using System;
using System.Diagnostics;

namespace Renvolia.Watchdoc.HAL
{

	/// <summary>Holds informations about a change in the configuration of a device</summary>
	[DebuggerDisplay("Device={Device.Id}, Changed={ChangedItem}, NewValue={NewValue}, IsAux?={IsAuxiliary}")]
	public sealed class PrinterConfigurationEventArgs : EventArgs
	{

		/// <summary>
		/// Arguments are stored without checks. NewValue is typed object, so readers must cast it
		/// to the type that goes with ChangedItem. DebuggerDisplay reads Device.Id and only shows
		/// an evaluation error when Device is null.
		/// </summary>
		public PrinterConfigurationEventArgs(IHALDevice device, PrinterConfigurationChangedItem changedItem, object newValue, bool isAuxiliary)
		{
			this.Device = device;
			this.ChangedItem = changedItem;
			this.NewValue = newValue;
			this.IsAuxiliary = isAuxiliary;
		}

		/// <summary>Device that changed</summary>
		public IHALDevice Device { get; }

		/// <summary>The field that changed</summary>
		public PrinterConfigurationChangedItem ChangedItem { get; }

		/// <summary>New value of the field</summary>
		public object NewValue { get; }

		/// <summary>True if this is an auxiliary device</summary>
		public bool IsAuxiliary { get; }
	}

}
