/*
 * Immutable holder for one generated name. Its readonly fields are set once by the constructor,
 * and the debugger shows the display name next to both romaji names.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

namespace Renvolia.Watchdoc.Simulation
{
	[DebuggerDisplay("{DisplayName} [{RomajiLastName}, {RomajiFirstName}]")]
	public sealed class UserNameDescriptor
	{
		public readonly string DisplayName;
		public readonly string LastName;
		public readonly string RomajiLastName;

		public readonly string FirstName;
		public readonly string RomajiFirstName;


		/// <summary>
		/// Arguments are stored exactly as given, with no check or copy.
		/// </summary>
		public UserNameDescriptor(string displayName, string lastName, string romajiLast, string firstName, string romajiFirst)
		{
			DisplayName = displayName;
			LastName = lastName;
			RomajiLastName = romajiLast;
			FirstName = firstName;
			RomajiFirstName = romajiFirst;
		}
	}
}
