// ReSharper disable NonReadonlyMemberInGetHashCode
// ReSharper disable CSharpWarnings::CS1591
namespace Renvolia.Authentication
{
	using System;
	using System.Collections;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Data;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Security;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Collections.Caching;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.IO;
	using Renvolia.IO.Compression;
	using Renvolia.IO.Hashing;
	using Renvolia.Integration;
	using Renvolia.Monads;
	using Renvolia.Security.Cryptography;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Time;
	using Renvolia.Tools;
#if USE_AUTHMAN_COMBINED
	using Renvolia.Windows.Authentification;
	using Renvolia.Windows.Configuration;
#else
	using Renvolia.Authentification;
	using Renvolia.Configuration;
#endif
#if NETFRAMEWORK
	using Renvolia.Collections;
	using Renvolia.Data;
	using Renvolia.Serialization.Xml;
#endif

	[DebuggerDisplay("Id={m_id}, Auth={m_authority.Id}, Hits={m_profHits}, LastError={m_lastErrorDate}/{m_lastErrorMessage}")]
	public sealed class UserDirectory
	{
		private static readonly SiouxSink Sioux = new("AUTH", "UserDirectory");

		public event DirectoryResetEvent OnReset;

		#region Internal state...

		private readonly bool m_isSystem;
		private readonly string m_id;
		private readonly string m_xpath;

		private IAuthority m_authority;
		private ConfigNode m_config;
		private ConfigNode m_configLdap;
		private ConfigNode m_configBinding;

		private string m_lastErrorMessage;
		private DateTime m_lastErrorDate;
		private bool m_noLuckYet;

		private long m_profHits;
		private long m_profFailures;
		private TimeSpan m_profTotal;
		private long m_profFreezes;
		private TimeSpan m_profMax;
		private static readonly TimeSpan FREEZE_DELAY = TimeSpan.FromSeconds(1);
		private TimeSpan m_profLast;
		private long m_profCacheHits;
		private long m_profCacheMiss;
		private readonly Dictionary<string, CacheDescriptor> m_caches = new(StringComparer.Ordinal);
		private CircuitBreaker m_breaker;
		private CancellationTokenSource m_cts = new();
		private ITimeProvider m_clock;
		private ConcurrentDictionary<string, object> m_data;
		private bool m_cacheDirty;

		private const int CACHEDUMP_VERSION_WD45 = 0;
		private const int CACHEDUMP_VERSION_WD46 = 1;

		private RingBuffer<ProfilingAction> m_profilingLog = new(capacity: 32);

		#endregion

		#region Constructor...

		public UserDirectory(AuthManager manager, XmlNode nodeDirectory)
		{
			Contract.NotNull(manager, nameof(manager));
			Contract.NotNull(nodeDirectory, nameof(nodeDirectory));

			var domain = KTL.GetAttribute(nodeDirectory, "id", null);
			KTL.CheckIsValidXmlId(domain);

			this.Manager = manager;
			m_id = domain;
			if (string.IsNullOrEmpty(m_id))
			{
				throw new ArgumentException("Missing @id attribute for directory node", nameof(nodeDirectory));
			}
			KTL.CheckIsValidXmlId(m_id);

			//note: we can't use nodeDirectory.SelectSingleNode() because the xml namespace is not the expected one

			var path = manager.ConfigDirectories.CombinePath(KTL.Format("directory[@id=\"{0}\"]", m_id));

			m_xpath = path;
			m_config = Config.GetConfigNode(path);
			m_configLdap = Config.GetConfigNode(path + "/ldap");
			m_configBinding = Config.GetConfigNode(path + "/binding");
			m_authority = manager.GetAuthority(this.AuthorityId);

			m_clock = manager.Clock;
		}

		/// <summary>System directory constructor</summary>
		/// <param name="manager">Manager parent</param>
		/// <param name="type">Type of directory to add</param>
		internal UserDirectory(AuthManager manager, string type)
		{
			Contract.NotNull(manager, nameof(manager));
			Contract.NotNull(type, nameof(type));

			if (type.Length == 0)
			{
				throw new ArgumentException("Type cannot be empty", nameof(type));
			}

			if (type[0] != '$')
			{
				throw new ArgumentException("Only system directories can be created this way", nameof(type));
			}

			if (type != "$MAINTENANCE" && type != "$SERVER")
			{
				throw new ArgumentException($"The user directory type '{type}' is unknown");
			}

			this.Manager = manager;
			m_id = type;
			m_config = manager.ConfigDirectories.GetConfigNode("system");
			m_xpath = null; //system directories have no repository
			m_isSystem = true;
			m_authority = manager.GetAuthority(this.AuthorityId);
			m_clock = manager.Clock;
		}

		#endregion

		#region Public Methods...

		#region Init / Shutdown...

		public void Init()
		{
			if (Sioux.IsProfile) Sioux.Profile($"Init {this}");

			var cts = CancellationTokenSourceExtensions.CreateNewCancellationSource(ref m_cts);
			try
			{
				m_data = new(StringComparer.Ordinal);

				// breaker..
				SetupBreaker();

				m_authority?.InitDirectory(this);

				if (this.CacheRequestEnabled)
				{
					// load the persisted cache dump (if configured)
					TaskHelpers.Then
					(
						TaskHelpers.Run<Task>
						(
							() => LoadCacheDumpFromDiskAsync(this.Manager.DbCache, cts.Token),
							cts.Token
						),
						() =>
						{
							if (Sioux.IsDebug)
							{
								Sioux.Debug("Cache dump of directory " + this.Id + " has been reloaded in memory");
							}
						},
						(error) =>
						{
							if (Sioux.IsFatal)
							{
								Sioux.Fatal("Failed to load cache dump for directory " + this.Id, error);
							}
						},
						() =>
						{
							if (Sioux.IsWarning)
							{
								Sioux.Info("Cache dump load of directory " + this.Id + " has been interrupted");
							}
						}
					);
				}
			}
			catch (Exception)
			{
				cts.SafeCancel();
				cts.Dispose();
				throw;
			}
		}

		public void Shutdown()
		{
			// Cancel all pending I/O operations
			m_cts.SafeCancel();

			// persist the cache on disk, if needed
			if (this.CacheRequestEnabled && this.CachePersistedToDisk && this.IsCacheDirty)
			{
				try
				{
					TaskHelpers.AwaitCompletion(
						SaveCacheDumpToDiskAsync(this.Manager.DbCache, CancellationToken.None, true)
					);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal($"Failed to dump the cache of directory {this.Id} to disk while shutting down! Cache may end up being corrupted, or containing stale data.", e);
				}
			}

			m_authority?.ShutdownDirectory(this);

			m_data?.Clear();
			m_data = null;
			m_breaker = null;
		}

		#endregion

