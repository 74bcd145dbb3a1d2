namespace Renvolia.Watchdoc.Queues
{
    /// <summary>
    /// Actions that can be done when a job has reached its expiration date
    /// </summary>
    public enum JobExpirationAction
    {
        /// <summary>
        /// Values are explicit, so the numbers stay fixed whatever the member order.
        /// </summary>
        None = 0,
        Renew = 1,
        Delete = 2,
        Unblock = 3,
        Archive = 4,
        UnblockBatch = 5,
    }

    /// <summary>
    /// Queue configuration
    /// </summary>
    public enum NetMonField
    {
        /// <summary>
        /// Only QueueName and QueueGroup are pinned. The rest follow implicitly up to PrintingPwr
        /// at 36, so append new fields at the end.
        /// </summary>
        QueueName = 0,
        QueueGroup = 1,
        QueueTags,
        QueueLocation,
        QueueGeoCode,
        QueueComment,
        QueueColor,
        QueueDuplex,
        QueueLargeFormat,
        QueueBrand,
        QueueModel,
        ManagerName,
        ManagerEmail,
        ManagerPhone,
        SupportMessage,
        EnableNetMon,
        IPAddress,
        ReadCommunity,
        MonitorStatus,
        MonitorSupplies,
        MonitorTrays,
        PollingSec,
        TimeoutMs,
        SupportEmail,
        SuppliesEmail,
        EnableMailNotifs,
        A4MonoSpeed,
        A4ColorSpeed,
        A3MonoSpeed,
        A3ColorSpeed,
        A4DuplexMonoSpeed,
        A4DuplexColorSpeed,
        A3DuplexMonoSpeed,
        A3DuplexColorSpeed,
        StandbyPwr,
        PowersavePwr,
        PrintingPwr
    }

    /// <summary>
    /// Readings are nullable so that an absent value stays null instead of 0. A default PowerState
    /// has every field null.
    /// </summary>
    public struct PowerState
    {
        public int? Current;
        public int? Sleeping;
        public int? Idle;
        public int? Processing;
        public int? Typical;
        public string Class;
    }

    /// <summary>
    /// Index of a supply in the monitoring node of a queue status, in the order of its INKLEVEL.n values
    /// </summary>
    public enum SupplyLevel
    {
        TonerBlack = 0,
        TonerCyan = 1,
        TonerMagenta = 2,
        TonerYellow = 3,
        DrumBlack = 4,
        DrumCyan = 5,
        DrumMagenta = 6,
        DrumYellow = 7,
        Fuser = 8,
        Transfer = 9,
        Wasteuse = 10,
        Staples = 11,
    }
}
