using System;
using System.Diagnostics;
using System.DirectoryServices;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Authentication.LDAP
{

	/// <summary>
	/// Persistent entries are owned elsewhere, so this wrapper only ever disposes entries it was
	/// created with as non-persistent.
	/// </summary>
	[DebuggerDisplay("Path={m_entry.Path}, Persistent={m_persistent}")]
	public sealed class DirectoryEntryWrapper : IDisposable
	{

		/// <summary>Cached De Directory Entry</summary>
		private DirectoryEntry m_entry;

		/// <summary>Determines if the DE is persistent</summary>
		private bool m_persistent;


		internal DirectoryEntryWrapper(DirectoryEntry entry, bool persistent)
		{
			Contract.NotNull(entry);

			this.m_entry = entry;
			this.m_persistent = persistent;
		}

		~DirectoryEntryWrapper()
		{
			Dispose(false);
		}

		/// <summary>Cached De Directory Entry</summary>
		public DirectoryEntry Entry => m_entry;

		/// <summary>Determines if the DE is persistent</summary>
		public bool IsPersistent => m_persistent;

		/// <summary>Value that indicates if the object is disposed</summary>
		public bool IsDisposed => m_entry is null;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only an explicit Dispose of a non-persistent wrapper disposes the entry; the finalizer
		/// path never touches it, since that object may already have been finalized.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing && !m_persistent && m_entry is not null)
			{
				m_entry.Dispose();
			}
			// Clearing the field is what makes IsDisposed true and turns any later Dispose into a
			// no-op.
			m_entry = null;
		}

	}

}