		private void SetupBreaker()
		{
			// create directory-level breaker
			if (m_isSystem || !m_config.GetBoolean("breaker/breaker-enabled", false))
			{ //no breaker required
				m_breaker = null;
				return;
			}
			int maxErrors = m_config.GetInt("breaker/breaker-max-errors", 0);
			int maxSeconds = m_config.GetInt("breaker/breaker-max-duration", 0);
			int maxRequests = m_config.GetInt("breaker/breaker-max-requests", 0);
			int retryDelay = m_config.GetInt("breaker/breaker-retry-delay", 60);

			m_breaker = new CircuitBreaker(this.Authority.Id + '_' + m_id, CircuitBreakerStatus.Closed, (maxErrors < 5 ? 10 : (maxErrors * 2)));
			if (maxErrors > 0) m_breaker.ThresholdError = maxErrors;
			if (maxSeconds > 0) m_breaker.ThresholdTimeout = TimeSpan.FromSeconds(maxSeconds);
			if (maxRequests > 0) m_breaker.MaxInFlightRequests = maxRequests;

			m_breaker.RetryDelay = TimeSpan.FromSeconds(retryDelay);
			m_breaker.BreakerFailed += (_, _) =>
			{
				try
				{
					this.Authority.OnBreakerStatusChanged(this, true);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning($"Failed to notify directory {this.Id} of circuit breaker failure: [{e.GetType().Name}] {e.Message}");
				}
			};
			m_breaker.BreakerClosed += (_, _) =>
			{
				try
				{
					this.Authority.OnBreakerStatusChanged(this, false);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning($"Failed to notify directory {this.Id} of circuit breaker reset: [{e.GetType().Name}] {e.Message}");
				}
			};
		}

		/// <summary>Access the direct ConfigNode, for instance if you need to follow it</summary>
		public ConfigNode ConfigNode { get { return m_config; } }

		public CancellationToken GlobalToken { get { return m_cts.Token; } }

		#region Configuration...

		public string GetString(string subpath, string dflt = null)
		{
			Contract.NotNull(subpath, nameof(subpath));
			if (m_isSystem) throw new InvalidOperationException("Unsupported on system directories");

			if (subpath[0] == '/') subpath = subpath.Substring(1);
			return m_config.GetString(subpath, dflt);
		}

		public string GetEncryptedString(string subpath)
		{
			Contract.NotNull(subpath, nameof(subpath));
			if (m_isSystem) throw new InvalidOperationException("Unsupported on system directories");

			if (subpath[0] == '/') subpath = subpath.Substring(1);
			return m_config.GetEncryptedString(this.Manager.SecureConfig, subpath);
		}

		public string GetEncryptedString(string subpath, string defaultValue)
		{
			string val = this.GetEncryptedString(subpath);
			if (string.IsNullOrEmpty(val))
			{
				val = defaultValue;
			}
			return val;
		}

		public bool GetBoolean(string subpath, bool defaultValue)
		{
			Contract.NotNull(subpath, nameof(subpath));
			if (m_isSystem) throw new InvalidOperationException("Unsupported on system directories");

			if (subpath[0] == '/') subpath = subpath.Substring(1);
			return m_config.GetBoolean(subpath, defaultValue);
		}

		public long GetLong(string subpath, long defaultValue)
		{
			Contract.NotNull(subpath, nameof(subpath));
			if (m_isSystem) throw new InvalidOperationException("Unsupported on system directories");

			if (subpath[0] == '/') subpath = subpath.Substring(1);
			return m_config.GetLong(subpath, defaultValue);
		}

		public TimeSpan GetDuration(string subpath, TimeSpan defaultValue)
		{
			Contract.NotNull(subpath, nameof(subpath));
			if (m_isSystem) throw new InvalidOperationException("Unsupported on system directories");

			if (subpath[0] == '/') subpath = subpath.Substring(1);
			return m_config.GetDuration(subpath, defaultValue);
		}

		/// <summary>Replace the configuration content of the directory, and reload all associated settings</summary>
		/// <param name="xml">New XML configuration of the directory</param>
		/// <param name="newVersion">New version</param>
		/// <param name="newOwner">New server that is resposible for this version</param>
		/// <param name="lastModified">New modification date (as provided by the database)</param>
		/// <param name="lastModifiedUtc">New modification date (as provided by the database) in UTC</param>
		/// <param name="etag">New etag for optimistic locking</param>
		/// <remarks>This method will stop the directory, destroy all state, then restart it completely</remarks>
		public void SetConfig(string xml, long newVersion, string newOwner, DateTime lastModified, DateTime lastModifiedUtc, string etag)
		{
			Contract.NotNull(xml, nameof(xml));
			if (m_isSystem) throw new InvalidOperationException("Cannot change the configuration of a system directory.");

			lock (this)
			{
				// validate the XML
				var doc = new XmlDocument();
				doc.LoadXml(xml);
				if (doc.DocumentElement?.Name != "directory")
				{ // invalid doc!
					throw new ArgumentException("The root node should be /directory (=" + doc.DocumentElement?.Name + ")", nameof(xml));
				}

				if (doc.DocumentElement.GetAttribute("id") != m_id)
				{ // invalid doc!
					throw new ArgumentException("The xml document is not the one for directory '" + m_id + "' (=" + doc.DocumentElement.GetAttribute("id") + ")", nameof(xml));
				}

				// stop the previous settings
				this.Shutdown();

				// replace the configuration node
				XmlNode node = Config.SelectSingleNode(m_xpath);
				string authorityType = KTL.GetTag(doc.DocumentElement, "authority");
				if (authorityType == "SQLPUKAUTH")
				{
					var child = KTL.SelectSingleNode(doc.DocumentElement, "azure");
					if (child != null) doc.DocumentElement.RemoveChild(child);
					child = KTL.SelectSingleNode(doc.DocumentElement, "oidc");
					if (child != null) doc.DocumentElement.RemoveChild(child);
				}
				node.InnerXml = doc.DocumentElement.InnerXml;

				// remember the new metadata
				if (newVersion > 0) KTL.SetAttribute(node, "item-version", newVersion);
				if (!string.IsNullOrEmpty(newOwner)) KTL.SetAttribute(node, "item-owner", newOwner);
				if (lastModified != DateTime.MinValue) KTL.SetAttribute(node, "item-modified", lastModified);
				if (lastModifiedUtc != DateTime.MinValue) KTL.SetAttribute(node, "item-modified-utc", lastModifiedUtc);
				if (etag != null) KTL.SetAttribute(node, "item-etag", etag);

				Config.Save();
				m_config.Update();
				m_authority = null; // reset the type cache
				m_authority = this.Manager.GetAuthority(this.AuthorityId);

				//... and we are up and ready to go !
				this.ProfilingReset();
				this.Init();
			}
		}

		#endregion

		#region ProfilingCounters...

		public void ProfilingUpdate(Timestamp start, string action, bool failure = false, ProfilingCacheability cacheability = ProfilingCacheability.None)
		{
			var duration = this.Clock.ElapsedSince(start);
			if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;

			m_profHits++;
			if (failure) m_profFailures++;
			else m_noLuckYet = false;

			m_profLast = duration;
			m_profTotal += duration;
			if (duration > m_profMax) m_profMax = duration;
			if (duration >= FREEZE_DELAY) m_profFreezes++;

			m_profilingLog.Push(new ProfilingAction(this.Clock.ToTime(start), duration, action, failure, cacheability));
		}

		public void ProfilingCache(bool hit)
		{
			if (hit) m_profCacheHits++;
			else m_profCacheMiss++;
		}

		public void ProfilingReset()
		{
			m_profHits = 0;
			m_profFailures = 0;
			m_profFreezes = 0;
			m_profTotal = TimeSpan.Zero;
			m_profMax = TimeSpan.Zero;
			m_profLast = TimeSpan.Zero;
			m_profCacheMiss = 0;
			m_profCacheHits = 0;
			m_profilingLog.Clear();
		}

		/// <summary>Number of request processed by the authority</summary>
		public long RequestsCount
		{
			get { return m_profHits; }
		}

		/// <summary>Total time spent processing requests</summary>
		public TimeSpan TotalDuration
		{
			get { return m_profTotal; }
		}

