namespace Renvolia.Runtime
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using Renvolia.Tools;

	/// <summary>Native library loaded at run time (LoadLibrary on Windows, dlopen elsewhere), whose exports are bound to delegates</summary>
	public sealed class UnmanagedLibrary : IDisposable
	{
		private static readonly bool IsWindows = System.IO.Path.DirectorySeparatorChar == '\\';

		private IntPtr m_handle;

		/// <summary>Full path of the loaded file</summary>
		public string Path { get; }

		private UnmanagedLibrary(IntPtr handle, string path)
		{
			m_handle = handle;
			this.Path = path;
		}

		/// <summary>Loads the library that matches the bitness of the process</summary>
		/// <param name="x86Path">File for a 32-bit process</param>
		/// <param name="x64Path">File for a 64-bit process</param>
		/// <param name="libPath">Folder of the native libraries, that "%lib%" and relative paths stand for (the application's "%lib%" if null)</param>
		public static UnmanagedLibrary LoadLibrary(string x86Path, string x64Path, string? libPath = null)
		{
			var folder = PathEnv.MapPath(libPath ?? "%lib%");
			var path = (Environment.Is64BitProcess ? x64Path : x86Path).Replace("%lib%", folder);
			path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, path));

			var handle = IsWindows ? Kernel32.LoadLibrary(path) : LibDl.dlopen(path, LibDl.RTLD_NOW);
			if (handle == IntPtr.Zero)
			{
				throw new DllNotFoundException(IsWindows
					? $"Failed to load native library '{path}' (error {Marshal.GetLastWin32Error()})"
					: $"Failed to load native library '{path}': {Marshal.PtrToStringAnsi(LibDl.dlerror())}");
			}
			return new UnmanagedLibrary(handle, path);
		}

		/// <summary>Returns a delegate that calls the export <paramref name="name"/></summary>
		/// <exception cref="EntryPointNotFoundException">If the library has no such export</exception>
		public TDelegate GetUnmanagedFunction<TDelegate>(string name)
			where TDelegate : class
		{
			if (m_handle == IntPtr.Zero) throw new ObjectDisposedException(nameof(UnmanagedLibrary));
			var ptr = IsWindows ? Kernel32.GetProcAddress(m_handle, name) : LibDl.dlsym(m_handle, name);
			if (ptr == IntPtr.Zero) throw new EntryPointNotFoundException($"Native library '{this.Path}' has no export '{name}'");
			return (TDelegate) (object) Marshal.GetDelegateForFunctionPointer(ptr, typeof(TDelegate));
		}

		/// <summary>Binds <paramref name="stub"/> to the export <paramref name="name"/></summary>
		/// <param name="required">If false, a missing export leaves the stub null instead of throwing</param>
		public void Bind<TDelegate>(ref TDelegate stub, string name, bool required = true)
			where TDelegate : class
		{
			try
			{
				stub = GetUnmanagedFunction<TDelegate>(name);
			}
			catch (EntryPointNotFoundException) when (!required)
			{
				stub = null;
			}
		}

		public void Dispose()
		{
			if (m_handle != IntPtr.Zero)
			{
				if (IsWindows) Kernel32.FreeLibrary(m_handle); else LibDl.dlclose(m_handle);
				m_handle = IntPtr.Zero;
			}
		}

		private static class Kernel32
		{
			[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern IntPtr LoadLibrary(string path);

			[DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
			public static extern IntPtr GetProcAddress(IntPtr handle, string name);

			[DllImport("kernel32")]
			public static extern bool FreeLibrary(IntPtr handle);
		}

		private static class LibDl
		{
			public const int RTLD_NOW = 2;

			[DllImport("libdl.so.2")]
			public static extern IntPtr dlopen(string path, int flags);

			[DllImport("libdl.so.2")]
			public static extern IntPtr dlsym(IntPtr handle, string name);

			[DllImport("libdl.so.2")]
			public static extern int dlclose(IntPtr handle);

			[DllImport("libdl.so.2")]
			public static extern IntPtr dlerror();
		}

	}
}
