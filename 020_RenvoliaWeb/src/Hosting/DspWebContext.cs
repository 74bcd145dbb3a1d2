using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Web.Hosting
{

    using Renvolia.Injection;
    using Renvolia.Web.Hosting.Authentication;
    using Renvolia.Web.Hosting.Profiling;
    using Renvolia.Web.Owin.Hosting;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Text;
    using Renvolia.Time;

    [DebuggerDisplay("[#{m_connection.SerialId}] {m_request.m_method} {m_request.m_uri}")]
    public sealed class DspWebContext : IDspWebContext, IProfiler, IDspWebAuthenticationFeature
    {
        private readonly DspWebRequest m_request;
        private readonly DspWebResponse m_response;
        private readonly DspWebConnection m_connection;
        private IDspWebApplication m_application;
        private Dictionary<string, object?>? m_items;
        private IServiceScope? m_scope;
        private readonly CancellationToken m_cancellation;

        private DspDebugMode m_debugMode;

        private ClaimsPrincipal? m_user;
        private IAuthenticationHandler? m_authHandler = null;
        private AuthenticationManager? m_authManager;
        private Task<DspResult>? m_authTask;

        private ProfilingSession? m_profilingSession;
        private bool m_doneProfiling;

        internal DspWebContext(DspWebConnection connection)
        {
            Contract.NotNull(connection, nameof(connection));

            m_connection = connection;
            m_cancellation = connection.Cancellation;
            m_request = new DspWebRequest(this);
            m_response = new DspWebResponse(this);
        }

        public DspWebRequest Request => m_request;

        public DspWebResponse Response => m_response;

        public DspWebConnection Connection => m_connection;

        public DspWebServer Server => m_connection.Server;

        /// <summary>
        /// This requires SetApplication to have been called first.
        /// </summary>
        public IServiceProvider RequestServices => m_application.Services;

        /// <summary>
        /// Created on first access, with case-sensitive ordinal keys.
        /// </summary>
        public IDictionary<string, object?> Items => m_items ??= new Dictionary<string, object?>(StringComparer.Ordinal);

        public string? Culture { get; set; }

        public CancellationToken Cancellation => m_cancellation;

        public DspDebugMode DebugMode => m_debugMode;

        public void ForceDebugMode(bool enabled) => m_debugMode = enabled ? DspDebugMode.Forced : DspDebugMode.Disabled;

        public bool IsDebugMode => m_debugMode == DspDebugMode.Forced;

        public IDspWebApplication? ApplicationInstance => m_application;

        public string ApplicationPath => m_application?.ApplicationPath ?? string.Empty;

        public Action<IDspWebContext, object>? OnExecutionCompleteItemHandling { get; set; }

        public string ExpandVirtualPath(string path)
        {
            Contract.NotNull(path);
            // An empty path maps to the application root.
            if (path.Length == 0) return m_application.ApplicationPath;
            switch (path[0])
            {
                case '/': return path; // absolute path
                // Only the '~' is dropped, so "~/a" combines the application path with "/a".
                case '~': return UrlUtility.Combine(m_application.ApplicationPath, path.Substring(1)); // application relative
                // Any other path is resolved against the request's virtual URI.
                default: return m_request is not null ? UrlUtility.Combine(m_request.VirtualUri, path) : path; // fragment
            }
        }

        public string ExpandVirtualPath(string path, IDspWebApplication app)
        {
            Contract.NotNull(path);
            if (path.Length == 0) return app.ApplicationPath;
            switch (path[0])
            {
                case '/': return path; // absolute path
                case '~': return UrlUtility.Combine(app.ApplicationPath, path.Substring(1)); // application relative
                default: return m_request is not null ? UrlUtility.Combine(m_request.VirtualUri, path) : path; // fragment
            }
        }

        /// <summary>Set the current application instance used to serve this request</summary>
        public void SetApplication(IDspWebApplication application, bool force = false)
        {
            Contract.NotNull(application);
            // Assigning the same instance again is a no-op, and a different instance throws unless
            // force is set.
            if (!force && m_application is not null)
            {
                if (!ReferenceEquals(application, m_application)) throw new InvalidOperationException(
                    $"The web request cannot be assigned to application '{application.Id}' because it has already been assigned to application '{m_application.Id}'"
                );
                return;
            }

            m_application = application;

            if (application.ApplicationPath is { } path)
            {
                // The request's virtual path only changes when the application provides a path.
                m_request!.SetVirtualPath(path);
            }

            // This overwrites any earlier ForceDebugMode call; call ForceDebugMode after this to
            // override.
            m_debugMode = application.DebugMode;
        }

        /// <summary>Gets the effective virtual path of the current request</summary>
        public string VirtualUri => VirtualPathUtility.ToVirtual(m_request.Uri, this.ApplicationPath);

        internal void OnBeforeSendingResult(DspResult result)
        {
            if (m_profilingSession is not null)
            {
                // This only happens once Start has created a session, and it must run before the
                // result is sent for the header to appear.
                m_response.Headers.Set("X-DSP-Profiling-Session", m_profilingSession.Id);
            }
        }

        internal void OnExecutionComplete(bool failed)
        { // called by the owning connection

            // dispose the internal scope before the other items (should have been disposed while rendering the result, but who knows ?)
            m_scope?.Dispose();
            m_scope = null;

            if (m_items is { Count: > 0 })
            {
                foreach (var item in m_items.Values)
                {
                    // The hook sees each item before that item is disposed.
                    this.OnExecutionCompleteItemHandling?.Invoke(this, item!); // may have been hooked by the web app to do some cleanup
                    (item as IDisposable)?.Dispose();
                }
                // Cleared so that a repeated call neither invokes the hook again nor disposes
                // anything twice.
                m_items.Clear();
            }

            OnExecutionCompleteItemHandling = null;

            if (m_profilingSession is not null)
            {
                // Stop(false) keeps the report; if the request already stopped profiling, this
                // does nothing.
                Profiler.Stop(false);
            }
        }

        public ClaimsPrincipal User
        {
            // Reading User creates an empty principal; GetUserOrNull lets a caller tell "never
            // set" apart without allocating one.
            get => m_user ??= new ClaimsPrincipal(new ClaimsIdentity());
            set => m_user = Contract.ValueNotNull(value);
        }

        internal ClaimsPrincipal? GetUserOrNull() => m_user;

        [Obsolete]
        public IDspWebAuthenticationFeature Authentication => this;

        /// <summary>
        /// Returns empty rather than null when no user is set.
        /// </summary>
        string IDspWebAuthenticationFeature.Name => m_user?.Identity is { } identity ? identity.Name : string.Empty;

        ClaimsPrincipal IDspWebAuthenticationFeature.User { get => this.User; set => this.User = value; }

        IAuthenticationHandler? IDspWebAuthenticationFeature.Handler
        {
            get => m_authHandler;
            set => m_authHandler = value;
        }

        bool IDspWebAuthenticationFeature.IsAuthenticated => m_user?.Identity?.IsAuthenticated is true;

        /// <summary>
        /// The task is cached, so the handler runs at most once per request; later calls share the
        /// same result until Configure resets it.
        /// </summary>
        Task<DspResult> IDspWebAuthenticationFeature.AuthenticateAsync() => m_authTask ??= this.PerformAuthenticationAsync();

        void IDspWebAuthenticationFeature.Configure(AuthenticationManager manager, DspAuthenticationMode mode)
        {
            m_authManager = manager;
            // With no manager or the default mode, authentication resolves to a completed null
            // result and no handler is ever invoked.
            if (m_authManager is null || mode == default(DspAuthenticationMode))
            {
                m_authTask = DspResult.NullTask;
            }
            else
            {
                // Cleared so that the next AuthenticateAsync call starts a fresh run against the
                // new manager.
                m_authTask = null;
            }
        }

        internal Task<DspResult> PerformAuthenticationAsync()
        {
            var handler = m_authManager!.Handler;
            return handler?.InvokeAsync(this) ?? DspResult.NullTask;
        }

        ClaimsIdentity? IDspWebAuthenticationFeature.Identity
        {
            get
            {
                var identity = m_user?.Identity;
                // A non-claims identity is wrapped in a new ClaimsIdentity on every read.
                return identity is null ? null : identity is ClaimsIdentity ci ? ci : new ClaimsIdentity(identity);
            }
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            var handler = m_authHandler;
            // With no handler, the result is empty rather than null.
            if (handler is null) return Array.Empty<AuthenticationDescription>();

            var ctx = new AuthTypeContext();
            handler.GetDescriptions(ctx);
            return ctx.Results;
        }

        public bool PerformClientCacheValidation(DateTimeOffset? localModifiedDate, string? localEtag, out DspResult? result)
        {// http://www.w3.org/Protocols/rfc2616/rfc2616-sec13.html

            // + these should have an influence on the handler cache invalidation mecanisms
            //-> see http://www.8wapi.com/howto/http-header-fields-etag
            //SEE: http://www.w3.org/1999/04/Editing/
            //SEE: http://www.w3.org/1999/04/Editing/#5

            //If an OPTIONS, PUT, DELETE or POST method request successfully causes a change to the requested resource, then all caches
            //containing a cache entries for that resource SHOULD be immediately invalidated (removed from the cache) regardless of what
            //the expiration time or validator might have otherwise indicated.
            //Unsafe methods (eg PUT, DELETE) are completely atomic. Either they succeed completely or they don't
            //succeed at all, they can be retried as frequently as you like or they can be bundled into a transaction.
            //The PATCH method is not guaranteed to be atomic, so a POST method should be used instead if the client wants such guarantees

            // Setting headers

            if (localModifiedDate is not null) this.Response.LastModified = localModifiedDate.Value;
            // The validators are set before the check, so they also go out with a 304 or 412
            // response.
            if (localEtag is not null) this.Response.ETag = localEtag;

            // Evaluating headers

            if (this.Request.CheckIfClientHasLatestVersion(localModifiedDate, localEtag))
            {
                // 304 Not Modified, with original headers
                if (this.Request.IsGet || this.Request.IsHead)
                {
                    result = DspResult.NotModified;
                    // Returning true tells the caller to send this result instead of running the
                    // handler.
                    return true;
                }
                else
                {
                    // For methods other than GET and HEAD, a matching client version answers with
                    // 412 rather than 304.
                    result = DspResult.PreconditionFailed;
                    return true;
                }
            }

            // continue execution & include cache headers in response

            result = null;
            // Returning false means the caller continues normally, and the cache headers set above
            // remain on the response.
            return false;
        }

        #region Profiling...

        /// <summary>Default time provider</summary>
        public ITimeProvider Clock => m_connection.Clock ?? GlobalTime.Default;

        /// <summary>Profiling handler for this request</summary>
        public IProfiler Profiler => this;

        bool IProfiler.Enabled => !m_doneProfiling && m_profilingSession is not null;

        ProfilingSession? IProfiler.Session => m_profilingSession;

        ProfilingStep? IProfiler.Current => m_doneProfiling || m_profilingSession is null ? null : m_profilingSession.Current;

        ProfilingSession? IProfiler.Start()
        {
            if (m_doneProfiling) return null;

            // The session is created once and reused by later Start calls. It is labelled with the
            // request URI, or the connection id when there is no request. Its start time comes
            // from the connection metrics, so time spent before Start is counted.
            return m_profilingSession ??= new ProfilingSession(this.Clock, null, (m_request is null ? m_connection.Id : m_request.Uri), ProfiledAction.Server, null, m_connection.Metrics.RequestStart);
        }

        void IProfiler.Stop(bool discard)
        {
            // close the profiler,
            // convert to a report
            // store in the profiling storage

            if (m_doneProfiling) return;
            // Set before any other check, so later Stop, Start and Step calls do nothing, even
            // when no session was ever started.
            m_doneProfiling = true;

            var session = m_profilingSession;
            if (session is null)
            { // no profiling was started
                return;
            }

            if (discard)
            { // discard the session without even closing it
                // A discarded session is never ended and produces no report.
                m_profilingSession = null;
                return;
            }

            // stop the session
            session.End();

            // convert to a report
            var report = session.ProcessResults(this);

            // store the report into the appropriate storage
            if (report is not null)
            {
                // The report is keyed by the same session id that OnBeforeSendingResult writes
                // into the response header.
                ProfilerStorage.Memory.Store(session.Id, report);
            }
        }

        IDisposable? IProfiler.Step(string label, ProfiledAction kind, object? data)
        {
            if (m_doneProfiling) return null;

            // begin a profiling step, with the current context

            return m_profilingSession?.BeginStep(label, kind, data);
        }

        #endregion

        #region OWIN compat...

        public IOwinConnectionContext GetOwinState() => new DspOwinConnectionContext(this);

        #endregion

        public override string ToString()
        {
            if (m_connection is null) return String.Empty;

            return StringBuilderCache
                .Acquire(128)
                .Append(m_connection.Id).Append(':')
                .Append(m_request.HttpMethod).Append(':')
                .Append(m_request.Uri)
                .GetStringAndRelease();
        }

    }

}
