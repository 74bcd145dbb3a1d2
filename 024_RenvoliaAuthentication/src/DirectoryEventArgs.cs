/*
 * Carries the UserDirectory that a directory-related event refers to, set once at construction.
 */
using System;

namespace Renvolia.Authentication
{
	public class DirectoryEventArgs : EventArgs
	{
		public DirectoryEventArgs(UserDirectory directory)
		{
			this.Directory = directory;
		}

		public UserDirectory Directory { get; }
	}
}
