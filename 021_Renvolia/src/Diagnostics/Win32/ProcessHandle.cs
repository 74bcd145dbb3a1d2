namespace Renvolia.Diagnostics.Win32
{
	using System;
	using Microsoft.Win32.SafeHandles;

	/// <summary>Kernel handle on a process, or on a snapshot of the processes, closed by CloseHandle</summary>
	internal sealed class ProcessHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>Called by the marshaler, that sets the handle returned by the native call</summary>
		private ProcessHandle()
			: base(true)
		{ }

		protected override bool ReleaseHandle()
		{
			return UnsafeNativeMethods.CloseHandle(this.handle);
		}
	}

}
