/*
 * Coordinates scan tickets held by ScanTicketStore with the content files they list, which live in
 * a separate IDataManager under generated ids. Storing writes the file first and then records it
 * on the ticket, deleting the file again if the ticket update is rejected. Appends, completion
 * flags and removals go through the store's conditional update, which changes a ticket only if it
 * exists and its condition holds. Reads hand back a disposable ReadOperation that owns the open
 * stream. Expiry runs in two passes: first tickets past the retention delay, then files past three
 * times that delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Authentication;
using Renvolia.WES.Scan;
using NodaTime;

namespace Renvolia.WES.Scan
{
	using System.Threading;
	using Renvolia.Crypto;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics;

	public class ScanTicketManager
	{
		#region Private Fields...
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "ScanTicketManager");

		#endregion

		#region Public Properties...

		public ScanTicketStore TicketStore { get; }
		public IDataManager FileStore { get; }
		public Duration TicketRetentionDelay { get; }
		public IClock Clock { get; }

		#endregion

		#region Constructors...

		/// <summary>
		/// The clock defaults to the system clock and is also handed to the ticket store, so one
		/// fake clock drives both the date index buckets and the retention cutoffs.
		/// </summary>
		public ScanTicketManager(JsonDatabase db, IDataManager fileStore, Duration retentionDelay, IClock clock = null)
		{
			Contract.NotNull(db, "db");

			this.TicketStore = new ScanTicketStore(db, clock);
			this.FileStore = fileStore;
			this.TicketRetentionDelay = retentionDelay;
			this.Clock = clock ?? SystemClock.Instance;
		}

		#endregion

		#region Public Methods...

		/// <summary>
		/// Create the specified ticket, at the specified id. Will automatically add the user's information as the ticket's owner
		/// </summary>
		/// <param name="ticketId"></param>
		/// <param name="ticket"></param>
		/// <param name="userToken"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task CreateScanTicketAsync(string ticketId, ScanTicket ticket, Token userToken, CancellationToken ct)
		{
			// Ownership comes from the token and overwrites any login or domain already set on the
			// ticket before it is stored.
			ticket.UserLogin = userToken.Name;
			ticket.UserDomain = userToken.Domain;

			if (Sioux.IsDebug)
				Sioux.Debug("Creating scanTicket with id " + ticketId);

			// The store also files the id under a date index bucket for the current minute, and
			// RemoveOldEntries later expires tickets through that bucket.
			return this.TicketStore.CreateTicketAsync(ticketId, ticket, ct);
		}

		public Task<ScanTicket> GetScanTicketAsync(string ticketId, CancellationToken ct)
		{
			return this.TicketStore.GetTicketAsync(ticketId, ct);
		}

		public Task<IConditionResult> UpdateScanTicketAsync(string ticketId, JsonObject valuesToUpdate, CancellationToken ct, Func<ScanTicket, IConditionResult> condition = null)
		{
			// A null condition becomes one that always passes, so the update applies whenever the
			// ticket exists; the store still returns an invalid result when no ticket is stored
			// under the id.
			condition = condition ?? SimpleConditionResult.True;
			
			if (Sioux.IsDebug)
				Sioux.Debug("Ticket[" + ticketId + "] will be updated in base");

			return this.TicketStore.UpdateTicketAsync(ticketId, (existing) =>
			{
				// Each key in valuesToUpdate overwrites the ticket attribute of the same name;
				// attributes not named in it are left untouched.
				foreach (var attribut in valuesToUpdate)
					existing.Set(attribut.Key, attribut.Value);
			}, condition, ct);
		}

		public Task<IConditionResult> UpdateScanTicketAsync(string ticketId, Action<ScanTicket> update, CancellationToken ct, Func<ScanTicket, IConditionResult> condition = null)
		{
			condition = condition ?? SimpleConditionResult.True;

			if (Sioux.IsDebug)
				Sioux.Debug("Ticket[" + ticketId + "] will be updated in base");

			return this.TicketStore.UpdateTicketAsync(ticketId, update, condition, ct);
		}

		public async Task DeleteScanTicketAsync(string ticketId, CancellationToken ct)
		{
			if (Sioux.IsInfo)
				Sioux.Info("Deleting Ticket[" + ticketId + "]");
			ScanTicket ticket = await this.TicketStore.DeleteTicketAsync(ticketId, ct);
			if (ticket?.ScanFiles != null)
			{
				if (Sioux.IsInfo) 
					Sioux.Info($"Ticket[{ticketId}] has {ticket.ScanFiles.Count} attached files, deleting...");
				foreach (var scanFile in ticket.ScanFiles)
					await this.FileStore.DeleteAsync(scanFile.FileId, ct);
			}
		}

		public Task<ScanFile> StoreFileAsync(string ticketId, Stream content, string fileName, string contentType, bool fileIsComplete, CancellationToken ct)
		{
			return this.StoreFileAsync(ticketId, content.CopyToAsync, fileName, contentType, fileIsComplete, ct);
		}

		public async Task<ScanFile> StoreFileAsync(string ticketId, Func<Stream, Task> store, string fileName, string contentType, bool fileIsComplete, CancellationToken ct)
		{
			ScanFile scanFile = new ScanFile
			{
				TicketId = ticketId, 
				ContentType = contentType , 
				FileId = Guid.NewGuid().ToString(),
				FileName = fileName,
				IsComplete = fileIsComplete
			};

			if (Sioux.IsDebug) 
				Sioux.Debug("Ticket[" + ticketId + "] storing a new file with id " + scanFile.FileId);
			using (Stream s = await this.FileStore.GetWriteStreamAsync(scanFile.FileId, ct))
			{ 
				// Write the content to the file
				await store(s);
				// Length is read after writing, while the stream is still open, and becomes the
				// recorded file size.
				scanFile.FileSize = s.Length;
			}


			// The content is written before the ticket is touched, so the ticket only lists a file
			// id once content exists behind it.
			IConditionResult result = await this.UpdateScanTicketAsync(ticketId, t =>
			{
				t.AddScanFile(scanFile); // Add the scanFile to the ticket	
			}, ct);
			
			// Because the default condition always passes, an invalid result here means the store
			// found no ticket under the id. The file written above is then deleted so it does not
			// outlive the failed update.
			if (!result.IsValid)
			{
				await this.FileStore.DeleteAsync(scanFile.FileId, ct);
				throw new InvalidOperationException("Ticket[" + ticketId + "] cannot updated ticket, it probably does not exists, cannot store file...");
			}
			if (Sioux.IsDebug) 
				Sioux.Debug("Ticket[" + ticketId + "] updated to include ScanFile[" + scanFile.FileId + "]");

			return scanFile;
		}

		public async Task<bool> AppendInFileAsync(string ticketId, int fileNb, Stream content, CancellationToken ct)
		{
			if (Sioux.IsDebug) 
				Sioux.Debug($"Ticket[{ticketId}] will append in file n°{fileNb}");

			ScanTicket ticket = await this.GetScanTicketAsync(ticketId, ct);
			if (ticket == null)
				throw new InvalidOperationException("Cannot find ticket[" + ticketId + "] in store...");
			// fileNb is a zero-based position: with two files, fileNb 1 passes, and fileNb 2
			// throws since 2 < 3.
			if ((ticket.ScanFiles == null) || (ticket.ScanFiles.Count < fileNb + 1))
				throw new InvalidOperationException($"ticket[{ticketId}] cannot append in file n°{fileNb}, ticket only contains {ticket.ScanFiles?.Count ?? 0} files...");
			if (Sioux.IsDebug) 
				Sioux.Debug($"Ticket[{ticketId}] file n°{fileNb} mapped to id {ticket.ScanFiles[fileNb].FileId}, will no append");

			(bool result, long size) = await this.FileStore.AppendAsync(ticket.ScanFiles[fileNb].FileId, content, ct);

			// A false result from the file store is passed back to the caller, and the ticket's
			// recorded size stays as it was.
			if (!result)
				return false;

			// The size returned by AppendAsync replaces the stored FileSize, and the file is
			// located by the id read above rather than by its position.
			await this.UpdateScanTicketAsync(ticketId, t => { t.UpdateScanFile(ticket.ScanFiles[fileNb].FileId, (f) => f.FileSize = size); }, ct);
			return true;
		}

		public Task MarkFileAsComplete(string ticketId, int fileNb, CancellationToken ct)
		{
			return this.UpdateScanTicketAsync(ticketId, t =>
			{
				// The range check runs inside the update callback, on the ticket as loaded by the
				// store, rather than on a separate earlier read.
				if ((t.ScanFiles == null) || (t.ScanFiles.Count < fileNb + 1))
					throw new InvalidOperationException($"ticket[{ticketId}] cannot append in file n°{fileNb}, ticket only contains {t.ScanFiles?.Count ?? 0} files...");

				t.ScanFiles[fileNb].IsComplete = true;
			}, ct);
		}

		public async Task<ReadOperation> ReadFileMultipleAsync(string ticketId, string fileId, CancellationToken ct)
		{
			ScanTicket ticket = await this.GetScanTicketAsync(ticketId, ct);
			if (ticket == null)
				throw new InvalidOperationException($"Could not find scan with Id[{ticketId}]");
			if (ticket.ScanFiles == null)
				throw new InvalidOperationException($"Scan[{ticketId}] does not contains any files, cannot read...");
			// Files are matched here by FileId, not by position as in AppendInFileAsync and
			// MarkFileAsComplete.
			ScanFile sf = ticket.ScanFiles.FirstOrDefault(sf => sf.FileId == fileId);
			if (sf == null)
				throw new InvalidOperationException($"Scan[{ticketId}] could not find file[{fileId}], cannot read it...");

			// The open read stream is handed to the returned object, and the caller must dispose
			// it to release the stream.
			ReadOperation readOperation = new ReadOperation
			{
				FileName = sf.FileName,
				FileId = fileId,
				TicketId = ticketId,
				ContentType = sf.ContentType,
				Content = await this.FileStore.GetReadStreamAsync(fileId, ct),
				FileSize = sf.FileSize
			};
			return readOperation;
		}

		public async Task<DeleteAfterOneReadOperation> ReadFileOnceAsync(string ticketId, string fileId, CancellationToken ct)
		{
			ScanTicket ticket = await this.GetScanTicketAsync(ticketId, ct);
			if (ticket == null)
				throw new InvalidOperationException($"Could not find scan with Id[{ticketId}]");
			if (ticket.ScanFiles == null)
				throw new InvalidOperationException($"Scan[{ticketId}] does not contains any files, cannot read...");
			ScanFile sf = ticket.ScanFiles.FirstOrDefault(sf => sf.FileId == fileId);
			if (sf == null)
				throw new InvalidOperationException($"Scan[{ticketId}] could not find file[{fileId}], cannot read it...");
			// Passing this manager lets disposal call RemoveFile, so the file and its ticket entry
			// are removed once the first read is disposed.
			DeleteAfterOneReadOperation readOperation = new DeleteAfterOneReadOperation(this)
			{
				FileName = sf.FileName,
				FileId = fileId,
				TicketId = ticketId,
				ContentType = sf.ContentType,
				Content = await this.FileStore.GetReadStreamAsync(fileId, ct),
				FileSize = sf.FileSize
			};
			return readOperation;
		}

		public async Task RemoveFile(string ticketId, string fileId, CancellationToken ct)
		{
			if (Sioux.IsDebug) 
				Sioux.Debug("Ticket[" + ticketId + "] removing file[" + fileId + "]");
			// The stored content is deleted before the ticket's entry is removed.
			await this.FileStore.DeleteAsync(fileId, ct);
			if (Sioux.IsDebug) 
				Sioux.Debug("Ticket[" + ticketId + "] File[" + fileId + "] deleted, updating ticket...");
			await this.UpdateScanTicketAsync(ticketId, t => { t.RemoveScanFile(fileId); }, ct);
		}

		public async Task RemoveOldEntries(CancellationToken ct)
		{
			// The cutoff is now minus the retention delay. The store deletes every minute bucket
			// at or before the cutoff's minute and returns the tickets it removed. For example,
			// with a 24-hour delay at 10:00, buckets up to 10:00 the previous day go and 10:01
			// stays.
			List<ScanTicket> old = await this.TicketStore.DeleteTicketOlderThan(Clock.GetCurrentInstant() - this.TicketRetentionDelay, ct);

			if (Sioux.IsInfo)
				Sioux.Info($"Removed {old?.Count ?? 0} old tickets from store, deleting associated files...");
			if (old == null) 
				return;

			foreach (ScanTicket ticket in old)
			{
				// Tickets without files are skipped. Files are deleted only after their tickets
				// are gone, so any file left behind here falls to RemoveOldFiles later.
				if (ticket.ScanFiles != null)
				{
					foreach (ScanFile sf in ticket.ScanFiles)
					{
						await this.FileStore.DeleteAsync(sf.FileId, ct);
					}
				}
			}
		}

		//Method should be used along with dataManager and scanTicketFileStore using the same folder (they should be stored in the same folder so that comparing anciennity is relevant)
		/// <summary>
		/// Cleanup old files we couldn't delete in store deletion stage 
		/// </summary>
		public void RemoveOldFiles()
		{
			// This sweep uses three times the retention delay, so a one-day delay gives a
			// three-day cutoff. It therefore only reaches files whose tickets RemoveOldEntries
			// should already have expired.
			List<string> deleted = this.FileStore.DeleteFilesOlderThan(Clock.GetCurrentInstant() - 3 * this.TicketRetentionDelay);
			if ((deleted != null) && (deleted.Count > 0) && (Sioux.IsWarning))
				Sioux.Warning($"Deleted {deleted.Count} files that should are older than {3 * this.TicketRetentionDelay}...");
		}

		#endregion
	}

	/// <summary>
	/// Carries one file's metadata and its open content stream; disposing it disposes the stream,
	/// and a null Content is ignored.
	/// </summary>
	public class ReadOperation : IAsyncDisposable
	{
		public string FileName { get; init; }
		public string FileId { get; init; }
		public string TicketId { get; init; }
		public string ContentType { get; init; }
		public Stream Content { get; init; }
		public long FileSize { get; init; }

		public virtual ValueTask DisposeAsync()
		{
			Content?.Dispose();
			return default;
		}
	}

	/// <summary>
	/// A read operation whose disposal also removes the file from the store and its entry from the
	/// ticket.
	/// </summary>
	public class DeleteAfterOneReadOperation : ReadOperation
	{
		public ScanTicketManager ScanManager { get; }

		public DeleteAfterOneReadOperation(ScanTicketManager dataManager)
		: base()
		{
			this.ScanManager = dataManager;
		}

		/// <summary>
		/// The stream is closed before RemoveFile runs, and removal uses CancellationToken.None so
		/// no caller token can cancel it. With a null manager, disposal only closes the stream.
		/// </summary>
		public override async ValueTask DisposeAsync()
		{
			await base.DisposeAsync();
			if (ScanManager != null)
			{
				await ScanManager.RemoveFile(TicketId, FileId, CancellationToken.None);
			}
		}
	}
}
