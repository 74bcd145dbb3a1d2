/*
 * Handles device sessions for Ricoh scan-and-share queues, with one handler built per job queue
 * from the queue's NetPOD box id. It reports the WesRicohNX type, cannot start logins or limit
 * features, and counts the device as connected once any action has been recorded. Starting a
 * session delegates to the base class; the overload with extra codes then passes those codes to
 * UpdateSession. Ending a session clears pending accounting requests after the base class
 * finishes. Kill closes an open user session before running the base cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
namespace Renvolia.WES.Ricoh.ScanAndShare;

public class RicohScanAndShareSessionHandler : WesDeviceSessionHandler
{
    public RicohScanAndShareSessionHandler(JobQueue queue, string netPodId, RicohWesInstance instance)
        : base(queue, netPodId, instance)
    { }

    public static RicohScanAndShareSessionHandler CreateFromQueue(JobQueue queue, RicohWesInstance instance)
    {
        // A null queue fails the contract check before its box id is read.
        Contract.NotNull(queue);

        var deviceId = queue.NetPodBoxId;
        // Only null is rejected here; an empty box id still builds a handler.
        if (deviceId == null)
        {
            throw new InvalidOperationException("Queue '" + queue.Id + "' has no NetPOD device ID defined! Please update the configuration (box-id == null)");
        }

        return new RicohScanAndShareSessionHandler(queue, deviceId, instance);
    }

    public override InstanceType Type => InstanceType.WesRicohNX;

    public override bool CanInitiateLogin => false;

    public override bool CanLimitFeatures => false;

    /// <summary>
    /// LastAction starts at DateTime.MinValue, so the first recorded action marks the device
    /// connected.
    /// </summary>
    public override bool IsDeviceConnected => LastAction != DateTime.MinValue;

    public override async Task Kill(CancellationToken ct)
    {
        // The finally block ensures base.Kill runs even when ending the user session throws.
        try
        {
            if (IsUserConnected)
            {
                await this.EndCurrentSessionAsync(ct);
            }
        }
        finally
        {
            await base.Kill(ct);
        }
    }

    public override async Task BeginNewSessionAsync(string userId, Token userToken, Persona userRights, bool? hasJobs, CancellationToken ct)
    {
        await base.BeginNewSessionAsync(userId, userToken, userRights, hasJobs, ct);
    }

    public override async Task BeginNewSessionAsync(string userId, Token userToken, Persona userRights, bool? hasJobs, CancellationToken ct, int? izlyTransmitterCode, int? izlySupportCode, int? izlySamDevice, int? izlyExtraAmount = null)
    {
        // Runs the five-argument overload first, so the extra codes are stored only once the
        // session has begun.
        await this.BeginNewSessionAsync(userId, userToken, userRights, hasJobs, ct);
        this.UpdateSession(izlyTransmitterCode, izlySupportCode, izlySamDevice, izlyExtraAmount);
    }

    public override async Task EndCurrentSessionAsync(CancellationToken ct)
    {
        await base.EndCurrentSessionAsync(ct);

        // Pending accounting requests are scraped after the base session end has completed.
        this.PendingAccountingRequests.Scrape();
    }

    /// <summary>
    /// Empty when options are displayed on the device; otherwise the "pod/displayoptions" template
    /// is used, defaulting to "{value} EUR".
    /// </summary>
    public string DisplayOptions => this.WesInstance.ConfigNode.GetBoolean("pod/displayoptionsondevice", false) ? string.Empty : this.WesInstance.ConfigNode.GetString("pod/displayoptions", "{value} EUR");

}
