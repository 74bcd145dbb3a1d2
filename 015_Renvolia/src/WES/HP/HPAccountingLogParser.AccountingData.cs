/*
 * Turns one HP job accounting record, read through dynamic member access, into a HALLogEntry. The
 * method first copies the job identity and timestamps and fixes a final status for failed or
 * canceled jobs. It then picks a print, scan or unknown branch from the destinations and the data
 * source. Page counts come from ExtractCounters on the summary nodes, and media ids are renamed
 * through MediaSizeIdToCommonNamePaperSize. Filtered print jobs and any exception during parsing
 * yield null, with parsing errors reported to the optional session and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES;

namespace Renvolia.WES.HP
{
    public static partial class HPAccountingLogParser
    {
        /// <summary>
        /// Returns null when a client print job matches a station, IP or login exception, or when
        /// any step throws. An unrecognized job type still returns the partly filled entry with
        /// status Unknown. session may be null, in which case errors are only logged.
        /// </summary>
        private static HALLogEntry ParseJobAccountingData(WatchdocContext context, dynamic jobAccountingData, HPSessionHandler session = null)
        {
            dynamic jobInfo = jobAccountingData.JobInfo;

            // Status stays Unknown unless a branch below sets it, and Copies is always 1.
            var entry = new HALLogEntry { SpoolFormat = "WES/HP", Status = DocumentStatusCode.Unknown, Copies = 1 };
            // Set once a Failed or Canceled outcome is recorded, so the branches below do not
            // overwrite it with Completed, Scanned or SendToUrl.
            bool statusFinal = false;

            try
            {
                entry.UID = jobInfo.UUID;
                // JobId and SpoolerId both take the device Ordinal.
                entry.JobId = jobInfo.Ordinal;
                entry.SpoolerSource = null;
                entry.SpoolerId = jobInfo.Ordinal;
                entry.RemoteJobId = null;
                entry.User = jobAccountingData.UserInfo.UserName;
                entry.Date = jobInfo.JobStartedTimestamp;
                entry.DateUnblocked = jobInfo.JobStartedTimestamp;
                entry.Operation = jobInfo.JobDoneTimestamp;

                string jobStatus = jobInfo.JobDoneStatus;

                // Both checks are case-insensitive, and any other done status leaves the outcome
                // to the branches below.
                if (string.Equals(jobStatus, "Failed", StringComparison.OrdinalIgnoreCase))
                {
                    entry.Status = DocumentStatusCode.Error;
                    statusFinal = true;
                }
                else if (string.Equals(jobStatus, "Canceled", StringComparison.OrdinalIgnoreCase))
                {
                    entry.Status = DocumentStatusCode.Deleted;
                    statusFinal = true;
                }

                string jobCategory = jobInfo.JobCategory;
                string dataSource = jobInfo.DataSource;

                var destinations = new List<string>();
                // Copied into a list so each branch can test membership with a case-insensitive
                // comparer.
                foreach (string destination in jobInfo.Destinations.Destination)
                {
                    destinations.Add(destination);
                }

                // PrintEngine is tested before the data source, so a scanner-sourced job that
                // prints is handled here as a copy rather than as a scan.
                if (destinations.Contains("PrintEngine", StringComparer.OrdinalIgnoreCase))
                {
                    // Print
                    entry.IsPrinted = true;
                    entry.IsCompleted = true;
                    // A failed print keeps Error even though IsPrinted and IsCompleted are already
                    // true.
                    if (!statusFinal)
                    {
                        entry.Status = DocumentStatusCode.Completed;
                        statusFinal = true;
                    }

                    if (dataSource.Equals("scanner", StringComparison.OrdinalIgnoreCase))
                    {
                        entry.Type = "copy";
                    }
                    else
                    {
                        entry.Title = jobInfo.DeviceJobName;
                        dynamic clientInfo = jobAccountingData.DriverInfo.ClientInfo;
                        entry.Station = clientInfo.Hostname;
                        entry.StationIP = clientInfo.IPAddress;
                        // For OpenFromUsb jobs the user comes from sidString and station and IP
                        // are cleared, so the station and IP exception checks below run on empty
                        // strings and RemotePrint stays unset.
                        if (!string.Equals(jobInfo.ApplicationName, "OpenFromUsb", StringComparison.OrdinalIgnoreCase))
                        {
                            entry.RemotePrint = true;
                        }
                        else
                        {
                            entry.User = jobAccountingData.UserInfo.sidString;
                            entry.Station = entry.StationIP = string.Empty;
                        }
                        // Any one of the three exception checks drops the job before its counters
                        // are read.
                        if (WesAccountingHelper.IsStationException(context, entry.Station))
                        {
                            return null;
                        }
                        if (WesAccountingHelper.IsIpException(context, entry.StationIP))
                        {
                            return null;
                        }
                        if (WesAccountingHelper.IsLoginException(context, entry.User))
                        {
                            return null;
                        }
                    }

                    HPAccountingLogParser.CountersAndCounterGroups countersAndCounterGroups = ExtractCounters(jobAccountingData.PrintInfo.PrintSummary);
                    // Only TotalImpressions passes an explicit fallback of 0.
                    int total = countersAndCounterGroups.GetIntValue("TotalImpressions", 0);
                    int totalColor = countersAndCounterGroups.GetIntValue("ColorImpressions");
                    int simplex = countersAndCounterGroups.GetIntValue("SimplexSheets");
                    int duplex = countersAndCounterGroups.GetIntValue("DuplexSheets");
                    int blankSides = countersAndCounterGroups.GetIntValue("BlankSides");
                    // A job with only blank sides is recorded as a copy with status SendToUrl,
                    // even over a final status. For example, BlankSides 2, TotalImpressions 0 and
                    // SimplexSheets 2 give LogicalPages 2, Pages 2 and IsDuplex false, and the
                    // color fields are left untouched.
                    if (blankSides > 0 && total == 0)
                    {
                        entry.Status = DocumentStatusCode.SendToUrl;
                        entry.IsPrinted = false;
                        entry.IsCompleted = false;
                        entry.Type = "copy";
                        entry.LogicalPages = blankSides;
                        entry.Pages = simplex + duplex;
                        entry.IsDuplex = duplex > 0;
                    }
                    else
                    {
                        // For example, TotalImpressions 6, ColorImpressions 2, SimplexSheets 1 and
                        // DuplexSheets 2 give LogicalPages 6, Pages 3, IsColor true, ColorPages 2
                        // and IsDuplex true.
                        entry.LogicalPages = total;
                        entry.Pages = simplex + duplex;
                        entry.IsColor = totalColor > 0;
                        entry.ColorPages = totalColor;
                        entry.IsDuplex = duplex > 0;
                    }
                    dynamic firstPrintedSheet = jobAccountingData.PrintInfo.PrintSettings.FirstPrintedSheet;
                    entry.Media = firstPrintedSheet.MediaSizeID;
                    // Mapped ids are replaced by their common paper name, and ids missing from the
                    // map are kept as reported.
                    if (!string.IsNullOrEmpty(entry.Media) && MediaSizeIdToCommonNamePaperSize.ContainsKey(entry.Media))
                    {
                        entry.Media = MediaSizeIdToCommonNamePaperSize[entry.Media];
                    }
                    entry.Paper = firstPrintedSheet.MediaTypeID;
                    entry.Tray = firstPrintedSheet.MediaInputID;
                }

                else if (string.Equals(dataSource, "Scanner", StringComparison.OrdinalIgnoreCase))
                {
                    // Scan
                    entry.IsPrinted = false;
                    // Failed or canceled scans leave IsCompleted at its default.
                    if (!statusFinal)
                    {
                        entry.IsCompleted = true;
                    }
                    entry.Type = "scan";

                    // Only the first matching kind among Email, Http and the folder destinations
                    // is applied.
                    if (destinations.Contains("Email", StringComparer.OrdinalIgnoreCase))
                    {
                        // Email
                        if (!statusFinal)
                        {
                            entry.Status = DocumentStatusCode.Scanned;
                        }
                        dynamic emailInfo = jobAccountingData.EmailInfo;
                        var destination = new StringBuilder();
                        bool first = true;
                        // Recipients are joined with semicolons and no trailing separator, so two
                        // recipients give "first;second".
                        foreach (dynamic email in emailInfo.ToAddresses.ToAddress)
                        {
                            if (!first)
                            {
                                destination.Append(';');
                            }
                            destination.Append((string)email.EmailAddress);
                            first = false;
                        }
                        entry.Destination = destination.ToString();

                        dynamic fileSummaries = emailInfo.DeliveredFilesInfo.FileSummaries;
                        entry.Size = fileSummaries.TotalDataSize;
                        // The literal text "xxx" is placed between the file base name and the
                        // extension.
                        entry.Title = fileSummaries.FilenameBase + "xxx" + fileSummaries.FilenameExtension;
                    }

                    else if (destinations.Contains("Http", StringComparer.OrdinalIgnoreCase))
                    {
                        // Http
                        if (!statusFinal)
                        {
                            entry.Status = DocumentStatusCode.SendToUrl;
                        }
                        dynamic httpFileSummaries = jobAccountingData.HTTPInfo.DeliveredFilesInfo.FileSummaries;
                        entry.Size = httpFileSummaries.TotalDataSize;
                        entry.Title = httpFileSummaries.FilenameBase + "xxx" + httpFileSummaries.FilenameExtension;
                    }

                    else if (destinations.Contains("RemovableStorage", StringComparer.OrdinalIgnoreCase) ||
                        destinations.Contains("NetworkFolder", StringComparer.OrdinalIgnoreCase))
                    {
                        // ScanToMyFolder or ScanToNetworkFolder
                        if (!statusFinal)
                        {
                            entry.Status = DocumentStatusCode.SendToUrl;
                        }
                        entry.Destination = jobAccountingData.FolderInfo.UNCPath;
                        if (!string.IsNullOrEmpty(entry.Destination))
                        {
                            // The "\Part00\" segment of the path is rewritten to "USB:\".
                            entry.Destination = entry.Destination.Replace("\\Part00\\", "USB:\\");
                        }
                        dynamic folderFileSummaries = jobAccountingData.FolderInfo.DeliveredFilesInfo.FileSummaries;
                        entry.Size = folderFileSummaries.TotalDataSize;
                        entry.Title = folderFileSummaries.FilenameBase + "xxx" + folderFileSummaries.FilenameExtension;
                    }

                    // Scan counters are read for every scan, even when no delivery kind matched,
                    // in which case Status stays Unknown unless it is already final.
                    CountersAndCounterGroups scanInfoCounter = ExtractCounters(jobAccountingData.ScanInfo);
                    entry.Pages = scanInfoCounter.GetIntValue("TotalSheets");
                    entry.LogicalPages = scanInfoCounter.GetIntValue("TotalImages");
                    // For example, 3 sheets and 6 images mark the job duplex with 6 color pages.
                    // Every scan is counted as fully color.
                    entry.IsDuplex = entry.Pages < entry.LogicalPages;
                    entry.ColorPages = entry.LogicalPages;
                    entry.IsColor = true;
                    entry.Media = jobAccountingData.ScanInfo.FirstScannedSheet.MediaSizeID;
                    if (!string.IsNullOrEmpty(entry.Media) && MediaSizeIdToCommonNamePaperSize.ContainsKey(entry.Media))
                    {
                        entry.Media = MediaSizeIdToCommonNamePaperSize[entry.Media];
                    }
                }

                else
                {
                    // For an unknown job type, the error is counted on the session and the record
                    // is logged, but the entry is still returned.
                    if (session != null)
                    {
                        session.AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.JobType, entry.JobId, entry.User);
                    }
                    if (Sioux.IsError)
                    {
                        // The log text is built only when error logging is enabled, and it
                        // requires jobAccountingData to be an XmlNode at run time.
                        Sioux.Error("Unknow job type : " + ((XmlNode)jobAccountingData).OuterXml);
                    }
                }

                return entry;
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    // JobId and User may still be unset here if the exception occurred before they
                    // were copied.
                    session.AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, entry.User);
                }
                if (Sioux.IsError)
                {
                    Sioux.Error("Error while parsing HP job.", ex);
                    Sioux.Error(((XmlNode)jobAccountingData).OuterXml);
                }
            }
            // Reached only after the catch block.
            return null;
        }
    }
}
