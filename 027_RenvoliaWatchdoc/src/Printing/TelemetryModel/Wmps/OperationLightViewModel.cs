/*
 * Compact operation row: elapsed times since start and since end are stored as TimeSpan values
 * rather than dates. Status, step and type stay plain ints, with IsSucces as a separate flag.
 */
using System;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class OperationLightViewModel
    {
        public Guid Id { get; set; }
        public string User { get; set; }
        public string Server { get; set; }
        public string QueueName { get; set; }
        public TimeSpan TimeElapsedSinceStarted { get; set; }
        public TimeSpan TimeElapsedSinceEnded { get; set; }
        public Int32 StatusId { get; set; }
        public Int32 StepId { get; set; }
        public bool IsSucces { get; set; }
        public int OperationTypeId { get; set; }
    }
}
