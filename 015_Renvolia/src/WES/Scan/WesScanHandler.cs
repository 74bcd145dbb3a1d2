/*
 * Receives scanned pages from multifunction devices, stores them on a scan ticket, optionally
 * routes each file through a post-processor, and delivers the finished set to the ticket's
 * destinations. A device-specific subclass is chosen by GetScanHandler from the instance type.
 * Content arrives through StoreNextChunkAsync/EndFile or NewFileComplete, and the ticket is closed
 * by MarkTicketAsComplete; post-processed files come back through PostProcessingFinished. Each of
 * these paths ends in TriggerSendIfNeeded, which calls ProcessSend only once all scans have
 * started and every file status is Stored. The handler also caches supported scan values for 24
 * hours, along with dynamic constraints and the scan-to-URL proxy settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Hosting;
using NodaTime;

using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Kyocera.HyPAS;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.WES.Scan.KonicaMinolta;
using Renvolia.WES.Scan.ScanPostProcessing;
using Renvolia.WES.Sharp.OSA;
using Renvolia.WES.Scan.HP;
using Renvolia.WES.Scan.Xerox;

namespace Renvolia.WES.Scan
{
    public abstract class WesScanHandler : IDisposable
    {
        /// <summary>
        /// Logging sink for every message in this class; each call is guarded by its level check,
        /// so message strings are built only when that level is enabled.
        /// </summary>
        private static readonly SiouxSink   Sioux = new SiouxSink("SCAN", "WesScanHandler");


        /// <summary>
        /// Upper bound on the wait between ProcessSend retries while ticket content is incomplete;
        /// the doubling delay is clamped to this value.
        /// </summary>
        public static readonly int          SEND_MAX_RETRY_DELAY_MS=10000;
        /// <summary>
        /// ProcessSend drops the ticket once retryCount exceeds this value. Counting from 0, the
        /// drop happens on the call where retryCount is 101.
        /// </summary>
        public static readonly int          SEND_MAX_RETRIES=100;


        /// <summary>
        /// Lifetime of m_supportedValuesCache, measured from the instant SetSupportedValuesCache
        /// stored it.
        /// </summary>
        public static readonly Duration     SUPPORTEDVALS_CACHE_DURATION = Duration.FromHours(24);
        /// <summary>
        /// Supported values paired with the instant they were cached; null means nothing has been
        /// cached or the cache was cleared.
        /// </summary>
        protected ValueTuple<Dictionary<string, ScanSettingValues>, Instant>? m_supportedValuesCache;
        
        /// <summary>
        /// Dynamic constraints set by SetDynamicConstraintsCache; unlike the supported values, they
        /// have no expiry.
        /// </summary>
        IEnumerable<Constraint> m_dynamicConstraintsCache;

        /// <summary>
        /// Base address for scan-to-URL links, resolved on first use in ProcessSend and then kept
        /// for the life of this handler.
        /// </summary>
        private string m_proxyAddressCache;
        /// <summary>
        /// Path part of scan-to-URL links, resolved on first use and always stored with a leading
        /// slash.
        /// </summary>
        private string m_proxyRootPathCache;

        #region Properties...

        public WatchdocContext Context
        {
            get;
        }

        public IClock Clock
        {
            get;
        }

        public ScanProfileManager ScanProfiles
        {
            get;
        }

        public ScanTicketManager ScanTicketManager { get; }
        
        public ScanFileSender ScanFileSender
        {
            get;
        }

        public WesInstance WesInstance
        {
            get;
        }

        public JobQueue Queue
        {
            get;
        }


        public JsonObject DefaultScanValues
        {
            get
            {
                return WesInstance.DefaultScanValues;
            }
            
        }

        /// <summary>
        /// Read through the context on every access rather than stored on the handler.
        /// </summary>
        public ScanDestinationsManager ScanDestinationsManager { get { return Context.ScanDestinations; } }

        #endregion

        #region Constructors...

        /// <summary>
        /// Factory choosing the device-specific subclass from instance.Type. The three Lexmark
        /// types share one handler. Any type without a case, wherever the default label sits in the
        /// switch, throws NotImplementedException.
        /// </summary>
        public static WesScanHandler GetScanHandler(WatchdocContext ctx, JobQueue queue, WesInstance instance, IClock clock = null)
        {
            Contract.NotNull(ctx, nameof(ctx));
            Contract.NotNull(queue, nameof(queue));
            Contract.NotNull(instance, nameof(instance));

            switch (instance.Type)
            {
                case InstanceType.WesKMOpenAPI:
                    return new KmOpenApiScanHandler(ctx, queue, instance, clock);

                case InstanceType.WesLexmarkESF:
                    return new LexmarkScanHandler(ctx, queue, instance, clock);

                case InstanceType.Lexmark_Type1_V2:
                    return new LexmarkScanHandler(ctx, queue, instance, clock);

                default:
                    throw new NotImplementedException($"WesScan is not implemented on {instance.Type}");

                case InstanceType.WesSharpOSA:
                    return new SharpScanHandler(ctx, queue, instance, clock);

                case InstanceType.Lexmark_LoEipV2:
                    return new LexmarkScanHandler(ctx, queue, instance, clock);

                case InstanceType.WesXeroxEIP:
                    return new XeroxEipScanHandler(ctx, queue, instance, clock);

                case InstanceType.WesKyoceraHyPAS:
                    return new KyoceraScanHandler(ctx, queue, instance, clock);

                case InstanceType.WesHPOXPD:
                    return new HpOxpdScanHandler(ctx, queue, instance, clock);
            }
        }


        /// <summary>
        /// Clock defaults to the system clock when none is passed. ScanProfiles is created only
        /// when both JSON DB queues and user settings exist on the context; otherwise it stays
        /// null. ScanFileSender is bound to this queue's id and to the context's ticket manager.
        /// </summary>
        protected WesScanHandler(WatchdocContext ctx, JobQueue queue, WesInstance instance, IClock clock = null)
        {
            Contract.NotNull(ctx, nameof(ctx));
            Contract.NotNull(queue, nameof(queue));
            Contract.NotNull(instance, nameof(instance));

            Context = ctx;
            Queue = queue;
            WesInstance = instance;
            Clock = clock ?? SystemClock.Instance;

            if (Context.JsonDbQueues != null && Context.UserSettings != null)
            {
                ScanProfiles = new ScanProfileManager(Context.UserSettings, WesInstance);
            }
            ScanTicketManager = Context.ScanTicketManager;
            ScanFileSender = new ScanFileSender(Queue.Id, ctx, ScanTicketManager);
        }
        #endregion
        
        #region Profils de Scan

        #region Supported values cache management
        /// <summary>
        /// Get the cached supported values if available
        /// </summary>
        /// <param name="ignoreValidity">ignore possible Cache expiration</param>
        public virtual Dictionary<string, ScanSettingValues> GetCachedSupportedValues(bool ignoreValidity = false)
        {
            // Returns null when nothing is cached or the entry has reached its age limit. Example:
            // with values cached at 10:00, a read at 09:59 the next day returns them, while a read
            // at exactly 10:00 fails the strict "<" test and returns null unless ignoreValidity is
            // true.
            var now = Clock.GetCurrentInstant();

            if ( m_supportedValuesCache.HasValue )
            {
                if (ignoreValidity || (now - m_supportedValuesCache.Value.Item2 < SUPPORTEDVALS_CACHE_DURATION) )
                {
                    return m_supportedValuesCache.Value.Item1;
                }
            }
            return null;
        }

        /// <summary>
        /// May return null if SetDynamicConstraintsCache was never called.
        /// </summary>
        public IEnumerable<Constraint> GetCachedDynamicConstraints()
        {
            return m_dynamicConstraintsCache;
        }

        public virtual void ClearSupporedValuesCache()
        {
            this.m_supportedValuesCache = null;
        }

        /// <summary>
        /// Stamps the values with the current clock instant; this is what GetCachedSupportedValues
        /// compares against.
        /// </summary>
        public virtual void SetSupportedValuesCache(Dictionary<string, ScanSettingValues> values)
        {
            m_supportedValuesCache = (values, Clock.GetCurrentInstant());
        }

        public void SetDynamicConstraintsCache(IEnumerable<Constraint> constraints)
        {
            m_dynamicConstraintsCache = constraints;
        }

        public void AddDynamicConstraintsCache(IEnumerable<Constraint> constraints)
        {

            throw new NotImplementedException("Cette méthode devra être implémenté si plusieurs bouts de codes différents peuvent être responsable d'ajouter des contraintes dynamiquement.");
        }

        #endregion

        #region User settings management...
        /// <summary>
        /// Persists the known display settings from a JSON object, one key at a time. Throws when
        /// user settings are disabled on the context. Known keys are written only when the instance
        /// allows storing display settings. Unknown keys are logged and skipped, so one bad key
        /// does not stop the others.
        /// </summary>
        public async Task StoreUserSettings(Token token, JsonObject settings, CancellationToken ct)
        {
            Contract.NotNull(token, nameof(token));
            Contract.NotNull(settings, nameof(settings));

            if (this.Context.UserSettings == null)
            {
                throw new InvalidOperationException("User settings are disabled, cannot save settings...");
            }

            foreach (var setting in settings)
            {
                switch (setting.Key)
                {
                    // Matched as a literal string, not through nameof, unlike the SortOrder case
                    // below.
                    case "ProfilePanelOpenned":
                        if (this.WesInstance.StoreUserScanDisplaySettings)
                        {
                            await this.Context.UserSettings.AddOrUpdateScanAddOrUpdateProfilePanelOpened(token, setting.Value.As<bool>(), ct);
                        }
                        break;

                    case nameof(WesScanUserSettings.SortOrder):
                        if (this.WesInstance.StoreUserScanDisplaySettings)
                        {
                            await this.Context.UserSettings.AddOrUpdateScanProfilesSortOrder(token, setting.Value.As<ProfileSortOrder>(), ct);
                        }
                        break;

                    default:
                        if (Sioux.IsWarning) Sioux.Warning("Unknown user setting " + setting.Key + ", will not store it...");
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// Sends the ticket's files once all of them are present. Incomplete content is retried
        /// with a doubling delay: 50, 100, 200 … 6400, then 12800 clamped to 10000 ms. After the
        /// wait, the next attempt runs on a background task and this call returns without awaiting
        /// it. Delivery then happens in the background, either as download URLs when the total size
        /// exceeds the mail limit, or as file contents.
        /// </summary>
        public async Task ProcessSend(string ticketId, string culture, CancellationToken ct, int delayMs = 50, int retryCount = 0) {
            if (Sioux.IsInfo) Sioux.Info("Scan[" + ticketId + "] will processSend...");

            var ticket = await this.ScanTicketManager.GetScanTicketAsync(ticketId, ct);

            int nbFiles = ticket.NbFiles;
            // A count of zero is read as missing data, and one file is expected instead.
            if (nbFiles == 0) {

                if (Sioux.IsWarning) Sioux.Warning("ScanTicket[" + ticketId + "], invalid data, could not retreive nbFiles, assuming single file...");
                nbFiles = 1;
            }

            if ((ticket.ScanFiles == null) || (ticket.ScanFiles.Count < nbFiles)) {

                // Past the retry limit, the ticket is deleted and nothing is sent.
                if (retryCount > SEND_MAX_RETRIES) {

                    if (Sioux.IsWarning) Sioux.Warning($"Scan[{ticketId}] content still not complete after {retryCount} retries, dropping scan");
                    await this.ScanTicketManager.DeleteScanTicketAsync(ticketId, ct);
                    return;
                }

                if (Sioux.IsInfo) Sioux.Info("Scan[" + ticketId + "] content does not seem complete, will try again later");

                delayMs = Math.Min(SEND_MAX_RETRY_DELAY_MS, delayMs);

                await Task.Delay(delayMs, ct);

                var task =
                    Task.Run(() => this.ProcessSend(ticketId, culture, ct, delayMs * 2, retryCount + 1), ct);
                return ;
            }

            var total = 0;
            IScanDestination dest = null;
            // A size limit applies only when there is exactly one destination and it is a mail
            // destination. Otherwise total stays 0 and the files are always sent as content.
            if (ticket.Destinations.Count == 1)
            {
                dest = Context.ScanDestinations.GetScanDestination(ticket.Destinations[0].Id, false);
                if (dest is MailScanDestination mailDest)
                {
                    total = mailDest.Mail.FilesMaxSize.Value.ToInt32();
                }
            }

            var shouldUrls = false;
            if (total != 0)
            {
                var current = 0d;
                foreach (ScanFile f in ticket.ScanFiles)
                {
                    current += f.FileSize;
                }

                // Sizes are summed in bytes and converted to MiB before the comparison. Example:
                // files of 3,000,000 and 4,000,000 bytes give about 6.68, which exceeds a limit of
                // 5, so links are sent instead of attachments.
                current /= (1024 * 1024);

                if (current > total)
                {
                    shouldUrls = true;
                }
            }

            if (shouldUrls)
            {
                var fileUris = new List<string>();
                foreach (ScanFile f in ticket.ScanFiles)
                {
                    if (this.m_proxyAddressCache == null)
                    {
                        // An empty config value falls back to https on the server DNS name, using
                        // the public port of the first secure endpoint, or 5753 if there is none.
                        this.m_proxyAddressCache = Context.ConfigRoot.GetString("scan-to-url/proxy-address");

                        if (String.IsNullOrWhiteSpace(this.m_proxyAddressCache))
                        {
                            this.m_proxyAddressCache = $"https://{Context.ServerDns}:{this.Context.HttpServer.EndPoints.FirstOrDefault(x => x.Secure)?.PublicPort ?? 5753}";
                        }
                    }

                    if (this.m_proxyRootPathCache == null)
                    {
                        this.m_proxyRootPathCache = Context.ConfigRoot.GetString("scan-to-url/proxy-root-path");

                        if (String.IsNullOrWhiteSpace(this.m_proxyRootPathCache))
                        {
                            // Default path when none is configured; a leading slash is then added
                            // if missing so it combines as an absolute path.
                            this.m_proxyRootPathCache = "/api/1.0/files/get";
                        }

                        if (!this.m_proxyRootPathCache.StartsWith("/", StringComparison.Ordinal))
                        {
                            this.m_proxyRootPathCache = "/" + this.m_proxyRootPathCache;
                        }
                    }

                    var fileId = f.FileId;
                    var reason = String.Empty;

                    try
                    {
                        Uri serverUri;
                        Uri relativeUri;

                        // Both URIs are attempted before failing, so the error message can report
                        // a bad address and a bad path together.
                        try
                        {
                            serverUri = new Uri(this.m_proxyAddressCache);
                        }
                        catch (Exception ex)
                        {
                            serverUri = null;
                            reason += $@"Failed to construct SERVER uri from '{m_proxyAddressCache}'. Error was: '{ex.Message}'";
                        }

                        try
                        {
                            // Example: with the default path, ticket T and file 2, this is
                            // "/api/1.0/files/get?ticketId=T&fileId=2", resolved against the
                            // server URI below.
                            relativeUri = new Uri(m_proxyRootPathCache + "?ticketId=" + ticketId + "&fileId=" + fileId, UriKind.Relative);
                        }
                        catch (Exception ex)
                        {
                            relativeUri = null;
                            reason += $@"Failed to construct RELATIVE uri from '{m_proxyRootPathCache}'. Error was: '{ex.Message}'";
                        }

                        if (reason != String.Empty)
                        {
                            throw new UriFormatException(reason);
                        }

                        var uri = new Uri(serverUri, relativeUri);
                        fileUris.Add(uri.AbsoluteUri);
                    }
                    catch (Exception ex)
                    {
                        // A file whose link cannot be built is logged and left out, and the
                        // remaining files still get links.
                        if (Sioux.IsError) Sioux.Error("Impossible to construct Scan To URL Proxy URI: address = '" + m_proxyAddressCache + "', RelativePath='" + m_proxyRootPathCache + "', fileId='" + fileId + "', Error was: '" + ex.Message + "'");
                    }
                }

                // Started without being awaited; ProcessSend returns before the links are sent.
                Task task =
                    Task.Run(() => this.ScanFileSender.SendUris(ticketId, Queue.Id, fileUris, culture, ct), ct);

            }
            else
            {
                // Every file is read concurrently. The open read operations are handed to the
                // sender together with a callback that disposes them after sending.
                var operations = await Task.WhenAll(ticket.ScanFiles.Select(f =>
                    this.ScanTicketManager.ReadFileOnceAsync(ticket.Id, f.FileId, ct)));

                Task task =
                    Task.Run(() => this.ScanFileSender.SendFile(ticketId, Queue.Id, operations.Select(o => (o.FileName, o.Content)).ToList(), culture, () => Task.WhenAll(operations.Select(op => op.DisposeAsync().AsTask())), ct), ct);
            }
        }

        /// <summary>
        /// Mark a file as complete, then post-process it or trigger the send if needed
        /// </summary>
        public async Task EndFile(string ticketId, int fileNb, CancellationToken ct)
        {
            // The file must be marked complete before the ticket is re-read, so that the ticket's
            // file list includes it. fileNb indexes that list to find the file id.
            await this.ScanTicketManager.MarkFileAsComplete(ticketId, fileNb, ct);

            var ticket = await this.ScanTicketManager.GetScanTicketAsync(ticketId, ct);

            var fileId = ticket.ScanFiles[fileNb].FileId;

            ScanPostProcessor postProcessor = null;
            if (!String.IsNullOrEmpty(ticket.PostProcessingId))
            {
                postProcessor = Context.ScanPostProcessorManager.GetPostProcessor(ticket.PostProcessingId);
                if (postProcessor == null && Sioux.IsWarning) Sioux.Warning("ScanTicket[" + ticketId + "] refers to unknown ScanPostProcessor[" + ticket.PostProcessingId + "], ignoring post processing");
            }

            if (postProcessor != null)
            {
                // The stored file is read once and streamed to the post-processor. It is disposed
                // in the finally block whether or not post-processing starts.
                var content = await this.ScanTicketManager.ReadFileOnceAsync(ticketId, fileId, ct);
                try
                {
                    await ProcessPostProcessing(postProcessor, ticketId, content.Content, fileId, content.FileName, ct);
                    await this.ScanTicketManager.UpdateScanTicketAsync(ticketId, t =>
                    {
                        // Status stays PostProcessing until PostProcessingFinished sets it to
                        // Stored, which keeps TriggerSendIfNeeded from sending early.
                        t.AddOrUpdateScanJobStatus(fileId, ScanJobStatus.PostProcessing);
                    }, ct);
                }
                finally
                {
                    if (content != null)
                        await content.DisposeAsync();
                }
            }
            else
            {
                await this.ScanTicketManager.UpdateScanTicketAsync(ticketId, t =>
                {
                    t.AddOrUpdateScanJobStatus(fileId, ScanJobStatus.Stored);
                }, ct);
                // The caller's token is not passed here, so cancelling the caller does not cancel
                // the send check.
                await TriggerSendIfNeeded(ticketId, CancellationToken.None);
            }
        }

        /// <summary>
        /// Stores one chunk of page pageNb. If the ticket holds no file at that index yet, a new
        /// file is stored and left incomplete; otherwise the chunk is appended to the existing
        /// file. Example: the first chunk of page 0 on an empty ticket creates a file, and a later
        /// chunk of page 0 appends to it. EndFile completes the file.
        /// </summary>
        public async Task StoreNextChunkAsync(string ticketId, string defaultFileName, string extension, string contentType, int pageNb, Stream content, CancellationToken ct) {
            var ticket = await this.ScanTicketManager.GetScanTicketAsync(ticketId, ct);

            if (ticket == null)
                throw new InvalidOperationException("ScanTicket not found...");

            var scanFiles = ticket.ScanFiles;
            if (scanFiles == null || scanFiles.Count < pageNb + 1) {

                var fileName = MakeFileName(ticket.BaseFileName, defaultFileName, pageNb, extension);

                if (string.IsNullOrEmpty(contentType)) {

                    // The content type is inferred from the final file name's extension when the
                    // device supplies none.
                    contentType = MimeMapping.GetMimeMapping(fileName);
                }

                await this.ScanTicketManager.StoreFileAsync(ticketId, content, fileName, contentType, false, ct);
                return;
            }
            await this.ScanTicketManager.AppendInFileAsync(ticketId, pageNb, content, ct);
        }

        /// <summary>
        /// Handles a page that arrives whole. When the ticket names a known post-processor, the
        /// content goes straight to it and is not stored here; the result is stored later by
        /// PostProcessingFinished. Otherwise the file is stored complete and marked Stored, and a
        /// send is checked.
        /// </summary>
        public async Task NewFileComplete(string ticketId, string defaultFileName, string extension, string contentType, int pageNb, Stream fileContent, CancellationToken ct, string fileId = null) {
            Contract.NotNull(fileContent, nameof(fileContent));

            var ticket = await this.ScanTicketManager.GetScanTicketAsync(ticketId, ct);

            var fileName = MakeFileName(ticket.BaseFileName, defaultFileName, pageNb, extension);

            if (string.IsNullOrEmpty(contentType)) {

                contentType = MimeMapping.GetMimeMapping(fileName);
            }

            // Without an explicit id, the page number as text serves as the file id used for
            // status tracking.
            fileId = fileId ?? $"{pageNb}";

            ScanPostProcessor postProcessor = null;
            if (!String.IsNullOrEmpty(ticket.PostProcessingId))
            {
                postProcessor = Context.ScanPostProcessorManager.GetPostProcessor(ticket.PostProcessingId);
                if (postProcessor == null && Sioux.IsWarning) Sioux.Warning("ScanTicket[" + ticketId + "] refers to unknown ScanPostProcessor[" + ticket.PostProcessingId + "], ignoring post processing");
            }

            if (postProcessor != null)
            {
                await ProcessPostProcessing(postProcessor, ticketId, fileContent, fileId, fileName, ct);
                await this.ScanTicketManager.UpdateScanTicketAsync(ticketId, t =>
                {
                    t.AddOrUpdateScanJobStatus(fileId, ScanJobStatus.PostProcessing);
                }, ct);
            }
            else
            {
                await this.ScanTicketManager.StoreFileAsync(ticketId, fileContent, fileName, contentType, true, ct);
                await this.ScanTicketManager.UpdateScanTicketAsync(ticketId, t =>
                {
                    t.AddOrUpdateScanJobStatus(fileId, ScanJobStatus.Stored);
                }, ct);
                await TriggerSendIfNeeded(ticketId, ct);
            }
        }

        /// <summary>
        /// Records that every scan on the ticket has begun, one of the two conditions
        /// TriggerSendIfNeeded requires, and then checks whether sending can start.
        /// </summary>
        public async Task MarkTicketAsComplete(string ticketId, CancellationToken ct) {

            Contract.NotNull(ticketId, nameof(ticketId));

            await this.ScanTicketManager.UpdateScanTicketAsync(ticketId, t => {

                t.AllScansStarted = true;
            }, ct);

            await TriggerSendIfNeeded(ticketId, ct);
        }

        public async Task TriggerSendIfNeeded(string ticketId, CancellationToken ct) {

            Contract.NotNull(ticketId, nameof(ticketId));

            var ticket = await this.ScanTicketManager.GetScanTicketAsync(ticketId, ct);

            // Null statuses count as not stored. An empty status list passes All, leaving
            // AllScansStarted as the only gate.
            var hasAllFilesStored = ticket.ScanJobStatuses?.All(t => t.Item2 == ScanJobStatus.Stored) ?? false;
            if (ticket.AllScansStarted == true && hasAllFilesStored) {
         
                // Culture comes from the device session handler when one exists, and is null
                // otherwise.
                await this.ProcessSend(ticketId, this.Queue.DeviceSessionHandler?.GuessCulture(), ct);
            }
        }

        private ScanPostProcessor GetPostProcessor(string postProcessingId)
        {
            Contract.NotNull(postProcessingId, nameof(postProcessingId));

            return Context.ScanPostProcessorManager.GetPostProcessor(postProcessingId);
        }

        /// <summary>
        /// Re-reads the ticket so the post-processor receives the user's selected settings together
        /// with the file content.
        /// </summary>
        private async Task ProcessPostProcessing(
            ScanPostProcessor postProcessor, 
            string ticketId, 
            Stream fileContent, 
            string fileId, 
            string fileName,
            CancellationToken ct)
        {
            Contract.NotNull(postProcessor, nameof(postProcessor));
            Contract.NotNullOrEmpty(ticketId, nameof(ticketId));
            Contract.NotNull(fileContent, nameof(fileContent));
            Contract.NotNullOrEmpty(fileName, nameof(fileName));

            var ticket = await ScanTicketManager.GetScanTicketAsync(ticketId, ct);
            await postProcessor.StartPostProcessing(
                ticketId,
                fileId,
                fileName,
                ticket.UserSelectedSettings,
                fileContent,
                ct);
        }

        /// <summary>
        /// Called back when a post-processor finishes. The returned content is stored and marked
        /// Stored even when isError is true, since the flag only changes the log level, and then a
        /// send is checked. This finishes the PostProcessing state set by EndFile or
        /// NewFileComplete.
        /// </summary>
        public async Task PostProcessingFinished(
            string ticketId,
            string fileId, 
            Stream content, 
            bool isError, 
            string fileName,
            CancellationToken ct)
        {
            if (isError && Sioux.IsWarning) Sioux.Warning($"Ticket[{ticketId}] scan post processing error for file[{fileId}]");
            else if (Sioux.IsInfo) Sioux.Info($"Ticket[{ticketId}] scan post processing finished for file[{fileId}]");

            // The content type comes from the name the post-processor returns, which may differ
            // from the original file's name.
            var contentType = MimeMapping.GetMimeMapping(fileName);
            await this.ScanTicketManager.StoreFileAsync(ticketId, content, fileName, contentType, true, ct);
            await this.ScanTicketManager.UpdateScanTicketAsync(ticketId, t =>
            {
                t.UpdateScanJobStatus(fileId, ScanJobStatus.Stored);
            }, ct);
            await TriggerSendIfNeeded(ticketId, ct);
        }

        /// <summary>
        /// Builds "{base}_{page}{extension}" when the ticket has a base name; otherwise it uses
        /// defaultFileName as given, without a page number or extension. Characters invalid in file
        /// names on the current platform are then removed. Example: base "Scan/A", page 2,
        /// extension ".pdf" gives "ScanA_2.pdf".
        /// </summary>
        private string MakeFileName(string baseFileName, string defaultFileName, int pageNb, string extension) {

            var fileName = !string.IsNullOrEmpty(baseFileName) ? $"{baseFileName}_{pageNb}{extension}" : defaultFileName;

            var invalidFileNameChars = Path.GetInvalidFileNameChars();

            foreach (var invalidFileNameChar in invalidFileNameChars) {
                fileName = fileName.Replace(invalidFileNameChar.ToString(), "");
            }

            return fileName;
        }

        #endregion

        public virtual void Dispose()
        {
        }
    }


    /// <summary>
    /// Per-user scan display preferences. Null members mean no value has been recorded.
    /// </summary>
    public sealed class WesScanUserSettings
    {

        public ProfileSortOrder? SortOrder { get; set; }

        /// <summary>
        /// Last-use instant for each profile, keyed by a string.
        /// </summary>
        public Dictionary<string, Instant> ProfilesLastUse { get; set; }

        public bool? IsProfilePanelOpenned { get; set; }
        public DestinationsSettings LastDestinationValues { get; set; }
    }

    /// <summary>
    /// Lists of previously entered destination values, one list per field.
    /// </summary>
    public sealed class DestinationsSettings
    {
        public List<string> FileNames { get; set; }
        public List<string> Subfolders { get; set; }
        public List<string> ToMails { get; set; }
        public List<string> CcMails { get; set; }
        public List<string> MailObjects { get; set; }
        public List<string> MailBodies { get; set; }
    }
    /// <summary>
    /// Single destination values, each paired with an integer Type. A null member means that field
    /// is not set.
    /// </summary>
    public sealed class DestinationSettings
    {
        public (string Value, int Type)? FileName { get; set; }
        public (string Value, int Type)? Subfolder { get; set; }
        public (List<string> Value, int Type)? ToMails { get; set; }
        public (List<string> Value, int Type)? CcMails { get; set; }
        public (string Value, int Type)? MailObject { get; set; }
        public (string Value, int Type)? MailBody { get; set; }
    }
}
