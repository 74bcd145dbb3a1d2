/*
 * Splits a virtual path into its slash-separated segments, records whether it starts at the
 * application root ("~"), and returns each segment URL-decoded by index; the raw string is kept
 * for ToString and hashing.
 */
namespace Renvolia.Web.Hosting
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	/// <summary>Represents a virtual path, which can be relative to Application Root</summary>
	[PublicAPI]
	public sealed class VirtualPath
	{
		private readonly string m_path;
		private readonly bool m_appRelative;
		private readonly string[] m_chunks;

		public VirtualPath(string path)
		{
			m_path = path;

			if (VirtualPathUtility.IsApplicationRelativePath(path))
			{ // "~/chunk/path"
				m_appRelative = true;
				// A bare "~" has no segments, while "~/a/b" drops its two-character prefix and
				// gives ["a","b"].
				if (path == "~") // "~"
					m_chunks = Array.Empty<string>();
				else
					m_chunks = path.Substring(2).Split('/');
			}
			else if (VirtualPathUtility.IsAbsolutePath(path))
			{ //"/chunk/path"
				m_chunks = path.Substring(1).Split('/');
			}
			else
			{ // relative path
				m_chunks = path.Split('/');
			}
		}

		public override string ToString()
		{
			return m_path;
		}

		public override int GetHashCode()
		{
			return m_path?.GetHashCode() ?? -1;
		}

		[System.Diagnostics.Contracts.Pure]
		public bool IsApplicationRelative => m_appRelative;

		[System.Diagnostics.Contracts.Pure]
		public int Count => m_chunks.Length;

		[CanBeNull]
		public string this[int index]
		{
			get
			{
				if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
				// Only negative indexes throw; an index past the last segment returns null.
				if (index >= m_chunks.Length) return null;

				return UrlEncoding.Decode(m_chunks[index]);
			}
		}
	}
}
