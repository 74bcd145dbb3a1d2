/*
 * Operation row linking an operation to its server and queue. WmpsQueueId, QueueStatusId and
 * EndDate are nullable and may be absent. A present QueueStatusId can be cast to
 * Const.QueueStatus.
 */
using System;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class OperationViewModel
    {
        public Guid Id { get; set; }
        public string User { get; set; }
        public string ServerFqdn { get; set; }
        public Guid? WmpsQueueId { get; set; }
        public string QueueName { get; set; }
        public int? QueueStatusId { get; set; }
        public DateTime BeginDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int StatusId { get; set; }
        public int StepId { get; set; }
        public bool IsSucces { get; set; }
        public int OperationTypeId { get; set; }
    }
}