		/// <summary>Slowest time to process a request</summary>
		public TimeSpan MaxDuration
		{
			get { return m_profMax; }
		}

		/// <summary>Duration of last request processed</summary>
		public TimeSpan LastDuration
		{
			get { return m_profLast; }
		}

		/// <summary>Total number of failed requests</summary>
		public long FailuresCount
		{
			get { return m_profFailures; }
		}

		/// <summary>Number of requests with an execution time longer than X seconds</summary>
		public long FreezesCount
		{
			get { return m_profFreezes; }
		}

		/// <summary>Number of times a cache check has returned positive</summary>
		public long CacheHits
		{
			get { return m_profCacheHits; }
		}

		/// <summary>Number of times a cache check has returned negative</summary>
		public long CacheMiss
		{
			get { return m_profCacheMiss; }
		}

		/// <summary>Percentage of cache checks that returned positive</summary>
		public long CacheRatio
		{
			get
			{
				if (m_profCacheHits == 0) return 0;
				if (m_profCacheMiss == 0) return 100;
				return (m_profCacheHits * 100) / (m_profCacheHits + m_profCacheMiss);
			}
		}

		public IList<ProfilingAction> ProfilingGetActionsHistory()
		{
			return m_profilingLog.ToArray();
		}

		#endregion

		#region Error Handling...

		/// <summary>Message of the last error that occured when connecting to the LDAP server</summary>
		public string LastErrorMessage
		{
			get { return m_lastErrorMessage; }
			set
			{
				m_lastErrorMessage = value;
				m_lastErrorDate = this.Clock.Now;
				m_noLuckYet = true; // no luck yet!
			}
		}

		/// <summary>Timestamp of the last error message</summary>
		public DateTime LastErrorDate
		{
			get { return m_lastErrorDate; }
		}

		/// <summary>True if no error occured, or no request succeeded since the last time an error occured</summary>
		public bool NoLuckSinceLastError
		{
			get { return m_noLuckYet; }
		}

		#endregion
		#region Properties...

		/// <summary>Server parent</summary>
		public AuthManager Manager { get; }

		/// <summary>Unique ID of the directory</summary>
		public string Id
		{
			get { return m_id; }
		}

		/// <summary>True if this Directory can enumerate the list of users</summary>
		public bool CanListUsers
		{
			get { return m_authority != null && m_authority.CanListUsers(this); }
		}

		/// <summary>True if this Directory can enumerate the list of groups</summary>
		public bool CanListGroups
		{
			get { return m_authority != null && m_authority.CanListGroups(this); }
		}

		/// <summary>True if this Directory can search by PUK</summary>
		public bool CanSearchPukCodes
		{
			get { return m_authority != null && m_authority.CanSearchPukCodes(this); }
		}

		/// <summary>True if this Directory can verify PIN codes</summary>
		public bool CanVerifyPinCodes
		{
			get { return m_authority != null && m_authority.CanVerifyPinCodes(this); }
		}

		/// <summary>True if this Directory can search by email</summary>
		public bool CanSearchByEmail
		{
			get { return m_authority != null && m_authority.CanSearchByEmail(this); }
		}

		/// <summary>True if this Directory can search by multiparam</summary>
		public bool CanSearchByMultiParam
		{
			get { return m_authority != null && m_authority.CanSearchByMultiParam(this); }
		}

		/// <summary>True if this Directory wants to map users to other directories</summary>
		public bool CanMapUsers
		{
			get { return m_authority != null && m_authority.CanMapUsers; }
		}

		public bool CanSelfRegUsers
		{
			get { return m_authority != null && m_authority.CanSelfRegUsers(this); }
		}

		/// <summary>The size of the PIN code of the users of this Directory</summary>
		public int PinCodeSize
		{
			get { return m_authority.PinCodeSize(this); }
		}

		/// <summary>Get the directory that actually contains the users referenced by this directory</summary>
		/// <remarks>Only valid for Authorities that support mapping</remarks>
		public string AliasedDirectory
		{
			get
			{
				var authority = m_authority as IAliasAuthority;
				return authority?.GetAliasedDirectory(this);
			}
		}

		/// <summary>XPath for the XML node of this directory in the Configuration File</summary>
		public string ConfigPath
		{
			get { return m_xpath; }
		}

		public bool IsSystem
		{
			get { return m_isSystem; }
		}

		public string Description
		{
			get { return m_isSystem ? "System Directory" : m_config.GetString("description", string.Empty); }
		}

		public string AuthorityId
		{
			get { return m_authority != null ? m_authority.Id : (m_isSystem ? "SYSTEMAUTH" : m_config.GetString("authority", string.Empty)); }
		}

		public IAuthority Authority
		{
			get { return m_authority; }
		}

		public string DnsAlias
		{
			get { return m_config.GetString("dns-alias", string.Empty); }
		}

		/// <summary>True is this directory handles binding credentials</summary>
		public bool Binding
		{
			get { return !m_isSystem && m_configBinding.GetBoolean("@enabled", false); }
		}

		public string BindingLogin
		{
			get { return m_configBinding.GetString("login", string.Empty); }
		}

		public string BindingPassword
		{
			get { return m_configBinding.GetEncryptedString(Manager.SecureConfig, "password"); }
		}

		public string RepositoryPath
		{
			get { return m_config.GetString("repository-path", string.Empty); }
		}

		#region xpfireshell-related...

		public bool AllowPasswords
		{
			get { return m_config.GetBoolean("allow-passwords", false); }
		}

		public string EmailDomain
		{
			get { return m_isSystem ? null : m_config.GetString("email-domain", null); }
		}

		public string EmailMethod
		{
			get { return m_isSystem ? "NONE" : m_config.GetString("email-method", "NONE").ToUpperInvariant(); }
		}

		#endregion

		#region LdapAuthority Related...

		public string ServerName
		{
			get { return m_configLdap.GetString("ldap-server", null); }
		}

		public string ServerDN
		{
			get { return m_configLdap.GetString("ldap-server-dn", null); }
		}

		#endregion

		#region CardAuthority Related...

		public string LinkedCardDirectory
		{
			get { return m_config.GetString("linked-card-directory", null); }
		}

		#endregion

		#region MixedAuthority Related...

		public string LinkedPukDirectory
		{
			get { return m_config.GetString("linked-puk-directory", null); }
		}

		public PinCodeMode PinCodes
		{
			get { return m_config.GetEnum<PinCodeMode>("pin-codes", PinCodeMode.None); }
		}

		public PinCodeMode PrintPassMode
		{
			get { return m_config.GetEnum<PinCodeMode>("print-password", PinCodeMode.Library); }
		}

		#endregion

		#region Azure AD Authority Related...

		public bool AzureUseProxy
		{
			get { return m_config.GetBoolean("azure/proxy-settings/@enabled", false); }
		}

		public bool AzureUseSystemProxy
		{
			get { return m_config.GetBoolean("azure/proxy-settings/use-system-proxy", false); }
		}

		public string AzureProxyHost
		{
			get { return m_config.GetString("azure/proxy-settings/host", null); }
		}

		public int? AzureProxyPort
		{
			get { return m_config.GetInt("azure/proxy-settings/port"); }
		}

		public string AzureProxyLogin
		{
			get { return m_config.GetString("azure/proxy-settings/login", null); }
		}

		public string AzureProxyPassword
		{
			get { return m_config.GetString("azure/proxy-settings/password", null); }
		}

