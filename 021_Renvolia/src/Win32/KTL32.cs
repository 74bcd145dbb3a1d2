/*
 * Windows helpers for starting a process and capturing its standard output, quoting one
 * command-line argument, formatting Win32 error codes, listing physical and logical disks through
 * WMI queries, and reading free disk space through kernel32. The disk methods return null or -1
 * when HardwareInfo.IsWin32 is false, and also when they catch an exception for which IsFatalError
 * is false. ShellExecute returns null on any exception. Native entry points are declared in the
 * nested SafeNativeMethods class.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Collections.Generic;
using System.Net.Mail;
using Renvolia.Tools;
using Renvolia.Text;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Win32
{
	public static class KTL32
	{

		#region Native Methods...

		/// <summary>
		/// Tells the .NET Framework runtime to skip its per-call security stack walk for these
		/// imports.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		internal static class SafeNativeMethods
		{

			[DllImport("kernel32", CallingConvention = CallingConvention.Winapi, EntryPoint = "FormatMessage")]
			internal static extern int FormatMessage(/* DWORD */ Int32 flags, /* HMODULE */ IntPtr source, /* DWORD */ Int32 messageId, /* DWORD */ Int32 languageId, /* LPTSTR */ StringBuilder buffer, /* DWORD */ Int32 size, /* va_list* */ IntPtr arguments);

			/// <summary>
			/// Writes a 16-byte UUID through the pointer, so the caller must supply at least 16
			/// bytes.
			/// </summary>
			[DllImport("rpcrt4.dll", SetLastError = true)]
			internal static extern unsafe int UuidCreateSequential(byte* guid);

			// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/fs/getdiskfreespace.asp
			[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
			internal static extern uint GetDiskFreeSpace(
				[In, MarshalAs(UnmanagedType.LPTStr)] string rootPathName,
				[In, Out] ref int sectorsPerCluster,
				[In, Out] ref int bytesPerSector,
				[In, Out] ref int numberOfFreeClusters,
				[In, Out] ref int totalNumberOfClusters );

			// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/fs/getdiskfreespaceex.asp
			[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
			internal static extern bool GetDiskFreeSpaceEx(
				[In] string lpDirectoryName,
				[Out] out ulong lpFreeBytesAvailable,
				[Out] out ulong lpTotalNumberOfBytes,
				[Out] out ulong lpTotalNumberOfFreeBytes );


		}

		#endregion

		#region Processes...

		public static string ShellExecute(string path, string param)
		{
			// The path is started directly rather than through the shell, because redirecting
			// standard output needs UseShellExecute off. Standard error is not redirected.
			var psi = new ProcessStartInfo(path, param);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.CreateNoWindow = true;

			try
			{
				using (var p = Process.Start(psi))
				{
					if (p == null) return null;
					// Blocks until the process closes its output. A process that writes nothing
					// yields an empty string, while null means it could not be started or read.
					return p.StandardOutput.ReadToEnd();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Space, tab, newline, vertical tab and double quote force the value to be quoted.
		/// </summary>
		private static readonly char[] s_specialArgChars = " \t\n\x000b\"".ToCharArray();

		public static string EncodeCommandLineArgument(string value)
		{
			//see http://msdn.microsoft.com/en-us/library/17w5ykft.aspx for details about encoding

			if (String.IsNullOrEmpty(value))
			{
				// An empty value becomes a pair of quotes so the argument is not dropped.
				return "\"\"";
			}

			if (value.IndexOfAny(s_specialArgChars) < 0)
			{
				// no (special) char, don't encode at all...
				return value;
			}

			var arg = new StringBuilder(value.Length + 4);
			arg.Append('"');

			int backslashCount = 0;
			foreach (char ch in value)
			{
				switch (ch)
				{
					case '"':
						// Backslashes before a quote are doubled and the quote is escaped: a\"b
						// becomes "a\\\"b".
						if (backslashCount > 0)
						{
							arg.Append(new string('\\', backslashCount * 2));
							backslashCount = 0;
						}
						arg.Append(@"\""");
						break;

					case '\\':
						++backslashCount;
						break;

					default:
						// Backslashes not followed by a quote are kept as they are: C:\dir x
						// becomes "C:\dir x".
						if (backslashCount > 0)
						{
							arg.Append(new string('\\', backslashCount));
							backslashCount = 0;
						}
						arg.Append(ch);
						break;
				}
			}
			if (backslashCount > 0)
			{
				// Trailing backslashes are doubled so that the closing quote is not escaped: dir
				// x\ becomes "dir x\\".
				arg.Append(new string('\\', backslashCount * 2));
			}
			arg.Append('"');
			return arg.ToString();
		}

		#endregion

		#region Error Messages...

		public static string GetErrorMessage(int code)
		{
			var w32 = new Win32Exception(code);
			// Upper-case hex code followed by the Win32Exception text: code 5 gives "[0x5] " and
			// then that message.
			return "[0x" + code.ToString("X") + "] " + w32.Message;
		}

		#endregion

		internal static HardDiskInfo[] EnumHardDisksWin32()
		{
			// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/wmisdk/wmi/win32_diskdrive.asp

			if (!HardwareInfo.IsWin32) return null;

			try
			{
				var list = new List<HardDiskInfo>();

				using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
				{
					foreach (ManagementObject disk in searcher.Get())
					{
						var hd = new HardDiskInfo();
						hd.Model = (string)disk["Model"];
						hd.Type = (string)disk["InterfaceType"];
						var size = disk["Size"];
						// Size is unboxed as ulong before the cast to long, and a null Size counts
						// as 0.
						hd.Size = (long)(size == null ? 0ul : (ulong)size);
						list.Add(hd);
					}
				}

				// No drives yields an empty array, not null, so null only signals a non-Windows
				// platform or a caught exception.
				if (list.Count == 0) return new HardDiskInfo[0];

				var res = list.ToArray();

				using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia"))
				{
					// Serials are matched to drives only by enumeration order. Extra media entries
					// after the last drive are ignored, and drives with no media entry keep a null
					// Serial.
					int i = 0;
					foreach (ManagementObject obj in searcher.Get())
					{
						string serial = (obj["SerialNumber"] != null) ? obj["SerialNumber"].ToString().Trim() : null;
						if (serial != null)
						{
							serial = KTL.Sanitize(serial);
							// A serial that ends in "202020" and has an even length is treated as
							// hex-escaped text, then decoded and trimmed.
							if (serial.EndsWith("202020", StringComparison.Ordinal) && serial.Length%2 == 0)
							{ // "echappage" hexa genere (NTFS...)
								serial = KTL.HexUnescape(serial).Trim();
							}
						}
						res[i++].Serial = serial;
						if (i >= res.Length) break;
					}
				}

				return res;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return null;
			}
		}

		internal static LogicalDiskInfo[] EnumLogicalDisksWin32()
		{
			// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/wmisdk/wmi/win32_logicaldisk.asp

			if (!HardwareInfo.IsWin32) return null;

			try
			{
				var list = new List<LogicalDiskInfo>();

				using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk"))
				{
					foreach (ManagementObject disk in searcher.Get())
					{
						var di = new LogicalDiskInfo();
						di.Name = (string)disk["Name"];
						di.VolumeName = (string)disk["VolumeName"];
						di.Description = (string)disk["Description"];
						object o = disk["Size"];
						// Size and FreeSpace follow the same rule: a null value counts as 0, and a
						// value is unboxed as ulong before the cast.
						di.Size = (long)(o == null ? 0ul : (ulong)o);
						o = disk["FreeSpace"];
						di.FreeSpace = (long)(o == null ? 0ul : (ulong)o);
						list.Add(di);
					}
				}

				if (list.Count == 0) return new LogicalDiskInfo[0];
				return list.ToArray();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return null;
			}
		}

		public static long GetDiskFreeSpace(string path)
		{
			// -1 marks both non-Windows platforms and caught exceptions.
			if (!HardwareInfo.IsWin32) return -1L;

			try
			{
				ulong space;
				ulong uu1, uu2;
				// Only the bytes available to the calling user are returned; the total size and
				// total free values are read but discarded.
				SafeNativeMethods.GetDiskFreeSpaceEx(path, out space, out uu1, out uu2);
				return (long)space;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return -1L;
			}
		}

	}
}
