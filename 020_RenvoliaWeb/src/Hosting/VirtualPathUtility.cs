namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	/// <summary>Utility class containing static helper methods related to virtual paths</summary>
	/// <seealso cref="System.Web.VirtualPathUtility"/>
	[PublicAPI]
	public static class VirtualPathUtility
	{

		/// <summary>Checks if a local path is application relative, (the path starts with the '~' operator)</summary>
		/// <param name="path">Path to test</param>
		/// <returns>True if the local path is application relative, false if it is not.</returns>
		/// <seealso cref="System.Web.VirtualPathUtility.IsAppRelative"/>
		public static bool IsApplicationRelativePath(string path)
		{
			// Only "~" alone or "~" followed by '/' counts; "~foo" returns false.
			if (string.IsNullOrEmpty(path) || path[0] != '~') return false;
			return path.Length == 1 || path[1] == '/';
		}

		/// <summary>Checks if a local path is absolute (the path starts with the '/' operator)</summary>
		/// <param name="path">Path to test</param>
		/// <returns>True if the local path is absolute, false if it is not.</returns>
		/// <seealso cref="System.Web.VirtualPathUtility.IsAbsolute"/>
		public static bool IsAbsolutePath(string path)
		{
			return !string.IsNullOrEmpty(path) && path[0] == '/';
		}

		/// <summary>Checks if a path matches a physical path syntax</summary>
		/// <param name="path">Path to test</param>
		/// <returns>True if the specified path looks like a physical path</returns>
		/// <seealso cref="System.Web.VirtualPathUtility.IsRooted"/>
		public static bool IsPhysicalPath(string path)
		{
			// Fewer than three characters can hold neither "C:\" nor a UNC prefix, so the checks
			// below can read path[1] and path[2] without a range check.
			if (path == null || path.Length < 3) return false;
			char c = path[1];
			if (c == ':')
			{ // C:\ root drive
				return path[2] == '\\';
			}
			else
			{ // UNC Path
				// A UNC path starts with two backslashes, as in "\\host\share".
				return c == '\\' && path[0] == '\\';
			}
		}

		/// <summary>Returns True if the specified virtual path is within the range of the application that is running in the context.</summary>
		/// <param name="path">The application-relative or absolute URL path to check for.</param>
		/// <param name="context">Current execution context</param>
		/// <returns>True if the specified virtual path is within the range of the application that is running in the context.</returns>
		/// <seealso cref="System.Web.VirtualPathUtility.IsAppRelative"/>
		public static bool IsInsideApplication(string path, IDspWebContext context)
		{
			// The prefix test is ordinal, so case must match. A null application path means no
			// path is considered inside.
			string absolute = ToAbsolute(path, context);
			string appPath = context.ApplicationInstance.ApplicationPath;
			return appPath != null && absolute.StartsWith(appPath, StringComparison.Ordinal);
		}

		/// <summary>Transforms the specified virtual path string into a virtual path string representing just the directory.</summary>
		/// <param name="path">The virtual path of file or directory, represented by a string.</param>
		/// <param name="file">The filename of the file represented by path, represented by a string.</param>
		/// <returns>The path of the directory for path and the file name, represented by a string.</returns>
		/// <example>
		/// UnpackPathFolder("/toto/tata.xml", out x) => "/toto"
		/// UnpackPathFolder("/toto/", out x) => "/toto/"
		/// UnpackPathFolder("/", out x) => "/"
		/// </example>
		/// <seealso cref="System.IO.Path.GetDirectoryName"/>
		public static string UnpackPathFolder(string path, out string file)
		{
			file = null;

			// Null, empty and "/" are returned unchanged, and file stays null.
			if (string.IsNullOrEmpty(path) || path == "/")
			{ // is root => nothing to see here...
				return path;
			}

			// A trailing '/' marks a folder: the path is returned unchanged and file stays null.
			if (path[path.Length - 1] == '/')
			{ // is folder => nothing to see here...
				return path;
			}

			// "/toto/tata.xml" gives p = 5, file = "tata.xml" and returns "/toto". With no '/' at
			// all, file stays null and "/" is returned.
			int p = path.LastIndexOf('/');
			if (p >= 0 && p != path.Length - 1)
			{
				file = path.Substring(p + 1);
			}
			if (p >= 0)
			{
				return path.Substring(0, p);
			}

			return "/";
		}

		/// <summary>Merges one virtual path with another, combining the two virtual paths as needed (but without making them absolute)</summary>
		/// <param name="currentPath">The virtual path relative to which the relative virtual path specified in relativePath is combined.</param>
		/// <param name="relativePath">The virtual path to be combined with the virtual path specified in currentPath.</param>
		/// <returns>The resulting virtual path.</returns>
		/// <example>
		/// "/toto/tata.xml" + ""                 = "/toto/tata.xml"
		/// "/toto/tata.xml" + "tutu.png"         = "/toto/tutu.png"
		/// "/toto/tata.xml" + "./tutu.png"       = "/toto/tutu.png"
		/// "/toto/tata.xml" + "tutu/foo.bar"     = "/toto/tutu/foo.bar"
		/// "/toto/tata.xml" + "../tutu.png"      = "/tutu.png"
		/// 
		/// "/toto/" + "" = "/toto/"
		/// "/toto/" + "tutu.png" = "/toto/tutu.png"
		/// 
		/// "/toto/" + "." = "/toto/"
		/// "/toto/" + ".." = "/"
		/// "/toto/" + "../." = "/"
		/// </example>
		public static string Merge(string currentPath, string relativePath)
		{
			// With no current path, only the relative path is normalized.
			if (string.IsNullOrEmpty(currentPath))
			{
				return Normalize(relativePath);
			}

			// Nothing to merge, so currentPath is returned as is, without normalization.
			if (string.IsNullOrEmpty(relativePath) || relativePath == ".")
			{
				return currentPath;
			}

			string merged = currentPath;
			// The current path names a file, so everything after its last '/' is dropped:
			// "/toto/tata.xml" becomes "/toto/". With no '/', p is -1 and merged becomes "",
			// leaving the relative path alone.
			if (!merged.EndsWith("/", StringComparison.Ordinal))
			{ // remove "tata.xml"
				int p = merged.LastIndexOf('/');
				merged = merged.Substring(0, p + 1);
			}
			merged += relativePath;

			// Resolves the "./" and "../" left by the concatenation. Throws if ".." climbs above
			// the root of an absolute path.
			return Normalize(merged);
		}

		/// <summary>Removes duplicated '/' and processes the '..' and '.' trailers</summary>
		/// <example>"/machin//toto/./tutu/..//mouie/" = "/machin/toto/mouie/"</example>
		public static string Normalize(string path)
		{
			// A loop is needed because one Replace pass turns "///" into "//", not "/".
			while (path.IndexOf("//", StringComparison.Ordinal) >= 0)
			{
				path = path.Replace("//", "/");
			}

			// The leading '/' is removed so the first segment is not an empty string. It is put
			// back after the join.
			bool isAbsolute = path.StartsWith("/", StringComparison.Ordinal);
			if (isAbsolute)
			{
				path = path.Substring(1);
			}
			// A trailing '/' yields a final empty segment. It is kept, so "/toto/" joins back to
			// "/toto/".
			string[] tmp = path.Split('/');
			var lst = new List<string>(tmp.Length);
			foreach (string part in tmp)
			{
				if (part == ".")
				{ // remove './'
					continue;
				}
				// ".." pops the last segment. With nothing to pop it is an error on an absolute
				// path and is kept as a leading ".." on a relative one.
				if (part == "..")
				{
					if (lst.Count == 0 || lst[lst.Count - 1] == "..")
					{
						if (isAbsolute)
						{
							throw new ArgumentException("Invalid path", nameof(path));
						}
						lst.Insert(0, "..");
					}
					else
					{ // remove last folder
						lst.RemoveAt(lst.Count - 1);
					}
				}
				else
				{
					lst.Add(part);
				}
			}
			// Every segment cancelled out: "/" for an absolute path, "." for a relative one.
			if (lst.Count == 0)
			{
				return isAbsolute ? "/" : ".";
			}
			path = string.Join("/", lst);
			if (isAbsolute)
			{
				path = "/" + path;
			}
			return path;
		}

		/// <summary>Converts a virtual path into an absolute internal path.</summary>
		/// <param name="path">The virtual path of a file or directory, represented by a string.</param>
		/// <param name="appPhysicalPath">Physical path</param>
		/// <param name="appVirtualPath">Virtual application path</param>
		/// <returns>The Internet Information Services (IIS) physical path to path, represented by a string.</returns>
		/// <exception cref="System.ArgumentException">If the input paths are invalid</exception>
		/// <exception cref="System.NotSupportedException">If the application does not support mapping to a physical path</exception>
		/// <example>
		/// Let's assume the web site app root folder is "C:\Sites\MyApp\", mapped on "/MyApp/":
		/// * VirtualPathUtility.ToPhysical("/MyApp/lib.js")          => "C:\Sites\MyApp\lib.js"
		/// * VirtualPathUtility.ToPhysical("./lib.js")               => "C:\Sites\MyApp\lib.js"
		/// * VirtualPathUtility.ToPhysical("../oops.txt")            => "C:\Sites\oops.txt"
		/// * VirtualPathUtility.ToPhysical("~/css/bundle.css")       => "C:\Sites\MyApp\css\bundle.css"
		/// * VirtualPathUtility.ToPhysical("~/../oops.txt")          => "C:\Sites\oops.txt"
		/// </example>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAppRelative"/>
		/// <seealso cref="System.Web.VirtualPathUtility.GetDirectory"/>
		public static string ToPhysical(string path, string appPhysicalPath, string appVirtualPath = null)
		{
			Contract.NotNullOrEmpty(path, nameof(path));
			// A null physical root means this host cannot map to disk at all.
			if (appPhysicalPath == null)
			{
				throw new NotSupportedException("This application handler does not support mapping to a physical path");
			}
			// "~" maps straight to the physical root, "~x" is rejected, and "~/css/a.css" becomes
			// "css/a.css".
			if (path[0] == '~')
			{ // make app-relative
				if (path.Length == 1) return appPhysicalPath; // VirtualPathUtility.ToPhysical("~") == "C:\Sites\MyApp\"
				if (path[1] != '/') throw new ArgumentException("Malformed application relative path", nameof(path));
				path = path.Substring(2);
			}
			else if (path[0] == '/')
			{ // convert to relative (without the leading '~')
				// ToVirtual throws unless the path lies under appVirtualPath. "/MyApp/lib.js"
				// becomes "~/lib.js", then "/lib.js". The leading slash is removed below because
				// Path.Combine discards the first argument when the second is rooted.
				path = ToVirtual(path, appVirtualPath).Substring(1);
			}
			// do not keep '.' or '..'
			return Path.GetFullPath(Path.Combine(appPhysicalPath, UrlUtility.RemoveInitialSlash(path)));
		}

		/// <summary>Maps the specified physical path to a corresponding lookup path</summary>
		/// <param name="physicalPath">The application configuration or resource physical path that will be mapped to a corresponding lookup path.</param>
		/// <param name="appPhysicalPath">Physical path of the application root folder</param>
		/// <param name="appVirtualPath">URL of the web application root folder</param>
		public static string PhysicalToAbsolute(string physicalPath, string appPhysicalPath, string appVirtualPath)
		{
			Contract.NotNull(physicalPath, nameof(physicalPath));
			if (appPhysicalPath == null)
			{
				throw new NotSupportedException("This application handler does not support mapping from a physical path");
			}

			// The trailing backslash makes "C:\Sites\MyApp" not match "C:\Sites\MyAppOld\x". It
			// also lets Substring drop the separator: "C:\Sites\MyApp\css\bundle.css" gives
			// "css\bundle.css".
			if (!appPhysicalPath.EndsWith("\\", StringComparison.Ordinal))
			{
				appPhysicalPath = appPhysicalPath + "\\";
			}

			// on windows, all comparisions are case-insensitive
			if (!physicalPath.StartsWith(appPhysicalPath, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Physical path is outside of the application root folder", nameof(physicalPath));
			}
			// Windows separators become URL separators: "css\bundle.css" gives "css/bundle.css".
			string localPath = physicalPath.Substring(appPhysicalPath.Length).Replace('\\', '/');

			// => "/MyApp/css/bundle.css"
			return UrlUtility.Combine(appVirtualPath, localPath);
		}

		/// <summary>Maps a physical location of a file in an application to an application-relative virtual path</summary>
		/// <param name="physicalPath">The application configuration or resource physical path that will be mapped to a corresponding lookup path.</param>
		/// <param name="appPhysicalPath">Physical path of the application root folder</param>
		/// <returns>Returns a path that is relative to an application using the tilde (~) syntax to indicate the application root</returns>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAppRelative"/>
		public static string PhysicalToVirtual(string physicalPath, string appPhysicalPath)
		{
			Contract.NotNull(physicalPath, nameof(physicalPath));
			if (appPhysicalPath == null)
			{
				throw new NotSupportedException("This application handler does not support mapping from a physical path");
			}

			// Same trailing-backslash rule as PhysicalToAbsolute, for the same prefix and
			// Substring reasons.
			if (!appPhysicalPath.EndsWith("\\", StringComparison.Ordinal))
			{
				appPhysicalPath = appPhysicalPath + "\\";
			}

			// on windows, all comparisions are case-insensitive
			if (!physicalPath.StartsWith(appPhysicalPath, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Physical path is outside of the application root folder", nameof(physicalPath));
			}
			var localPath = physicalPath.Substring(appPhysicalPath.Length).Replace('\\', '/');

			// => "~/css/bundle.css"
			return localPath.StartsWith("~", StringComparison.Ordinal) ? "~" + localPath : "~/" + localPath;
		}

		/// <summary>Converts a virtual path to an application absolute path.</summary>
		/// <param name="path">The local path to be converted to an application absolute path. This can contain the '~' notation for application relative paths.</param>
		/// <param name="appVirtualPath">Application virtual path</param>
		/// <returns>
		/// The application absolute path. If the applicationPath parameter was previously specified as a site 
		/// or application subdirectory, the path will be based on that subdirectory.
		/// </returns>
		/// <exception cref="System.ArgumentException">If the path argument is neither application relative nor absolute</exception>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAbsolute"/>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAppRelative"/>
		public static string ToAbsolute(string path, string appVirtualPath)
		{
			// Null or empty input is returned unchanged.
			if (string.IsNullOrEmpty(path)) return path;

			if (path[0] == '~')
			{
				// "~" alone gives appVirtualPath, and "~/x" gives Combine(appVirtualPath, "/x").
				return path.Length != 1 ? UrlUtility.Combine(appVirtualPath, path.Substring(1)) : appVirtualPath;
			}

			// Relative paths are rejected here. The context overload instead merges them with the
			// request URI.
			if (path[0] != '/')
			{
				throw new ArgumentException("Path is not virtual", nameof(path));
			}

			return path;
		}

		/// <summary>Converts a virtual path to an application absolute path, relative to the current execution context</summary>
		/// <param name="path">The local path to be converted to an application absolute path. This can contain the '~' notation for application relative paths.</param>
		/// <param name="context">Current execution context</param>
		/// <returns>The application absolute path.</returns>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAbsolute"/>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAppRelative"/>
		public static string ToAbsolute(string path, IDspWebContext context)
		{
			if (string.IsNullOrEmpty(path)) return path;

			Contract.NotNull(context, nameof(context));

			switch (path[0])
			{
				case '~':
				{
					// A null application path is treated as the site root.
					var vdir = context.ApplicationInstance.ApplicationPath ?? "/";

					return path.Length != 1 ? UrlUtility.Combine(vdir, path.Substring(1)) : vdir;
				}

				case '/':
				{
					// Only this overload normalizes absolute paths. A ".." above the root throws.
					return Normalize(path);
				}

				default:
				{
					// A relative path resolves against the current request URI: with
					// "/toto/tata.xml", "tutu.png" gives "/toto/tutu.png".
					var current = context.Request.Uri;
					return Merge(current, path);
				}
			}
		}

		/// <summary>Converts an absolute path to a virtual path relative to the application</summary>
		/// <param name="path">Absolute path</param>
		/// <param name="appVirtualPath">Application virtual path</param>
		/// <returns>The local path that is relative to an application using the tilde (~) syntax to indicate the application root (for example, "~/WebForm1.aspx").</returns>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAbsolute"/>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAppRelative"/>
		public static string ToVirtual(string path, string appVirtualPath)
		{
			if (string.IsNullOrEmpty(path))
			{
				return path;
			}

			// appVirtualPath must not be null, but it may be empty.
			Contract.NotNull(appVirtualPath, nameof(appVirtualPath));

			if (path[0] == '~')
			{ // already virtual
				return path;
			}

			if (path[0] != '/')
			{
				throw new ArgumentException("Specified path is not absolute", nameof(path));
			}
			// With an empty application path, every absolute path is under it: "/x" gives "~/x".
			if (string.IsNullOrEmpty(appVirtualPath))
			{
				return "~" + path;
			}

			// Exact ordinal match. "/MyApp/" gives "~/" and "/MyApp" gives "~".
			if (string.Equals(path, appVirtualPath))
			{
				return path.EndsWith("/", StringComparison.Ordinal) ? "~/" : "~";
			}

			// With the slash added, "/MyAppX" no longer matches "/MyApp/", and "/MyApp/css/a.css"
			// gives "~/css/a.css".
			appVirtualPath = UrlUtility.EnsureFinalSlash(appVirtualPath);

			if (!path.StartsWith(appVirtualPath, StringComparison.Ordinal))
			{
				// "/MyApp" against an application path of "/MyApp/" is the root itself.
				if (path + "/" == appVirtualPath)
				{ // missing the final '/' ?
					return "~";
				}
				throw new ArgumentException("Absolute path is not contained in the application root path", nameof(path));
			}
			return "~/" + (path.Substring(appVirtualPath.Length));
		}

		/// <summary>Converts an absolute path to a virtual path relative to the application</summary>
		/// <param name="path">Absolute path</param>
		/// <param name="context">Current execution context</param>
		/// <returns>The local path that is relative to an application using the tilde (~) syntax to indicate the application root (for example, "~/WebForm1.aspx").</returns>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAbsolute"/>
		/// <seealso cref="System.Web.VirtualPathUtility.ToAppRelative"/>
		public static string ToVirtual(string path, IDspWebContext context)
		{
			if (string.IsNullOrEmpty(path)) return path;

			Contract.NotNull(context, nameof(context));

			if (path[0] == '~')
			{
				return path;
			}

			if (path[0] != '/')
			{
				// Relative paths are first resolved against the current request URI.
				path = Merge(context.Request.Uri, path);
			}

			var vdir = context.ApplicationInstance.ApplicationPath ?? "/";

			if (string.Equals(path, vdir))
			{
				return path.EndsWith("/", StringComparison.Ordinal) ? "~/" : "~";
			}

			vdir = UrlUtility.EnsureFinalSlash(vdir);
			if (path.StartsWith(vdir, StringComparison.Ordinal))
			{
				return "~/" + (path.Substring(vdir.Length));
			}

			// Unlike the string overload, a path outside the application is returned unchanged
			// instead of throwing.
			return path;
		}

	}

}