		public string AzureProxyDomain
		{
			get { return m_config.GetString("azure/proxy-settings/domain", null); }
		}

		public string AzureLoginUri
		{
			get { return m_config.GetString("azure/login-url", null); }
		}

		public string AzureApiUrl
		{
			get { return m_config.GetString("azure/api-url", null); }
		}

		public string AzureTenantId
		{
			get { return m_config.GetString("azure/tenant-id", null); }
		}

		public string AzureDaemonClientId
		{
			get { return m_config.GetString("azure/applications/daemon/client-id", null); }
		}

		public string AzureDaemonClientSecret
		{
			get { return this.GetEncryptedString("azure/applications/daemon/client-secret", null); }
		}

		public string AzureWindowsClientLabel
		{
			get { return m_config.GetString("azure/applications/win-cli/directory-label", Id); }
		}

		public string AzureWindowsClientId
		{
			get { return m_config.GetString("azure/applications/win-cli/client-id", null); }
		}

		public string AzureWebClientLabel
		{
			get { return m_config.GetString("azure/applications/web-cli/directory-label", Id); }
		}

		public string AzureWebClientId
		{
			get { return m_config.GetString("azure/applications/web-cli/client-id", null); }
		}

		public string AzureWebClientSecret
		{
			get { return this.GetEncryptedString("azure/applications/web-cli/client-secret", null); }
		}

		#endregion

		#region OIDC Authority Related...

		public string OidcDiscoveryUrl
		{
			get { return m_config.GetString("oidc/discovery-url", null); }
		}

		public string OidcLoginUri
		{
			get { return m_config.GetString("oidc/login-url", null); }
		}

		public string OidcApiUrl
		{
			get { return m_config.GetString("oidc/api-url", null); }
		}

		public string OidcDaemonClientId
		{
			get { return m_config.GetString("oidc/applications/daemon/client-id", null); }
		}

		public string OidcDaemonClientSecret
		{
			get { return this.GetEncryptedString("oidc/applications/daemon/client-secret", null); }
		}

		public string OidcWinClientLabel
		{
			get { return m_config.GetString("oidc/applications/win-cli/directory-label", null); }
		}

		public string OidcWinClientRedirectUrl
		{
			get { return m_config.GetString("oidc/applications/win-cli/redirect-url", null); }
		}

		public string OidcWinClientAdditionalParams
		{
			get { return m_config.GetString("oidc/applications/win-cli/additional-params", null); }
		}

		public string OidcWinClientId
		{
			get { return m_config.GetString("oidc/applications/win-cli/client-id", null); }
		}

		public string OidcWebClientId
		{
			get { return m_config.GetString("oidc/applications/web-cli/client-id", null); }
		}

		public string OidcWebClientSecret
		{
			get { return m_config.GetString("oidc/applications/web-cli/client-secret", null); }
		}

		#endregion

		#region DisabledPrintApi Related...

		public bool DisabledPrintApi
		{
			get { return m_config.GetBoolean("disabled-print-api", false); }
		}

		#endregion

		#region StatsDb Related...

		public bool UseStatsDb
		{
			get { return m_config.GetBoolean("pukauth/use-stats-db", false); }
		}

		#endregion

		#region User Cache...

		/// <summary>True if the user cache must be used to speed up the authentications</summary>
		public bool CacheRequestEnabled
		{
			get { return m_config.GetBoolean("request-cache", true); }
		}

		/// <summary>If true, the cache will be periodically persisted to disk (and restored on application startup). This helps mitigate startup time, like when the service is restarted or the server is rebooted.</summary>
		public bool CachePersistedToDisk
		{
			get { return m_config.GetBoolean("persist-cache-to-disk", false); }
		}

		/// <summary>If true, the cache dump will be encrypted at rest (on disk). This protects the content from tampering. The encryption key is specific to the directory, so that it is not possible to simply copy the cache file from one directory to another (or between environments).</summary>
		public bool CacheOnDiskEncrypted
		{
			get { return m_config.GetBoolean("persist-cache-encrypted", false); }
		}

		/// <summary>If true, the cache dump will be compressed at rest (on disk). This helps the server startup faster, at the cost of slight overhead to decode the data. This also makes backups smaller and faster.</summary>
		public bool CacheOnDiskCompressed
		{
			get { return m_config.GetBoolean("persist-cache-compressed", false); }
		}

		/// <summary>True is <see cref="NotFoundCache"/> should be populated when we detect that a specific card/user is missing from the directory. This cache has a shorter duration (see FastCacheDuration) to limit the damage that could be caused by a genuine user that would "leap in" shortly after their card was added. This means thar WD will not needlessly send a query to get this user until after this short interval.</summary>
		public bool CacheNotFoundEnabled
		{
			get { return this.GetBoolean("request-notfound-cache", true); }
		}

		/// <summary>True if, when the directory breaker is opened, we should use an expired cached entry (better than returning no data at all). If false, we will simply return nothing..</summary>
		public bool CanUseColdCacheOnFailure
		{
			get { return this.GetBoolean("allow-coldcache-on-failure", true); }
		}

		public TimeSpan GetCacheTimeout(string path, TimeSpan defaultValue, TimeSpan minValue, TimeSpan maxValue)
		{
			if(String.IsNullOrEmpty(path))throw new ArgumentNullException("path");
			if(maxValue < minValue) throw new ArgumentException("Maximum cannot be less then the minimum value", "maxValue");

			var value = this.GetDuration(path, defaultValue);
			if (value < minValue) return minValue;
			if (value > maxValue) return maxValue;
			return value;
		}

		internal CacheDescriptor InitializeCache(string kind, TimeSpan timeout, bool allowPersistToDisk, Func<ICachedUserInfo, CrystalJsonSettings, JsonValue> serialize, Func<JsonValue, ICachedUserInfo> deserialize, CrystalJsonSettings? jsonSettings = null)
		{
			return this.InitializeCache(
				kind,
				timeout,
				null,
				allowPersistToDisk,
				serialize,
				deserialize,
				jsonSettings
			);
		}

		internal CacheDescriptor InitializeCache(string kind, TimeSpan timeout, TimeSpan? negativeTimeout, bool allowPersistToDisk, Func<ICachedUserInfo, CrystalJsonSettings, JsonValue> serialize, Func<JsonValue, ICachedUserInfo> deserialize, CrystalJsonSettings? jsonSettings = null)
		{
			Contract.Debug.Requires(serialize != null);
			Contract.Debug.Requires(deserialize != null);

			if (Sioux.IsProfile) Sioux.Profile($"Initializing {kind} cache of directory {m_id} with a timeout of {timeout}");

			jsonSettings ??= CrystalJsonSettings.JsonCompact.WithDefaultValues(false).WithIso8601Dates();

			// create the cache
			var items = new DynamicCache<ICachedUserInfo>(timeout, DynamicCacheOptions.SlidingExpiration, StringComparer.Ordinal);
			var cache = new CacheDescriptor(kind, items, negativeTimeout, allowPersistToDisk, serialize, deserialize, jsonSettings);
			lock (m_caches)
			{
				m_caches[kind] = cache;
			}
			return cache;
		}

