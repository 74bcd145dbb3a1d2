/*
 * Retrieves scanned page images from a Xerox EIP device and, once every scan job on a ticket has
 * ended, optionally merges the pages into one PDF and hands the ticket on to be sent. Each
 * retrieval or send runs as a background task whose cancellation source is linked to one root
 * source and registered in a shared dictionary, so it can be cancelled on its own or together with
 * the others at disposal. A retrieval task polls the device with growing delays, stores each page
 * through the scan handler and marks the job Stored or Cancelled. The retrieval that finds every
 * job ended starts the send task.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading.Tasks;
using Renvolia.WES.Scan;
using Renvolia.WES.Xerox.EIP;
using Renvolia.WES.Xerox.Scan.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Xerox
{
    public class XeroxEipScanFileGetter : IDisposable
    {
        private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("SCAN", "XeroxEipScanFileGetter");

        /// <summary>
        /// Root cancellation source: every per-task source is linked to it, so cancelling it in
        /// Dispose stops all running tasks.
        /// </summary>
        private readonly CancellationTokenSource m_cts;
        /// <summary>
        /// Running tasks keyed by "ticketId:jobId" for retrievals and by ticketId for sends; a key
        /// already present makes the new request return without starting a task.
        /// </summary>
        private ConcurrentDictionary<string, CancellationTokenSource> m_cancellations;
        // Properties

        public WesScanHandler WESScanHandler { get; }

        /// <summary>
        /// Read from "scan/file-polling/min-ms" with a default of 3000; it is both the first
        /// polling delay and the reset value after a page arrives.
        /// </summary>
        public int PollingMinMs { get; }

        /// <summary>
        /// Read from "scan/file-polling/max-ms" with a default of 60000; it caps the doubled
        /// polling delay.
        /// </summary>
        public int PollingMaxMs { get; }

        public WatchdocContext Context { get; }

        // Constructors

        public XeroxEipScanFileGetter(WesScanHandler wesScanHandler)
        {
            this.WESScanHandler = wesScanHandler;
            this.PollingMinMs = wesScanHandler.WesInstance.ConfigNode.GetInt("scan/file-polling/min-ms", 3000);
            this.PollingMaxMs = wesScanHandler.WesInstance.ConfigNode.GetInt("scan/file-polling/max-ms", 60000);
            this.m_cts = new CancellationTokenSource();
            this.m_cancellations = new ConcurrentDictionary<string, CancellationTokenSource>();
            this.Context = wesScanHandler.Context;
        }
        // Methods

        public void CreateNewRetrieveFilesTask(XeroxEipSessionHandler sessionHandler, string jobId, string ticketId, int fromImgNb, Token userToken, string culture, CancellationToken? ct = default(CancellationToken?))
        {
            // An absent caller token becomes CancellationToken.None, so the task then stops only
            // through Dispose or Cancel.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(this.m_cts.Token, ct.HasValue ? ct.Value : CancellationToken.None);
            if (!m_cancellations.TryAdd(ticketId + ":" + jobId, cts))
            {
                return;
            }

            // The continuation runs however the task ends, then removes the entry and disposes its
            // source so the same ticket and job can be requested again.
            Task.Run(() => RetrieveFilesForTicket(sessionHandler, ticketId, jobId, fromImgNb, userToken, culture, cts.Token), cts.Token)
                .ContinueWith(t =>
                {
                    if (m_cancellations.TryRemove(ticketId + ":" + jobId, out var done)) done.Dispose();
                })
                .Observed();
        }

        public void CreateSendFileTask(XeroxEipSessionHandler sessionHandler, string ticketId, ScanTicket scanTicket, Token userToken, string culture, CancellationToken? ct = default(CancellationToken?))
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(this.m_cts.Token, ct.HasValue ? ct.Value : CancellationToken.None);
            // The key is the bare ticketId, unlike retrievals, so the two kinds of task for one
            // ticket never share an entry.
            if (!m_cancellations.TryAdd(ticketId ?? "", cts))
            {
                return;
            }

            Task.Run(() => this.ProcessPostProcessingAndSend(sessionHandler, ticketId, scanTicket, userToken, culture, cts.Token))
                 .ContinueWith(t =>
                 {
                     if (m_cancellations.TryRemove(ticketId, out var done)) done.Dispose();
                 }, cts.Token)
                 .Observed();
        }

        /// <summary>
        /// Looks up the key exactly as given: a bare ticketId reaches only a send task, and a
        /// retrieval task needs the "ticketId:jobId" form.
        /// </summary>
        public void Cancel(string ticketId)
        {
            if (!m_cancellations.TryRemove(ticketId, out var cts))
            {
                return;
            }

            cts.SafeCancelAndDispose();
        }

        private async Task RetrieveFilesForTicket(XeroxEipSessionHandler session, string ticketId, string jobId, int fromImageNb, Token userToken, string culture, CancellationToken ct)
        {
            Contract.NotNull(session);
            Contract.NotNullOrEmpty(ticketId);
            Contract.NotNullOrEmpty(jobId);
            Contract.NotNull(userToken);

            if (Sioux.IsInfo) Sioux.Info("Retrieving files for ticket " + ticketId + ". Machine job id: '" + jobId + "'");

            using (var eip = new XeroxEIPDevice(session))
            {
                // Delay starts at PollingMinMs and doubles on each empty poll up to PollingMaxMs:
                // with defaults 3000, 6000, 12000, 24000, 48000, then 60000 per poll.
                var delayMs = PollingMinMs;
                // Incremented on every poll and decremented after each stored page, so it counts
                // all empty polls on the job in total, not only consecutive ones; thirty of them
                // end the loop.
                int retryCount = 0;
                var imgNb = fromImageNb;
                while (retryCount < 30)
                {
                    retryCount++;
                    // Zero right after a page, so the next page is polled at once with no wait.
                    if (delayMs != 0) await Task.Delay(delayMs, ct);

                    var (fileContent, errorCode, fileName, fileExtension) = await eip.GetImageFileAsync(jobId, null, ct);
                    // A page may come with an empty status: only a poll with neither is empty.
                    if ((fileContent == null && string.IsNullOrEmpty(errorCode)) || errorCode == "NoReadyImages")
                    {
                        // After a page the delay is zero; it is reset to the minimum before
                        // doubling, so with defaults the wait after a page followed by an empty
                        // poll is 6000 ms.
                        if (delayMs == 0) delayMs = PollingMinMs;
                        delayMs = Math.Min(delayMs * 2, PollingMaxMs);
                        continue;
                    }

                    if (errorCode == "JobCancelled")
                    {
                        await this.WESScanHandler.ScanTicketManager.UpdateScanTicketAsync(ticketId, ticket => ticket.UpdateScanJobStatus(jobId, ScanJobStatus.Cancelled), ct);
                        break;
                    }

                    if (errorCode == "NoMoreImagesForJob")
                    {
                        await this.WESScanHandler.ScanTicketManager.UpdateScanTicketAsync(ticketId, ticket => ticket.UpdateScanJobStatus(jobId, ScanJobStatus.Stored), ct);
                        break;
                    }

                    if (Sioux.IsInfo) Sioux.Info($"Queue[{session.QueueId}] Scan[{ticketId}] retreived scan image for page {imgNb}");

                    // Splits off the extension only when a dot follows at least one character, so
                    // a name such as ".pdf" is kept whole; the split part is used only when the
                    // device gave no extension.
                    if (fileName != null && fileName.IndexOf('.') > 0)
                    {
                        var lastDot = fileName.LastIndexOf('.');
                        if (string.IsNullOrEmpty(fileExtension) && fileName.Length > lastDot) fileExtension = fileName.Substring(lastDot);
                        fileName = fileName.Substring(0, lastDot);
                    }

                    // Page number makes each stored name unique: "scan.pdf" as page 3 becomes
                    // "scan_3.pdf".
                    var destFileName = $"{fileName}_{imgNb}{fileExtension}";

                    using (var ms = new MemoryStream(fileContent))
                    {
                        await this.WESScanHandler.NewFileComplete(ticketId, destFileName, fileExtension, null, imgNb, ms, ct);
                    }

                    imgNb++;
                    retryCount--;
                    delayMs = 0;
                }

                // A count of 30 is treated as running out of attempts, and the whole ticket is
                // deleted rather than sent.
                if (retryCount == 30)
                {
                    if (Sioux.IsInfo) Sioux.Info("Queue[" + session.QueueId + "] could not retreive scan images for scan ticket[" + ticketId + "], dropping it");
                    await this.WESScanHandler.ScanTicketManager.DeleteScanTicketAsync(ticketId, ct);
                    return;
                }
            }

            var ticket = await this.WESScanHandler.ScanTicketManager.GetScanTicketAsync(ticketId, ct);
            // Another job on the ticket may still start, so sending waits until all scans have
            // started.
            if (!ticket.AllScansStarted.GetValueOrDefault()) return;

            // Every job must have ended as Stored or Cancelled; any other retrieval still running
            // leaves the send to whichever task finishes last.
            if (ticket.ScanJobStatuses.All(t => t.Item2 == ScanJobStatus.Stored || t.Item2 == ScanJobStatus.Cancelled))
            {
                if (Sioux.IsInfo) Sioux.Info("Ticket[" + ticketId + "] retrieved all files, will process send...");
                // No caller token is passed, so the send is linked only to the root source.
                this.CreateSendFileTask(session, ticketId, ticket, userToken, culture);
            }
        }

        private async Task ProcessPostProcessingAndSend(XeroxEipSessionHandler session, string ticketId, ScanTicket scanTicket, Token userToken, string culture, CancellationToken ct)
        {
            // Retrieval passes the ticket it just read, and this fetch covers callers that pass
            // null.
            if (scanTicket == null)
            {
                scanTicket = await this.WESScanHandler.ScanTicketManager.GetScanTicketAsync(ticketId, ct);
            }

            var documentFormat = scanTicket.UserSelectedSettings.Get<DocumentFormat?>(Tokens.DocumentFormat);
            // Only PDF formats are merged; every other format goes straight to ProcessSend with
            // its pages as stored.
            if (documentFormat == DocumentFormat.Pdf || documentFormat == DocumentFormat.PdfA1b)
            {
                if (scanTicket.ScanFiles == null)
                {
                    if (Sioux.IsWarning) Sioux.Warning("Queue[" + session.QueueId + "] cannot merge docs or send, no files stored, deleting ticket...");
                    await this.WESScanHandler.ScanTicketManager.DeleteScanTicketAsync(ticketId, ct);
                    return;
                }

                var outputPdfDocument = new PdfDocument(); // the final output pdf doc

                foreach (var file in scanTicket.ScanFiles)
                {
                    await using (var scanFileReadResult = await this.Context.ScanTicketManager.ReadFileOnceAsync(ticketId, file.FileId, ct))
                    {
                        // PdfSharp copies pages into another document only when the source is
                        // opened in Import mode; pages keep the order of ScanFiles.
                        PdfDocument tmpPdfDocument = PdfReader.Open(scanFileReadResult.Content, PdfDocumentOpenMode.Import, null);
                        foreach (PdfPage page in tmpPdfDocument.Pages)
                        {
                            outputPdfDocument.AddPage(page);
                        }
                    }
                }

                // store final pdf doc to scan ticket
                var fileName = scanTicket.Get<string>("BaseFileName", false);
                // The merged pages are written out only when the store callback runs, under the
                // ticket's BaseFileName with a ".pdf" extension.
                await this.Context.ScanTicketManager.StoreFileAsync(ticketId, s =>
                {
                    outputPdfDocument.Save(s);
                    return Task.CompletedTask;
                }, fileName + ".pdf", "application/pdf", true, ct);
            }

            if (Sioux.IsInfo) Sioux.Info("Queue[" + session.QueueId + "] Scan[" + ticketId + "] all images retreived, will process send");
            await this.WESScanHandler.ProcessSend(
                ticketId,
                culture,
                ct
            );
        }

        // IDisposable members

        public void Dispose()
        {
            // Cancelling the root first signals every linked task before the dictionary is
            // cleared.
            this.m_cts.SafeCancelAndDispose();

            var cancellations = this.m_cancellations;
            // Taking and clearing the field before the loop lets a second Dispose call find null
            // and return.
            this.m_cancellations = null;
            if (cancellations == null) return;

            foreach (var cts in cancellations.Values)
            {
                cts.SafeCancelAndDispose();
            }
        }
    }
}
