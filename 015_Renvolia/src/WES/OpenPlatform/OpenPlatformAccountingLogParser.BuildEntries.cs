/*
 * Merges the print, copy and scan job logs and the save-as-file and mail connector logs of one
 * SOAP accounting message into one combined entry per job id. A shared dictionary keyed by id
 * collects the entries, and the getJobEntry lambda makes sure each section adds to the same object
 * when ids match. The three job sections are read before the two connector sections.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc;
using Renvolia.Web.Soap;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.WES.OpenPlatform
{
    public static partial class OpenPlatformAccountingLogParser
    {
        private static List<JobLogWithConnectorLogEntry> BuildJobLogWithConnectorLogEntries(SoapMessage soapMessage)
        {
            var entriesByJobId = new Dictionary<string, JobLogWithConnectorLogEntry>();

            // Returns the stored entry for an id, or creates and registers a new one. A null id
            // makes the dictionary lookup throw ArgumentNullException.
            Func<string, JobLogWithConnectorLogEntry> getJobEntry = id =>
            {
                if (entriesByJobId.ContainsKey(id))
                {
                    return entriesByJobId[id];
                }

                var entry = new JobLogWithConnectorLogEntry(id);

                entriesByJobId.Add(id, entry);

                return entry;
            };

            JobLogWithConnectorLogEntry jobEntry;
            // Print, copy and scan entries all write to the one JobLogEntry slot. If an id appears
            // in more than one of these sections, the last one read wins: scan over copy over
            // print.
            foreach (var printLogEntry in soapMessage.Method.Log.OperationLog.JobLog.PrintLog.PrintLogEntry)
            {
                string entryId = printLogEntry.Id;

                jobEntry = getJobEntry(entryId);
                jobEntry.HaveJobLogEntry = true;
                jobEntry.JobLogEntry = printLogEntry;
            }

            foreach (var copyLogEntry in soapMessage.Method.Log.OperationLog.JobLog.CopyLog.CopyLogEntry)
            {
                string jobId = copyLogEntry.Id;

                jobEntry = getJobEntry(jobId);
                jobEntry.HaveJobLogEntry = true;
                jobEntry.JobLogEntry = copyLogEntry;
            }

            foreach (var scanLogEntry in soapMessage.Method.Log.OperationLog.JobLog.ScanLog.ScanLogEntry)
            {
                string jobId = scanLogEntry.Id;

                jobEntry = getJobEntry(jobId);
                jobEntry.HaveJobLogEntry = true;
                jobEntry.JobLogEntry = scanLogEntry;
            }

            // A connector entry whose id had no job entry still gets its own combined entry, and
            // this loop doesn't set HaveJobLogEntry.
            foreach (var saveAsFileConnectorLogEntry in soapMessage.Method.Log.OperationLog.ConnectorLog.SaveAsFile.SaveAsFileConnectorLogEntry)
            {
                string jobId = saveAsFileConnectorLogEntry.Id;

                jobEntry = getJobEntry(jobId);
                jobEntry.HaveSaveAsFileConnectorLogEntry = true;
                jobEntry.SaveAsFileConnectorLogEntry = saveAsFileConnectorLogEntry;
            }

            foreach (var mailConnectorLogEntry in soapMessage.Method.Log.OperationLog.ConnectorLog.Mail.mailConnectorLogEntry)
            {
                string jobId = mailConnectorLogEntry.Id;

                jobEntry = getJobEntry(jobId);
                jobEntry.HaveMailConnectorLogEntry = true;
                jobEntry.MailConnectorLogEntry = mailConnectorLogEntry;
            }

            // Holds one item for each distinct id found across all five sections.
            return entriesByJobId.Values.ToList();
        }
    }
}
