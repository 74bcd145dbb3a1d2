/*
 * Keeps an administrator SOAP session with an Open Platform device and sends commands through it.
 * Settings are read from the instance and queue config nodes into this object, and
 * ReadConfiguration resets the session each time it runs. SoapActivity holds the session token and
 * the time of the last successful exchange. Each send checks that state first: it tries a
 * keep-alive, falls back to an admin login, then runs the command built by the current message
 * builder. A fault reporting an invalid token clears the token and resends, up to
 * MAX_SESSION_RETRIES times. Notification subscription checks are throttled by a timestamp kept
 * per queue in the JSON queue store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Soap;
using Renvolia.WES.Models;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using NodaTime;

namespace Renvolia.WES.OpenPlatform
{
	public abstract class OpenPlatformDevice
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "OpenPlatformDevice");

		#region Private Members...

		/// <summary>
		/// Session state shared by every send: the token from the last admin login and the local
		/// time of the last successful exchange. LastAction set to DateTime.MaxValue means no
		/// exchange is on record.
		/// </summary>
		private class SoapActivity
		{
			private int _soapTokenValidityDurationInSeconds;

			public string Token { get; private set; }
			public int TimeBetwwenNotificationSubscriptionCheckInHours { get; set; }
			public int SoapTokenValidityDurationInSeconds
			{
				get { return _soapTokenValidityDurationInSeconds; }
				set
				{
					_soapTokenValidityDurationInSeconds = value;
					// The renew duration is derived as 1.2 times the validity and rounded by
					// Convert.ToInt32, e.g. 300 gives 360 and 7 gives 8.4, rounded to 8.
					SoapTokenRenewDurationInSeconds = Convert.ToInt32(value * 1.2);
				}
			}
			private int SoapTokenRenewDurationInSeconds { get; set; }

			public int RenewSubscriptionIfLessInHours { get; set; }
			public bool ForceUnsubscription { get; set; }
			private DateTime LastAction { get; set; }

			public SoapActivity()
			{
				Token = null;
				LastAction = DateTime.MaxValue;
			}

			/// <summary>
			/// DateTime.MinValue means no check is on record, so a check is due. Otherwise the
			/// elapsed hours must strictly exceed the interval: with 24, a check 25 hours ago is
			/// due, and one exactly 24 hours ago is not.
			/// </summary>
			public bool NeedToPerformCheckNotificationSubscriptions(DateTime lastCheckNotificationSubscriptions)
			{
				if (lastCheckNotificationSubscriptions == DateTime.MinValue)
				{
					return true;
				}
				return (DateTime.Now - lastCheckNotificationSubscriptions).TotalHours > TimeBetwwenNotificationSubscriptionCheckInHours;
			}

			/// <summary>
			/// With a validity of 300 seconds, commands go straight out for up to 300 seconds after
			/// the last success. CanRenewSessionToken allows a keep-alive for up to 600 seconds.
			/// Both require a non-empty token.
			/// </summary>
			public bool CanSendSoapCommand()
			{
				return !string.IsNullOrEmpty(Token) && IsLastActionRecentForSendingCommand();
			}

			public bool CanRenewSessionToken()
			{
				return !string.IsNullOrEmpty(Token) && IsLastActionRecentForRenew();
			}

			public void ClearActivity()
			{
				Token = null;
				LastAction = DateTime.MaxValue;
			}

			/// <summary>
			/// A login counts as a successful exchange, so commands can be sent as soon as the
			/// token is stored.
			/// </summary>
			public void PerformedLoginWithToken(string token)
			{
				Token = token;
				PerformedSuccessfulSoapCommand();
			}

			public void PerformedSuccessfulSoapCommand()
			{
				LastAction = DateTime.Now;
			}

			private bool IsLastActionRecentForRenew()
			{
				return IsLastActionRecent(SoapTokenValidityDurationInSeconds * 2);
			}

			private bool IsLastActionRecentForSendingCommand()
			{
				return IsLastActionRecent(SoapTokenValidityDurationInSeconds);
			}

			private bool IsLastActionRecent(int authorizeDuration)
			{
				// This sentinel check is needed because DateTime.Now minus MaxValue is negative,
				// and a negative span would always pass the <= test.
				if (LastAction == DateTime.MaxValue)
				{
					return false;
				}
				return (DateTime.Now - LastAction).TotalSeconds <= authorizeDuration;
			}
		}
		#endregion

		#region Nested Classes

		/// <summary>
		/// Stored in JsonDbQueues under the key "&lt;QueueId&gt;:OpenPlatformDevicePersistedData",
		/// one entry per queue.
		/// </summary>
		public class OpenPlatformDevicePersistedData
		{
			public DateTime LastCheckNotificationSubscriptions { get; set; }

			public OpenPlatformDevicePersistedData()
			{
			}
		}

		public class OpenPlatformSoapConfiguration
		{
			public readonly bool UseSsl;
			public readonly string Host;
			public readonly int Port;
			public readonly string Path;
			public readonly string AdminLogin;
			public readonly string AdminPassword;
			public readonly OpenPlatformDeviceAddress DeviceAddress;
			public readonly TimeSpan Timeout;

			/// <summary>
			/// timeout is in milliseconds; e.g. 30000 becomes a 30-second TimeSpan.
			/// </summary>
			public OpenPlatformSoapConfiguration(bool useSsl, string host, int port, string path, string adminLogin, string adminPassword, int timeout)
			{
				this.UseSsl = useSsl;
				this.Host = host;
				this.Port = port;
				this.Path = path;
				this.AdminLogin = adminLogin;
				this.AdminPassword = adminPassword;
				DeviceAddress = new OpenPlatformDeviceAddress(UseSsl, host, port, path);
				Timeout = TimeSpan.FromMilliseconds(timeout);
			}

			/// <summary>
			/// The configured port applies only to the active scheme. With UseSsl true and Port
			/// 8443, GetHttpPort returns the default HTTP port and GetSslPort returns 8443. Port 0
			/// yields the defaults for both.
			/// </summary>
			public int GetHttpPort()
			{
				return (Port == 0 || UseSsl) ? OpenPlatformConstantes.MfpDefaultServicePort : Port;
			}

			public int GetSslPort()
			{
				return (Port == 0 || !UseSsl) ? OpenPlatformConstantes.MfpDefaultSslServicePort : Port;
			}
		}

		/// <summary>
		/// Each property reads its config node again on every access; nothing is cached.
		/// Device-wide settings come from the instance node under "device/…", and per-queue
		/// settings from the queue node under "netpod/…".
		/// </summary>
		public sealed class OpenPlatformConfigurationReader
		{
			public OpenPlatformSessionHandler Session { get; private set; }
			public PrinterQueue Queue { get { return Session.Queue; } }

			ConfigNode WesConfigNode;
			ConfigNode QueueConfigNode;

			public OpenPlatformConfigurationReader(OpenPlatformSessionHandler session)
			{
				Session = session;
				WesConfigNode = session.WesInstance.ConfigNode;
				QueueConfigNode = session.Queue.ConfigNode;
			}

			public string QueueId { get { return Session.QueueId; } }

			public string QueueIpAddress { get { return Session.Queue.IpAddress; } }

			public string LdapBindCNLogin { get { return WesConfigNode.GetString("device/ldap/bindcn", Oem.Watchdoc.Name.ToLowerInvariant() + "ldapuser"); } }

			/// <summary>
			/// The queue node wins only when its override attribute is true; then its use-ssl value
			/// applies, defaulting to true. Otherwise the instance setting applies, defaulting to
			/// false.
			/// </summary>
			public bool SoapUseSsl { get { return QueueConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl", false) ? QueueConfigNode.GetBoolean("netpod/wes/use-ssl", true) : WesConfigNode.GetBoolean("device/soap/usessl", false); } }

			/// <summary>
			/// Read through the context's secure configuration, so the stored value is encrypted;
			/// the constant is used when the key is absent.
			/// </summary>
			public string LdapBindPassword { get { return WesConfigNode.GetEncryptedString(Session.Context.SecureConfig, "device/ldap/bindpassword", OpenPlatformConstantes.LdapBindDefaultPassword); } }

			public int SoapMfpPort { get { return WesConfigNode.GetInt("device/soap/mfpport", 0); } }

			public string SoapMfpPath { get { return WesConfigNode.GetString("device/soap/mfppath", OpenPlatformConstantes.MfpDefaultServicePath); } }

			public string SoapLogin { get { return WesConfigNode.GetString("device/soap/login", OpenPlatformConstantes.MfpDefaultAdminLogin); } }

			public string SoapPassword { get { return WesConfigNode.GetEncryptedString(Session.Context.SecureConfig, "device/soap/password", OpenPlatformConstantes.MfpDefaultAdminPassword); } }

			public int SoapRequestTimeout { get { return WesConfigNode.GetInt("device/soap/timeout", OpenPlatformConstantes.SoapRequestTimeout); } }
			
			public int SoapTokenValidityDurationInSeconds { get { return WesConfigNode.GetInt("device/soap/tokenvalidityduration", OpenPlatformConstantes.SoapTokenValidityDurationInSeconds); } }

			public int SoapTimeBetwwenNotificationSubscriptionCheckInHours { get { return WesConfigNode.GetInt("device/soap/checksubscriptionsinterval", OpenPlatformConstantes.TimeBetwwenNotificationSubscriptionCheckInHours); } }

			public int SoapRenewSubscriptionIfLessInHours { get { return WesConfigNode.GetInt("device/soap/renewsubscriptionifless", OpenPlatformConstantes.RenewSubscriptionIfLessInHours); } }

			public bool SoapForceUnsubscription { get { return WesConfigNode.GetBoolean("device/soap/forceunsubscription", true); } }

			public bool AccountingLogsRestrictToLogInUser { get { return WesConfigNode.GetBoolean("device/logs/restricttologinuser", false); } }

			public bool AccountingLogsClearParsedLogs { get { return WesConfigNode.GetBoolean("device/logs/clearparsedlogs", true); } }

			public bool AccountingLogsClearAllLogs { get { return WesConfigNode.GetBoolean("device/logs/clearalllog", false); } }

			/// <summary>
			/// Returned as a string and turned into a HardKeys value by ManageHardKey.
			/// </summary>
			public string HardKey { get { return QueueConfigNode.GetString("netpod/openplatform/hardkey", "DEFAULT"); } }

			public string OpenPlatformVersion { get { return QueueConfigNode.GetString("netpod/openplatform/version", OpenPlatformConstantes.OpenPlatformVersionInvalid); } }
		}
		#endregion

		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;
		/// <summary>
		/// Bounds the invalid-token resends in SendSoapCommand; the fourth consecutive fault
		/// throws.
		/// </summary>
		protected const int MAX_SESSION_RETRIES = 3;
		public enum OpenPlatformSoapCommunicationStatus { Unknown, Ok, WrongPort, WrongAdminLoginAndOrAdminPassword }

		private readonly SoapActivity Soap;

		/// <summary>
		/// Soap must be created before ReadConfiguration, which writes its durations and clears its
		/// token.
		/// </summary>
		protected OpenPlatformDevice(OpenPlatformSessionHandler session, OpenPlatformSoapMessageBuilder soapMessageBuilder)
		{
			this.Context = session.Context;
			this.Soap = new SoapActivity();
			this.IsOki = session.WesInstance.Type == Watchdoc.HAL.InstanceType.WesOkiOP;
			this.CurrentSoapMessageBuilder = soapMessageBuilder;

			ReadConfiguration(session);
			this.Clock = SystemClock.Instance;
		}

		public WatchdocContext Context { get; private set; }
		public string QueueId { get; private set; }
		public bool IsOki { get; private set; }
		public OpenPlatformSoapConfiguration SoapConfiguration { get; private set; }
		public string OpenPlatformVersion { get; private set; }
		public string LdapBindCN { get; private set; }
		public string LdapBindCNLogin { get; private set; }
		public string LdapBindPassword { get; private set; }
		public OpenPlatformSoapMessageBuilder CurrentSoapMessageBuilder { get; private set; }

		private long LastConfigVersionReadFromInstance { get; set;}
		private long LastConfigVersionReadFromQueue { get; set; }
		public HardKeys? CurrentHardKey { get; private set; }

		public IClock Clock { get; private set; }


		/// <summary>
		/// Compares the item versions recorded by the last ReadConfiguration with the current ones.
		/// A change on either the instance or the queue makes this true.
		/// </summary>
		public bool NeedToReadConfiguration(OpenPlatformSessionHandler session)
		{
			return LastConfigVersionReadFromInstance < session.WesInstance.ItemVersion || LastConfigVersionReadFromQueue < session.Queue.ItemVersion;
		}

		public void ReadConfiguration(OpenPlatformSessionHandler session)
		{
			var config = new OpenPlatformConfigurationReader(session);

			OpenPlatformVersion = config.OpenPlatformVersion;
			LdapBindCNLogin = config.LdapBindCNLogin;
			// E.g. login "svc" and queue "Q1" give "CN=svc,OU=Q1,CN=Authentication,DC=LDAP".
			LdapBindCN = string.Format("CN={0},OU={1},CN=Authentication,DC=LDAP", LdapBindCNLogin, session.QueueId);
			LdapBindPassword = config.LdapBindPassword;
			SoapConfiguration = new OpenPlatformSoapConfiguration(config.SoapUseSsl, config.QueueIpAddress, config.SoapMfpPort, config.SoapMfpPath, config.SoapLogin, config.SoapPassword, config.SoapRequestTimeout);

			// Setting the validity also recomputes the renew duration inside SoapActivity.
			Soap.SoapTokenValidityDurationInSeconds = config.SoapTokenValidityDurationInSeconds;
			Soap.TimeBetwwenNotificationSubscriptionCheckInHours = config.SoapTimeBetwwenNotificationSubscriptionCheckInHours;
			Soap.RenewSubscriptionIfLessInHours = config.SoapRenewSubscriptionIfLessInHours;
			Soap.ForceUnsubscription = config.SoapForceUnsubscription;

			// Recording the versions makes NeedToReadConfiguration false until either item changes
			// again.
			LastConfigVersionReadFromInstance = session.WesInstance.ItemVersion;
			LastConfigVersionReadFromQueue = session.Queue.ItemVersion;

			this.QueueId = session.QueueId;

			// Clearing the token makes the next send log in again, with the host, port and
			// credentials that were just read.
			ClearSoapToken();

			this.ManageHardKey(config);
		}

		public void ClearSoapToken()
		{
			Soap.ClearActivity();
		}

		/// <summary>
		/// A stored timestamp throttles the subscription check. When nothing is stored, MinValue
		/// forces a check. The new timestamp is saved before the check starts, so a check that
		/// fails is not retried until the interval has passed again.
		/// </summary>
		public void CheckNotificationSubscriptionsIfNecessary(OpenPlatformSessionHandler session, CancellationToken cancellationToken)
		{
			var persistedData = LoadPersistedData(session);

			if (persistedData == null)
			{
				persistedData = new OpenPlatformDevicePersistedData { LastCheckNotificationSubscriptions = DateTime.MinValue };
			}

			if (!Soap.NeedToPerformCheckNotificationSubscriptions(persistedData.LastCheckNotificationSubscriptions))
			{
				if (Sioux.IsDebug) Sioux.Debug(string.Format("Queue[{0}] will not renew subscriptions, valid untill {1}", QueueId, persistedData.LastCheckNotificationSubscriptions));
				return;
			}

			persistedData.LastCheckNotificationSubscriptions = DateTime.Now;
			SavePersistedData(session, persistedData);

			var notificationChecker = new OpenPlatformNotificationSubscriptionChecker(session, this);
			if (Sioux.IsDebug) Sioux.Debug("Queue[" + QueueId + "] will renew subscriptions");
			// The Check task is not awaited, so this method returns while the check may still be
			// running.
			notificationChecker.Check(Soap.RenewSubscriptionIfLessInHours, cancellationToken).ConfigureAwait(false);
		}

		OpenPlatformDevicePersistedData LoadPersistedData(OpenPlatformSessionHandler session)
		{
			return Context.JsonDbQueues.Get<OpenPlatformDevicePersistedData>(session.QueueId + ":" + typeof(OpenPlatformDevicePersistedData).Name);
		}

		void SavePersistedData(OpenPlatformSessionHandler session, OpenPlatformDevicePersistedData persistedData)
		{
			Context.JsonDbQueues.Set(session.QueueId + ":" + typeof(OpenPlatformDevicePersistedData).Name, persistedData);
		}

		public Task<SoapRequest> RedirectToNativeScreen(string screenName, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(screenName, "screenName");
			// Each wrapper passes a lambda that receives the message builder and the current
			// token. SendSoapCommandInternal calls it only after any keep-alive or login, so the
			// token it embeds is the fresh one.
			return SendSoapCommand(logger, (opsmb, t) => opsmb.RedirectToNativeScreen(screenName, t), ct);
		}

		public Task<SoapRequest> ChangeBrowserUrl(string url, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(url, "url");
			return SendSoapCommand(logger, (opsmb, t) => opsmb.ChangeBrowserUrl(url, t), ct);
		}

		public Task<SoapRequest> SetQuotaManagementSettings(WesLogger logger, WesPrice copyPrintPrice, WesPrice scanPrice, CancellationToken ct)
		{
			Contract.NotNull(copyPrintPrice, "copyPrintPrice");
			return SendSoapCommand(logger, (opsmb, t) => opsmb.SetQuotaManagementSetting(t, copyPrintPrice, scanPrice), ct);
		}

		public Task<SoapRequest> SubscribeUserEvent(WesLogger logger, UserEventNames[] eventNames, string callbackUri, CancellationToken ct)
		{
			return SendSoapCommand(logger, (opsmb, t) => opsmb.SubscribeUserEvent(t, new EventListSubscriptionInfo<UserEventNames>(callbackUri, eventNames)), ct);
		}

		public Task<SoapRequest> SubscribeWorkflowEvent(WesLogger logger, WorkflowEventNames[] eventNames, string callbackUri, CancellationToken ct)
		{
			return SendSoapCommand(logger, (opsmb, t) => opsmb.SubscribeWorkflowEvent(t, new EventListSubscriptionInfo<WorkflowEventNames>(callbackUri, eventNames)), ct);
		}

		public Task<SoapRequest> ImportCertificateAsync(WesLogger logger, string certName, byte[] certBytes, CancellationToken ct)
		{
			return SendSoapCommand(logger, (opsmb, t) => opsmb.ImportCertificate(certName, certBytes, t), ct);
		}

		/// <summary>
		/// Unpacks the user and defers to the overload below, which falls back from the token login
		/// to the plain MDS login.
		/// </summary>
		public Task<SoapRequest> LoginAsync(WesDetailedUser user, Persona rights, string culture, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(user, "user");
			Contract.NotNull(rights, "rights");
			Contract.NotNull(culture, "culture");
			return LoginAsync(user.Login, user.Email, user.Quota, rights, culture, logger, ct);
		}

		/// <summary>
		/// Sends LoginMDSToken first. If the device answers with a client fault whose reason
		/// contains "not implemented", it resends as LoginMDS, which takes no session token. Any
		/// other failure is returned unchanged.
		/// </summary>
		public async Task<SoapRequest> LoginAsync(string login, string email, WesQuota quota, Persona rights, string culture, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(login, "login");
			Contract.NotNull(rights, "rights");
			Contract.NotNull(culture, "culture");
			// A null email is sent as an empty string, so the message builder never gets null.
			if (email == null)
				email = "";
			// The caller's culture is replaced by the code the context resolves for it before it
			// goes into the message.
			culture = Context.GetActualCultureCode(culture);

			// try loginMDSToken
			var result = await SendSoapCommand(logger, (opsmb, t) => opsmb.LoginMDSToken(t, login, email, quota, rights, culture, Context), ct);
			if (result.HasFailed || result.HasFaulted)
			{
				// is loginMDSToken not appropriate?
				var fault = result.ResultFault;
				if (fault?.FaultCode == "SOAP-ENV:Client" && fault?.ReasonText.Contains("not implemented") == true)
				{
					// -> retry with login MDS
					result = await SendSoapCommand(logger, (opsmb, t) => opsmb.LoginMDS(login, email, quota, rights, culture, Context), ct);
				}
			}
			return result;
		}

		public Task<SoapRequest> LoginMdsAsync(WesDetailedUser user, Persona rights, string culture, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(user, "user");
			Contract.NotNull(rights, "rights");
			Contract.NotNull(culture, "culture");
			return LoginMdsAsync(user.Login, user.Email, user.Quota, rights, culture, logger, ct);
		}

		/// <summary>
		/// Forces the plain LoginMDS variant, with no fallback.
		/// </summary>
		public Task<SoapRequest> LoginMdsAsync(string login, string email, WesQuota quota, Persona rights, string culture, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(login, "login");
			Contract.NotNull(rights, "rights");
			Contract.NotNull(culture, "culture");
			if (email == null)
				email = "";
			culture = Context.GetActualCultureCode(culture);

			return SendSoapCommand(logger, (opsmb, t) => opsmb.LoginMDS(login, email, quota, rights, culture, Context), ct);
		}

		public Task<SoapRequest> LoginMdsTokenAsync(WesDetailedUser user, Persona rights, string culture, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(user, "user");
			Contract.NotNull(rights, "rights");
			Contract.NotNull(culture, "culture");
			return LoginMdsTokenAsync(user.Login, user.Email, user.Quota, rights, culture, logger, ct);
		}

		/// <summary>
		/// Forces the LoginMDSToken variant; unlike LoginAsync, a "not implemented" fault is
		/// returned to the caller.
		/// </summary>
		public Task<SoapRequest> LoginMdsTokenAsync(string login, string email, WesQuota quota, Persona rights, string culture, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(login, "login");
			Contract.NotNull(rights, "rights");
			Contract.NotNull(culture, "culture");
			if (email == null)
				email = "";
			culture = Context.GetActualCultureCode(culture);

			return SendSoapCommand(logger, (opsmb, t) => opsmb.LoginMDSToken(t, login, email, quota, rights, culture, Context), ct);
		}

		public Task<SoapRequest> LogoutMds(WesLogger logger, CancellationToken ct)
		{
			return SendSoapCommand(logger, SoapConfiguration, (opsmb, t) => opsmb.LogoutMDS(), ct);
		}

		/// <summary>
		/// Public entry point, always bound to the SoapConfiguration from the last
		/// ReadConfiguration.
		/// </summary>
		public Task<SoapRequest> SendSoapCommand(WesLogger logger, Func<OpenPlatformSoapMessageBuilder, string, OpenPlatformSoapCommand> getSoapCommand, CancellationToken cancellationToken)
		{
			return SendSoapCommand(logger, SoapConfiguration, getSoapCommand, cancellationToken);
		}

		/// <summary>
		/// retryNb counts faulted attempts. Trace: the first fault raises it to 1. Only an
		/// invalid-token fault leads to a recursive resend; the 2nd and 3rd faults resend again,
		/// and the 4th pushes it to 4 &gt; 3 and throws, after four sends in all. Any other fault
		/// is returned to the caller as it is.
		/// </summary>
		private async Task<SoapRequest> SendSoapCommand(WesLogger logger, OpenPlatformSoapConfiguration soapConfig, Func<OpenPlatformSoapMessageBuilder, string, OpenPlatformSoapCommand> getSoapCommand, CancellationToken ct, int? retryNb = null)
		{
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
			retryNb = retryNb ?? 0;

			// A new client is created for every call. It carries the keep-alive, the login and the
			// command itself within that call.
			var soapClient = CreateSoapClient(soapConfig);

			// The session check runs only when the token is missing or older than its validity. A
			// recent token goes straight to the command.
			if (!Soap.CanSendSoapCommand())
			{
				if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
				await EnsureSoapSessionAlive(logger, soapClient, soapConfig, ct).ConfigureAwait(false);
			}

			var soapRequestResult =  await SendSoapCommandInternal(logger, soapClient, getSoapCommand, ct).ConfigureAwait(false);
			if (soapRequestResult.HasFaulted)
			{
				if (++retryNb > MAX_SESSION_RETRIES)
				{
					throw new InvalidOperationException("Device[" + soapClient.Uri.Host + "] Could not login to device to send soap requests...");
				}

				var fault = soapRequestResult.ResultFault;
				// The device's fault type from the fault detail; it decides between a resend and
				// returning the fault.
				string faultReason = fault?.Detail.eBridgeServiceException.FaultType;
				if (retryNb == 1)
				{
					if (Sioux.IsDebug) Sioux.Debug($"First failure for {soapRequestResult.Uri}: {soapRequestResult.SoapAction} => {fault?.FaultCode} ({faultReason})");
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning($"Multiple failures for {soapRequestResult.Uri} (#{retryNb} / {MAX_SESSION_RETRIES}): {soapRequestResult.SoapAction} => {fault?.FaultCode} ({faultReason})");
				}

				// Only this client fault with an invalid-token type clears the session. The resend
				// then passes through EnsureSoapSessionAlive with an empty token, which forces a
				// fresh admin login.
				if (fault?.FaultCode == "SOAP-ENV:Client" && faultReason == "ERR_EBS_INVALID_TOKEN")
				{
					ClearSoapToken();
					return await SendSoapCommand(logger, soapConfig, getSoapCommand, ct, retryNb);
				}
			}
			return soapRequestResult;
		}

		/// <summary>
		/// Builds the command with the current token and sends it, with the attachment's content
		/// when one is present. A result that exists and did not fail refreshes LastAction, which
		/// extends both the send window and the keep-alive window. Each exchange is dumped to the
		/// logger with its start and end instants.
		/// </summary>
		private async Task<SoapRequest> SendSoapCommandInternal(WesLogger logger, SoapClient soapClient, Func<OpenPlatformSoapMessageBuilder, string, OpenPlatformSoapCommand> getSoapCommand, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			OpenPlatformSoapCommand soapCommand = getSoapCommand(CurrentSoapMessageBuilder, Soap.Token);

			// When the builder has no SOAPAction, the client's default SOAPAction is turned off as
			// well.
			if (string.IsNullOrEmpty(soapCommand.SoapMessageBuilder.SoapAction))
			{
				soapClient.DisableDefaultSoapAction = true;
			}

			if (Sioux.IsVerbose) Sioux.Verbose("Sending Open Platform SOAP Command '" + soapCommand.CommandName + "' to device with IP " + soapClient.Uri.Host);

			var beginTime = Clock.GetCurrentInstant();

			SoapRequest result;
			if (soapCommand.Attachement == null)
			{
				result = await soapClient.SendAsync(soapCommand.SoapMessageBuilder, soapCommand.SoapMessageBuilder.SoapAction, null, ct);
			}
			else
			{
				result = await soapClient.SendAsync(soapCommand.SoapMessageBuilder,
													soapCommand.Attachement.ContentId, soapCommand.Attachement.Content, soapCommand.Attachement.ContentType, soapCommand.Attachement.IsBase64,
													soapCommand.SoapMessageBuilder.SoapAction, null, ct);
			}
			if (result.HasResult && !result.HasFailed)
			{
				Soap.PerformedSuccessfulSoapCommand();
			}

			logger?.DumpSoapRequestResponse(WesTraceLevel.API, soapCommand.CommandName, soapCommand.SoapMessageBuilder, result, beginTime, Clock.GetCurrentInstant());

			return result;
		}

		/// <summary>
		/// Decides between a keep-alive and a login. A keep-alive counts as a success only when its
		/// result text is "OperationSucceeded", compared without case. A missing token, a failed
		/// keep-alive, a different result text, or a token outside the renew window leads to an
		/// admin login.
		/// </summary>
		private async Task EnsureSoapSessionAlive(WesLogger logger, SoapClient soapClient, OpenPlatformSoapConfiguration soapConfiguration, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			bool needToSendLoginCommand = string.IsNullOrEmpty(Soap.Token); //init at first ever connection
			// E.g. with a validity of 300 seconds and a last action 400 seconds ago, commands are
			// blocked but a keep-alive is allowed. If it succeeds, LastAction resets and no login
			// follows.
			if (Soap.CanRenewSessionToken())
			{
				if (Sioux.IsDebug) Sioux.Debug("Open Platform SOAP token for " + SoapConfiguration?.Host + " is set: trying to keep session alive");

				var result = await SendSoapCommandInternal(logger, soapClient, (osmb, t) => osmb.KeepSessionAlive(t) , ct).ConfigureAwait(false);
				if (!result.HasFailed && result.HasResult)
				{
					//cannot check if SoapStatusEnumFault.FaultString == "OperationSucceeded" ( fails for ETBS >= 2.2: SoapStatusEnumFault == "PermissionDenied")
					string soapResult = result.ResultMessage?.Method.Result;
					if (string.Equals(soapResult, "OperationSucceeded", StringComparison.InvariantCultureIgnoreCase))
					{
						Soap.PerformedSuccessfulSoapCommand();
						if (Sioux.IsVerbose) Sioux.Verbose("Open Platform SOAP token renewed for " + SoapConfiguration?.Host);
					}
					else
					{
						needToSendLoginCommand = true;
					}
				}
				else if (result.HasFailed || !result.HasResult) //fails if no initial login or because of a timeout difference between device and server
				{
					if (Sioux.IsDebug) Sioux.Debug("Open Platform SOAP token has expired for " + SoapConfiguration?.Host + ": performing SOAP admin login to get a new token...");
					needToSendLoginCommand = true;
				}
			}

			// This also covers a token that is set but outside the renew window. With the last
			// action 700 seconds ago and a validity of 300, needToSendLoginCommand stays false,
			// yet CanSendSoapCommand is false, so a login still runs.
			if (needToSendLoginCommand || !Soap.CanSendSoapCommand())
			{
				await SendSoapLoginCommand(logger, soapClient, soapConfiguration).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Logs in with the configured admin credentials, sending no SOAPAction and using a token
		/// that cannot be cancelled. Any failure clears the session and throws. The message names
		/// invalid credentials, then no response, then the fault code and reason.
		/// </summary>
		private async Task SendSoapLoginCommand(WesLogger logger, SoapClient soapClient, OpenPlatformSoapConfiguration soapConfiguration)
		{
			if (Sioux.IsDebug) Sioux.Debug("Sending Open Platform SOAP Command 'Login' to device with IP " + soapClient.Uri.Host);

			OpenPlatformSoapCommand loginSoapCommand = CurrentSoapMessageBuilder.Login(soapConfiguration.AdminLogin, soapConfiguration.AdminPassword);

			var beginTime = Clock.GetCurrentInstant();
			var loginResult = await soapClient.SendAsync(loginSoapCommand.SoapMessageBuilder, null, null, default(CancellationToken)).ConfigureAwait(false);
			logger?.DumpSoapRequestResponse(WesTraceLevel.API, loginSoapCommand.CommandName, loginSoapCommand.SoapMessageBuilder, loginResult, beginTime, Clock.GetCurrentInstant());

			if (!loginResult.HasResult || loginResult.HasFailed)
			{
				Soap.ClearActivity();

				if (loginResult.HasFaulted)
				{
					var reason = (string)loginResult.ResultFault?.Detail.eBridgeServiceException.FaultType;
					if (reason == "ERR_EBS_AUTH_INVALID_CREDENTIALS")
					{
						throw new InvalidOperationException("Queue[" + QueueId + "] Soap login failed! invalid credentials");
					}
				}

				if (!loginResult.HasResult)
				{
					throw new InvalidOperationException("Queue[" + QueueId + "] Soap login failed! device did not respond to our request, probably not ready or invalid network configuration...");
				}

				throw new InvalidOperationException("Queue[" + QueueId + "] Soap login failed! error was : code=" + loginResult.ResultFault?.FaultCode + "|fault=" + loginResult.ResultFault?.ReasonText + "|reason=" + loginResult.ResultFault?.ReasonText);
			}

			// If the response carries no message, the stored token is null. CanSendSoapCommand
			// then stays false, and the next send tries to log in again.
			string token = loginResult.ResultMessage?.Method.Token.Token;
			Soap.PerformedLoginWithToken(token);

			if (Sioux.IsInfo) Sioux.Info("Open Platform SOAP admin login completed for " + SoapConfiguration?.Host + ": new token received");
		}

		private SoapClient CreateSoapClient(OpenPlatformSoapConfiguration soapConfiguration)
		{
			return new SoapClient(soapConfiguration.DeviceAddress.Url) { Timeout = soapConfiguration.Timeout }; //REMARK: For ScanbyWin, don't store a reference on a SoapClient! There is a bug on the device side having SoapClient instances with the same HTTP session and sending K/A commands...
		}

		/// <summary>
		/// Maps the configured hard-key string to a HardKeys value. When TryParse rejects the
		/// string, CurrentHardKey becomes null. The property is assigned only when the parsed value
		/// differs from the current one.
		/// </summary>
		private void ManageHardKey(OpenPlatformConfigurationReader configReader)
		{
			var hardkeyString = configReader.HardKey;
			HardKeys? hk = null;
			if(OpenPlatformSoapMessageBuilder.TryParse(hardkeyString, out HardKeys hardkey))
			{
				hk = hardkey;
			}

			if (this.CurrentHardKey != hk)
			{
				CurrentHardKey = hk;
			}
		}
	}
}
