/*
 * Holds log retrieval criteria: the log types to read, paging counts, and key/value retrieval
 * filters; both lists stay null until the caller assigns them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Renvolia.Serialization;
using Renvolia.Memory;
using Renvolia.Text;
namespace Renvolia.WES.OpenPlatform.SoapManagement
{
    public sealed class GetLogFilter
    {
        public List<LogTypes> LogTypes { get; set; }
        public int MaxCount { get; set; }
        public int StartEntry { get; set; }
        public List<Tuple<GetLogRetrievalFilterKeys, string>> RetrievalFilters { get; set; }
    }

}