		internal ICachedUserInfo GetFromCache(string kind, string cacheKey, bool forceCache)
		{
			var cache = this.GetCacheForKind(kind, false);
			if (cache == null)
			{
				return null;
			}

			// ReSharper disable once RedundantAssignment
			if (cache.Cache.Check(cacheKey, out ICachedUserInfo res))
			{ // cache hit
				return res;
			}

			if (res != null)
			{ // stale cache value
				if (forceCache || this.UseColdCacheIfNeeded)
				{
					if (Sioux.IsProfile) Sioux.Profile($"UserDirectory({m_id}).GetFromCache({kind}, {cacheKey}, {(forceCache ? "force" : "check")}) COLD cache hit");
					return res;
				}
			}

			if (Sioux.IsProfile) Sioux.Profile($"UserDirectory({m_id}).GetFromCache({kind}, {cacheKey}, {(forceCache ? "force" : "check")}) cache miss");

			return null;
		}

		internal bool TryGetFromCache(string kind, string cacheKey, bool forceCache, out ICachedUserInfo result)
		{
			result = this.GetFromCache(kind, cacheKey, forceCache);
			return result != null;
		}

		internal bool TryGetFromCache<T>(string kind, string cacheKey, bool forceCache, out T result)
		{
			var cached = this.GetFromCache(kind, cacheKey, forceCache);
			if (cached == null)
			{ // miss
				result = default;
				return false;
			}

			if (cached is not UserCacheInfo<T> item)
			{
				throw ThrowHelper.InvalidOperationException($"Invalid type {TypeHelper.GetFriendlyName(typeof(T))} for cache kind {kind}");
			}

			result = item.Value;
			return true;
		}

