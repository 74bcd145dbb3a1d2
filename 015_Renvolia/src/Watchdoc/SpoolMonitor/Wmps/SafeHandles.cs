namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System.Runtime.InteropServices;
	using System.Security;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;
	using Microsoft.Win32.SafeHandles;
	using static Windows.Win32API;

	/// <summary>
	/// Disposable SafeHandle wrapping a Secure Catalog handle from the WIN32 API,
	/// released with the CryptCATClose function
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public class SafeSecureCatalogHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>
		/// The protected parameterless constructor lets interop marshalling create instances.
		/// Passing true means the handle is released on dispose or finalization.
		/// </summary>
		protected SafeSecureCatalogHandle() : base(true)
		{
		}

		/// <summary>
		/// Win32 error code, set when ReleaseHandle fails
		/// </summary>
		public int Win32ErrorCode { get; private set; }

		/// <summary>
		/// A failed close is recorded in Win32ErrorCode.
		/// </summary>
		protected override bool ReleaseHandle()
		{
			if(!CryptCATClose(handle))
			{
				Win32ErrorCode = Marshal.GetLastWin32Error();
				return false;
			}
			return true;
		}
	}

	public static class SafeHandleExtensions
	{
		/// <summary>
		/// A null, closed or invalid handle all count as not valid.
		/// </summary>
		public static bool IsValid([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] this SafeHandle self)
		{
			return self != null && !self.IsClosed && !self.IsInvalid;
		}

		/// <summary>
		/// Intended for log output; it never throws on a null or closed handle.
		/// </summary>
		public static string ToHexaString(this SafeHandle self)
		{
			return self is null ? "<null>" : self.IsClosed ? "<closed>" : self.IsInvalid ? "<invalid>" : "0x" + self.DangerousGetHandle().ToString("X");
		}

	}
}
