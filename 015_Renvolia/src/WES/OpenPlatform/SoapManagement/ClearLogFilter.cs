/*
 * Holds the criteria for clearing log entries: a log type that starts as All, paging counts, and
 * key/value removal filters that stay null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Renvolia.Serialization;
using Renvolia.Memory;
using Renvolia.Text;
namespace Renvolia.WES.OpenPlatform.SoapManagement
{
    public sealed class ClearLogFilter
    {
        public ClearLogFilter()
        {
            LogType = LogTypes.All;
        }
        public LogTypes LogType { get; set; }
        public int MaxCount { get; set; }
        public int StartEntry { get; set; }
        public List<Tuple<ClearLogRemovalFilterKeys, string>> RemovalFilters { get; set; }
    }

}