		internal void AddToCache(string kind, ICachedUserInfo entry, bool negativeResult = false)
		{
			Contract.NotNull(entry);

			if (Sioux.IsProfile) Sioux.Profile($"UserDirectory({m_id}).AddToCache({kind}, {entry.CacheKey})");

			var cache = this.GetCacheForKind(kind, true);
			cache.Cache.Set(entry.CacheKey, entry, negativeResult ? cache.NegativeTimeout : cache.Cache.Lifetime);
			m_cacheDirty = true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal void AddToCache(string kind, string cacheKey, bool value, bool negativeResult = false)
		{
			this.AddToCache(kind, new UserCacheInfo<bool>(cacheKey, this.Clock.Now, value), negativeResult);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal void AddToCache<T>(string kind, string cacheKey, T value, bool negativeResult = false)
		{
			this.AddToCache(kind, (value as ICachedUserInfo) ?? new UserCacheInfo<T>(cacheKey, this.Clock.Now, value), negativeResult);
		}

		internal bool RemoveFromCache(string kind, string cacheKey)
		{
			var cache = this.GetCacheForKind(kind, false);
			if (cache == null)
			{
				return false;
			}

			var removed = cache.Cache.Remove(cacheKey);
			if (removed) m_cacheDirty = true;
			return removed;
		}

		internal int RemoveFromCache<T>(string kind, Func<string, T, bool> selector)
		{
			var cache = this.GetCacheForKind(kind, false);
			if (cache == null)
			{
				return 0;
			}

			var count = cache.Cache.RemoveWhere((key, cached) => cached is UserCacheInfo<T> item && selector(item.CacheKey, item.Value));
			if (count > 0) m_cacheDirty = true;

			return count;
		}

		/// <summary>Récupère une section du cache du directory</summary>
		/// <param name="kind"></param>
		/// <param name="required"></param>
		/// <returns>Retourne le cache demandé, ou null (si required est a false)</returns>
		private CacheDescriptor GetCacheForKind(string kind, bool required = false)
		{
			if (m_caches.TryGetValue(kind, out var cache))
			{
				return cache;
			}

			if (!required)
			{ 
				return null;
			}

			throw new InvalidOperationException($"There is not cache {kind} defined on directory {this.Id}");
		}

		internal bool IsCacheDirty
		{
			get { return m_cacheDirty; }
		}

		/// <summary>Load entries from a cache dump</summary>
		/// <param name="kind">Type of the cache targetted</param>
		/// <param name="items">Set of entries</param>
		/// <param name="ct">Cancellation token observed during the load (if any)</param>
		/// <exception cref="OperationCanceledException">If the cancellation token was triggered</exception>
		private void PopulateCache(string kind, ICollection<KeyValuePair<string, JsonValue>> items, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			CacheDescriptor cache;
			lock (m_caches)
			{
				m_caches.TryGetValue(kind, out cache);
			}

			if (cache == null)
			{
				Sioux.Warning("Cache dump contains entry for '" + kind + "' that is not handled by directory " + this.Id + ". It will be skipped");
				return;
			}

			// unpack the cached items
			int errors = 0;
			Exception error = null;
			var now = DateTime.UtcNow;

			foreach (var kvp in items)
			{
				if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

				try
				{
					var obj = (JsonObject) kvp.Value;
					if (cache.TryUnpackItem(kvp.Value, now, out var expireIn, out var item))
					{
						if (!cache.Cache.ContainsKey(item.CacheKey))
						{ // don't overwrite a freshly added entry
							cache.Cache.Set(item.CacheKey, item, expireIn);
						}
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (errors++ < 10)
					{
						error ??= e;
						if (Sioux.IsWarning) Sioux.Warning($"Failed to reload entry {kvp.Key} for cache {kind} in directory {this.Id}: [{e.GetType().Name}] {e.Message}");
					}
				}
			}
			if (error != null)
			{
				Sioux.Error($"At least {errors} error(s) occurred while loading cache {kind} of directory {this.Id}", error);
			}

		}

		private Dictionary<string, Dictionary<string, JsonValue>> CreateCacheDump(TimeSpan freshness)
		{
			if (freshness < TimeSpan.Zero) throw new ArgumentException("Freshness delay must be a positive value", nameof(freshness));

			var caches = new Dictionary<string, Dictionary<string, JsonValue>>(StringComparer.Ordinal);

			// snapshot the existing caches
			CacheDescriptor[] kvps;
			lock (m_caches)
			{
				kvps = m_caches.Values.ToArray();
				m_cacheDirty = false;
			}
			var allowedMaxAge = this.Clock.Now.Subtract(freshness);
			foreach (var kvp in kvps)
			{
				/// <remarks>Only items that are still fresh will be dumped, because stale items will be recomputed anyway</remarks>
				var items = kvp.Cache
				              .GetAliveItems(allowedMaxAge)
				              .ToDictionary((x) => x.Key, (x) => kvp.PackItem(x), StringComparer.Ordinal);
				caches[kvp.Id] = items;
			}

			return caches;
		}

		internal void ClearCaches()
		{
			if (Sioux.IsDebug) Sioux.Debug($"Clearing memory cache for directory {this.Id} ...");

			lock (m_caches)
			{
				foreach (var cache in m_caches.Values)
				{
					cache.Cache.Clear();
				}
				m_cacheDirty = true;
			}

			if (this.CachePersistedToDisk)
			{ // clear any persisted cache dump as well
				try
				{
					this.ClearCacheDump(this.Manager.DbCache, CancellationToken.None);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsError) Sioux.Error($"Failed to clear the cache dump for directory {this.Id} : {e.Message}");
				}
			}
		}

		internal string GetCacheDumpDataKey()
		{
			return this.Id + ":cache_data";
		}

		internal string GetCacheDumpMetaKey()
		{
			return this.Id + ":cache_meta";
		}

		private static Rijndael GetCacheDumpCryptoKey(UserDirectory directory)
		{
			var key = Rijndael.Create();
			using (var pwd = new PasswordDeriveBytes(Encoding.UTF8.GetBytes(directory.ItemGUID), Encoding.UTF8.GetBytes(directory.Id)))
			{
				key.Key = pwd.GetBytes(32);
				key.IV = pwd.GetBytes(16);
			}

			return key;
		}

		private static byte[] ComputeDumpSignature(CacheDump dump, Slice data)
		{
			//"Directory:" + DirectoryId + ":"+ Generated.Value::Ticks + Data
			using var sha1 = HashAlgorithmHelper.CreateSha1();

			var header = Encoding.UTF8.GetBytes("Directory:" + dump.Id + ":" + dump.Generated.Ticks.ToString(CultureInfo.InvariantCulture));
			sha1.TransformBlock(header, 0, header.Length, null, 0);
			sha1.TransformFinalBlock(data.Array, data.Offset, data.Count);
			return sha1.Hash!;
		}

		internal async Task SaveCacheDumpToDiskAsync(JsonDatabase db, CancellationToken ct, bool onlyIfChanged = false)
		{
			if (db == null) return;

			if (onlyIfChanged && !this.IsCacheDirty)
			{ // cache is still good
				return;
			}

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			long start = HiPerfTimer.Ticks;

			var freshness = TimeSpan.FromDays(15);

			// setup the metadata
			var metadata = new CacheDump()
			{
				Id = this.Id,
				Type = this.Authority.Id,
				Generated = DateTime.UtcNow,
				Version = 1 // v1.4.5 and later
			};

			long t0;

			t0 = HiPerfTimer.Ticks;
			var caches = this.CreateCacheDump(freshness);
			var elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
			if (Sioux.IsProfile) Sioux.Profile($"Cache dump for directory {this.Id} generated in {elapsed}");

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			// serialize the caches
			t0 = HiPerfTimer.Ticks;
			var settings = CrystalJsonSettings.JsonCompact.WithIso8601Dates();
			var data = CrystalJson.ToBuffer(caches, settings);
			elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
			if (Sioux.IsProfile) Sioux.Profile($"Cache dump for directory {this.Id} serialized to {data.Count:N0} bytes in {elapsed}");

			metadata.OriginalSize = data.Count;
			metadata.Signature = ComputeDumpSignature(metadata, data);

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			// compress (optional)
			if (this.CacheOnDiskCompressed)
			{
				t0 = HiPerfTimer.Ticks;
				var tmp = LZ4.CompressBuffer(data);
				metadata.Compressed = true;
				elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
				if (Sioux.IsProfile) Sioux.Profile($"Cache dump for directory {this.Id} compressed from {data.Count:N0} bytes to {tmp.Count:N0} in {elapsed}");
				data = tmp;
			}

			// encrypt (optional)
			if (this.CacheOnDiskEncrypted)
			{
				if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

				t0 = HiPerfTimer.Ticks;
				using var crypto = GetCacheDumpCryptoKey(this);
				var filter = CryptoFilters.SymmetricEncryptor(crypto, false);
				data = StreamFilter.EncodeInMemory(data.Array, data.Offset, data.Count, filter).AsSlice();
				metadata.Encrypted = true;
				elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
				if (Sioux.IsProfile) Sioux.Profile($"Cache dump for directory {this.Id} encrypted in {elapsed}");
			}

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			t0 = HiPerfTimer.Ticks;
			// compute final checksum
			metadata.Checksum = XxHash32.Compute(data);

			// to prevent data inconsistency, we must delete the metadata first, THEN update the data, THEN the metadata
			await db.DeleteAsync(GetCacheDumpMetaKey(), ct); // delete the old metadata first
			await db.SetBinaryAsync(GetCacheDumpDataKey(), data, ct); // store the data
			await db.SetAsync(GetCacheDumpMetaKey(), metadata, ct); // store the new metadata

			elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
			if (Sioux.IsProfile) Sioux.Profile($"Cache dump for directory {this.Id} saved to disk in {elapsed}");

			// check how long it took to publish to disk 
			elapsed = HiPerfTimer.GetElapsedTimeSince(start);
			if (elapsed.TotalSeconds > 30)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Saving cache dump for directory {this.Id} took more than {elapsed.FormatDuration()} ! Please ensure that the cache does not contain stale data. Please try enabling compression to reduce the size on disk.");
			}
			else if (elapsed.TotalSeconds > 2)
			{
				if (Sioux.IsInfo) Sioux.Warning($"Saved cache dump for directory {this.Id} in {elapsed.TotalSeconds:F1}s");
			}
			else
			{
				if (Sioux.IsDebug) Sioux.Debug($"Saved cache dump for directory {this.Id} in {elapsed.TotalSeconds:F3}s");
			}
		}

		internal async Task LoadCacheDumpFromDiskAsync(JsonDatabase db, CancellationToken ct)
		{
			if (db == null) return;

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			long start = HiPerfTimer.Ticks;

			if (!this.CachePersistedToDisk)
			{
				// we are not expected to use a cache at all !
				if (Sioux.IsVerbose) Sioux.Verbose($"No persistent cache configured for directory {this.Id}. Cache will be reset on each reboot, or configuration change.");
				return;
			}

			long t0 = HiPerfTimer.Ticks;
			var metadata = await db.GetAsync<CacheDump>(this.GetCacheDumpMetaKey(), ct).ConfigureAwait(false);
			if (metadata == null || metadata.Id == null)
			{
				if (Sioux.IsInfo) Sioux.Info($"No cache dump found for directory {this.Id}");
				return;
			}

			// load the raw cache dump
			var data = await db.GetBinaryAsync(this.GetCacheDumpDataKey(), null, ct).ConfigureAwait(false);
			var elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
			if (Sioux.IsDebug) Sioux.Debug($"Loaded raw cache dump for directory {this.Id} ({data?.Length ?? 0:N0} bytes) in {elapsed}");

			// the data blob should not be null or empty
			if (data == null || data.Length == 0)
			{ // we have dump metadata but no data ?
				if (Sioux.IsWarning) Sioux.Warning("Missing cache dump data for directory " + this.Id + " !");
				await db.DeleteAsync(this.GetCacheDumpMetaKey(), ct).ConfigureAwait(false);
				return;
			}

			// verify that the id matches
			if (metadata.Id != this.Id)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cache dump data for directory {this.Id} seems to be from another directory '{metadata.Id}' ! Cache dump will be ignored.", stackTrace: true);
				return;
			}

			// verify that the type matches
			if (metadata.Type != this.Authority.Id)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cache dump for directory {this.Id} of type '{this.Authority.Id}' contains data for a different type of directory '{metadata.Type}' ! Cache dump will be discarded.", stackTrace: true);
				await db.DeleteAsync(this.GetCacheDumpDataKey(), ct).ConfigureAwait(false);
				return;
			}

			// validate the hash (if present)
			if (metadata.Checksum != 0)
			{
				var checksum = XxHash32.Compute(data);
				if (metadata.Version == CACHEDUMP_VERSION_WD45)
				{ // Backward compatibility !
					// - In v1.3.0 the checksum was computed differently
					// - This has been reported in WD-3012 and WD-3038
					metadata.Version = CACHEDUMP_VERSION_WD46;
					metadata.Checksum = checksum;
					Sioux.Warning($"The checksum of cache dump for directory {this.Id} does not match with the actual data. This is expected after updater to a newer version, and means the content of the cache is probably fine. However, if you are seeing this message and did not update the product recently, you may need to investigate.", stackTrace: true);
				}
				else if (checksum != metadata.Checksum)
				{
					Sioux.Error($"The checksum of cache dump for directory {this.Id} does not match with the actual data. Either the data was corrupted (i/o error, decompression failure, ...) or someone has modified the data on disk. Investigation may be required! If you see this message after manually changing the content (to fix an error or corruption), you need to manually remove the Signature field from the metadata file. Cache dump will be ignored", stackTrace: true);
					throw new InvalidOperationException($"CacheDump.Metadata.Checksum is invalid for directory {this.Id}");
				}
			}

