/*
 * Connects an IPP print server to the Watchdoc spooler. It checks clients against Watchdoc
 * accounts, maps IPP device ids to job queues, and maps IPP job ids to spooler jobs whose source
 * is "IPP" and whose spooler id is the IPP id as text. A print request first goes through
 * RegisterJob, which creates the queue job and records queue usage. StoreJobAsync then uploads the
 * body and marks the job complete or failed. UpdateEndpoints must run before GetEndpoints, and
 * printer attributes are layered from a shared template, the queue's values and one URI per
 * authentication mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition;
using Renvolia.Printing.Ipp;
using Renvolia.Printing.Ipp.Server;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Ipp;

public partial class IppServerManager : IppServerBase
{

	#region Attributes Templates...

	/// <summary>
	/// The order matters: ComputePrinterAttributes emits one printer URI per mode in this order,
	/// and ValidateAuthModeForDevice reports this same list as enabled for every device.
	/// </summary>
	private readonly IReadOnlyList<IppAuthenticationMode> SupportedAuthenticationModes = [ IppAuthenticationMode.Anonymous, IppAuthenticationMode.RequestingUserName, IppAuthenticationMode.Basic ];

	/// <summary>
	/// Built on first use by GetPrinterAttributesTemplate and then kept for the life of the
	/// manager.
	/// </summary>
	private IppPrinterAttributes m_printerAttributesTemplate;

	#endregion

	#region Accounts...

	public WatchdocContext Watchdoc { get; }

	public IppServerManager(WatchdocContext watchdoc, IppServerOptions options)
		: base(options)
	{
		Contract.NotNull(watchdoc);
		this.Watchdoc = watchdoc;
	}


	public override IReadOnlyList<IppAuthenticationMode> GetAuthenticationModes() => this.SupportedAuthenticationModes;

	public override Task OnAnonymousAuthentication(IppAuthContext context, CancellationToken ct)
	{
		context.Accept(IppAuthenticationMode.Anonymous, IppAnonymousIdentity.Instance);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Basic authentication checks the password with the NoLDAP option. A successful login is still
	/// rejected if the token reports an error or a disabled or expired account.
	/// </summary>
	public override Task OnBasicAuthentication(IppAuthContext context, string userName, string password, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		// ParseAccount splits the user name into domain and login, which TryLogin passes on as
		// separate arguments.
		Renvolia.Authentication.Token.ParseAccount(userName, out var domain, out var login);

		var token = Renvolia.Authentication.Token.Create();
		if (!TryLogin(token, Renvolia.Authentication.LoginOptions.NoLDAP, login, domain, password)
		    || token.ErrorOccured || token.AccountDisabled || token.AccountExpired)
		{
			context.Reject(IppAuthenticationMode.Basic, IppStatusCode.ClientErrorNotAuthenticated, "Invalid credentials", "Either the specified login or password is invalid.");
			return Task.CompletedTask;
		}

		context.Accept(IppAuthenticationMode.Basic, new TokenIppIdentity(token));
		return Task.CompletedTask;
	}

	/// <summary>
	/// This mode carries no password, so only the account's existence is checked, with the
	/// AccountExists option and a null password. An empty, whitespace or "anonymous" name is
	/// accepted as the anonymous identity rather than rejected.
	/// </summary>
	public override Task OnRequestingUserNameAuthentication(IppAuthContext context, string userName, CancellationToken ct)
	{
		if (String.IsNullOrWhiteSpace(userName) || userName == "anonymous")
		{ 
			context.Accept(IppAuthenticationMode.RequestingUserName, IppAnonymousIdentity.Instance);
			return Task.CompletedTask;
		}
			
		Renvolia.Authentication.Token.ParseAccount(userName, out var domain, out var login);

		var token = Renvolia.Authentication.Token.Create();
		if (!TryLogin(token, Renvolia.Authentication.LoginOptions.AccountExists, login, domain, null)
		    || token.ErrorOccured || token.AccountDisabled || token.AccountExpired)
		{
			context.Reject(IppAuthenticationMode.RequestingUserName, IppStatusCode.ClientErrorNotAuthenticated, "Invalid credentials", "Either the specified login or password is invalid.");
			return Task.CompletedTask;
		}

		context.Accept(IppAuthenticationMode.RequestingUserName, new TokenIppIdentity(token));
		return Task.CompletedTask;
	}

	/// <summary>Logs an account in: the directories refuse an unknown account or a wrong password with a SecurityException, which gives false</summary>
	private bool TryLogin(Renvolia.Authentication.Token token, Renvolia.Authentication.LoginOptions options, string login, string domain, string password)
	{
		// Only SecurityException is turned into false; any other exception from Login reaches the
		// authentication caller.
		try
		{
			return this.Watchdoc.Authentication.Login(token, options, login, domain, password);
		}
		catch (System.Security.SecurityException)
		{
			return false;
		}
	}

	#endregion

	#region Endpoints...

	/// <summary>
	/// Keyed by endpoint name, compared case-insensitively, and null until UpdateEndpoints runs.
	/// </summary>
	private Dictionary<string, IIppServerEndpoint> Endpoints { get; set; }

	public override IReadOnlyDictionary<string, IIppServerEndpoint> GetEndpoints()
	{
		return this.Endpoints ?? throw new InvalidOperationException("Endpoints have not yet been determined.");
	}

	internal void UpdateEndpoints(IEnumerable<IIppServerEndpoint> endpoints)
	{
		// ToDictionary throws ArgumentException when two endpoints have names that differ only in
		// case.
		this.Endpoints = endpoints.ToDictionary(ep => ep.Name, StringComparer.OrdinalIgnoreCase);
	}

	internal void Shutdown()
	{
		// After shutdown, GetEndpoints returns an empty dictionary instead of throwing.
		this.Endpoints = new Dictionary<string, IIppServerEndpoint>();
	}

	#endregion

	/// <summary>
	/// With a null ippJobId, the IPP id is read back from the job's SpoolerId; for example, source
	/// "IPP" with spooler id "42" becomes IPP job 42. A null owner falls back to the job's token
	/// identity, or to anonymous when the job has no token.
	/// </summary>
	private IppJob LocalJobToIppJob(IJob job, int? ippJobId, IIppIdentity owner)
	{
		if (ippJobId == null)
		{
			if (job.SpoolerSource != "IPP")
			{
				throw new InvalidOperationException($"Cannot convert non-IPP Job[{job.JobId}] to IppJob");
			}

			ippJobId = Int32.Parse(job.SpoolerId);
		}

		return new IppJob(this, ippJobId.Value, job.JobId, job.QueueId, owner ?? (job.Token is null
			? IppAnonymousIdentity.Instance
			: new TokenIppIdentity(job.Token)));
	}

	#region Devices...

	/// <summary>Attributes that every printer of this server shares, before its queue adds its own</summary>
	private static IppPrinterAttributes ComputeDefaultPrinterAttributes()
	{
		return new IppPrinterAttributes()
		{
			IppVersionsSupported = [ "1.1", "2.0" ],
			CompressionSupported = [ "none" ],
			PrinterIsAcceptingJobs = true,
			CopiesDefault = 1,
		};
	}

	private IppPrinterAttributes GetPrinterAttributesTemplate()
	{
		return m_printerAttributesTemplate ??= ComputeDefaultPrinterAttributes();
	}

	/// <summary>
	/// Every device enables the full supported list, whatever the endpoint or requested mode.
	/// </summary>
	protected override (bool Supported, IReadOnlyList<IppAuthenticationMode> ModesEnabled) ValidateAuthModeForDevice(IppContext context, IIppServerEndpoint endpoint, IppDevice device, IppAuthenticationMode authMode)
	{
		return (true, this.SupportedAuthenticationModes);
	}

	protected override bool CheckUserAccessToDevice(IIppServerEndpoint endpoint, IppDevice device, IIppIdentity user)
	{
		// Any identity whose IsValid is true may use every device; there is no per-device rule.
		if (!user.IsValid) return false;
		return true;
	}

	protected override bool CheckUserAccessToJob(IIppServerEndpoint endpoint, IppJob job, IIppIdentity user)
	{
		// An invalid identity only reaches jobs whose owner is also invalid, so such jobs are open
		// to every invalid identity. Valid identities must match the owner's Id exactly.
		if (!user.IsValid) return !job.Owner.IsValid;
		return job.Owner.Id == user.Id;
	}

	public override IppDevice GetDeviceById(string deviceId)
	{
		Contract.NotNullOrEmpty(deviceId);
		
		// Returns null, not an exception, when the queue is missing or is not a JobQueue. The
		// device id is the queue id.
		var queue = this.Watchdoc.GetQueue(deviceId);
		if (queue == null) return null;

		if (queue is not Queues.JobQueue jq) return null;

		return new IppDevice(this, jq.Id);
	}

	public override IppPrinterAttributes ComputePrinterAttributes(IppDevice device, IIppServerEndpoint endpoint, IppAttributeFilter filter)
	{
		var attr = new IppPrinterAttributes();
		// The template goes in first, then the queue's own values on top, requested with
		// IppAttributeFilter.All rather than the caller's filter.
		GetPrinterAttributesTemplate().ApplyTo(attr);

		var queue = this.Watchdoc.GetQueue(device.Id);
		if (queue is not Queues.JobQueue jq)
		{
			throw new InvalidOperationException("No such queue.");
		}

		jq.FillIppAttributes(attr, IppAttributeFilter.All);

		var uri = new List<Uri>();
		var security = new List<string>();
		var authentication = new List<string>();
		// The three lists run in parallel: with the three supported modes, each gets three
		// entries, and entry i of every list describes mode i.
		foreach(var mode in GetAuthenticationModes())
		{
			uri.Add(GetPrinterUri(endpoint, device.Id, mode));
			security.Add(endpoint.Security);
			authentication.Add(MapToIppLiteral(mode));
		}
		
		attr.PrinterUriSupported = uri;
		attr.UriSecuritySupported = security;
		attr.UriAuthenticationSupported = authentication;

		return attr;
	}

	#endregion

	#region Jobs...

	public override IppJob GetJobById(int jobId)
	{
		Contract.Positive(jobId);

		string jid = jobId.ToString();
		IJob job;
		// The lock on the shared Jobs collection covers only the scan. The match compares spooler
		// ids against the decimal text of jobId.
		lock (this.Watchdoc.Jobs)
		{
			job = this.Watchdoc.Jobs.Values.FirstOrDefault(j => j.SpoolerSource == "IPP" && j.SpoolerId == jid);
		}

		if (job == null) return null;

		return LocalJobToIppJob(job, jobId, null);
	}

	public override IppJob GetJobBySpoolerId(string spoolerId)
	{
		Contract.NotNull(spoolerId);

		// Returns null rather than throwing when the job is missing, is not from IPP, or has a
		// spooler id that does not parse as an invariant-culture integer.
		var job = this.Watchdoc.GetJob(spoolerId);
		if (job == null) return null;

		if (job.SpoolerSource != "IPP") return null;
		if (!Int32.TryParse(job.SpoolerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var jobId)) return null;

		return LocalJobToIppJob(job, jobId, null);
	}

	public override IppJobAttributes ComputeJobAttributes(IppJob job, IIppServerEndpoint endpoint, IppAttributeFilter filter)
	{
		if (this.Watchdoc.GetJob(job.SpoolerId) is not Job j)
		{
			throw new InvalidOperationException("No such job");
		}

		var attr = new IppJobAttributes();
		j.FillIppAttributes(attr, endpoint, filter);
		return attr;
	}

	public override List<IppJob> ListJobsByDevice(IppDevice device, IIppIdentity owner, int? limit)
	{
		Contract.NotNull(device);
		Contract.NotNull(owner);

		// Only token identities can list jobs. Any other identity type, anonymous included, throws
		// instead of getting an empty list.
		if (owner is not TokenIppIdentity auth)
		{
			throw new ArgumentException("Unexpected identity type " + owner.GetType().Name, nameof(owner));
		}

		var queue = this.Watchdoc.GetQueue(device.Id);
		if (queue == null || queue is not Queues.JobQueue jq)
		{
			return [ ];
		}

		var jobs = new List<Job>();
		// The filter keeps this queue's jobs, and passing owner makes every returned IppJob report
		// the caller as its owner.
		jq.ListJobs(auth.Token, jobs, false, j => j.QueueId == queue.Id, null);
		return jobs.Select(j => LocalJobToIppJob(j, null, owner)).ToList();
	}

	protected override async ValueTask<IppJob> RegisterJob(IppPrinterQueryContext context, int id, IIppIdentity owner, IppJobAttributes attributes, CancellationToken ct)
	{
		Contract.NotNull(context);
		Contract.GreaterThan(id, 0);
		ct.ThrowIfCancellationRequested();

		// Assumes the base class has resolved the device. A null owner falls back to the request's
		// user.
		var device = context.Device!;

		owner ??= context.User;

		var queue = this.Watchdoc.GetQueue(device.Id);
		if (queue == null)
		{
			throw new InvalidOperationException("Device not found.");
		}

		if (queue is not Queues.JobQueue jq)
		{
			throw new InvalidOperationException("Unsupported device queue type");
		}

		// We don't reliably know the client adress: it mostly depends on the proxies/network setups! 
		string clientIpAddress = null;
		// The address is recorded only when the remote peer is an IPEndPoint; otherwise both
		// address fields stay null.
		if (context.Context.Connection.RemotePeer is IPEndPoint remote)
		{
			clientIpAddress = remote.Address.ToString();
		}

		var cfg = new DesiredJobConfiguration()
		{
			Origin = null,
			OriginAddress = clientIpAddress,
			OriginFqdn = null,
			ClientAddress = clientIpAddress,
		};

		// For example, id 7 with no job name gives "Untitled Print Job #7".
		string name = attributes.JobName ?? ($"Untitled Print Job #{id}");

		// Invalid owners are stored as user "unknown", with a null configuration owner.
		string userId = owner.IsValid ? owner.Id : "unknown";

		// Source "IPP" with the id in decimal text is the pair that GetJobById and
		// LocalJobToIppJob later match on.
		var newJob = await jq.CreateNewJob(null, this.Clock.GetCurrentInstant().ToDateTimeOffset().LocalDateTime, "IPP", id.ToString(), userId, name, null, cfg, ct);

		newJob.JobConfiguration.Origin = newJob.Station.Name;
		newJob.JobConfiguration.Owner = owner.IsValid ? userId : null;

		// register the Queue Usage (for per-printer history)
		if (owner is TokenIppIdentity ti && this.Watchdoc.UserSettings is not null)
		{
			try
			{
				await this.Watchdoc.UserSettings.RegisterQueueUsage(
					ti.Token,
					new UserSettingsManager.UsageRecord()
					{
						QueueId = newJob.QueueId,
						Origin = newJob.JobConfiguration.Origin,
						Date = this.Clock.GetCurrentInstant(),
						Delta = 1,
						Application = null
					}, ct);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// if we fail to persist the usage, we should still return the job!
				if (e.IsLikelyBug())
				{
					Sioux.Error($"Failed to register queue usafe for {newJob}", e);
				}
				else
				{
					Sioux.Warning($"Failed to register queue usafe for {newJob}: [{e.GetType().Name}] {e.Message}");
				}
			}
		}

		return new IppJob(this, id, newJob.JobId, newJob.QueueId, owner!);
	}

	/// <summary>
	/// Before any upload, the queue must exist and be a JobQueue, and the job must exist and belong
	/// to that queue. The whole body is sent as one chunk at offset 0 and then marked complete.
	/// </summary>
	protected override async Task<long> StoreJobAsync(IppDevice ippDevice, IppJob ippJob, Slice body, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		var queue = this.Watchdoc.GetQueue(ippDevice.Id);
		if (queue == null)
		{
			throw new InvalidOperationException("Device not found.");
		}

		if (queue is not Queues.JobQueue jq)		
		{
			throw new InvalidOperationException("Unsupported device queue type");
		}

		var job = this.Watchdoc.GetJob(ippJob.SpoolerId);
		if (job == null)
		{
			throw new InvalidOperationException("Job not found.");
		}

		if (job.QueueId != queue.Id)
		{
			throw new InvalidOperationException("Device ID mismatch.");
		}

		try
		{
			if (Sioux.IsInfo) Sioux.Info($"Storing content of IPP Job[{job.JobId}] ({body.Count:N0} bytes)");

			await jq.UploadChunk(job, 0L, body, ct);

			if (Sioux.IsInfo) Sioux.Info($"Completing upload of IPP Job[{job.JobId}]...");

			await jq.MarkComplete(job, ct);
		}
		catch (Exception e)
		{
			Sioux.Error($"Failed to store IPP Job[{job.JobId}]", e);
			await jq.MarkFailed(job, ct);
			throw;
		}

		if (Sioux.IsInfo) Sioux.Info($"Upload IPP Job[{job.JobId}] has been completed successfully");

		// The reported stored length is the body size, e.g. 10,240 for a 10,240-byte body.
		return body.Count;
	}

	protected override Task<bool> CancelJob(IppDevice device, IppJob job, CancellationToken ct)
	{
		// A missing job gives false. A found job is deleted with reason ByUser, without checking
		// that it belongs to the given device.
		if (this.Watchdoc.GetJob(job.SpoolerId) is not Job j)
		{
			return Task.FromResult(false);
		}
		j.Delete(JobDeletionReason.ByUser);
		return Task.FromResult(true);
	}

	#endregion

}
