/*
 * Models an XPS package as a set of named parts built from the entries its content reader-writer
 * lists. Parts load lazily on the first access to the part count, the part list, the document or
 * GetPart. Each entry is grouped with its sibling pieces under one absolute part name.
 * ComputeAbsolutePartName resolves part references against a source part, and ToRelativePartName
 * strips the leading slash.
 */
using System;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[System.Diagnostics.DebuggerDisplay("XpsPackage[Id={Id} / PackagePartsCount={PackagePartsCount}]")]
	public sealed class XpsPackage
		: IDisposable
	{
		private bool m_isDisposed;

		private readonly Guid m_id = Guid.NewGuid();
		private readonly JobDocument m_jobDocument;
		private readonly IXpsPackageContentReaderWriter m_packageContentReaderWriter;
		private readonly Dictionary<string, XpsPackagePart> m_xpsPackagePartByPartName = new Dictionary<string, XpsPackagePart>(128);
		/// <summary>
		/// Wraps LoadPackageParts so the part table is filled once; the bool is only a trigger. A
		/// failure in the loader is rethrown by the Lazy on every later access.
		/// </summary>
		private readonly Lazy<bool> m_hasLoadedPackageParts;
		private readonly XpsDocument m_xpsDocument;

		public XpsPackage(JobDocument jobDocument, IXpsPackageContentReaderWriter packageContentReaderWriter)
		{
			m_jobDocument = jobDocument;
			m_packageContentReaderWriter = packageContentReaderWriter;
			m_hasLoadedPackageParts = new Lazy<bool>(LoadPackageParts);
			// The document is built before any part is loaded; parts load when the XpsDocument
			// property is first read.
			m_xpsDocument = new XpsDocument(this);
		}

		public Guid Id
		{
			get
			{
				return m_id;
			}
		}

		public JobDocument JobDocument
		{
			get
			{
				return m_jobDocument;
			}
		}

		public int PackagePartsCount
		{
			get
			{
				_ = m_hasLoadedPackageParts.Value;
				return m_xpsPackagePartByPartName.Count;
			}
		}

		public List<XpsPackagePart> PackageParts
		{
			get
			{
				_ = m_hasLoadedPackageParts.Value;
				return m_xpsPackagePartByPartName.Values.ToList();
			}
		}

		public XpsDocument XpsDocument
		{
			get
			{
				_ = m_hasLoadedPackageParts.Value;
				return m_xpsDocument;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (m_isDisposed)
			{
				return;
			}

			m_isDisposed = true;
		}

		private Dictionary<string, XpsPackagePart> XpsPackagePartByPartName
		{
			get
			{
				_ = m_hasLoadedPackageParts.Value;
				return m_xpsPackagePartByPartName;
			}
		}

		/// <summary>
		/// Returns null for an unknown name. Keys are the absolute form with a leading '/', e.g.
		/// "/Documents/1/Pages/1.fpage".
		/// </summary>
		public XpsPackagePart GetPart(string partName)
		{
			XpsPackagePart value;
			if (XpsPackagePartByPartName.TryGetValue(partName, out value))
			{
				return value;
			}
			return null;
		}

		public void Unzip(DirectoryInfo toDirectory)
		{
			m_packageContentReaderWriter.Unzip(toDirectory);
		}

		/// <summary>
		/// An entry that is not a ".piece" file becomes a single part with piece index -1. An entry
		/// "Fixed/a.fpage/[1].piece" joins part "/Fixed/a.fpage" at index 1. A second piece with
		/// the same index makes the part's SortedList.Add throw.
		/// </summary>
		private bool LoadPackageParts()
		{
			Dictionary<string, string> packagePartNameByPartRelativeName = new Dictionary<string, string>();
			IEnumerable<string> contents = m_packageContentReaderWriter.EnumerateContents();

			foreach (string input in contents)
			{
				string relativePartName;
				string partPieceName;
				int index;
				if (!XpsPackagePart.TryParsePartPiece(input, out relativePartName, out partPieceName, out index))
				{
					relativePartName = input;
				}

				string partName;
				if (!packagePartNameByPartRelativeName.TryGetValue(relativePartName, out partName))
				{
					partName = ComputeAbsolutePartName(relativePartName);
					packagePartNameByPartRelativeName[relativePartName] = partName;
				}

				XpsPackagePart xpsPackagePart;
				if (!m_xpsPackagePartByPartName.TryGetValue(partName, out xpsPackagePart))
				{
					xpsPackagePart = new XpsPackagePart(partName, this);
					m_xpsPackagePartByPartName[partName] = xpsPackagePart;
				}

				var xpsPackagePartPiece = new XpsPackagePartPiece(input, index, m_packageContentReaderWriter);
				xpsPackagePart.RegisterPiece(xpsPackagePartPiece);
			}

			return true;
		}

		/// <summary>
		/// Turns a part reference into an absolute '/'-separated name. Backslashes become '/',
		/// repeated separators collapse and a leading '/' is added. With fromPartName, a relative
		/// name is resolved against that part's directory. Example: "Page_1.fpage" from
		/// "/Documents/1/FixedDocument.fdoc" becomes "/Documents/1/Page_1.fpage".
		/// </summary>
		public string ComputeAbsolutePartName(string partName, string fromPartName=null)		
		{
			string input = partName;
			if (string.IsNullOrEmpty(input))
			{
				return string.Empty;
			}

			//
			// Relative The name of the resource (including the path in the container for parts in the container)
			// ex: /Fixed/Document_1.fdseq
			// ex: ../Fixed/Page_1.fpage
			// ex: Page_1.fpage
			//
			bool startWithAbsoluteDirectory = input[0] == '/' || input[0] == '\\';
			bool startsWithDownDotdot = !startWithAbsoluteDirectory && input[0] == '.';
			bool noFromPartName = String.IsNullOrEmpty(fromPartName);

			string[] parts;
			if (startsWithDownDotdot && !noFromPartName)
			{
				//
				// Example: fromPartName=/Resources/Fonts/identifier.odttf
				//          input="../Document.fdseq"
				//
				string parentPathToFile = Path.GetDirectoryName(fromPartName);
				// Each leading "../" climbs one directory. Example: "../Document.fdseq" from
				// "/Resources/Fonts/x.odttf" leaves the Resources directory and "Document.fdseq",
				// giving "/Resources/Document.fdseq".
				while (input.Length > 3 && input[0] == '.' && input[1] == '.' && (input[2] == '/' || input[2] == '\\'))
				{
					parentPathToFile = Path.GetDirectoryName(parentPathToFile);
					input = input.Substring(3);
				}

				parts = new string[] { parentPathToFile, input };
			}

			else if (startWithAbsoluteDirectory || noFromPartName)
			{
				parts = new string[] { input };
			}

			else
			{
				string parentPathToFile = Path.GetDirectoryName(fromPartName);
				parts = new string[] { parentPathToFile, input };
			}

			var builder = new StringBuilder(input.Length + (parts.Length == 2 ? fromPartName.Length : 0));
			// isSync means a separator is still owed before the next character. It starts true so
			// a leading '/' is added, and it is set true after a part that did not end in '/', so
			// the two parts join with exactly one '/'.
			bool isSync = true;
			char previousChar = 'a';
			for (int i = 0; i < parts.Length; ++i)
			{
				string part = parts[i];

				for (var j = 0; j < part.Length; ++j)
				{
					char currentChar = part[j];
					if (currentChar == '/' || currentChar == '\\')
					{
						if (previousChar != '/')
						{
							builder.Append('/');
							previousChar = '/';
						}
						isSync = false;
					}
					else
					{
						if (isSync)
						{
							builder.Append('/');
							isSync = false;
						}
						builder.Append(currentChar);
						previousChar = currentChar;
					}
				}

				isSync = (previousChar != '/');
			}

			return builder.ToString();
		}

		/// <summary>
		/// Removes one leading '/' only: "/Fixed/a.fpage" gives "Fixed/a.fpage". Null, empty or
		/// names without a leading '/' are returned as given.
		/// </summary>
		public static string ToRelativePartName(string partName)
		{
			string value = partName;
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			if (!value.StartsWith("/", StringComparison.Ordinal))
			{
				return value;
			}
			value = value.Substring(1);
			return value;
		}			
	}
}
