using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Client
{
	/// <summary>This class contains platform-specific helper methods/properties/structures for the Socket class.</summary>
	internal static class SocketHelpers
	{
		/// <summary>This structure is used by SetKeepAliveValues</summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct TCP_KEEPALIVE
		{
			/// <summary>
			/// Field order and uint width define the byte layout handed to IOControl, so reordering
			/// or widening a field changes what the socket receives.
			/// </summary>
			public uint OnOff;
			public uint KeepAliveTime;
			public uint KeepAliveInterval;

			/// <summary>
			/// Three sequential uint fields make this 12 bytes, which is also the length of the
			/// buffer passed to IOControl.
			/// </summary>
			public static readonly int SizeOf = System.Runtime.InteropServices.Marshal.SizeOf(typeof(TCP_KEEPALIVE));
		}

		/// <summary>Enables or disable the TCP KeepAlive detection on this socket</summary>
		/// <param name="socket">Socket that will be modified</param>
		/// <param name="enabled">If true, enable the use of KeepAlive packets on this socket</param>
		/// <remarks>Setting a keep-alive will make the socket fail after <paramref name="keepAliveTime"/> + (5 * <paramref name="keepAliveInterval"/>) if the remote host does not send a valid reply to any of the probes.</remarks>
		public static unsafe void SetKeepAliveValues(Socket socket, bool enabled, TimeSpan keepAliveTime, TimeSpan keepAliveInterval)
		{
			// The times are stored in unsigned fields, so a negative TimeSpan cannot be
			// represented and is rejected up front.
			if (keepAliveTime < TimeSpan.Zero) throw new ArgumentException("KeepAlive time cannot be negative", "keepAliveTime");
			if (keepAliveInterval < TimeSpan.Zero) throw new ArgumentException("KeepAlive interval cannot be negative", "keepAliveInterval");

			// Milliseconds are truncated to whole values: 2.5 s becomes 2500, and 0.9 ms becomes
			// 0.
			var keepAliveData = new TCP_KEEPALIVE
			{
				OnOff = (uint)(enabled ? 1 : 0),
				KeepAliveTime = (uint)keepAliveTime.TotalMilliseconds,
				KeepAliveInterval = (uint)keepAliveInterval.TotalMilliseconds
			};
			byte[] inputBuffer = new byte[TCP_KEEPALIVE.SizeOf];
			// IOControl takes a byte array, so the stack struct is copied byte for byte into one.
			System.Runtime.InteropServices.Marshal.Copy(new IntPtr(&keepAliveData), inputBuffer, 0, inputBuffer.Length);

			// No output buffer is supplied because this control code returns no data.
			socket.IOControl(IOControlCode.KeepAliveValues, inputBuffer, null);
		}

	}
}
