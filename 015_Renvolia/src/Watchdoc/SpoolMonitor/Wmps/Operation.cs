/*
 * Plain data holder for an operation record: requester, server, numeric type, JSON payload,
 * creation time, and optional planned time and wait.
 */
using System;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
    public class Operation
    {
        public string Id { get; set; }
        public string ServerId { get; set; }
        public string User { get; set; }
        public int OperationType { get; set; }
        public JsonObject Data { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTimeOffset? Planned { get; set; }
        public TimeSpan? Wait { get; set; }
    }
}