			if (metadata.Version is < 0 or > CACHEDUMP_VERSION_WD46)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cache dump for directory {this.Id} of type '{this.Authority.Id}' is in version {metadata.Version}, which is not supported! Cache dump will be discarded.", stackTrace: true);
				await db.DeleteAsync(this.GetCacheDumpDataKey(), ct).ConfigureAwait(false);
				return;
			}

			// decrypt
			if (metadata.Encrypted)
			{
				if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

				t0 = HiPerfTimer.Ticks;
				try
				{
					using var crypto = GetCacheDumpCryptoKey(this);
					var filter = CryptoFilters.SymmetricDecryptor(crypto, false);
					data = StreamFilter.DecodeInMemory(data, filter);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error($"Failed to decrypt cache dump data for directory {this.Id}. This means that either the data was corrupted, or the incorrect key was used. The key is derived from the public identifier and is specific to a server of group of servers. You cannot directly used the cache genereated from a different directory, or for an old backup. Cache dump will be ignored.", e, stackTrace: true);
					// if we cannot decrypt, there is nothing we can do
				}
				elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
				if (Sioux.IsProfile) Sioux.Profile($"Decrypted cache dump for directory {this.Id} (=> {data.Length:N0} bytes) in {elapsed}");
			}
			else
			{
				if (this.CacheOnDiskEncrypted)
				{
					Sioux.Warning($"The encryption status of cache dump for directory {this.Id} does not match with the settings. This message is normal the first time after changing the settings, or following a system restore. If not, this means that someone replaced the encrypted cache data with clear text.", stackTrace: true);
				}
			}

			// decompress
			if (metadata.Compressed)
			{
				if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

				if (metadata.OriginalSize is < 0 or > int.MaxValue) throw new InvalidOperationException($"CacheDump.Metadata.OriginalSize ({metadata.OriginalSize}) is invalid for directory {this.Id}");
				t0 = HiPerfTimer.Ticks;
				try
				{
					data = metadata.OriginalSize == 0 ? LZ4.DecompressUnknownOutputSize(data) : LZ4.Decompress(data, (int)metadata.OriginalSize);
				}
				catch (TypeLoadException e)
				{
					Sioux.Fatal($"Failed to decompress cache dump for directory {this.Id} because the LZ4 compression libraries seems to be missing! You need to have LZ4_x64.dll or LZ4_x86.dll in the directory. You also need the Visual C++ Runtime installed on the server!", e);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error($"Failed to decompress cache dump data for directory {this.Id}. This means that either the data was corrupted, or the original size in the cache metadata was invalid. Cache dump will be ignored.", e, stackTrace: true);
				}

				elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
				if (Sioux.IsDebug) Sioux.Debug($"Decompressed cache dump for directory {this.Id} (=> {data.Length} bytes) in {elapsed}");
			}

			// validate the hash (if present)
			if (metadata.Signature != null)
			{
				var signature = ComputeDumpSignature(metadata, data.AsSlice());
				if (!BinaryComparer.Default.Equals(signature, metadata.Signature))
				{
					Sioux.Error($"The signature of cache dump for directory {this.Id} does not match with the actual data. Either the data was corrupted (i/o error, decompression failure, ...) or someone has modified the data on disk. Investigation may be required! If you see this message after manually changing the content (to fix an error or corruption), you need to manually remove the Signature field from the metadata file. Cache dump will be ignored", stackTrace: true);
					throw new InvalidOperationException($"CacheDump.Metadata.Signature is invalid for directory {this.Id}");
				}
			}
			else
			{
				Sioux.Error($"The signature of cache dump for directory {this.Id} is missing from the metadata file. This message means that either the data is from a different version, or someone has manually removed the hash from the file. Please note that removing the signature is required when the raw data has to be manually corrected, due to some error or corruption.", stackTrace: true);
			}

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			t0 = HiPerfTimer.Ticks;
			var caches = CrystalJson.Parse(data).As<IDictionary<string, IDictionary<string, JsonValue>>>();
			elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
			if (Sioux.IsDebug) Sioux.Debug($"Parsed cache dump for directory {this.Id} in {elapsed}");

			// populate the caches

			t0 = HiPerfTimer.Ticks;

			foreach (var kvp in caches!)
			{
				if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

				this.PopulateCache(kvp.Key, kvp.Value, ct);
			}

			elapsed = HiPerfTimer.GetElapsedTimeSince(t0);
			if (Sioux.IsProfile) Sioux.Profile($"Populated cache for directory {this.Id} in {elapsed}");

