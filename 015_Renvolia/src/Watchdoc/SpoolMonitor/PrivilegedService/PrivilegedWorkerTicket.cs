/*
 * Persistent record of one file transfer: identity, user, source and destination paths, progress
 * counters, retry state and last error. The manager updates it on each status change and stores it
 * in the database. Its staging path is derived from Id alone, so the staged file can be found
 * again after a restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using Renvolia.Tools;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
	[DebuggerDisplay("TicketId={" + nameof(Id) + "}, User={" + nameof(User) + "}, Source={" + nameof(Source) + "}, Destination={" + nameof(Destination) + "}, Status={" + nameof(Status) + "}, Bytes={" + nameof(TotalBytes) + "}, LastTry={" + nameof(LastTry) + "}, Retries={" + nameof(Retries) + "}, Message={" + nameof(Message) + "}")]
	public sealed class PrivilegedWorkerTicket : IEquatable<PrivilegedWorkerTicket>
	{
		/// <summary>Ticket unique identifier, should be</summary>
		public Guid Id { get; set; }
		/// <summary>User name</summary>
		public string User { get; set; }
		/// <summary>Source File Path</summary>
		public string Source { get; set; }
		/// <summary>Destination File Path</summary>
#nullable enable
		public string Destination
		{
			// Combines the two destination parts: if only one is set, that one is returned; if
			// both are set, they are joined with Path.Combine, so \\srv\share and docs\out.pdf
			// give \\srv\share\docs\out.pdf. If both are empty, SharedDestination is returned as
			// it is, null or empty.
			get
			{
				if (string.IsNullOrEmpty(this.SharedDestination) && string.IsNullOrEmpty(this.UserOwnedDestination))
				{
					//To maintain old behavior
					return this.SharedDestination;
				}

				if (string.IsNullOrEmpty(this.SharedDestination))
				{
					return UserOwnedDestination;
				}
				if (string.IsNullOrEmpty(this.UserOwnedDestination))
				{
					return SharedDestination;
				}
				return Path.Combine(SharedDestination, UserOwnedDestination);
			}
		}
#nullable restore

		public string SharedDestination { get; set; }
		public string UserOwnedDestination { get; set; }
		/// <summary>Current refresh status</summary>
		public PrivilegedWorkerTicketStatus Status { get; set; }
		/// <summary>Total size of the file, the left amount is deduced from the staging file</summary>
		public long TotalBytes { get; set; }
		public long SentBytes { get; set; }
		/// <summary>instant when the ticket was created</summary>
		public Instant Created { get; set; }
		/// <summary>Last time the ticket has been behind refreshed</summary>
		public Instant LastTry { get; set; }
		/// <summary>Retries?</summary>
		public int Retries { get; set; }
		/// <summary>Last error message</summary>
		public string Message { get; set; }
		public bool OverwriteIfExists { get; set; }
		public string StagingFilePath
		{
			get
			{
				// Example: an id beginning 3f is stored in subfolder 3f as <id>.bin, which spreads
				// files over up to 256 folders.
				var id = Id.ToString().ToLowerInvariant();
				return PathEnv.MapPath(Path.Combine("%data%", PrivilegedWorkerManager.DATA_FOLDER_NAME, "PrivilegedWorker.jsdb", id.Substring(0, 2), id + ".bin"));
			}
		}
		/// <summary>
		/// Destination is compared in its combined form, so tickets whose parts differ but join to
		/// the same path compare equal here.
		/// </summary>
		public bool Equals(PrivilegedWorkerTicket? other)
		{
			return other != null &&
				   Id == other.Id &&
				   this.User == other.User &&
				   this.Source == other.Source &&
				   this.Destination == other.Destination &&
				   this.Status == other.Status &&
				   this.TotalBytes == other.TotalBytes &&
				   this.SentBytes == other.SentBytes &&
				   this.Created == other.Created &&
				   this.LastTry == other.LastTry &&
				   this.Retries == other.Retries &&
				   this.Message == other.Message &&
				   this.OverwriteIfExists == other.OverwriteIfExists;
		}

		/// <summary>
		/// Used as the prefix of the manager's log lines.
		/// </summary>
		public override string ToString()
		{
			return $"[Ticket:{this.Id}:{this.Status}]";
		}
	}

}
