/*
 * Queues file transfers to a privileged service and drives each one through staging, sending,
 * retry and cold storage. An enqueued file is moved into a staging path and recorded in the JSON
 * database. Its ticket id is then written to a channel that one background loop reads. That loop
 * looks up the ticket in the in-memory map and sends the staged file through the client, with up
 * to MAX_RETRY_COUNT attempts. Every status change both notifies subscribers and is persisted, so
 * InitAsync can restore unfinished tickets after a restart and RequeueColdStorageTickets can retry
 * or expire failed ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor.PrivilegedService.Clients;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
	public class PrivilegedWorkerManager : IDisposable, IAsyncDisposable
	{
		/// <summary>
		/// Number of send attempts per queue pass; after the third failed attempt the ticket goes
		/// to cold storage.
		/// </summary>
		public static readonly int MAX_RETRY_COUNT = 3;
		/// <summary>
		/// 168 hours is seven days; cold-storage tickets created longer ago than this are deleted
		/// instead of requeued.
		/// </summary>
		public static readonly int MAX_HOURS_AFTER_CREATION_RETRY = 168;
		/// <summary>
		/// Folder under the %data% root that holds both the intermediate stream copies and the
		/// staging tree used by tickets.
		/// </summary>
		public static readonly string DATA_FOLDER_NAME = "PrivilegedService";
		private static readonly SiouxSink Sioux = new("PWM", nameof(PrivilegedWorkerManager));

		/// <summary>
		/// The clock defaults to the system clock and is shared with the default notification
		/// manager, so ticket timestamps and status dates come from the same source.
		/// </summary>
		public PrivilegedWorkerManager(WatchdocContext context, PrivilegedWorkerNotificationManager? notifications = null, IClock? clock = null)
		{
			this.Watchdoc = context;
			this.Clock = clock ?? SystemClock.Instance;
			this.NotificationManager = notifications ?? new(this.Clock);
		}

		public WatchdocContext Watchdoc { get; set; }
		public JsonDbPrivilegedWorkerSerializer Database { get; set; }
		public IPrivilegedWorkerClient Client { get; set; }
		public IClock Clock { get; set; }
		public bool IsReady { get; set; }

		public PrivilegedWorkerNotificationManager NotificationManager { [return: NotNull] get; }

		public long BytesToProcess { get; set; }

		/// <summary>
		/// Only the Run loop reads and only the enqueue path writes, matching the single reader and
		/// writer flags; synchronous continuations are off so a writer never runs the loop's
		/// continuation inline.
		/// </summary>
		private Channel<Guid> Queue { [return: NotNull] get; } = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions { AllowSynchronousContinuations = false, SingleReader = true, SingleWriter = true });

		/// <summary>
		/// Tickets currently queued or being sent, keyed by id; the channel carries only ids, and
		/// Run resolves them here.
		/// </summary>
		private Dictionary<Guid, PrivilegedWorkerTicket> Tickets { get; } = new();

		private Task RunTask { get; set; }

		/// <summary>
		/// Cancels the loop and is the fallback token for enqueues and the token for subscriptions,
		/// so these outlive any caller token.
		/// </summary>
		private CancellationTokenSource LifeTime { [return: NotNull] get; } = new CancellationTokenSource();

		/// <summary>
		/// Must complete before any enqueue, because it creates the Database and Client that the
		/// other methods use without checks. IsReady becomes true only after the restore pass has
		/// finished.
		/// </summary>
		public async Task InitAsync(PrivilegedWorkerManagerOptions? managerOptions = null, PrivilegedWorkerClientOptions? clientOptions = null, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
			managerOptions ??= new PrivilegedWorkerManagerOptions();
			if (Sioux.IsInfo)
				Sioux.Info($"Initializing Worker Manager with db at {managerOptions.JsDBPath} and client type {managerOptions.ClientType}");
			this.Database = new JsonDbPrivilegedWorkerSerializer(managerOptions.JsDBPath);
			// For any other value Client keeps whatever it held before this call.
			switch (managerOptions.ClientType)
			{
				case PrivilegedWorkerManagerClientTypes.Http:
					this.Client = new PrivilegedWorkerHttpClient();
					break;
				case PrivilegedWorkerManagerClientTypes.Fake:
					this.Client = new PrivilegedWorkerFakeClient();
					break;
			}
			clientOptions ??= new PrivilegedWorkerClientOptions();
			// The SSL protocols always come from the context and replace any value the caller set
			// on clientOptions.
			clientOptions.SecureProtocols = this.Watchdoc.ServerSslProtocols;
			if (Sioux.IsVerbose)
				Sioux.Verbose($"Initializing worker client for {clientOptions.ServiceHost}:{clientOptions.ServicePort}");
			try
			{
				this.Client.Init(clientOptions);
			}
			catch (Exception ex)
			{
				Sioux.Error($"Failed to initialize worker client for {clientOptions.ServiceHost}:{clientOptions.ServicePort}", ex);
				throw;
			}

			try
			{
				if (Sioux.IsVerbose)
					Sioux.Verbose("Initializing database...");
				await this.Database.Init(ct);
			}
			catch (Exception ex)
			{
				Sioux.Error($"Failed to initialize database at {managerOptions.JsDBPath}", ex);
				throw;
			}
			// The loop starts before the restore, so restored tickets can begin sending while
			// later ones are still being staged. It lives as long as the manager, not as ct.
			this.RunTask = Task.Run(() => Run(LifeTime.Token), LifeTime.Token);
			if (Sioux.IsVerbose)
				Sioux.Verbose("Looking for previous tickets to restore...");
			List<PrivilegedWorkerTicket> allTickets = await this.Database.GetAllTickets(ct);
			if (allTickets.Count > 0)
			{
				if (Sioux.IsInfo)
					Sioux.Info($"Restoring {allTickets.Count:N0} previous ticket(s)...");
				foreach (PrivilegedWorkerTicket ticket in allTickets)
				{
					// A ticket that used up its retries in the last run gets a fresh set of
					// attempts; other tickets keep their counter, so a ticket stopped at Retries 2
					// gets only one more attempt.
					if (ticket.Status == PrivilegedWorkerTicketStatus.Error && ticket.Retries >= PrivilegedWorkerManager.MAX_RETRY_COUNT)
					{
						ticket.Retries = 0;
					}
					// Re-enters the staging logic: tickets whose status is already at or past
					// Moved in the enum order skip the file move and go straight to Queued.
					await EnqueueWorkInternalAsync(ticket, ct);
				}
			}
			else if (Sioux.IsDebug)
			{
				Sioux.Debug("No tickets to restore.");
			}

			if (Sioux.IsInfo)
				Sioux.Info("Worker Manager is ready.");
			// Ok is active !
			this.IsReady = true;
		}

		public void Dispose()
		{
			// Releases the lifetime source and the database without waiting for the background
			// loop.
			LifeTime.Dispose();
			Database?.Dispose();
		}

		public async ValueTask DisposeAsync()
		{
			Dispose();
			if (RunTask != null)
			{
				// Waits at most about one second for the loop, then returns whether or not the
				// loop has ended.
				if (!RunTask.IsCompleted)
					await Task.WhenAny(Task.Delay(1000), RunTask);
			}
		}

		/// <summary>
		/// Background consumer: drains ids from the channel and retries sending each ticket until
		/// it is Sent or MAX_RETRY_COUNT attempts are used. It then subtracts the ticket's bytes
		/// from BytesToProcess.
		/// </summary>
		private async Task Run(CancellationToken ct)
		{
			Sioux.Info("Worker Manager thread is starting...");

			var queueReader = Queue.Reader;

			try
			{
				while (!ct.IsCancellationRequested)
				{
					// WaitToReadAsync returns false only after the writer is completed, which ends
					// the loop; cancellation surfaces as an exception caught below.
					bool stop = !await queueReader.WaitToReadAsync(ct).ConfigureAwait(false);
					if (stop) break;
					// Processes every id already buffered before waiting again.
					while (queueReader.TryRead(out var workId))
					{
						var ticket = Tickets[workId];
						if (ticket != null)
						{
							// Example: a ticket restored with Retries 1 gets attempts 2 and 3
							// here; a fresh ticket gets attempts 1 to 3, the first reported as
							// Sending and the others as Retrying.
							while (ticket.Status != PrivilegedWorkerTicketStatus.Sent && ticket.Retries < MAX_RETRY_COUNT)
							{
								try
								{
									// Retries is incremented before the attempt, so an attempt
									// that fails with an exception still uses up one try.
									ticket.Retries++;
									ticket.LastTry = this.Clock.GetCurrentInstant();
									if (Sioux.IsInfo)
										Sioux.Info($"{ticket} Start sending file [{ticket.Retries}/{MAX_RETRY_COUNT}] to privileged service for storage at {ticket.Destination}");

									await ChangeTicketStatusAsync(ticket, ticket.Retries == 1 ? PrivilegedWorkerTicketStatus.Sending : PrivilegedWorkerTicketStatus.Retrying, ct);
									var srcFile = new FileInfo(Path.GetFullPath(ticket.StagingFilePath));

									// check that file is not missing before sending
									if (!srcFile.Exists)
									{
										throw new FileNotFoundException($"{ticket} Staging file '{srcFile.FullName}' Not found");
									}

									var sw = System.Diagnostics.Stopwatch.StartNew();
									PrivilegedWorkResult? implWorkResult;
									// The stream stays open for the whole send, so the staging
									// file is kept locked against writes and deletion until the
									// client returns.
									using (var keepFileLocked = srcFile.OpenRead())
									{
										implWorkResult = await Client.SendFileAsync(NotificationManager, keepFileLocked, ticket, ct);
									}

									sw.Stop();

									// A null result counts as a failure and is recorded with the
									// WORK_RESULT_MISSING message.
									if (implWorkResult != null && implWorkResult.IsSuccess)
									{
										if (Sioux.IsInfo)
											Sioux.Info($"{ticket} File successfully sent in {sw.Elapsed.TotalSeconds:N3} sec");
										// Sent is persisted before the local file and the record
										// are deleted, so a failed file deletion still leaves the
										// transfer marked as done.
										await ChangeTicketStatusAsync(ticket, PrivilegedWorkerTicketStatus.Sent, ct);

										var srcFilePath = srcFile.FullName;
										if (Sioux.IsDebug)
											Sioux.Debug($"{ticket} Deleting the local file '{srcFilePath}' of the ticket");

										if (File.Exists(srcFilePath))
										{
											try
											{
												File.Delete(srcFilePath);
											}
											catch (Exception ex)
											{
												Sioux.Error($"Failed to delete local file '{srcFilePath}': [{ex.GetType().Name}] {ex.Message}");
											}
											// Do not throw as the file is still sent and db should be updated in watchdoc
										}
										// Removing the record ends tracking in the database; break
										// leaves the retry loop at once.
										await Database.DeleteTicket(ticket, ct);
										break;
									}
									else
									{
										if (Sioux.IsWarning)
											Sioux.Warning($"Error sending file [id:{ticket.Id}] to {ticket.Destination} in {sw.Elapsed.TotalSeconds:N3} sec: {implWorkResult?.Message ?? "WORK_RESULT_MISSING"}");

										// The client's failure message is kept on the ticket and
										// included in the Error notification.
										ticket.Message = implWorkResult?.Message ?? "WORK_RESULT_MISSING";
										await ChangeTicketStatusAsync(ticket, PrivilegedWorkerTicketStatus.Error, ct);
										await Database.CreateOrUpdateTicket(ticket, ct);
									}
								}
								catch (Exception ex) when(!ex.IsFatalError())
								{
									// Non-fatal exceptions, including a missing staging file, are
									// stored as the message and count as a failed attempt;
									// exceptions that IsFatalError reports as fatal are not caught
									// here.
									ticket.Message = ex.ToString();
									await ChangeTicketStatusAsync(ticket, PrivilegedWorkerTicketStatus.Error, ct);
									if (Sioux.IsError)
										Sioux.Error($"{ticket} Error while sending file", ex);
								}
							}

							// Status is not Sent here only when all attempts failed; the ticket
							// leaves the in-memory map but stays in the database as ColdStorage
							// for RequeueColdStorageTickets.
							if (ticket.Status != PrivilegedWorkerTicketStatus.Sent)
							{
								try
								{
									if (Sioux.IsWarning)
										Sioux.Warning($"{ticket} is canceled because it has exceeded the maximum numbers of retries");
									await ChangeTicketStatusAsync(ticket, PrivilegedWorkerTicketStatus.ColdStorage, ct);
									Tickets.Remove(workId);
								}
								catch (Exception ex)
								{
									if (Sioux.IsError)
										Sioux.Error($"{ticket} Error while changing ticket status to Error", ex);
								}
							}
							// Subtracted after every processed ticket, sent or not, balancing the
							// addition made when it was queued.
							BytesToProcess -= ticket.TotalBytes;
						}
					}
				}
			}
			catch (Exception) when(ct.IsCancellationRequested)
			{
				// Any exception raised while cancellation is requested is treated as a normal
				// shutdown.
				Sioux.Info("Worker Manager thread has been aborted.");
			}
			catch (Exception ex)
			{
				// Other exceptions end the loop and fault RunTask.
				Sioux.Error("Failed to process PrivilegedWorkerManager Queue", ex);
				throw;
			}
		}

		/// <summary>
		/// Reloads all tickets from the database and retries those in cold storage, deleting those
		/// created more than MAX_HOURS_AFTER_CREATION_RETRY hours ago. Exceptions are logged and
		/// rethrown.
		/// </summary>
		public async Task RequeueColdStorageTickets()
		{
			try
			{
				List<PrivilegedWorkerTicket> all;
				// The load is limited to 60 seconds and also stops when the manager lifetime is
				// cancelled.
				using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
				using (var cts = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, LifeTime.Token))
				{
					all = await Database.GetAllTickets(cts.Token);
				}
				if (all.Count > 0)
				{
					var ct = LifeTime.Token;
					ct.ThrowIfCancellationRequested();

					if (Sioux.IsInfo)
						Sioux.Info($"Re-queing {all.Count:N0} ticket(s) from clod storage...");

					foreach (PrivilegedWorkerTicket ticket in all)
					{
						if (ticket.Status == PrivilegedWorkerTicketStatus.ColdStorage)
						{
							// Example: a ticket created 170 hours ago is past the 168-hour limit,
							// so its staging file and record are removed; a ticket created 100
							// hours ago is requeued.
							if (ticket.Created.Plus(Duration.FromHours(MAX_HOURS_AFTER_CREATION_RETRY)) < Clock.GetCurrentInstant())
							{
								if (Tickets.ContainsKey(ticket.Id))
									Tickets.Remove(ticket.Id);
								if (Sioux.IsDebug)
									Sioux.Debug($"{ticket} deleting the ticket because it was created at {ticket.Created} and kept failing");
								//Delete the local file
								var localDestFile = ticket.StagingFilePath;
								if (File.Exists(localDestFile))
									File.Delete(localDestFile);
								await Database.DeleteTicket(ticket, ct);
								continue;
							}
							// Resetting Retries gives the ticket a full set of attempts; the
							// enqueue below then moves its status to Queued.
							ticket.Retries = 0;
							if (Sioux.IsDebug)
								Sioux.Debug($"{ticket} Requeue the ticket for processing");
							await EnqueueWorkInternalAsync(ticket, ct);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Sioux.Error("Failed to Requeue PrivilegedWorkerTicket that are on error", ex);
				throw;
			}
		}

		/// <param name="destination">Path where the file should be copied on spool monitor server</param>
		[Obsolete]
		public Task<PrivilegedWorkItem> EnqueueWorkAsync(Renvolia.Authentication.Token user,
			Stream source,
			string? destination,
			Guid? id = null,
			bool overwriteIfExists = false,
			CancellationToken ct = default)
		{
			// The single legacy destination becomes the user-owned part, with no shared part.
			return EnqueueWorkAsync(user, source, null, destination, id, overwriteIfExists, ct);
		}

		/// <param name="destination">Path where the file should be copied on spool monitor server</param>
		[Obsolete]
		public Task<PrivilegedWorkItem> EnqueueWorkAsync(Renvolia.Authentication.Token user,
			string source,
			string destination,
			Guid? id = null,
			bool overwriteIfExists = false,
			CancellationToken ct = default)
		{
			// Same mapping as the stream overload above: no shared part, and the destination
			// becomes the user-owned part.
			return EnqueueWorkAsync(user, source, null, destination, id, overwriteIfExists, ct);
		}

		/// <summary>
		/// Copies the stream to an intermediate file named after the ticket id, then continues with
		/// the path overload, which moves that file into the staging tree.
		/// </summary>
		public Task<PrivilegedWorkItem> EnqueueWorkAsync(Renvolia.Authentication.Token user,
			Stream source,
			string? sharedDestination,
			string userOwnedDestination,
			Guid? id = null,
			bool overwriteIfExists = false,
			CancellationToken ct = default)
		{
			// A missing or empty id gets a new GUID, so the intermediate file and the ticket carry
			// the same id.
			if (id == null || id == Guid.Empty)
				id = Guid.NewGuid();
			var dataDir = PathEnv.MapPath(Path.Combine("%data%", DATA_FOLDER_NAME));
			var di = new DirectoryInfo(dataDir);
			if (!di.Exists)
				di.Create();
			var tempFilePath = Path.Combine(dataDir, $"{id}.bin");
			if (Sioux.IsDebug)
				Sioux.Debug($"Writing stream to {tempFilePath}");

			// File.Create overwrites any file with the same name; the copy is synchronous and the
			// source stream is left open for the caller.
			using (var destFile = File.Create(tempFilePath))
			{
				source.CopyTo(destFile);
			}

			return EnqueueWorkAsync(user, tempFilePath, sharedDestination, userOwnedDestination, id, overwriteIfExists, ct);
		}

		/// <summary>
		/// Builds a ticket for an existing file and hands it to the internal enqueue. The method is
		/// not async, so a missing source file throws to the caller directly instead of faulting
		/// the returned task.
		/// </summary>
		public Task<PrivilegedWorkItem> EnqueueWorkAsync(Renvolia.Authentication.Token user,
			string source,
			string? sharedDestination,
			string userOwnedDestination,
			Guid? id = null,
			bool overwriteIfExists = false,
			CancellationToken ct = default)
		{
			if (id == null || id == Guid.Empty)
				id = Guid.NewGuid();
			// When the caller passes no token, the manager lifetime is used instead.
			if (ct == default)
			{
				ct = LifeTime.Token;
			}

			var fileInfo = new FileInfo(source);
			if (!fileInfo.Exists)
			{
				throw new InvalidOperationException("There is no file located at " + source + ", no ticket can be created");
			}

			var ticket = new PrivilegedWorkerTicket
			{
				Id = id.Value,
				Source = source,
				SharedDestination = sharedDestination,
				UserOwnedDestination = userOwnedDestination,
				User = user.Account,
				Retries = 0,
				TotalBytes = fileInfo.Length,
				Created = this.Clock.GetCurrentInstant(),
				OverwriteIfExists = overwriteIfExists
			};

			// Announces Created before staging, so subscribers see the ticket from its first
			// state.
			this.NotificationManager.NotifyStatus(ticket.Id, PrivilegedWorkerTicketStatus.Created, ticket.TotalBytes, 0);
			return EnqueueWorkInternalAsync(ticket, ct);
		}

		/// <summary>
		/// Persists, stages and queues a ticket, and returns a work item in every case; failures
		/// become a QueueFailed status instead of being thrown. Used for new tickets and for
		/// tickets restored or requeued from the database.
		/// </summary>
		private async Task<PrivilegedWorkItem> EnqueueWorkInternalAsync(PrivilegedWorkerTicket ticket, CancellationToken ct)
		{
			if (Sioux.IsDebug)
				Sioux.Debug($"{ticket} Enqueuing the ticket");

			try
			{
				//WARNING: a ticket with status error, could be a completly failed ticket that was requeued for a new upload

				//Newly created add to DB
				if (ticket.Status == PrivilegedWorkerTicketStatus.Created)
					await Database.CreateOrUpdateTicket(ticket, ct);
				var tempFilePath = ticket.StagingFilePath;
				var tempFile = new FileInfo(tempFilePath);

				//Move source file to temp folder
				if (ticket.Status < PrivilegedWorkerTicketStatus.Moved)
				{
					//NOTE: Looks like a file with a different size already exists, it may be a corrupted file ? Delete it and recopy
					if (tempFile.Exists && tempFile.Length != ticket.TotalBytes)
					{
						Sioux.Warning($"{ticket} Deleting existing file because it looks like it's corrupted or missing bytes [{tempFile.Length}!={ticket.TotalBytes}@'{tempFilePath}']");
						tempFile.Delete();
					}
					if (!tempFile.Exists)
					{
						//NOTE: We assume that if destFile exists, then the copy already occured, if not, we retry to upload the file
						var srcFile = new FileInfo(ticket.Source);
						if (srcFile.Exists)
						{
							if (Sioux.IsDebug)
								Sioux.Debug($"{ticket} Copying file for local use ['{ticket.Source}' > '{tempFilePath}']");
							// MoveTo removes the file from its source path; for the stream
							// overload that source is the intermediate copy under the data folder.
							srcFile.MoveTo(tempFilePath);
						}
						else
							throw new InvalidOperationException($"{ticket} Missing source file '{ticket.Source}'");
					}

					await ChangeTicketStatusAsync(ticket, PrivilegedWorkerTicketStatus.Moved, ct);
					if (Sioux.IsDebug)
						Sioux.Debug($"{ticket} file has successfully been moved");
				}

				await ChangeTicketStatusAsync(ticket, PrivilegedWorkerTicketStatus.Queued, ct);

				// Dictionary.Add throws for an id that is already tracked; the catch below then
				// marks the ticket QueueFailed.
				this.Tickets.Add(ticket.Id, ticket);

				// The channel is unbounded, so this write completes without waiting for the loop.
				await this.Queue.Writer.WriteAsync(ticket.Id, ct).AsTask();
				BytesToProcess += ticket.TotalBytes;

				if (Sioux.IsDebug)
					Sioux.Debug($"{ticket} for user {ticket.User} has been Queued ['{tempFilePath}' > '{ticket.Destination}'] ({ticket.TotalBytes}/{BytesToProcess})");
			}
			catch (Exception ex)
			{
				Sioux.Error($"{ticket} Error while enqueuing the ticket : [{ex.GetType().Name}] {ex.Message}");
				//Create an Error ticket and add that to the db.
				ticket.Message = ex.ToString();
				// The QueueFailed status is persisted with the exception text through
				// ChangeTicketStatusAsync.
				await ChangeTicketStatusAsync(ticket, PrivilegedWorkerTicketStatus.QueueFailed, ct);
			}
			// LastStatus and Subscribe are bound to the manager lifetime, not to the caller token.
			return new PrivilegedWorkItem
			{
				LastStatus = NotificationManager.GetLastStatus(ticket.Id, LifeTime.Token),
				TicketId = ticket.Id,
				Subscribe = NotificationManager.GetSubscibeFunc(ticket.Id, LifeTime.Token)
			};
		}

		/// <summary>
		/// Single point for status changes: sets the field, publishes a notification with the
		/// current byte counts and message, and returns the database write, so each transition is
		/// both observable and persisted.
		/// </summary>
		public Task ChangeTicketStatusAsync(PrivilegedWorkerTicket ticket, PrivilegedWorkerTicketStatus status, CancellationToken ct)
		{
			ticket.Status = status;
			NotificationManager.NotifyStatus(ticket.Id, status, ticket.TotalBytes, ticket.SentBytes, ticket.Message);
			return Database.CreateOrUpdateTicket(ticket, ct);
		}
	}
}
