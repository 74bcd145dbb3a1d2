/*
 * Provides the shared request pipeline for an IPP print server. ExecuteAsync reads the operation
 * id of an incoming frame and parses the matching request. It then resolves and authenticates the
 * target printer or job, and passes a query context to an overridable On* handler that builds the
 * response. Printer and job URIs carry the device or job id, followed by optional auth-mode and
 * auth-token path segments: the Compute*Path methods build these paths, and the TryDecode*Uri
 * methods split them back using the prefixes fixed in the constructor. Endpoint lists, device and
 * job lookup, storage, access checks and attribute generation are abstract, and job ids come from
 * a clock-based counter guarded by a lock on the instance.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using NodaTime;

namespace Renvolia.Printing.Ipp.Server
{
	/// <summary>
	/// One instance serves many requests. GetNewJobId locks on the instance itself and updates
	/// MaximumJobIdGenerated, so any other code that locks on the same object will contend with job
	/// creation.
	/// </summary>
	public abstract class IppServerBase : IIppServer
	{

		/// <summary>
		/// A single static log sink is shared by every server instance. Call sites test IsWarning,
		/// IsInfo or IsDebug first, so the interpolated messages are built only when that level is
		/// enabled.
		/// </summary>
		protected static readonly SiouxSink Sioux = new SiouxSink("IPP", nameof(IppServerBase));

		public IppServerOptions Options { get; }

		public string BasePath { get; }

		/// <summary>
		/// Both prefixes end with '/'. The URI decoders strip the whole prefix, so the remaining
		/// path starts directly with the device or job id.
		/// </summary>
		public string PrintersPathPrefix { get; }
		public string JobsPathPrefix { get; }

		/// <summary>
		/// Drives both job id generation and job timestamps. Injecting a fixed clock makes both
		/// predictable.
		/// </summary>
		protected IClock Clock { get; }

		/// <summary>
		/// Fixed origin for job ids, which count 10 ms ticks since this instant. Moving it would
		/// shift every id generated afterwards, so new ids could fall below or collide with ids
		/// already issued.
		/// </summary>
		private static readonly Instant JobIdEpoch = NodaTime.Instant.FromUtc(2021, 1, 1, 0, 0, 0);

		/// <summary>
		/// Highest id handed out by this instance, starting at 0. GetNewJobId reads and writes it
		/// only while holding the instance lock. It is what keeps ids increasing when the clock
		/// stalls or steps backwards.
		/// </summary>
		private int MaximumJobIdGenerated = 0;

		protected IppServerBase(IppServerOptions options, IClock? clock = null)
		{
			// BasePath may not end with '/', but an empty BasePath passes this check. With an
			// empty BasePath and sub-path "printers", the prefix becomes "/printers/".
			Contract.NotNull(options);
			string basePath = options.BasePath;
			if (basePath.EndsWith("/", StringComparison.Ordinal)) throw new ArgumentException("You must not include the trailing '/' in the path", nameof(options.BasePath));
			// Sub-paths must be a bare segment such as "printers", because the prefixes below add
			// the separating slashes themselves.
			if (string.IsNullOrWhiteSpace(options.PrintersSubPath) || options.PrintersSubPath.StartsWith("/", StringComparison.Ordinal) || options.PrintersSubPath.EndsWith("/", StringComparison.Ordinal)) throw new ArgumentException("Printer sub-path must not be empty and must not start or end with '/'", nameof(options.PrintersSubPath));
			if (string.IsNullOrWhiteSpace(options.JobsSubPath) || options.JobsSubPath.StartsWith("/", StringComparison.Ordinal) || options.JobsSubPath.EndsWith("/", StringComparison.Ordinal)) throw new ArgumentException("Jobs sub-path must not be empty and must not start or end with '/'", nameof(options.JobsSubPath));

			this.Options = options;
			this.BasePath = basePath;
			// With BasePath "/ipp" and PrintersSubPath "printers", this gives "/ipp/printers/".
			// TryDecodePrinterUri compares request paths against this exact string with ordinal
			// comparison.
			this.PrintersPathPrefix = basePath + "/" + options.PrintersSubPath + "/";
			this.JobsPathPrefix = basePath + "/" + options.JobsSubPath + "/";
			// Without an injected clock the system clock is used, so job ids and creation times
			// follow wall-clock time.
			this.Clock = clock ?? SystemClock.Instance;
		}

		public abstract IReadOnlyDictionary<string, IIppServerEndpoint> GetEndpoints();

		/// <summary>
		/// Calls GetEndpoints on every lookup, so a subclass that builds the dictionary on each
		/// call pays that cost here too.
		/// </summary>
		public virtual bool TryGetEndpoint(string id, [MaybeNullWhen(false)] out IIppServerEndpoint endpoint)
		{
			return GetEndpoints().TryGetValue(id, out endpoint);
		}

		public abstract IReadOnlyList<IppAuthenticationMode> GetAuthenticationModes();

		/// <summary>
		/// Each of these authentication callbacks throws by default. ValidateUserIdentity routes
		/// requests to them according to the selected mode, so a subclass must override the
		/// callback for every mode it enables, or such requests fail with NotImplementedException.
		/// </summary>
		public virtual Task OnAnonymousAuthentication(IppAuthContext context, CancellationToken ct)
		{
			throw new NotImplementedException("Anonymous authentication is not supported");
		}

		public virtual Task OnBasicAuthentication(IppAuthContext context, string userName, string password, CancellationToken ct)
		{
			throw new NotImplementedException("Basic authentication is not supported");
		}

		public virtual Task OnRequestingUserNameAuthentication(IppAuthContext context, string userName, CancellationToken ct)
		{
			throw new NotImplementedException("Requesting User Name authentication is not supported");
		}

		public virtual Task OnBearerTokenAuthentication(IppAuthContext context, string token, CancellationToken ct)
		{
			throw new NotImplementedException("Bearer token authentication is not supported");
		}

		/// <summary>
		/// Maps a mode to its IPP protocol keyword, which differs from the path literal. Auto has
		/// no keyword and falls into the ArgumentException branch.
		/// </summary>
		public static string MapToIppLiteral(IppAuthenticationMode mode)
		{
			switch (mode)
			{
				case IppAuthenticationMode.None: return "none";
				case IppAuthenticationMode.RequestingUserName: return "requesting-user-name";
				case IppAuthenticationMode.Certificate: return "certificate";
				case IppAuthenticationMode.Basic: return "basic";
				case IppAuthenticationMode.Digest: return "digest";
				case IppAuthenticationMode.Negotiate: return "negociate";
				case IppAuthenticationMode.OAuth: return "oauth";
				default: throw new ArgumentException($"Unsupported authentication mode IPP literal '{mode}'.");
			}
		}

		/// <summary>
		/// Produces the path segment used in printer and job URIs. Auto yields null, which makes
		/// ComputePrinterPath and ComputeJobPath omit both the mode segment and the token segment.
		/// </summary>
		public static string? EncodeAuthModePathLiteral(IppAuthenticationMode authMode)
		{
			return authMode switch
			{
				IppAuthenticationMode.Auto => null, // must be skipped
				IppAuthenticationMode.None => "anonymous",
				IppAuthenticationMode.RequestingUserName => "unsafe", // UNSAFE MODE!!!
				IppAuthenticationMode.Basic => "basic",
				IppAuthenticationMode.Digest => "digest",
				IppAuthenticationMode.Negotiate => "negotiate",
				IppAuthenticationMode.Certificate => "cert",
				IppAuthenticationMode.OAuth => "oauth",
				_ => throw new ArgumentException($"Unsupported authentication mode '{authMode}'."),
			};
		}

		/// <summary>
		/// Inverse of EncodeAuthModePathLiteral. It treats a null, empty or "auto" segment as Auto
		/// and accepts two spellings for Negotiate. Any other text throws ArgumentException, which
		/// the FindAndValidate methods do not catch, so it leaves them as an ArgumentException
		/// rather than an IppException.
		/// </summary>
		public static IppAuthenticationMode DecodeAuthModePathLiteral(string? literal)
		{
			return literal switch
			{
				null or "" => IppAuthenticationMode.Auto, // must be skipped
				"auto" => IppAuthenticationMode.Auto, // must be skipped
				"anonymous" => IppAuthenticationMode.None,
				"unsafe" => IppAuthenticationMode.RequestingUserName, // UNSAFE MODE!!!
				"basic" => IppAuthenticationMode.Basic,
				"digest" => IppAuthenticationMode.Digest,
				"negotiate" or "negociate" => IppAuthenticationMode.Negotiate,
				"cert" => IppAuthenticationMode.Certificate,
				"oauth" => IppAuthenticationMode.OAuth,
				_ => throw new ArgumentException($"Unsupported authentication mode path literal '{literal}'."),
			};
		}

		/// <summary>
		/// Expects the token that follows "Basic " in an Authorization header. After Base64 and
		/// UTF-8 decoding, the text is split at the first colon only, so "user:pa:ss" gives login
		/// "user" and password "pa:ss". Text with no colon returns false.
		/// </summary>
		protected static bool TryDecodeBasicHeader(ReadOnlySpan<char> base64Token, [MaybeNullWhen(false)] out string login, [MaybeNullWhen(false)] out string password)
		{
			login = default;
			password = default;

			var s = Encoding.UTF8.GetString(Base64Encoding.FromBase64String(base64Token));
			int p = s.IndexOf(':');
			if (p < 0) return false;

			login = s[..p];
			password = s[(p + 1) ..];
			return true;

		}

		/// <summary>
		/// Ids must stay in 1..2^31-1. The base value is the elapsed time in 10 ms ticks, and the
		/// recorded maximum keeps results increasing. The lock makes read, adjust and store one
		/// step for concurrent Print-Job requests on the same instance.
		/// </summary>
		protected internal int GetNewJobId()
		{
			// RULE: JobID= [0..2^31 - 1]

			lock (this)
			{
				// We will assign an ID from the time elapsed since a fixed epoch, with a resolution of 10ms ticks.
				var elapsed = Clock.GetCurrentInstant() - JobIdEpoch;

				// Example: 12.345 s after the epoch is 12345 ms, and dividing by 10 gives 1234.5.
				// The cast truncates this to 1234, and the mask keeps it at 1234. The mask drops
				// bit 31, so the tick count wraps back toward 0 about every 248.5 days (2^31 × 10
				// ms).
				int id = (int) ((long) (elapsed.TotalMilliseconds / 10) & int.MaxValue);
				// Id 0 is never returned. A tick count that lands exactly on 0, including right
				// after a wrap, becomes 1.
				if (id == 0)
				{
					id = 1;
				}
				// Reached when the clock has not advanced past the last id, for example two calls
				// within the same 10 ms tick. When the new value is below 2^30 while the stored
				// maximum is at or above 2^30, the time value is taken to have wrapped. That small
				// value is kept and a warning is logged. Otherwise the id becomes maximum + 1.
				if (id <= this.MaximumJobIdGenerated)
				{
					// we were not able to reach this value?
					if (id < 1024 * 1024 * 1024 && this.MaximumJobIdGenerated >= 1024 * 1024 * 1024)
					{
						if (Sioux.IsWarning) Sioux.Warning("IPP Job Counter rollover detected! IPP job identifiers have exceeded 2^31 and have rolled over back to 1! This *MAY* create collision for older jobs!");
						// look like we have a rollover!
						// we might collide previous jobs, but there are no choices, because we went over the limit of MAX_INT!
					}
					else
					{
						// might be that time has drifted backward
						id = this.MaximumJobIdGenerated + 1;
						// Adding 1 to int.MaxValue wraps to a negative number. The counter then
						// restarts at 1 with the same rollover warning.
						if (id < 0)
						{
							id = 1;
							if (Sioux.IsWarning) Sioux.Warning("IPP Job Counter rollover detected! IPP job identifiers have exceeded 2^31 and have rolled over back to 1! This *MAY* create collision for older jobs!");
						}
					}
				}

				// keep track of the last generated job ID
				this.MaximumJobIdGenerated = id;
				return id;
			}
		}

		#region Printers...

		/// <summary>
		/// Escapes each segment, then appends the auth literal and, only when that literal exists,
		/// the token. Example: device "abc", mode Basic, token "t1" gives PrintersPathPrefix +
		/// "abc/basic/t1". With Auto the token is dropped and the result is PrintersPathPrefix +
		/// "abc".
		/// </summary>
		public virtual string ComputePrinterPath(string deviceId, IppAuthenticationMode authMode, string? authToken = null)
		{
			// the default printer URI is: /ipp/printers/{id}
			var path = this.PrintersPathPrefix + Uri.EscapeUriString(deviceId);

			// Target: /ipp/printers/{id}/{auth_mode}/{auth_token}
			var authLiteral = EncodeAuthModePathLiteral(authMode);
			if (authLiteral != null)
			{
				path += "/" + Uri.EscapeUriString(authLiteral);
				if (authToken != null)
				{
					path += "/" + Uri.EscapeUriString(authToken);
				}
			}

			return path;
		}

		/// <summary>
		/// Validates its inputs, then lets the endpoint turn the relative path into an absolute
		/// URI. The auth segments therefore appear in the URI handed back to clients.
		/// </summary>
		public Uri GetPrinterUri(IIppServerEndpoint endpoint, string deviceId, IppAuthenticationMode mode, string? token = null)
		{
			Contract.NotNull(endpoint);
			Contract.NotNullOrWhiteSpace(deviceId);
			return endpoint.ComputeUri(ComputePrinterPath(deviceId, mode, token));
		}

		/// <summary>
		/// Mirrors ComputePrinterPath under JobsPathPrefix. The id segment here is the spooler id
		/// passed by GetJobUri, not the numeric IPP job-id.
		/// </summary>
		public virtual string ComputeJobPath(string jobId, IppAuthenticationMode authMode, string? authToken = null)
		{
			// the default job URI is: /ipp/jobs/{id}
			var path = this.JobsPathPrefix + Uri.EscapeUriString(jobId);

			// Target: /ipp/jobs/{jobId}/{auth_mode}/{auth_token}
			var authLiteral = EncodeAuthModePathLiteral(authMode);
			if (authLiteral != null)
			{
				path += "/" + Uri.EscapeUriString(authLiteral);
				if (authToken != null)
				{
					path += "/" + Uri.EscapeUriString(authToken);
				}
			}

			return path;
		}

		/// <summary>
		/// Unlike GetPrinterUri, this only rejects a null or empty spooler id; a whitespace-only id
		/// is accepted.
		/// </summary>
		public Uri GetJobUri(IIppServerEndpoint endpoint, string spoolerId, IppAuthenticationMode authMode, string? token = null)
		{
			Contract.NotNull(endpoint);
			Contract.NotNullOrEmpty(spoolerId);
			return endpoint.ComputeUri(ComputeJobPath(spoolerId, authMode, token));
		}

		/// <summary>
		/// Null or relative URIs never match. The first endpoint whose IsSameEndpoint accepts the
		/// URI wins, in the enumeration order of GetEndpoints().Values.
		/// </summary>
		protected bool TryDetectEndpoint([NotNullWhen(true)] Uri? uri, [MaybeNullWhen(false)] out IIppServerEndpoint endpoint)
		{
			if (uri != null && uri.IsAbsoluteUri)
			{
				foreach (var ep in GetEndpoints().Values)
				{
					if (ep.IsSameEndpoint(uri))
					{
						endpoint = ep;
						return true;
					}
				}
			}

			endpoint = null;
			return false;
		}

		/// <summary>
		/// Reverses ComputePrinterPath by splitting the path after PrintersPathPrefix into at most
		/// three segments: device id, auth literal and auth token. Each segment is unescaped. Fails
		/// when the endpoint is unknown, the prefix does not match, or a fourth segment is present.
		/// </summary>
		protected bool TryDecodePrinterUri(
			Uri printerUri, 
			[MaybeNullWhen(false)] out IIppServerEndpoint endpoint,
			[MaybeNullWhen(false)] out string deviceId,
			out string? authLiteral,
			out string? authToken
		)
		{
			deviceId = null;
			authLiteral = null;
			authToken = null;

			if (!TryDetectEndpoint(printerUri, out endpoint))
			{
				return false;
			}

			string absolutePath = printerUri.AbsolutePath;
			if (!absolutePath.StartsWith(this.PrintersPathPrefix, StringComparison.Ordinal))
			{
				return false;
			}

			// Example: "/ipp/printers/abc/basic/t1" leaves "abc/basic/t1", which yields device
			// "abc", literal "basic" and token "t1". A trailing slash, as in "abc/", yields an
			// empty literal, which DecodeAuthModePathLiteral maps to Auto.
			absolutePath = absolutePath[this.PrintersPathPrefix.Length..];

			// {deviceId}/{auth_mode}/{auth_token}
			int p = absolutePath.IndexOf('/');
			if (p < 0)
			{
				deviceId = Uri.UnescapeDataString(absolutePath);
				return true;
			}

			deviceId = Uri.UnescapeDataString(absolutePath[..p]);
			absolutePath = absolutePath[(p + 1)..];

			p = absolutePath.IndexOf('/');
			if (p < 0)
			{
				authLiteral = Uri.UnescapeDataString(absolutePath);
				return true;
			}

			authLiteral = Uri.UnescapeDataString(absolutePath[..p]);
			absolutePath = absolutePath[(p+1)..];

			p = absolutePath.IndexOf('/');
			if (p < 0)
			{
				authToken = Uri.UnescapeDataString(absolutePath);
				return true;
			}

			// A further '/' after the token segment means more path than this scheme allows, so
			// the URI is rejected.
			return false;
		}

		/// <summary>
		/// Turns the printer-uri attribute into an authenticated query context. The order is:
		/// decode URI, find device, check the auth mode against the device, run
		/// ValidateUserIdentity, require a known identity, then check access. A failure at any step
		/// throws an IppException with the matching IPP status, which ends the request.
		/// </summary>
		protected virtual async ValueTask<IppPrinterQueryContext> FindAndValidateDevice(IppContext context, [NotNull] Uri? printerUri, CancellationToken ct)
		{
			if (printerUri is null)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Missing attribute", "The 'printer-uri' attribute is required.");
			}

			if (!TryDecodePrinterUri(printerUri, out var endpoint, out var deviceId, out var authLiteral, out var authToken))
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "The 'printer-uri' attribute is invalid.");
			}

			// An unrecognised auth segment throws ArgumentException here, before the device
			// lookup.
			var authMode = DecodeAuthModePathLiteral(authLiteral);
			// Recorded on the shared context before validation, so the selected mode is available
			// even when a later step throws.
			context.SelectedAuthMode = authMode;

			var device = GetDeviceById(deviceId);
			if (device == null)
			{
				throw new IppException(IppStatusCode.ClientErrorNotFound, "Device not found", "No device on this server corresponds to the specified 'printer-uri' attribute.");
			}

			// we need to make sure that the authentication mode matches one of the modes supported by the device
			var (allowed, supportedModes) = ValidateAuthModeForDevice(context, endpoint, device, authMode);
			// Stored before the allowed check, so the context still carries the modes the device
			// accepts when the request is refused.
			context.SupportedAuthModes = supportedModes;
			if (!allowed)
			{
				throw new IppException(IppStatusCode.ClientErrorForbidden, "Unsupported authentication method", "The selected authentication mode is not supported by this device.");
			}

			var authCtx = new IppAuthContext(context, endpoint, device, authMode, authToken);

			// The callback may change authCtx.AuthMode; the next line copies it back to the
			// request context. The returned query context still uses the authMode decoded from the
			// path.
			await ValidateUserIdentity(authCtx, ct);

			// it may have changed
			context.SelectedAuthMode = authCtx.AuthMode;

			// check that it is authenticated
			var user = authCtx.Identity;
			// A null identity, or one whose Type is "Unknown", is treated as not authenticated.
			// This check comes before the device access check.
			if (user == null || user.Type == "Unknown")
			{
				throw new IppException(IppStatusCode.ClientErrorNotAuthenticated, "Authentication required", "This operation requires valid credentials.");
			}

			if (!CheckUserAccessToDevice(endpoint, device, user))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Access to {device.Id} has been denied to user {user}");
				// The detailed message differs for identities whose Type is "Anonymous", but the
				// status code is the same.
				throw new IppException(IppStatusCode.ClientErrorNotAuthorized, "Unauthorized", user.Type == "Anonymous" ? "Anonymous access is denied" : "Access is denied.");
			}

			return new IppPrinterQueryContext(context)
			{
				Endpoint = endpoint,
				AuthMode = authMode,
				AuthToken = authToken,
				Device = device,
				User = user,
			};
		}

		#endregion

		#region Jobs...

		/// <summary>
		/// Job counterpart of TryDecodePrinterUri, with the same segment layout under
		/// JobsPathPrefix. Note the out parameter order: spoolerId comes before endpoint here,
		/// unlike the printer decoder.
		/// </summary>
		protected bool TryDecodeJobUri(
			Uri jobUri,
			[MaybeNullWhen(false)] out string spoolerId,
			[MaybeNullWhen(false)] out IIppServerEndpoint endpoint,
			out string? authMode,
			out string? authToken
		)
		{
			spoolerId = null;
			authMode = null;
			authToken = null;

			if (!TryDetectEndpoint(jobUri, out endpoint))
			{
				return false;
			}

			var path = jobUri.AbsolutePath;
			if (!path.StartsWith(this.JobsPathPrefix, StringComparison.Ordinal))
			{
				return false;
			}

			path = path[this.JobsPathPrefix.Length..];

			// {jobId}/{auth_mode}/{auth_token}
			const char SEP = '/';

			int p = path.IndexOf(SEP);
			if (p < 0)
			{
				// The spooler id segment is returned exactly as it appears in the path, without
				// UnescapeDataString. Only the auth segments are unescaped.
				spoolerId = path;
				return true;
			}

			spoolerId = path![..p];

			path = path[(p + 1) ..];
			p = path.IndexOf(SEP);
			if (p < 0)
			{
				authMode = Uri.UnescapeDataString(path);
				return true;
			}

			authMode = Uri.UnescapeDataString(path[..p]);

			path = path[(p + 1) ..];
			p = path.IndexOf(SEP);
			if (p < 0)
			{
				authToken = Uri.UnescapeDataString(path);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Accepts either a job-uri, or a printer-uri plus job-id, but not both. The two branches
		/// find the device and job in different orders. Both then run the same mode check and
		/// identity validation, and both end with shared authentication, device access and job
		/// access checks.
		/// </summary>
		protected virtual async ValueTask<IppJobQueryContext> FindAndValidateJob(IppContext context, Uri printerUri, int? jobId, Uri? jobUri, CancellationToken ct)
		{
			// Both URIs being null is the only case rejected here. A printer-uri without a job-id
			// is caught later in the printer branch.
			if (printerUri == null && jobUri == null)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "Neither the 'job-uri' attribute, or both 'printer-uri' and 'job-id' attributes were specified.");
			}

			// It is invalid to include both a job-uri and a printer-uri.
			if (printerUri != null && jobUri != null)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "Both 'printer-uri' and 'job-uri' attributes cannot be present at the same time.");
			}

			string authToken;
			IIppServerEndpoint endpoint;
			IppAuthenticationMode authMode;
			IppDevice? device;
			IppJob? job;
			IppAuthContext authCtx;
			IIppIdentity? user;
			// job-uri branch: the job is found first by spooler id, and its device comes from
			// job.DeviceId. A missing job or device is reported as 404 before any authentication
			// takes place.
			if (jobUri != null)
			{
				// decode the job-uri
				if (!TryDecodeJobUri(jobUri, out var spoolerId, out endpoint, out var authModeStr, out authToken))
				{
					throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "The 'job-uri' attribute is invalid.");
				}

				authMode = DecodeAuthModePathLiteral(authModeStr);

				job = GetJobBySpoolerId(spoolerId);
				if (job == null)
				{
					throw new IppException(IppStatusCode.ClientErrorNotFound, "Job not found", "No job on this server corresponds to the specified 'job-uri' attribute.");
				}

				device = GetDeviceById(job.DeviceId);
				if (device == null)
				{
					// A job whose device no longer resolves gets the same "Job not found" answer
					// as a missing job.
					throw new IppException(IppStatusCode.ClientErrorNotFound, "Job not found", "No job on this server corresponds to the specified 'job-uri' attribute.");
				}

				// Validate the auth mode / token

				context.SelectedAuthMode = authMode;

				// we need to make sure that the authentication mode matches one of the modes supported by the device
				var (allowed, supportedModes) = ValidateAuthModeForDevice(context, endpoint, device, authMode);
				context.SupportedAuthModes = supportedModes;
				if (!allowed)
				{
					throw new IppException(IppStatusCode.ClientErrorForbidden, "Unsupported authentication method", "The selected authentication mode is not supported by this device.");
				}

				authCtx = new IppAuthContext(context, endpoint, device, authMode, authToken);

				await ValidateUserIdentity(authCtx, ct);

				// it may have changed
				context.SelectedAuthMode = authCtx.AuthMode;

				// Unlike FindAndValidateDevice, this path rethrows any error that the identity
				// validation left on the auth context, before reading the identity.
				if (authCtx.Error != null)
				{
					throw authCtx.Error;
				}

				// We need to extract the actual user from the token
				user = authCtx.Identity;
			}
			else
			{
				// printer-uri branch: the device is resolved and the user is authenticated first,
				// and only then is the numeric job looked up.
				if (!jobId.HasValue)
				{
					throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "Required attribute 'job-id' is missing.");
				}

				// we will decode the printer uri to extract the device
				if (!TryDecodePrinterUri(printerUri, out endpoint, out var deviceId, out var authModeStr, out authToken))
				{
					throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "The 'printer-uri' attribute is invalid.");
				}

				authMode = DecodeAuthModePathLiteral(authModeStr);

				device = GetDeviceById(deviceId);
				if (device == null)
				{
					throw new IppException(IppStatusCode.ClientErrorNotFound, "Device not found", "No device on this server corresponds to the specified 'printer-uri' attribute.");
				}

				context.SelectedAuthMode = authMode;

				// we need to make sure that the authentication mode matches one of the modes supported by the device
				var (allowed, supportedModes) = ValidateAuthModeForDevice(context, endpoint, device, authMode);
				context.SupportedAuthModes = supportedModes;
				if (!allowed)
				{
					throw new IppException(IppStatusCode.ClientErrorForbidden, "Unsupported authentication method", "The selected authentication mode is not supported by this device.");
				}

				authCtx = new IppAuthContext(context, endpoint, device, authMode, authToken);

				await ValidateUserIdentity(authCtx, ct);

				// it may have changed
				context.SelectedAuthMode = authCtx.AuthMode;

				if (authCtx.Error != null)
				{
					throw authCtx.Error;
				}

				// We need to extract the actual user from the token
				user = authCtx.Identity;

				// now the job
				job = GetJobById(jobId.Value);
				if (job == null)
				{
					throw new IppException(IppStatusCode.ClientErrorNotFound, "Job not found", "No job on this server corresponds to the specified 'printer-uri' and 'job-uri' attribute.");
				}

				// A job id that exists but belongs to another printer is reported as not found. It
				// is not treated as a mismatch error.
				if (job.DeviceId != device.Id)
				{ 
					// wrong printer ???
					throw new IppException(IppStatusCode.ClientErrorNotFound, "Job not found", "No job on this server corresponds to the specified 'printer-uri' and 'job-uri' attribute.");
				}
			}

			// check that it is authenticated
			if (user == null || user.Type == "Unknown")
			{
				// Shared by both branches: an identity that is null or "Unknown" fails here. After
				// that the device check runs before the job check, so a user without device access
				// never reaches CheckUserAccessToJob.
				throw new IppException(IppStatusCode.ClientErrorNotAuthenticated, "Authentication required", "This operation requires valid credentials.");
			}

			// now check if the device is accessible
			if (!CheckUserAccessToDevice(endpoint, device, user))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Access to {job} device has been denied to user '{user}'");
				throw new IppException(IppStatusCode.ClientErrorNotAuthorized, "Unauthorized", "Access id denied.");
			}

			// now check if the job is accessible
			if (!CheckUserAccessToJob(endpoint, job, user))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Access to {job} has been denied to user '{user}'");
				throw new IppException(IppStatusCode.ClientErrorNotAuthorized, "Unauthorized", "Access id denied.");
			}

			// AuthMode is the mode decoded from the URI, which is the one later used to rebuild
			// job and printer URIs for the response.
			return new IppJobQueryContext(context)
			{
				Endpoint = endpoint,
				AuthMode = authMode,
				AuthToken = authToken,
				Device = device,
				Job = job,
				User = user,
			};
		}

		/// <summary>
		/// Called by OnPrintJob with a fresh id from GetNewJobId, before the document is stored.
		/// The returned IppJob supplies the spooler id used in the job URI.
		/// </summary>
		protected abstract ValueTask<IppJob> RegisterJob(IppPrinterQueryContext context, int jobId, IIppIdentity owner, IppJobAttributes attributes, CancellationToken ct);

		/// <summary>
		/// Receives the document data that followed the Print-Job attributes. OnPrintJob awaits it
		/// but discards the returned number.
		/// </summary>
		protected abstract Task<long> StoreJobAsync(IppDevice ippDevice, IppJob ippJob, Slice body, CancellationToken ct);
		/// <summary>
		/// Returning false makes OnCancelJob answer with ClientErrorNotPossible instead of success.
		/// </summary>
		protected abstract Task<bool> CancelJob(IppDevice device, IppJob job, CancellationToken ct);

		#endregion

		/// <summary>
		/// Returns null when the filter names no attributes. Otherwise it returns a collection,
		/// possibly empty, that maps each requested name missing from the attributes to
		/// IppValues.NoValue. Example: requested ["job-id", "foo"] against a collection holding
		/// only job-id yields { foo: NoValue }.
		/// </summary>
		protected IppCollection? DeriveUnsupportedAttributes(IppCollection attributes, IppAttributeFilter filter)
		{
			IppCollection? unsupported = null;
			var requested = filter.Names;
			if (requested is { Count: > 0 })
			{
				unsupported = new IppCollection();
				foreach (var attr in requested)
				{
					if (!attributes.ContainsKey(attr))
					{
						unsupported.Add(attr, IppValues.NoValue);
					}
				}
			}

			return unsupported;
		}

		/// <summary>
		/// With no names in the filter, all attributes pass. The same instance is returned unless
		/// alwaysCopy asks for a new collection.
		/// </summary>
		protected IppCollection Filter(IppCollection attributes, IppAttributeFilter filter, bool alwaysCopy = false)
		{
			var names = filter.Names;
			if (names is null or { Count: 0 })
			{
				return alwaysCopy ? new IppCollection(attributes) : attributes;
			}

			// we allocate a dictionary with the size of the filter,
			var result = new IppCollection(names.Count);
			foreach (var attr in names)
			{
				if (attributes.TryGetValue(attr, out var val))
				{
					result[attr] = val;
				}
			}

			return result;
		}

		/// <summary>
		/// Dispatches on the frame's operation id. Printer-level operations are validated through
		/// FindAndValidateDevice and job-level operations through FindAndValidateJob. The Microsoft
		/// ping goes straight to its handler with no printer, job or user validation. IppExceptions
		/// from parsing or validation propagate to the caller.
		/// </summary>
		public async Task<IppResponseMessage> ExecuteAsync(IppContext context, CancellationToken ct)
		{
			// Decode!
			switch (context.Frame.OperationId)
			{
				case IppOperationId.GetPrinterAttributes:
				{
					var req = IppGetPrinterAttributesRequest.Parse(context.Frame);
					var printerQueryContext = await FindAndValidateDevice(context, req.PrinterUri, ct);

					var res = await OnGetPrinterAttributes(printerQueryContext, req, ct).ConfigureAwait(false);

					return res;
				}
				// For Print-Job the frame holds only the attributes, and the document bytes come
				// separately from context.Data.
				case IppOperationId.PrintJob:
				{
					// we need to first read the attributes that precede the document body
					var req = IppPrintJobRequest.Parse(context.Frame);

					var printerQueryContext = await FindAndValidateDevice(context, req.PrinterUri, ct);

					var res = await OnPrintJob(printerQueryContext, req, context.Data, ct).ConfigureAwait(false);

					return res;
				}
				case IppOperationId.GetJobs:
				{
					var req = IppGetJobsRequest.Parse(context.Frame);
					var printerQueryContext = await FindAndValidateDevice(context, req.PrinterUri, ct);

					var res = await OnGetJobs(printerQueryContext, req, ct).ConfigureAwait(false);

					return res;
				}
				case IppOperationId.GetJobAttributes:
				{
					var req = IppGetJobAttributesRequest.Parse(context.Frame);
					// Get-Job-Attributes and Cancel-Job pass all three addressing attributes.
					// FindAndValidateJob decides which combination is valid.
					var jobQueryContext = await FindAndValidateJob(context, req.PrinterUri, req.JobId, req.JobUri, ct);

					var res = await OnGetJobAttributes(jobQueryContext, req, ct).ConfigureAwait(false);

					return res;
				}
				case IppOperationId.ValidateJob:
				{
					var req = IppValidateJobRequest.Parse(context.Frame);

					var printerQueryContext = await FindAndValidateDevice(context, req.PrinterUri, ct);

					var res = await OnValidateJob(printerQueryContext, req, ct).ConfigureAwait(false);

					return res;
				}
				case IppOperationId.CancelJob:
				{
					var req = IppCancelJobRequest.Parse(context.Frame);
					var jobQueryContext = await FindAndValidateJob(context, req.PrinterUri, req.JobId, req.JobUri, ct);

					var res = await OnCancelJob(jobQueryContext, req, ct).ConfigureAwait(false);

					return res;
				}

				// Handled without parsing any printer-uri, so it needs no device or credentials.
				case IppOperationId.Microsoft4000:
				{
					var req = IppMicrosoftPingRequest.Parse(context.Frame);
					return await OnMicrosoftPing(context, req, ct).ConfigureAwait(false);
				}

				default:
				{
					// Unknown operations get a ServerErrorOperationNotSupported response. The code
					// is shown as four hex digits, for example 0x000B.
					throw new IppException(IppStatusCode.ServerErrorOperationNotSupported, "Operation Not Supported", $"The operation '0x{(ushort) context.Frame.OperationId:X04}' is not supported by this server.");
				}
			}
		}

		/// <summary>Validate user's identity before executing an operation</summary>
		protected async Task ValidateUserIdentity(IppAuthContext ctx, CancellationToken ct)
		{
			// Picks the authentication callback according to ctx.AuthMode. A request it cannot
			// authenticate is marked through ctx.Reject rather than by throwing, except for
			// Negotiate, which throws.
			switch (ctx.AuthMode)
			{
				// Auto infers the mechanism in this order: an Authorization header starting with
				// "Basic ", then a non-blank requesting-user-name attribute, then anonymous
				// access.
				case IppAuthenticationMode.Auto:
				{
					// infer authentication from context
					if (ctx.Context.AuthorizationHeader != null && ctx.Context.AuthorizationHeader.StartsWith("Basic ", StringComparison.Ordinal))
					{
						// Offset 6 skips the "Basic " prefix, including its trailing space,
						// leaving only the Base64 token.
						if (!TryDecodeBasicHeader(ctx.Context.AuthorizationHeader.AsSpan(6), out var login, out var password))
						{
							ctx.Reject(IppAuthenticationMode.Basic, IppStatusCode.ClientErrorNotAuthenticated, "Authentication required", "Access to this device requires valid credentials.");
							return;
						}

						await OnBasicAuthentication(ctx, login, password, ct);
					}
					else if (!string.IsNullOrWhiteSpace(ctx.Context.RequestingUserName))
					{
						// see RFC 8011 [Section 16.3.6] 
						// https://datatracker.ietf.org/doc/html/rfc8011#section-16.3.6
						// This mode is NOT secure!
						await OnRequestingUserNameAuthentication(ctx, ctx.Context.RequestingUserName, ct);
					}
					else
					{
						// Reached with no Basic header and no user name. With the base
						// implementation this throws unless a subclass overrides
						// OnAnonymousAuthentication.
						await OnAnonymousAuthentication(ctx, ct);
					}
					break;
				}
				case IppAuthenticationMode.None:
				{
					await OnAnonymousAuthentication(ctx, ct);
					break;
				}
				case IppAuthenticationMode.RequestingUserName:
				{
					// Narrows the advertised modes to this single mode. This replaces whatever
					// ValidateAuthModeForDevice stored on the context earlier.
					ctx.Context.SupportedAuthModes = new[] { IppAuthenticationMode.RequestingUserName };
					// see RFC 8011 [Section 16.3.6] 
					// https://datatracker.ietf.org/doc/html/rfc8011#section-16.3.6
					// This mode is NOT secure!
					await OnRequestingUserNameAuthentication(ctx, ctx.Context.RequestingUserName, ct);
					break;
				}
				case IppAuthenticationMode.Negotiate:
				{
					throw new NotImplementedException("Negociate is not supported at the moment");
				}
				case IppAuthenticationMode.Basic:
				{
					// The header must be present, start with "Basic " and decode to
					// login:password. Any failure rejects with mode Basic, and
					// OnBasicAuthentication is not called.
					ctx.Context.SupportedAuthModes = new[] { IppAuthenticationMode.Basic };
					if (ctx.Context.AuthorizationHeader == null || !ctx.Context.AuthorizationHeader.StartsWith("Basic ", StringComparison.Ordinal)
					  || !TryDecodeBasicHeader(ctx.Context.AuthorizationHeader.AsSpan(6), out var login, out var password)
					)
					{
						ctx.Reject(IppAuthenticationMode.Basic, IppStatusCode.ClientErrorNotAuthenticated, "Authentication required", "Access to this device requires valid credentials.");
						return;
					}

					await OnBasicAuthentication(ctx, login, password, ct);
					break;
				}
				// Digest, Certificate, OAuth and any other mode without a branch are rejected as
				// not authenticated.
				default:
				{
					ctx.Reject(ctx.AuthMode, IppStatusCode.ClientErrorNotAuthenticated, "Authentication required", "Access to this device requires valid credentials.");
					break;
				}
			};
		}

		/// <summary>
		/// Builds the job attributes, registers the job to reserve its id, stores the document,
		/// then answers with the job's id, URI and state. Registration comes before storage, so
		/// StoreJobAsync receives an IppJob that already has its spooler id.
		/// </summary>
		protected virtual async ValueTask<IppPrintJobResponse> OnPrintJob(IppPrinterQueryContext context, IppPrintJobRequest req, Slice body, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var registrationTime = Clock.GetCurrentInstant();

			if (Sioux.IsInfo) Sioux.Info($"IPP Print-Job(name='{req.DocumentName}', fmt='{req.DocumentFormat?.FirstOrDefault()}') on {context.Device} by {context.User}");

			// We have a document, we need to create a job for this

			var id = GetNewJobId();

			var templateJobAttributes = req.JobTemplate;
			var createJobAttributes = new IppJobAttributes();
			// The job template is copied in first, so the explicit assignments below overwrite any
			// template values for these attributes.
			templateJobAttributes?.CopyTo(createJobAttributes.GetCollection());
			createJobAttributes.JobId = id;
			createJobAttributes.JobPrinterUri = req.PrinterUri!;
			// When the template has no UUID, a new one is made in the form "urn:" followed by the
			// GUID text.
			createJobAttributes.JobUuid = templateJobAttributes?.JobUuid ?? new Uri("urn:" + Guid.NewGuid());
			createJobAttributes.JobState = IppJobState.Pending;
			createJobAttributes.JobStateReasons = new[] { "none" };
			// Precedence is the request's job-name, then the template's, then a generated name.
			// For example, id 1234 gives "New Job #1234".
			createJobAttributes.JobName = req.JobName ?? templateJobAttributes?.JobName ?? "New Job #" + id;
			// The originating user comes from the template first, then from requesting-user-name,
			// then falls back to "Anonymous". It is not taken from the authenticated identity.
			createJobAttributes.JobOriginatingUserName = templateJobAttributes?.JobOriginatingUserName ?? req.RequestingUserName ?? "Anonymous";
			createJobAttributes.DocumentFormat = templateJobAttributes?.DocumentFormat ?? req.DocumentFormat?.FirstOrDefault();
			// The checked cast throws OverflowException if Unix seconds ever exceed int.MaxValue,
			// instead of storing a wrapped value.
			createJobAttributes.TimeAtCreation = checked((int) registrationTime.ToUnixTimeSeconds());
			createJobAttributes.TimeAtCompleted = null;
			createJobAttributes.TimeAtProcessing = null;
			createJobAttributes.DateTimeAtCreation = registrationTime.ToDateTimeOffset();
			createJobAttributes.DateTimeAtCompleted = null;
			createJobAttributes.DateTimeAtProcessing = null;

			// register and "reserve" the Job ID
			var ippJob = await RegisterJob(context, id, context.User, createJobAttributes, ct);

			// store job document
			await StoreJobAsync(context.Device, ippJob, body, ct).ConfigureAwait(false);

			// The response is limited to the fields Print-Job reports. JobUri and JobId are then
			// set from the registered job, so they do not depend on what ComputeJobAttributes
			// fills in.
			var filterAttributes = PrintJobFilter;
			var res = ComputeJobAttributes(ippJob, context.Endpoint, filterAttributes);
			res.JobUri = GetJobUri(context.Endpoint, ippJob.SpoolerId, context.AuthMode, context.AuthToken);
			res.JobId = ippJob.Id;

			return new IppPrintJobResponse()
			{
				StatusCode = IppStatusCode.SuccessfulOk,
				StatusMessage = "Job Submitted",

				JobId = ippJob.Id,
				JobUri = res.JobUri,
				JobState = res.JobState,
				JobStateReasons = res.JobStateReasons
			};
		}

		/// <summary>
		/// Logs the request and answers successful-ok. By this point FindAndValidateDevice has
		/// already accepted the printer and the user.
		/// </summary>
		protected virtual ValueTask<IppValidateJobResponse> OnValidateJob(IppPrinterQueryContext context, IppValidateJobRequest req, CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info($"IPP Validate-Job(name='{req.DocumentName}', fmt='{req.DocumentFormat?.FirstOrDefault()}') on {context.Device} by {context.User}");

			var templateAttributes = req.JobTemplate;

			return new ValueTask<IppValidateJobResponse>(new IppValidateJobResponse()
			{
				StatusCode = IppStatusCode.SuccessfulOk,
				StatusMessage = "Job Validated",
			});
		}

		/// <summary>
		/// Relies on FindAndValidateJob having checked device and job access. The outcome depends
		/// solely on what CancelJob returns.
		/// </summary>
		protected virtual async ValueTask<IppCancelJobResponse> OnCancelJob(IppJobQueryContext context, IppCancelJobRequest req, CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info($"IPP Cancel-Job() on {context.Job} by {context.User} with message: '{req.Message}'");

			var canceled = await CancelJob(context.Device, context.Job, ct);
			if (!canceled)
			{
				return new IppCancelJobResponse()
				{
					StatusCode = IppStatusCode.ClientErrorNotPossible,
					DetailedStatusMessage = "The job was not canceled."
				};
			}

			return new IppCancelJobResponse()
			{
				StatusCode = IppStatusCode.SuccessfulOk,
				DetailedStatusMessage = "The job was canceled."
			};
		}

		/// <summary>
		/// A null result is turned by FindAndValidateJob into a ClientErrorNotFound response.
		/// </summary>
		public abstract IppJob? GetJobById(int jobId);

		public abstract IppJob? GetJobBySpoolerId(string spoolerId);

		/// <summary>
		/// Used by Get-Jobs when the request has no requested-attributes, so that the default
		/// answer lists only job-uri and job-id.
		/// </summary>
		private static readonly IppAttributeFilter GetJobsDefaultFilter = IppAttributeFilter.Return("job-uri", "job-id");

		protected virtual async ValueTask<IppGetJobsResponse> OnGetJobs(IppPrinterQueryContext context, IppGetJobsRequest req, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// A missing requested-attributes attribute makes Return yield null, which selects the
			// default filter.
			var filter = IppAttributeFilter.Return(req.GetAttribute("requested-attributes")) ?? GetJobsDefaultFilter;

			if (Sioux.IsInfo) Sioux.Info($"IPP Get-Jobs(which-jobs='{req.WhichJobs}', my-jobs={req.MyJobs}, limit={req.Limit}) on {context.Device} by {context.User}: {filter}");

			IppJobAttributes[] jobs;
			// Invalid or anonymous users get an empty list instead of an error, as do requests for
			// completed jobs.
			if (!context.User.IsValid || context.User.Type == "Anonymous")
			{
				jobs = Array.Empty<IppJobAttributes>();
			}
			else if (req.WhichJobs == "completed")
			{
				jobs = Array.Empty<IppJobAttributes>();
			}
			else
			{
				// active or not-completed
				var l = ListJobsByDevice(context.Device, context.User, req.Limit);
				// The result array matches the count returned by ListJobsByDevice. The limit
				// request attribute is passed through, and applying it is the subclass's job.
				jobs = new IppJobAttributes[l.Count];
				var endpoint = context.Endpoint;
				for (int i = 0; i < jobs.Length; i++)
				{
					var job = l[i];
					var js = ComputeJobAttributes(l[i], context.Endpoint, filter);

					// The URIs are built from the request's own auth mode and token, so the links
					// returned carry the same auth segments the client used.
					if (filter.ShouldInclude("job-uri"))
					{
						js.JobUri = GetJobUri(endpoint, job.SpoolerId, context.AuthMode, context.AuthToken);
					}
					if (filter.ShouldInclude("job-id"))
					{
						js.JobId = job.Id;
					}
					if (filter.ShouldInclude("job-printer-uri"))
					{
						js.JobPrinterUri = GetPrinterUri(endpoint, job.DeviceId, context.AuthMode, context.AuthToken);
					}

					jobs[i] = js;
				}
			}

			return new IppGetJobsResponse
			{
				StatusMessage = "successful-ok",
				Jobs = jobs,
			};
		}

		/// <summary>
		/// Called only for active or not-completed requests from non-anonymous users. The owner
		/// argument is the authenticated identity.
		/// </summary>
		public abstract List<IppJob> ListJobsByDevice(IppDevice device, IIppIdentity owner, int? limit);

		/// <summary>
		/// Restricts the attributes computed for the Print-Job response to the job-status fields.
		/// </summary>
		private readonly IppAttributeFilter PrintJobFilter = IppAttributeFilter.Return("job-uri", "job-id", "job-state", "job-state-reasons", "job-state-message", "number-of-intervening-jobs");

		/// <summary>
		/// Returns the requested attributes of one job. JobUri, JobId and JobPrinterUri are filled
		/// in after ComputeJobAttributes so they reflect the request's endpoint and auth segments,
		/// and names still missing are reported as unsupported.
		/// </summary>
		protected virtual async ValueTask<IppGetJobAttributesResponse> OnGetJobAttributes(IppJobQueryContext context, IppGetJobAttributesRequest req, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var filter = IppAttributeFilter.Return(req.GetAttribute("requested-attributes")) ?? IppAttributeFilter.All;

			if (Sioux.IsInfo) Sioux.Info($"IPP Get-Job-Attributes() on Job[{context.Job.SpoolerId}] by {context.User}: {filter}");

			// When the authenticated user is not the job's owner, an empty response is returned
			// with no job attributes instead of an error status.
			if (!context.Job.Owner.Equals(context.User))
			{
				return new IppGetJobAttributesResponse();
			}

			var js = ComputeJobAttributes(context.Job, context.Endpoint, filter);
			if (filter.ShouldInclude("job-uri"))
			{
				js.JobUri = GetJobUri(context.Endpoint, context.Job.SpoolerId, context.AuthMode, context.AuthToken);
			}
			if (filter.ShouldInclude("job-id"))
			{
				js.JobId = context.Job.Id;
			}
			if (filter.ShouldInclude("job-printer-uri"))
			{
				js.JobPrinterUri = GetPrinterUri(context.Endpoint, context.Job.DeviceId, context.AuthMode, context.AuthToken);
			}

			return new IppGetJobAttributesResponse
			{
				StatusMessage = "successful-ok",
				Job = js,
				UnsupportedAttributes = DeriveUnsupportedAttributes(js.GetCollection(), filter),
			};
		}

		protected virtual async ValueTask<IppGetPrinterAttributesResponse> OnGetPrinterAttributes(IppPrinterQueryContext context, IppGetPrinterAttributesRequest req, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// Without requested-attributes, every printer attribute is computed.
			var filter = IppAttributeFilter.Return(req.GetAttribute("requested-attributes")) ?? IppAttributeFilter.All;
			if (Sioux.IsInfo) Sioux.Info($"IPP Get-Printer-Attributes on {context.Device} by {context.User}: {filter}");

			var pa = ComputePrinterAttributes(context.Device, context.Endpoint, filter);

			return new IppGetPrinterAttributesResponse
			{
				StatusMessage = "successful-ok",
				Printer = pa,
				UnsupportedAttributes = DeriveUnsupportedAttributes(pa.GetCollection(), filter),
			};
		}

		/// <summary>
		/// Answers with an empty response and only logs the remote peer. No device or user context
		/// exists for this operation.
		/// </summary>
		protected virtual ValueTask<IppMicrosoftPingResponse> OnMicrosoftPing(IppContext context, IppMicrosoftPingRequest req, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			if (Sioux.IsDebug) Sioux.Debug($"IPP MS-Ping() from {context.Connection.RemotePeer}");

			return new ValueTask<IppMicrosoftPingResponse>(new IppMicrosoftPingResponse());
		}

		/// <summary>Compute the printer's IPP attributes</summary>
		/// <remarks>
		/// <para>If <see cref="IppAttributeFilter.IsAll"/> is true, the implementation SHOULD return a copy of all the attributes of the printer, otherwise it SHOULD check <see cref="IppAttributeFilter.ShouldInclude"/> for each attribute.</para>
		/// </remarks>
		public abstract IppPrinterAttributes ComputePrinterAttributes(IppDevice device, IIppServerEndpoint endpoint, IppAttributeFilter filter);

		/// <summary>Compute the job's IPP attributes</summary>
		/// <remarks>
		/// <para>If <see cref="IppAttributeFilter.IsAll"/> is true, the implementation SHOULD return a copy of all the attributes of the job, otherwise it SHOULD check <see cref="IppAttributeFilter.ShouldInclude"/> for each attribute.</para>
		/// </remarks>
		public abstract IppJobAttributes ComputeJobAttributes(IppJob job, IIppServerEndpoint endpoint, IppAttributeFilter filter);

		/// <summary>
		/// A null result is turned by the FindAndValidate methods into a ClientErrorNotFound
		/// response.
		/// </summary>
		public abstract IppDevice? GetDeviceById(string deviceId);

		/// <summary>Checks if a user is allowed access to a specific printer</summary>
		/// <returns>true is access is granted, otherwise false.</returns>
		protected abstract bool CheckUserAccessToDevice(IIppServerEndpoint endpoint, IppDevice device, IIppIdentity user);

		/// <summary>
		/// Called only after CheckUserAccessToDevice has granted access to the job's device. False
		/// yields ClientErrorNotAuthorized.
		/// </summary>
		protected abstract bool CheckUserAccessToJob(IIppServerEndpoint endpoint, IppJob job, IIppIdentity user);

		/// <summary>
		/// Supported decides whether the request may continue. ModesEnabled is stored on the
		/// context before that decision is applied, even when the request is refused.
		/// </summary>
		protected abstract (bool Supported, IReadOnlyList<IppAuthenticationMode> ModesEnabled) ValidateAuthModeForDevice(IppContext context, IIppServerEndpoint endpoint, IppDevice device, IppAuthenticationMode authMode);

	}

}
