/*
 * Delivers the files or file links of one scan ticket to every destination selected on that
 * ticket, either by mail or into a folder. The public SendFile and SendUris fetch the ticket, log
 * its user in to get a token (deleting the ticket when that fails), then start one task per
 * destination and await them all. Mail goes through a SendScanEngine. Folder delivery expands
 * keywords in the target, subfolder and file name, cleans them, checks an optional size limit and
 * queues each file on the privileged worker. A WorkItemsSubscriber then tallies the worker
 * statuses and, once they are all in, FireEvent waits on the ticket's status and raises the job
 * event.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net.Mail;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.SpoolMonitor.Events;
	using Renvolia.Watchdoc.SpoolMonitor.PrivilegedService;
	using Renvolia.Watchdoc.SpoolMonitor.Reports;
	using Renvolia.WES.Scan;
	using NodaTime;
	using NodaTime.Extensions;
	using static Renvolia.Serialization.Json.JsonValueExtensions;

	/// <summary>
	/// Each instance is built for one queue and creates that queue's temp folder, but the sends use
	/// the queueId passed to each public call, both for the engine and for keyword expansion.
	/// </summary>
	public class ScanFileSender
	{
		/// <summary>
		/// Shared by every instance; each call is guarded by its level check, so the message string
		/// is only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "ScanFileSender");

		/// <summary>
		/// Listens to every queued work item of one folder send and counts their statuses, using
		/// Interlocked so that callbacks running at the same time don't lose counts.
		/// </summary>
		private sealed class WorkItemsSubscriber: IDisposable
		{
			/// <summary>
			/// Raised by every status that arrives once the finished count has reached the total,
			/// so it can fire more than once; the handler in SendFileToFolder runs only on its
			/// first call.
			/// </summary>
			public event EventHandler AllItemsProcessed;

			/// <summary>
			/// Counts every status notification and every exception, whatever item it came from,
			/// including statuses outside the three tallied kinds.
			/// </summary>
			private int m_workItemsFinishedCount = 0;
			public int WorkItemsFinishedCount => m_workItemsFinishedCount;

			private int m_workItemsSentCount;
			public int WorkItemsSentCount => m_workItemsSentCount;

			private int m_workItemsColdStorageCount;
			public int WorkItemsColdStorageCount => m_workItemsColdStorageCount;

			private int m_workItemsQueueFailedCount;
			public int WorkItemsQueueFailedCount => m_workItemsQueueFailedCount;

			/// <summary>
			/// Equals the number of work items; with zero items nothing is subscribed, so the event
			/// is never raised.
			/// </summary>
			public int TotalWorkItemsCountExpected { get; }

			private List<IDisposable> Subscriptions { get; set; }
			/// <summary>
			/// If any Subscribe throws, the subscriptions already made are disposed before
			/// rethrowing, and Subscriptions is set only once all of them have succeeded.
			/// </summary>
			public WorkItemsSubscriber(PrivilegedWorkItem[] workItems)
			{
				TotalWorkItemsCountExpected = workItems.Length;

				var subscriptions = new List<IDisposable>();
				try
				{
					foreach (var workItem in workItems)
					{
						subscriptions.Add(workItem.Subscribe(
							OnNext, OnException, OnCompleted, Filter)
						);
					}
				}
				catch (Exception)
				{
					foreach (var subscription in subscriptions)
					{
						subscription.Dispose();
					}

					throw;
				}

				Subscriptions = subscriptions;
			}

			/// <summary>
			/// Example with three items: Sent, Sent, then ColdStorage gives sent 2, cold storage 1
			/// and finished 3, and the third call raises the event.
			/// </summary>
			private Task OnNext(PrivilegedWorkerDetailedStatus status)
			{
				switch (status.Status)
				{
					case PrivilegedWorkerTicketStatus.ColdStorage:
						Interlocked.Increment(ref m_workItemsColdStorageCount);
						break;

					case PrivilegedWorkerTicketStatus.QueueFailed:
						Interlocked.Increment(ref m_workItemsQueueFailedCount);
						break;

					case PrivilegedWorkerTicketStatus.Sent:
						Interlocked.Increment(ref m_workItemsSentCount);
						break;
				}

				// Compares the value this call's own increment returned rather than re-reading the
				// field, which another thread may already have moved.
				var newCount = Interlocked.Increment(ref m_workItemsFinishedCount);
				if (newCount >= TotalWorkItemsCountExpected)
				{
					AllItemsProcessed?.Invoke(this, EventArgs.Empty);
				}

				return Task.CompletedTask;
			}

			/// <summary>
			/// An item that errors counts as a queue failure and as finished, so the total can
			/// still be reached and the failure event chosen.
			/// </summary>
			private void OnException(Exception e)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("An exception occured while sending scan. Exception message: " + e.Message);
				}

				Interlocked.Increment(ref m_workItemsQueueFailedCount);
				if (Interlocked.Increment(ref m_workItemsFinishedCount) >= TotalWorkItemsCountExpected)
				{
					AllItemsProcessed?.Invoke(this, EventArgs.Empty);
				}
			}

			/// <summary>
			/// Completion is ignored and does not count towards the total; only statuses and
			/// exceptions do.
			/// </summary>
			private void OnCompleted()
			{
			}

			/// <summary>
			/// Lets every status through to OnNext.
			/// </summary>
			private bool Filter(PrivilegedWorkerDetailedStatus status)
			{
				return true;
			}

			/// <summary>
			/// Clears the list before disposing it, so a later call finds null and does nothing.
			/// </summary>
			public void Dispose()
			{
				var subscriptions = Subscriptions;

				Subscriptions = null;
				if (subscriptions != null)
				{
					foreach (var subscription in subscriptions)
					{
						subscription.Dispose();
					}
				}
			}
		}

		public string QueueId { get; }

		public WatchdocContext Context { get; }

		public ScanTicketManager ScanTicketManager { get; }

		/// <summary>
		/// Read from the context on every access, not stored here.
		/// </summary>
		public PrivilegedWorkerManager PrivilegedWorkerManager => Context.PrivilegedWorkerManager;

		public string TempFolderPath { get; }

		public ScanFileSender(string queueId, WatchdocContext context, ScanTicketManager scanTicketManager)
		{
			this.QueueId = queueId;
			this.Context = context;
			this.ScanTicketManager = scanTicketManager;
			// The folder is one per queue under the mapped data path; CreateDirectory does nothing
			// if it already exists.
			this.TempFolderPath = PathEnv.MapPath($@"%data%\TempScans\{queueId}");

			Directory.CreateDirectory(TempFolderPath);
		}

		/// <summary>
		/// A ticket whose user cannot be logged in is logged, deleted and dropped, and the method
		/// returns without an error. The culture only sets up the token, and the callback is run
		/// once per destination after its mail or folder delivery.
		/// </summary>
		public async Task SendFile(string ticketId, string queueId, List<(string name, Stream stream)> streams, string culture, Func<Task> callback, CancellationToken ct)
		{
			var scanTicket = await ScanTicketManager.GetScanTicketAsync(ticketId, ct);

			if (!TryRetrieveUserToken(scanTicket, out Token token, culture))
			{
				if (Sioux.IsWarning) Sioux.Warning($"ScanTicket[{ticketId}] cannot retrieve user associated with scan ticket, dropping it");
				await ScanTicketManager.DeleteScanTicketAsync(ticketId, ct);
				return;
			}

			await SendFile(ticketId, queueId, streams, scanTicket, token, callback, ct);
		}

		/// <summary>
		/// Same login and drop rule as SendFile; here the culture also reaches the mail engine for
		/// the link notification.
		/// </summary>
		public async Task SendUris(string ticketId, string queueId, List<string> fileUris, string culture, CancellationToken ct)
		{
			var scanTicket = await ScanTicketManager.GetScanTicketAsync(ticketId, ct);

			if (!TryRetrieveUserToken(scanTicket, out Token token, culture))
			{
				if (Sioux.IsWarning) Sioux.Warning($"ScanTicket[{ticketId}] cannot retrieve user associated with scan ticket, dropping it");
				await ScanTicketManager.DeleteScanTicketAsync(ticketId, ct);
				return;
			}

			await SendUris(ticketId, queueId, fileUris, scanTicket, token, culture, ct);
		}

		private Task SendFile(string ticketId, string queueId, List<(string name, Stream stream)> files, ScanTicket scanTicket, Token userToken, Func<Task> callback, CancellationToken ct)
		{
			var selectedDestinations = scanTicket.Destinations;
			// Records each stream's position before any destination starts; -1 marks a stream that
			// can't seek.
			var startPositions = files.Select(f => f.stream.CanSeek ? f.stream.Position : -1L).ToArray();

			// ReSharper disable once MethodSupportsCancellation
			var taskSendFiles = new Task[selectedDestinations.Count];
			// Destinations are sent concurrently and all share the same file streams, which are
			// rewound before each destination. The returned task faults if any destination fails.
			for (int j = 0; j < selectedDestinations.Count; j++)
			{
				for (int k = 0; k < files.Count; k++)
				{
					// Only streams that could seek when captured are rewound; a stream marked -1
					// goes on from wherever it stands.
					if (startPositions[k] >= 0 && files[k].stream.CanSeek) files[k].stream.Position = startPositions[k];
				}
				taskSendFiles[j] = SendFile(ticketId, queueId, files, scanTicket, selectedDestinations[j], userToken, callback, ct);
			}
			// With no destinations the array is empty and Task.WhenAll returns a task that has
			// already completed.
			return Task.WhenAll(taskSendFiles);
		}

		/// <summary>
		/// Only URIs are passed, so no stream is shared and nothing needs rewinding between
		/// destinations.
		/// </summary>
		private Task SendUris(string ticketId, string queueId, List<string> fileUris, ScanTicket scanTicket, Token userToken, string culture, CancellationToken ct)
		{
			var selectedDestinations = scanTicket.Destinations;

			// ReSharper disable once MethodSupportsCancellation
			var taskSendFiles = new Task[selectedDestinations.Count];
			for (int j = 0; j < selectedDestinations.Count; j++)
			{
				taskSendFiles[j] = SendUris(ticketId, queueId, fileUris, scanTicket, selectedDestinations[j], userToken, culture, ct);
			}
			return Task.WhenAll(taskSendFiles);
		}

		private Task SendFile(string ticketId, string queueId, List<(string name, Stream stream)> files, ScanTicket scanTicket, SelectedScanProfileDestination destination, Token userToken, Func<Task> callback, CancellationToken ct)
		{
			// Folder destinations go to the privileged worker; every other destination type is
			// handled as mail.
			if (destination.SelectedDestinationType == DestinationType.Folder)
			{
				return SendFileToFolder(ticketId, queueId, files, scanTicket, destination, userToken, callback, ct);
			}

			return SendFileByMail(ticketId, queueId, files, scanTicket, destination, userToken, callback, ct);
		}

		/// <summary>
		/// Not async, so a folder destination throws at once inside the caller's loop: tasks
		/// already started for earlier destinations keep running and no task is built for the later
		/// ones.
		/// </summary>
		private Task SendUris(string ticketId, string queueId, List<string> fileUris, ScanTicket scanTicket, SelectedScanProfileDestination destination, Token userToken, string culture, CancellationToken ct)
		{
			if (destination.SelectedDestinationType == DestinationType.Folder)
			{
				throw new InvalidOperationException($"Cannot Scan to Folder in Scan To Url mode (Queue: '{queueId}', ticket: '{ticketId}')");
			}

			return SendUrisByMail(ticketId, queueId, fileUris, scanTicket, destination, userToken, culture, ct);
		}

		/// <summary>
		/// Passes the URIs with no attachments, the ticket's culture and a callback that does
		/// nothing, so the caller's callback is never run in this mode.
		/// </summary>
		private async Task SendUrisByMail(string ticketId, string queueId, List<string> fileUris, ScanTicket scanTicket, SelectedScanProfileDestination destination, Token userToken, string culture, CancellationToken ct)
		{
			var mail = destination.Mail;
			JsonValue fileNameFromDestination = mail?.FileName;

			var destinationId = destination.Id;
			if (Sioux.IsInfo) Sioux.Info("Scan[" + ticketId + "] will process sendByEmail for destination " + destinationId);
			// A new engine is created for each destination and disposed once the send ends or
			// fails.
			using (var scanMailEngine = new SendScanEngine(Context))
			{
				if (Sioux.IsInfo) Sioux.Info("Scan[" + ticketId + "] ScanEngine will process send [u=" + userToken.Account + ", d=" + destinationId + "]");
				try
				{
					void Callback(MailMessage message, Exception exception, object state)
					{
					}

					await scanMailEngine.SendScanNotification(queueId, userToken, destination, null, fileUris, Callback, culture, ct);
				}
				catch (Exception e)
				{
					// Rethrown after logging so the failure reaches Task.WhenAll and the public
					// caller.
					if (Sioux.IsWarning) Sioux.Warning("Scan[" + ticketId + "] Could not be sent, exception occured : " + e.Message);
					throw;
				}
			}
		}

		private async Task SendFileByMail(string ticketId, string queueId, List<(string name, Stream stream)> files, ScanTicket scanTicket, SelectedScanProfileDestination destination, Token userToken, Func<Task> callback, CancellationToken ct)
		{
			var mail = destination.Mail;
			JsonValue fileNameFromDestination = mail?.FileName;

			List<Attachment> attachments;

			// With several files each attachment keeps its own base name (keywords applied) plus
			// its extension, e.g. "scan.pdf" stays "scan.pdf"; with one file the destination's
			// mail file name template is used instead.
			if (files.Count > 1)
			{ // regle metier mail
				attachments = files.Select(t => new Attachment(contentStream: t.stream, name: GetCustomFileName(Path.GetFileNameWithoutExtension(t.name), t.name, queueId, userToken))).ToList();
			}
			else
			{
				attachments = files.Select(t => new Attachment(contentStream: t.stream, name: GetCustomFileName(fileNameFromDestination.As<string>(), t.name, queueId, userToken))).ToList();
			}

			var destinationId = destination.Id;

			if (Sioux.IsInfo) Sioux.Info("Scan[" + ticketId + "] will process sendByEmail for destination " + destinationId);

			// The id is checked against the configured destinations; a missing one, or one that is
			// not a mail destination, is logged and thrown, which fails only this destination's
			// task.
			var queueDestination = this.Context.ScanDestinations.GetScanDestination(destinationId, false);
			if (queueDestination == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Scan[{ticketId}] Trying to send scan files to destination (scan to mail) of id {destinationId} but this destination does not exists!");
				throw new InvalidOperationException($"Scan[{ticketId}] Trying to send scan files to destination (scan to mail) of id {destinationId} but this destination does not exists!");
			}

			if (!(queueDestination is MailScanDestination))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Scan[{ticketId}] Trying to send scan files to destination (scan to mail) of id {destinationId} but this destination has no Mail properties!");
				throw new InvalidOperationException("Cannot send email, invalid destination.");
			}

			await this.SendMail(ticketId, userToken, destinationId, queueId, destination, attachments, callback, ct);
		}

		/// <summary>
		/// The engine's callback is a synchronous Action, so the caller's async callback is handed
		/// to TaskHelpers.AwaitCompletion inside it rather than awaited; no culture is passed on
		/// this path.
		/// </summary>
		private async Task SendMail(string ticketId, Token userToken, string destinationId, string queueId, SelectedScanProfileDestination destination, List<Attachment> attachments, Func<Task> callback, CancellationToken ct, int? fileNb = null, int? nbFiles = null)
		{
			using (var scanMailEngine = new SendScanEngine(Context))
			{
				if (Sioux.IsInfo) Sioux.Info("Scan[" + ticketId + "] ScanEngine will process send [u=" + userToken.Account + ", d=" + destinationId + "]");

				Action<MailMessage, Exception, object> Callback = (mail, exc, state) =>
				{
					if (callback != null)
					{
						TaskHelpers.AwaitCompletion(callback());
					}
				};

				try
				{
					await scanMailEngine.SendScanNotification(queueId, userToken, destination, attachments, null, Callback, null, ct);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning) Sioux.Warning("Scan[" + ticketId + "] Could not be sent, exception occured : " + e.Message);
					throw;
				}
			}
		}

		/// <summary>
		/// A null or whitespace template returns the original name unchanged. Otherwise the
		/// keywords are applied and the original extension, dot included, is appended: template
		/// "$QUEUEID-scan" with "a.pdf" on queue "Q1" gives "Q1-scan.pdf", and a template "r.pdf"
		/// gives "r.pdf.pdf".
		/// </summary>
		public static string GetCustomFileName(string fileNameFromDestination, string originalFileName, string queueId, Token token)
		{
			if (string.IsNullOrWhiteSpace(fileNameFromDestination))
			{
				if (Sioux.IsWarning) Sioux.Warning($"No file name found in Scan destination. Fallback to the original file name '{originalFileName}'");
				return originalFileName;
			}

			string realFileName = ApplyKeywords(fileNameFromDestination, queueId, token);
			string extension = System.IO.Path.GetExtension(originalFileName);
			return realFileName + extension;
		}

		private async Task SendFileToFolder(string ticketId, string queueId, List<(string name, Stream stream)> files, ScanTicket scanTicket, SelectedScanProfileDestination destination, Token userToken, Func<Task> callback, CancellationToken ct)
		{
			var folder = destination.Folder;
			// A ticket destination with no folder settings fails this destination's task before
			// anything is queued.
			if (folder == null) throw new InvalidOperationException($"ScanTicket[{ticketId}] cannot process scan to folder, destination.Folder is empty");

			var destinationId = destination.Id;
			// Privileged size
			int maxDestRootFolderSize = 0;
			// The size limit comes from the configured destination; if it is missing, of another
			// kind or its value can't be read as an integer, it stays 0, which means no limit.
			var destinationSetting = this.Context.ScanDestinations.GetScanDestination(destinationId, false);
			if (destinationSetting == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Trying to send scan files to destination (scan to folder) of id {destinationId} but this destination does not exists!");
			}
			else if (!(destinationSetting is FolderScanDestination folderDestination))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Trying to send scan files to destination (scan to folder) of id {destinationId} but this destination has no folder properties!");
			}
			else try
			{
				maxDestRootFolderSize = folderDestination.Folder.FilesMaxSize.Value.ToInt32();
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not retrieve max size for destination {destinationId}. The file max size property could not be read as an integer. Message: {e.Message}");
			}

			// If the cumulated file(s) size is superior to the privileged volume size, don't continue
			if (maxDestRootFolderSize != 0)
			{
				// Sums Length over all streams, then divides by 1024 twice in integer maths, so
				// the fraction is dropped: 11,010,048 bytes is 10.5 MB, becomes 10 and passes a
				// limit of 10.
				long dirSize = 0;
				foreach (var file in files) dirSize += file.stream.Length;
				dirSize = dirSize / 1024 / 1024;
				if (maxDestRootFolderSize < dirSize)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Could not send scan file because the cumulated length of files is {dirSize} MB. And the max size configured is {maxDestRootFolderSize} MB.");
					// A scan that is too large raises the file-too-large job event and returns
					// normally, so this destination's task succeeds and the callback is not run.
					await this.FireEvent(
						Context,
						queueId,
						userToken,
						scanTicket,
						(em, extjob) => new JobScanErrorFileTooLarge(em, extjob)
					);
					return;
				}
			}

			var queue = new List<Task<PrivilegedWorkItem>>();

			foreach (var file in files)
			{
				// Keywords are expanded for each file without a fixed instant, so $DATE and
				// $LONGDATE read the clock each time and can differ between files.
				string root = ApplyKeywords(folder.Target.As<string>(), queueId, userToken);
				// Trailing separators are removed from the root, and leading ones from the
				// subfolder and file name, because Path.Combine drops every earlier part when a
				// later part is rooted.
				if (root.EndsWith("/", StringComparison.Ordinal) || root.EndsWith(@"\", StringComparison.Ordinal)) root = root.TrimEnd('/', '\\');
				root = MakePathValid(root);
				string subfolder = ApplyKeywords(folder.Subfolder.As<string>(), queueId, userToken);
				subfolder = subfolder.TrimStart('/', '\\');
				subfolder = MakePathValid(subfolder);
				string filename = GetCustomFileName(folder.FileName.As<string>(), file.name, queueId, userToken);
				filename = filename.TrimStart('/', '\\');
				filename = MakeFilenameValid(filename);;

				// The destination is looked up again for each file to read the create flags; when
				// it is missing or not a folder destination the root is not created and the
				// subfolder is.
				var destination1 = this.Context.ScanDestinations.GetScanDestination(destinationId, false);

				bool createRootFolder = false;
				bool createSubFolder = true;

				if (destination1 == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Could not find destination {destinationId}. ");
				}
				else if (!(destination1 is FolderScanDestination scanDestination1))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Could not acces to folder properties for destination {destinationId}");
				}
				else
				{
					// An unset CreateTargetIfNotExists counts as false and an unset
					// CreateSubfolderIfNotExists counts as true.
					createRootFolder = !scanDestination1.Folder.CreateTargetIfNotExists.Value.IsNull && scanDestination1.Folder.CreateTargetIfNotExists.Value.As<bool>();
					createSubFolder = scanDestination1.Folder.CreateSubfolderIfNotExists.Value.IsNull || scanDestination1.Folder.CreateSubfolderIfNotExists.Value.As<bool>();
				}


				string createIfNotExistsTarget = String.Empty;
				string createIfNotExistsTargetDufus = String.Empty;

				// The first path must already exist and the second may be created. Example with
				// root "R", subfolder "S" and file "F.pdf": when only the subfolder may be created
				// the pair is ("R", "S\F.pdf"); when the root may be created the first is empty;
				// when neither may be, the whole path goes first.
				if (createRootFolder)
				{
					createIfNotExistsTargetDufus = Path.Combine(root, subfolder, filename);
				}
				else if (createSubFolder)
				{
					createIfNotExistsTarget = root;
					createIfNotExistsTargetDufus = Path.Combine(subfolder, filename);
				}
				else
				{
					createIfNotExistsTarget = Path.Combine(root, subfolder, filename);
				}

				if (Sioux.IsDebug) Sioux.Debug($"Calling PrivilegedWorkerManager with path to NOT create if it doesn't exists: '{createIfNotExistsTarget}' and path to create if not exists: '{createIfNotExistsTargetDufus}'");
				// Files are queued one after another without waiting, and the tasks that return
				// their work items are awaited together below.
				var enqueuedItem = PrivilegedWorkerManager.EnqueueWorkAsync(userToken, file.stream, createIfNotExistsTarget, createIfNotExistsTargetDufus, null, false, ct);

				queue.Add(enqueuedItem);
			}

			var workItems = await Task.WhenAll(queue);

			// The method returns once the items are queued. The result event and the callback run
			// once, when the last status arrives, and the subscriber is disposed after them even
			// if they throw. With no files nothing is queued and no status arrives, so neither
			// runs.
			var subscriber = new WorkItemsSubscriber(workItems);
			// Interlocked.Exchange hands back the previous value, so only the first call of the
			// handler passes this check and later raises of the event return at once.
			int fired = 0;
			EventHandler onAllItemsProcessed = async (sender, e) =>
			{
				if (Interlocked.Exchange(ref fired, 1) != 0) return;
				try
				{
					await Subscriber_AllItemsProcessed(queueId, userToken, scanTicket, sender, e);
					if (callback != null) await callback();
				}
				finally
				{
					subscriber.Dispose();
				}
			};
			subscriber.AllItemsProcessed += onAllItemsProcessed;
			// Statuses can arrive while the subscriber constructor is still subscribing, before
			// this handler is attached; if all of them are already in, the handler is run here,
			// and the flag stops a second run should the event fire too.
			if (subscriber.TotalWorkItemsCountExpected > 0 && subscriber.WorkItemsFinishedCount >= subscriber.TotalWorkItemsCountExpected)
			{
				onAllItemsProcessed(subscriber, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Removes parent-directory steps before cleaning characters: "a/../b" becomes "a//b", and
		/// "name..." loses ".." to give "name." and then "name_". Runs of invalid path characters,
		/// or trailing dots with any invalid characters before them, are each replaced by one "_";
		/// separators are kept.
		/// </summary>
		private string MakePathValid(string path)
		{
			path = path.Replace("../", "/");
			path = path.Replace(@"..\", "\\");
			path = path.Replace("/..", "/");
			path = path.Replace(@"\..", "\\");
			path = path.Replace("..", "");
			var invalidCharsEscaped = Regex.Escape(new string(Path.GetInvalidPathChars()));
			var invalidRegString = $@"([{invalidCharsEscaped}]*\.+$)|([{invalidCharsEscaped}]+)";
			return Regex.Replace(path, invalidRegString, "_");
		}

		/// <summary>
		/// Uses the invalid file name characters, which include both separators, so "a/b.pdf"
		/// becomes "a_b.pdf" and the file stays in the target folder.
		/// </summary>
		private string MakeFilenameValid(string path)
		{
			var invalidCharsEscaped = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
			var invalidRegString = $@"([{invalidCharsEscaped}]*\.+$)|([{invalidCharsEscaped}]+)";
			return Regex.Replace(path, invalidRegString, "_");
		}

		/// <summary>
		/// Picks one event in fixed order: any cold storage wins, then any queue failure, then any
		/// sent item. Two sent and one failed gives the queue error event; with none of the three
		/// counted, no event is raised.
		/// </summary>
		private Task Subscriber_AllItemsProcessed(string queueId, Token userToken, ScanTicket scanTicket, object sender, EventArgs e)
		{
			var workItemsSubscriber = sender as WorkItemsSubscriber;
			if (workItemsSubscriber == null) throw new Exception("Unexpected null sender in Subscriber_AllItemsProcessed event.");

			if (workItemsSubscriber.WorkItemsColdStorageCount > 0)
			{
				if (Sioux.IsError) Sioux.Error($"Could not send scan to folder. Scan has been placed in cold storage.");
				return FireEvent(Context, queueId, userToken, scanTicket, (em, extjob) => new JobScanError(em, extjob));
			}

			if (workItemsSubscriber.WorkItemsQueueFailedCount > 0)
			{
				if (Sioux.IsError) Sioux.Error($"Could not send scan to folder. An error occured on the queue.");
				return FireEvent(Context, queueId, userToken, scanTicket, (em, extjob) => new JobScanQueueError(em, extjob));
			}

			if (workItemsSubscriber.WorkItemsSentCount > 0)
			{
				if (Sioux.IsInfo) Sioux.Info($"Scan to folder sent successfully");
				return FireEvent(Context, queueId, userToken, scanTicket, (em, extjob) => new JobScannedEvent(em, extjob));
			}

			return Task.CompletedTask;
		}

		private static string RemoveDomain(string userAccount)
		{
			if (!String.IsNullOrEmpty(userAccount))
			{
				if (userAccount.Contains(@"\"))
				{
					string[] account = userAccount.Split('\\');
					userAccount = account[account.Length - 1];
				}

				if (userAccount.Contains("/"))
				{
					string[] account = userAccount.Split('/');
					userAccount = account[account.Length - 1];
				}
			}

			return userAccount;
		}

		private bool TryRetrieveUserToken(ScanTicket scanTicket, out Token token, string culture = null)
		{
			Contract.NotNull(scanTicket, nameof(scanTicket));

			// The token is built with the culture before the login; when the login fails the out
			// value is set to null.
			token = Token.Create(culture);

			if (!Context.Authentication.Login(
					token,
					name: scanTicket.UserLogin,
					domain: scanTicket.UserDomain,
					options: LoginOptions.None))
			{
				token = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Every match ignores case. $USER_NAME and $USERNAME are replaced before $USER, which
		/// would otherwise match their first part and leave "_NAME" behind. The user keywords take
		/// the full name and $ACCOUNT the account, both without their domain, and $ACCOUNT falls
		/// back to the full name when the account is null.
		/// </summary>
		public static string ApplyKeywords(string input, string queueId, Token token, Instant? instant = null)
		{
			string fullName = token.FullName;
			string account = token.Account;
			string homeFolder = token.HomeFolder;

			string fullnameWithoutDomain = RemoveDomain(fullName);
			string accountWithoutDomain = RemoveDomain(account);
			if (!String.Equals(fullnameWithoutDomain, fullName))
			{
				if (Sioux.IsAudit) Sioux.Audit($"Applying keyword '$USER_NAME', '$USERNAME' or '$USER': Received: '{fullName}'. Changed it to: '{fullnameWithoutDomain}'");
				fullName = fullnameWithoutDomain;
			}

			if (!String.Equals(accountWithoutDomain, account))
			{
				if (Sioux.IsAudit) Sioux.Audit($"Applying keyword '$ACCOUNT': Received: '{account}'. Changed it to: '{accountWithoutDomain}'");
				account = accountWithoutDomain;
			}

			string output = Regex.Replace(input, "\\$USER_NAME", fullName, RegexOptions.IgnoreCase);
			output = Regex.Replace(output, "\\$USERNAME", fullName, RegexOptions.IgnoreCase);
			output = Regex.Replace(output, "\\$USER", fullName, RegexOptions.IgnoreCase);
			output = Regex.Replace(output, "\\$ACCOUNT", account ?? fullName, RegexOptions.IgnoreCase);

			output = Regex.Replace(output, "\\$QUEUEID", queueId, RegexOptions.IgnoreCase);

			//order matters because of casing comparison that may duplicate the replacement if we have "$HOME_FOLDER" and "$HOME"
			if (System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(output, "$HOME_FOLDER", System.Globalization.CompareOptions.IgnoreCase) >= 0)
			{
				// With no home folder the keyword is logged and left in the output as written.
				if (String.IsNullOrEmpty(homeFolder))
				{
					if (Sioux.IsError) Sioux.Error("Impossible to replace variable '$HOME_FOLDER' because HomeFolder is not defined in Active Directory for user account " + account);
				}
				else
				{
					output = Regex.Replace(output, @"\$HOME_FOLDER", !String.IsNullOrEmpty(homeFolder) ? homeFolder : "", RegexOptions.IgnoreCase);
				}
			}

			if (System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(output, "$HOMEFOLDER", System.Globalization.CompareOptions.IgnoreCase) >= 0)
			{
				if (String.IsNullOrEmpty(homeFolder))
				{
					if (Sioux.IsError) Sioux.Error("Impossible to replace variable '$HOMEFOLDER' because HomeFolder is not defined in Active Directory for user account " + account);
				}
				else
				{
					output = Regex.Replace(output, @"\$HOMEFOLDER", !String.IsNullOrEmpty(homeFolder) ? homeFolder : "", RegexOptions.IgnoreCase);
				}
			}

			if (System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(output, "$HOMEDIRECTORY", System.Globalization.CompareOptions.IgnoreCase) >= 0)
			{
				if (String.IsNullOrEmpty(homeFolder))
				{
					if (Sioux.IsError) Sioux.Error("Impossible to replace variable '$HOMEDIRECTORY' because HomeFolder is not defined in Active Directory for user account " + account);
				}
				else
				{
					output = Regex.Replace(output, @"\$HOMEDIRECTORY", !String.IsNullOrEmpty(homeFolder) ? homeFolder : "", RegexOptions.IgnoreCase);
				}
			}

			if (System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(output, "$HOME", System.Globalization.CompareOptions.IgnoreCase) >= 0)
			{
				if (String.IsNullOrEmpty(homeFolder))
				{
					if (Sioux.IsError)  Sioux.Error("Impossible to replace variable '$HOME' because HomeFolder is not defined in Active Directory for user account " + account);
				}
				else
				{
					output = Regex.Replace(output, @"\$HOME", !String.IsNullOrEmpty(homeFolder) ? homeFolder : "", RegexOptions.IgnoreCase);
				}
			}

			// A caller can pass a fixed instant; otherwise the current time is used, shown in the
			// system's default zone, so $LONGDATE gives 14 digits as yyyyMMddHHmmss.
			Instant now = instant ?? SystemClock.Instance.GetCurrentInstant();
			var zonedDateTime = now.InZone(DateTimeZoneProviders.Bcl.GetSystemDefault());
			string date = zonedDateTime.LocalDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
			string longDate = zonedDateTime.LocalDateTime.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

			output = Regex.Replace(output, "\\$LONGDATE", longDate, RegexOptions.IgnoreCase);
			output = Regex.Replace(output, "\\$DATE", date, RegexOptions.IgnoreCase);

			return output;
		}

		/// <summary>
		/// Polls the ticket once a second, up to 10 times, until its status reads ControlFile2,
		/// then goes on with the last snapshot whatever its status: at most 11 fetches and about
		/// ten seconds. None of these waits can be cancelled.
		/// </summary>
		private async Task FireEvent<TEvent>(WatchdocContext context, string queueId, Token token, ScanTicket scanTicket, Func<EventManager, ExternalJob, TEvent> factory) where TEvent : JobEvent
		{
			var hTempScanTicket = await ScanTicketManager.GetScanTicketAsync(scanTicket.Id, CancellationToken.None);

			int iteration = 0;

			while (iteration < 10 && hTempScanTicket.Get<string>(nameof(ScanTicket.Status)) != nameof(ScanDetailedStatus.ControlFile2))
			{
				iteration++;
				await Task.Delay(1000);
				hTempScanTicket = await ScanTicketManager.GetScanTicketAsync(scanTicket.Id, CancellationToken.None);
			}

			// The job handed to the event factory is built from the ticket's latest state, the
			// queue and the user's token, and the event is executed right away.
			var halLogEntry = hTempScanTicket.ToHALLogEntry();

			var queue = context.GetQueue(queueId, true);
			var wesScan = new ExternalJob(queue, halLogEntry, token);

			var watchdocEvent = factory(context.Notifications, wesScan);
			watchdocEvent.Execute();
		}
	}
}
