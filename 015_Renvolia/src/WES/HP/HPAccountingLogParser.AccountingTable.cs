/*
 * Converts each job accounting data item in a SOAP message body into a log entry, passing the
 * context and optional session through, and returns the entries that parsed.
 */
using System.Collections.Generic;
using Renvolia.Watchdoc.HAL;
using Renvolia.Diagnostics;
using Renvolia.Web.Soap;
using System.Xml.XPath;
using System.Dynamic;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.HP
{ 
    public static partial class HPAccountingLogParser
    {
        public static IEnumerable<HALLogEntry> ParseJobAccountingTable(WatchdocContext context, SoapMessage soapMessage, HPSessionHandler session = null)
        {

            List<HALLogEntry> entries = new List<HALLogEntry>();
            int dataCount = 0;

            foreach (var data in soapMessage.Body.JobAccountingTable.JobAccountingData)
            {
                // Counted before parsing, so the logged total also includes items that yield no
                // entry.
                dataCount++;
                var entry = HPAccountingLogParser.ParseJobAccountingData(context, data, session);
                if (entry != null)
                    entries.Add(entry);

            }

            // The check skips building the message string when verbose output is off.
            if (Sioux.IsVerbose)
            {
                Sioux.Verbose("There are " + dataCount + " job accounting data in soapMessage.");
            }

            return entries;
        }
    }

}