			// check how long it took to import the dump
			elapsed = HiPerfTimer.GetElapsedTimeSince(start);
			if (elapsed.TotalSeconds > 30)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Loading cache dump for directory {this.Id} took more than {elapsed.FormatDuration()} (CACHE FREEZE) ! Please ensure that the cache does not contain stale data. Please try enabling compression to reduce the size on disk.");
			}
			else if (elapsed.TotalSeconds > 2)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Loaded cache dump for directory {this.Id} in {elapsed.TotalSeconds:F1}s");
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info($"Loaded cache dump for directory {this.Id} in {elapsed.TotalSeconds:F3}s");
			}
		}

		internal void ClearCacheDump(JsonDatabase db, CancellationToken ct)
		{
			if (db == null) return;
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			if (Sioux.IsInfo) Sioux.Info($"Deleting cache dump for directory {this.Id} ...");
			db.Delete(this.GetCacheDumpMetaKey());
			db.Delete(this.GetCacheDumpDataKey());
		}

		#region ICrtProvider members...

		/// <summary>Get/Set the value affected to the key in a volatile section managed by the provider. Dynamic CRT's values can be set programmatically (eg : override).</summary>
		/// <param name="key">key corresponding to the value to get or to set</param>
		public object this[string key]
		{
			get
			{
				if (m_data == null) return null;
				return (m_data.TryGetValue(key, out object val)) ? val : null;
			}
			set
			{
				if (m_data == null) throw new InvalidOperationException("Directory has not been initialized");
				m_data[key] = value;
			}
		}

		#endregion

		#endregion

		public void SetTimeProvider(ITimeProvider provider)
		{
			m_clock = provider ?? this.Manager.Clock;
		}

		public ITimeProvider Clock => m_clock;

		#region Circuit Breaker related...

		public bool HasBreaker
		{
			get { return m_breaker != null; }
		}

		public CircuitBreaker Breaker
		{
			get { return m_breaker; }
		}

		public bool UseColdCacheIfNeeded
		{
			get { return m_breaker?.WillAllowNext == false; }
		}

		public CircuitBreakerRequest CreateNewRequest(bool failedByDefault, string label = null)
		{
			return m_breaker?.CreateNewRequest(failedByDefault, label) ?? CircuitBreakerRequest.CreateFake(failedByDefault, label);
		}

		#endregion

		#region Errors...

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal SecurityException FailInvalidLoginOrPassword(string cardId)
		{
			return new SecurityException($"Invalid login or password for {m_id}\\{cardId}");
		}

		#endregion

		#region Xml Element...

		public string ItemGUID
		{
			get { return m_id; }
		}

		public long ItemVersion
		{
			get { return m_config.GetLong("@item-version", 0L); }
		}

		public string ItemType
		{
			get { return "directory"; }
		}

		public DateTime ItemLastModified
		{
			get { return m_config.GetDate("@item-modified", DateTime.MinValue); }
		}

		public DateTime ItemLastModifiedUtc
		{
			get { return m_config.GetDate("@item-modified-utc", DateTime.MinValue); }
		}

		public string ItemEtag
		{
			get { return m_config.GetString("@item-etag", null); }
		}

		public bool ItemScopeIsLocal
		{
			get { return !m_config.GetBoolean("is-global", false); }
		}

		public string ItemOwner
		{
			get { return m_config.GetString("@item-owner", null); }
		}

		#endregion

		/// <summary>Test if a user is a member of a group</summary>
		/// <param name="token">User token</param>
		/// <param name="group">Name of the group</param>
		/// <param name="options">User options</param>
		/// <returns>True if the user is a member of the group; otherwise, false.</returns>
		public bool IsMemberOf(Token token, string group, LoginOptions options)
		{
			return m_authority != null && m_authority.IsMemberOf(this, token, group, options);
		}

		public UserInfo GetUserInfo(Token token, LoginOptions options)
		{
			Contract.NotNull(token, nameof(token));

			if (token.Domain != m_id) throw new ArgumentException("Le token ne correspond pas à cet annuaire", nameof(token));

			return GetUserInfo(token.Name, options);
		}

		public UserInfo GetUserInfo(string name, LoginOptions options)
		{
			Contract.NotNullOrEmpty(name);
			if (m_authority == null) throw new ObjectDisposedException(m_id);

			return m_authority.GetUserInfo(this, name, options);
		}

		/// <summary>Teste si un usager existe dans l'annuaire, sans tenter de le charger</summary>
		/// <param name="name">Nom de l'usager, ou null si aucun renseigné</param>
		/// <param name="options">Options éventuelles pour la création de l'usager</param>
		/// <returns>True si l'usager existe (ou existe peut être), false si l'annuaire n'existe pas ou l'usager n'est pas dans cet annuaire</returns>
		public bool UserExists(string name, LoginOptions options)
		{
			if (string.IsNullOrEmpty(name)) return false;
			if (m_authority == null) throw new ObjectDisposedException(m_id);

			return m_authority.UserExists(this, name, options);
		}

		public bool IsUserAlias(string name, string password, LoginOptions options, out UserDirectory aliasDir, out string aliasUser, out string aliasCode)
		{
			if (m_authority.CanMapUsers == false || (m_authority is not IAliasAuthority authority))
			{
				aliasDir = this;
				aliasUser = name;
				aliasCode = null;
				return false;
			}

			return authority.IsUserAlias(this, name, password, options, out aliasDir, out aliasUser, out aliasCode);
		}

		#region PUKs...

		[Obsolete("Use SearchByPukCodes(string pukCode, out string userDir) instead!")]
		public string SearchByPukCodes(string pukCode)
		{
			return this.SearchByPukCodes(pukCode, out _);
		}

		public string SearchByPukCodes(string pukCode, out string userDir)
		{
			if (!m_authority.CanSearchPukCodes(this) || (m_authority is not IPukSearchableAuthority searchAuthority))
			{
				userDir = null;
				return null;
			}

			return searchAuthority.SearchByPukCode(this, pukCode, out userDir, out _);
		}

		#endregion

		#region PIN (Code de détresse)...

		public string GeneratePinCode(string user)
		{
			if (!m_authority.CanVerifyPinCodes(this) || (m_authority is not IPinCodeAuthority pinCodeAuthority))
			{
				return null;
			}

			return pinCodeAuthority.GetUserPinCode(this, user, out _);
		}

		public bool CheckPinCode(string user, string pinCode)
		{
			if (!m_authority.CanVerifyPinCodes(this) || (m_authority is not IPinCodeAuthority pinCodeAuthority))
			{
				return false;
			}

			return pinCodeAuthority.CheckPinCode(this, user, pinCode);
		}

		#endregion

		#region Emails...

		public string SearchByEmail(string email)
		{
			if (!m_authority.CanSearchByEmail(this) || (m_authority is not IEmailSearchableAuthority emailAuthority))
			{
				return null;
			}

			return emailAuthority.SearchByEmail(this, email, out _);
		}

		#endregion

		#region Tests / Reset...

		public void Test()
		{
			m_authority.Test(this);
		}

		public void Reset(bool factoryReset = false)
		{
			// reset the error information
			m_lastErrorMessage = null;
			m_lastErrorDate = DateTime.MinValue;
			m_noLuckYet = false;

			// drop caches
			this.ClearCaches();

			// call to the authority specific method first
			m_authority.Reset(this);

			// reset circuit breaker
			if (factoryReset)
			{
				SetupBreaker();
			}
			else
			{
				if (m_breaker != null)
				{
					if (!m_breaker.IsFailed)
					{ // normal reset
						m_breaker.RazTimes();
					}
					//note: if the breaker has failed, we don't want to call RozTimes because it would make us close again instantly,
					// and a real reconnect will occur on the next try anyway ...
					else if (m_breaker.Status != CircuitBreakerStatus.OpenedByAdmin)
					{ // the cirutit was broken, we need to reconnect it immediately since we explicitly asked for it..
						m_breaker.Reconnect("directory_reset");
					}
				}
			}
			
			// notify subscribers
			this.OnReset?.Invoke(this, new DirectoryEventArgs(this));
		}

		public void ResetUserCache(string user)
		{
			if (!this.CacheRequestEnabled)
			{ // useless
				return;
			}
			m_authority.ResetUserCache(this, user);
		}

		#endregion
		
		#region Groups & Users...

		/// <summary>Return the first groups available</summary>
		/// <returns></returns>
		[Obsolete]
		public IList<GroupInfo> ListGroups()
		{
			return this.ListGroups(null, 0, -1);
		}

		/// <summary>Return a list of groups</summary>
		/// <param name="filter">Only return groups that match the filter, if not null or empty</param>
		/// <param name="start">Start at this index</param>
		/// <param name="count">Return this number of groups (0 => 25, -1 => ALL (can be slow on big directories!))</param>
		/// <returns>List of groups</returns>
		public IList<GroupInfo> ListGroups(string filter, int start, int count)
		{
			if (!m_authority.CanListGroups(this)) return null;

			return m_authority.ListGroups(this, filter, start, count);
		}

		/// <summary>Get the total number of groups in the directory</summary>
		/// <returns>Number of groups</returns>
		public int GetGroupsCount()
		{
			if (!m_authority.CanListGroups(this)) return -1;
			return m_authority.GetGroupsCount(this);
		}

		public IList<string> ListUsers(string filter_name, int start, int count, string sort)
		{
			if (!m_authority.CanListUsers(this)) return null;

			return m_authority.ListUsers(this, filter_name, start, count, sort);
		}

		public override string ToString()
		{
			return "Directory[" + m_id + ", " + (m_authority.Id ?? "???") + "]";
		}

		#endregion
		
		#region Applicatif

		public List<UserInfo> SearchUser(string search, Renvolia.Authentification.SearchAttributes searchAttributes)
		{
			var list = new List<UserInfo>();

			if (!m_authority.CanSearchByMultiParam(this) || (m_authority is not Renvolia.Authentification.IMultiParamSearchableAuthority searchAuthority))
			{
				return list;
			}

			return searchAuthority.SearchUser(this, search, searchAttributes);
		}
		#endregion

		#endregion

		#endregion
	}

}
