/*
 * Criteria for listing operations, with paging through Offset and Take. When not set, the three
 * enum filters hold None (0), the nullable fields hold null, OnlyMine is false, and Offset and
 * Take are 0.
 */
using System;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class OperationFilters
    {
        public Const.OperationType OperationType { get; set; }
        public Const.OperationStatus OperationStatus { get; set; }
        public Const.QueueStatus QueueStatus { get; set; }
        public string ServerFqdn { get; set; }
        public string QueueName { get; set; }
        public DateTime? StartedAfter { get; set; }
        public DateTime? StartedBefore { get; set; }
        public Guid? WmpsQueueId { get; set; }
        public bool OnlyMine { get; set; }
        public int Offset { get; set; }
        public int Take { get; set; }
    }
}
