namespace Renvolia.JobTicketManager
{
	using System;
	using Renvolia.Serialization.Json;

#pragma warning disable CS0659 // Type overrides Object.Equals(object o) but does not override Object.GetHashCode()

	/// <summary>Extra features of a job that are advertized by a server</summary>
	[Flags]
	public enum JobFeatures
	{
		/// <summary>No feature</summary>
		None = 0,
		/// <summary>Device MAY open the job preview</summary>
		Preview = 1 << 0,
		/// <summary>Device MUST NOT download files and WMUST wait for the job to be unblocked (= the user has selected options... somewhere!?)</summary>
		Unblock = 1 << 1,
		/// <summary>Device MAY open the job editor</summary>
		Edit = 1 << 2,
		/// <summary>Device MAY delete the job</summary>
		Delete = 1 << 3,
		
		/// <summary>
		/// Each member has a bit of its own, so any features can be advertised together. For
		/// example, Preview | Delete is 1 + 8 = 9.
		/// </summary>
		ChangeCopies = 1 << 4,
		ForceMono = 1 << 5,
		ChangeDuplex = 1 << 6,
			
	}

#pragma warning restore CS0659 // Type overrides Object.Equals(object o) but does not override Object.GetHashCode()
}
