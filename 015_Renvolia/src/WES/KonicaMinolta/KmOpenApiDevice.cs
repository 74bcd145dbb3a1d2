namespace Renvolia.WES.KonicaMinolta
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.WES.KonicaMinolta.OpenAPI;
	using Renvolia.WES.KonicaMinolta.OpenAPI.Authentication;
	using Renvolia.Web;
	using Renvolia.Web.Soap;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.DSP.Crystal;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta;
	using Renvolia.WES.KonicaMinolta.OpenAPI.JobMgnt;
	using Renvolia.WES.KonicaMinolta.Scan.Models;
	using KTL = Renvolia.Tools.KTL;

	/// <summary>
	/// Wraps one device's SOAP interface. At most one admin session, identified by m_authKey, is
	/// held at a time. Members either open and close the session themselves or require the caller
	/// to have logged in, and Dispose logs out any session still open.
	/// </summary>
	public class KmOpenApiDevice : IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WESKM", "KmOpenApiDevice");

		/// <summary>
		/// The "me" and "m" prefixes are used by the XPath queries below. Fault parsing compares
		/// raw names instead.
		/// </summary>
		private static readonly XmlNamespaceManager NS = CreateNamespaceManager();

		private static XmlNamespaceManager CreateNamespaceManager()
		{
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("me", "http://www.konicaminolta.com/Header/ExtOpenAPI");
			ns.AddNamespace("m", "http://www.konicaminolta.com/service/ExtOpenAPI");
			return ns;
		}

		/// <summary>Watchdoc context</summary>
		public WatchdocContext Context
		{
			get;
			set;
		}

		/// <summary>device admin login</summary>
		public string AdminLogin { get; set; }
		/// <summary>device admin password</summary>
		public string AdminPwd { get; set; }
		/// <summary>OpenApi user (only for iR devices)</summary>
		public string UserLogin { get; set; }
		/// <summary>OpenApi password (only for iR devices)</summary>
		public string UserPwd { get; set; }

		/// <summary>
		/// Null or empty means no session. It is set only by ExtLoginAsync and cleared by
		/// ClearLoginCredentials.
		/// </summary>
		private string m_authKey;
		private bool m_deviceIsLocked;

		/// <summary>
		/// True for any held session, whether locked or not.
		/// </summary>
		public bool IsLoggedAsAdmin => !string.IsNullOrEmpty(m_authKey);
		public bool IsDeviceLocked => m_deviceIsLocked;

		///<summary>Is the OpenAPI device a "virtual/fake" device or real one (like for the creation of a MigrationKM0 object)</summary>
		internal bool IsFakeDevice { get; set; }

		public PrinterQueue Queue { get; }

		public string QueueId { get; }

		public KmDeviceAddress Address { get; }

		/// <summary>
		/// Applied to every SOAP request.
		/// </summary>
		public TimeSpan Timeout { get; set; }
		/// <summary>
		/// Empty while no session is held.
		/// </summary>
		public KmFunctionVersion UsedLoginVersion { get; private set; } = KmFunctionVersion.Empty;

		/// <summary>Create a new KmOpenApiDevice instance with a given Queue object, using the settings defined in the watchdoc context.</summary>
		/// <param name="queue">The queue object for which we need to create the KmOpenApiDevice instance.</param>
		/// <param name="instance">The extension instance (KMConfiguratorWesInstance)</param>
		public KmOpenApiDevice(PrinterQueue queue, WesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(instance, nameof(instance));
			Context = queue.Context;
			Queue = queue;
			QueueId = queue.Id;

			// The queue must have an IP address. Without one, construction fails here before any
			// configuration is read.
			string hostName = queue.IpAddress;
			if (String.IsNullOrEmpty(hostName)) throw new InvalidOperationException($"The queue '{queue.Id}' does not have a defined IP Address!");

			// HTTPS is the default unless ssl-soap is set to false.
			bool useHttps = CrystalDSP.KmOpenAPIGetParamBool(queue, instance, "ssl-soap", defaultValue: true);

			int port = CrystalDSP.KmOpenAPIGetParamInt(queue, instance, "port", 0);

			this.Address = new KmDeviceAddress(hostName, port, useHttps);

			this.AdminLogin = CrystalDSP.KmOpenAPIGetParamString(queue, instance, "admin-login", "admin");
			this.AdminPwd = CrystalDSP.KmOpenAPIGetParamString(queue, instance, "admin-key", "1234567812345678");

			this.UserLogin = CrystalDSP.KmOpenAPIGetParamString(queue, instance, "openapi-user", null);

			this.UserPwd = CrystalDSP.KmOpenAPIGetParamString(queue, instance, "openapi-pwd", null);

			// The timeout is configured per instance, with a 30 s default.
			this.Timeout = TimeSpan.FromSeconds(instance.ConfigNode.GetInt("device/openapi-timeout-sec", 30));
		}

		/// <summary>Create a new KmOpenApiDevice instance with ip address and port. Usefull for External spooler in order to fetch device info.</summary>
		public KmOpenApiDevice(WatchdocContext context, string hostName, int port, bool useHttps, [DisallowNull] string queueId,  string adminLogin, string adminPassword)
		{
			Contract.NotNull(context, nameof(context));

			Context = context;

			// The host name stands in as the trace ID. Queue stays null with this constructor, so
			// only members that avoid Queue.ConfigNode work.
			this.QueueId = queueId ?? hostName; // some default value is good enough (used for tracing)

			this.Address = new KmDeviceAddress(hostName, port, useHttps);

			this.AdminLogin = adminLogin;
			this.AdminPwd = adminPassword;

			// The timeout is fixed at 30 s here, since there is no instance configuration.
			this.Timeout = TimeSpan.FromSeconds(30);
		}

		#region Operation methods definition (Public Methods)

		public Task SendExitAppMessage(int sessionId, string appId, int appNo, CancellationToken ct)
		{
			return ExtCloseApplication(sessionId, appId, appNo, ct);
		}

		/// <summary>
		/// Equivalent to use the 'Scan Only' button, and to execute the functions of the "Login" and "Lock" buttons.
		/// </summary>
		public Task EnterMaintenanceModeAsync(KmFunctionVersion setupApiVersion, bool lockDevice, CancellationToken ct)
		{
			// This is a no-op while any session is held, even if that session is unlocked and
			// lockDevice is true.
			if (string.IsNullOrEmpty(m_authKey))
			{ // not already logged in
				return this.ExtLoginAsync(setupApiVersion, KmFunctionVersion.Empty, lockDevice, ct);
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Equivalent to use the 'Normal Scan' button, and to execute the functions "Logout" and "Unlock". (If information is kept when using the Logout function, repeated login is possible)
		/// </summary>
		public Task ExitMaintenanceModeAsync(KmFunctionVersion setupApiVersion, CancellationToken ct)
		{
			// if not already logged out, log out
			if (!string.IsNullOrEmpty(m_authKey))
			{
				return this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.Empty, ct);
			}

			// Nothing is sent when no session is held, so a second call sends no second logout.
			return Task.CompletedTask;
		}

		/// <summary>Test that the device is available, and that OpenAPI is accessible</summary>
		public async Task CheckConnectivityAsync(CancellationToken ct)
		{
			// issue a simple OpenAPI call, using the lowest version available for that API
			var supports35 = await ExtConfirmAsync(KmFunctionVersion.Setup_2_5, item: 3, ct: ct, throwIfError: false).ConfigureAwait(false);
			// The first probe does not throw, so only a failure of the 1.0 fallback reaches the
			// caller.
			if (!supports35)
			{ // the device might not support 'ExtConfirm' 3.5 -> try with 1.0
				if (Sioux.IsDebug) Sioux.Debug($"Device at {this.Address.Host} does seem to support OpenAPI Setup 2.5 (OpenAPI 3.5). Please check for a firmware update.");
				await ExtConfirmAsync(version: KmFunctionVersion.Setup_1_0, item: 3, ct: ct, throwIfError: true);
			}
		}

		/// <summary>Check if a specified version is lower than 2.0 versions</summary>
		/// <param name="interfaceVersion"></param>
		/// <returns></returns>
		public bool IsLegacyDeviceAsync(Version interfaceVersion)
		{
			// Runs locally with no device call. True when interfaceVersion lacks either
			// Authentication 2.0 or Setup 2.0.
			return !KmFunctionVersion.Authentication_2_0.IsSupportedBy(interfaceVersion) || !KmFunctionVersion.Setup_2_0.IsSupportedBy(interfaceVersion);
		}

		/// <summary>
		/// Retrieve the version of the OpenAPI supported by the device. <br/>
		/// This method return the highest version of OpenAPI supported.
		/// </summary>
		/// <returns>OpenAPI version and Setup version</returns>
		public async Task<Tuple<Version, KmFunctionVersion>> GetOpenAPIVersionAsync(CancellationToken ct, KmFunctionVersion underVersion = default)
		{
			// Candidates are probed from highest to lowest and the first match wins. Each probe is
			// one ExtConfirm round trip, so with no underVersion a device matching nothing costs
			// 20 requests before the 1.0 fallback.
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_5_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_1, KmFunctionVersion.Setup_5_1);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_5_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_0, KmFunctionVersion.Setup_5_0);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_10, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_10, KmFunctionVersion.Setup_4_10);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_9, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_9, KmFunctionVersion.Setup_4_9);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_8, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_8, KmFunctionVersion.Setup_4_8);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_7, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_7, KmFunctionVersion.Setup_4_7);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_6, KmFunctionVersion.Setup_4_6);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_5, KmFunctionVersion.Setup_4_5);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_2, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_2, KmFunctionVersion.Setup_4_2);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_1, KmFunctionVersion.Setup_4_1);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_4_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_0, KmFunctionVersion.Setup_4_0);
			// Setup 3.8 is paired with OpenAPI 3.7.2 rather than a 3.8 value.
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_3_8, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_7_2, KmFunctionVersion.Setup_3_8);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_3_7, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_7, KmFunctionVersion.Setup_3_7);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_3_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_6, KmFunctionVersion.Setup_3_6);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_3_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_5, KmFunctionVersion.Setup_3_5);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_2_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_1, KmFunctionVersion.Setup_2_1);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_2_0, underVersion, ct))
			{
				// Setup 2.0 is split by one more probe, and the underVersion filter does not apply
				// to it: PullPrint 2.0 support gives OpenAPI 3.0, otherwise 2.4.
				if (await this.CheckSupportsVersionAsync(KmFunctionVersion.PullPrint_2_0, ct))
					return Tuple.Create(KmFunctionVersion.OpenAPI_3_0, KmFunctionVersion.Setup_2_0);
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_4, KmFunctionVersion.Setup_2_0);
			}
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_1_3, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_3, KmFunctionVersion.Setup_1_3);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_1_2, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_2, KmFunctionVersion.Setup_1_2);
			if (await this.IsVersionSupported(KmFunctionVersion.Setup_1_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_1, KmFunctionVersion.Setup_1_1);
			// The lowest pair is returned without a probe, including when underVersion excluded
			// every candidate.
			return Tuple.Create(KmFunctionVersion.OpenAPI_2_0, KmFunctionVersion.Setup_1_0);
		}

		/// <summary>
		/// Retrieve the version of the OpenAPI Authentication supported by the device. <br/>
		/// This method return the highest version of OpenAPI supported.
		/// </summary>
		/// <returns>OpenAPI version and Setup version</returns>
		public async Task<Tuple<Version, KmFunctionVersion>> GetAuthWebOpenAPIVersionAsync(CancellationToken ct, KmFunctionVersion underVersion = default)
		{
			// This uses the same highest-first scheme as GetOpenAPIVersionAsync, with an unprobed
			// 1.0 fallback.
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_5_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_1, KmFunctionVersion.AuthenticationWeb_5_1);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_5_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_0, KmFunctionVersion.AuthenticationWeb_5_0);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_10, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_10, KmFunctionVersion.AuthenticationWeb_4_10);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_9, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_9, KmFunctionVersion.AuthenticationWeb_4_9);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_8, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_8, KmFunctionVersion.AuthenticationWeb_4_8);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_7, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_7, KmFunctionVersion.AuthenticationWeb_4_7);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_6, KmFunctionVersion.AuthenticationWeb_4_6);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_5, KmFunctionVersion.AuthenticationWeb_4_5);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_2, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_2, KmFunctionVersion.AuthenticationWeb_4_2);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_1, KmFunctionVersion.AuthenticationWeb_4_1);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_4_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_0, KmFunctionVersion.AuthenticationWeb_4_0);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_3_7, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_7, KmFunctionVersion.AuthenticationWeb_3_7);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_3_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_6, KmFunctionVersion.AuthenticationWeb_3_6);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_3_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_5, KmFunctionVersion.AuthenticationWeb_3_5);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_2_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_1, KmFunctionVersion.AuthenticationWeb_2_1);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_2_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_4, KmFunctionVersion.AuthenticationWeb_2_0);
			if (await this.IsVersionSupported(KmFunctionVersion.AuthenticationWeb_1_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_1, KmFunctionVersion.AuthenticationWeb_1_1);
			return Tuple.Create(KmFunctionVersion.OpenAPI_2_0, KmFunctionVersion.AuthenticationWeb_1_0);
		}

		/// <summary>
		/// Retrieve the version of the OpenAPI Authentication supported by the device. <br/>
		/// This method return the highest version of OpenAPI supported.
		/// </summary>
		/// <returns>OpenAPI version and Setup version</returns>
		public async Task<Tuple<Version, KmFunctionVersion>> GetAuthOpenAPIVersionAsync(CancellationToken ct, KmFunctionVersion underVersion = default)
		{
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_5_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_1, KmFunctionVersion.Authentication_5_1);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_5_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_0, KmFunctionVersion.Authentication_5_0);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_10, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_10, KmFunctionVersion.Authentication_4_10);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_9, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_9, KmFunctionVersion.Authentication_4_9);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_8, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_8, KmFunctionVersion.Authentication_4_8);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_7, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_7, KmFunctionVersion.Authentication_4_7);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_6, KmFunctionVersion.Authentication_4_6);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_5, KmFunctionVersion.Authentication_4_5);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_2, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_2, KmFunctionVersion.Authentication_4_2);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_1, KmFunctionVersion.Authentication_4_1);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_4_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_0, KmFunctionVersion.Authentication_4_0);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_3_7, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_7, KmFunctionVersion.Authentication_3_7);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_3_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_6, KmFunctionVersion.Authentication_3_6);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_3_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_5, KmFunctionVersion.Authentication_3_5);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_2_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_1, KmFunctionVersion.Authentication_2_1);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_2_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_4, KmFunctionVersion.Authentication_2_0);
			if (await this.IsVersionSupported(KmFunctionVersion.Authentication_1_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_1, KmFunctionVersion.Authentication_1_1);
			return Tuple.Create(KmFunctionVersion.OpenAPI_2_0, KmFunctionVersion.Authentication_1_0);
		}

		/// <summary>
		/// Retrieve the version of the OpenAPI Print WebService supported by the device. <br/>
		/// This method return the highest version of OpenAPI supported.
		/// </summary>
		/// <returns>OpenAPI version and Setup version</returns>
		public async Task<Tuple<Version, KmFunctionVersion>> GetPullPrintWebOpenAPIVersionAsync(CancellationToken ct, KmFunctionVersion underVersion = default)
		{
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_5_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_1, KmFunctionVersion.PullPrintWeb_5_1);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_5_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_0, KmFunctionVersion.PullPrintWeb_5_0);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_4_10, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_10, KmFunctionVersion.PullPrintWeb_4_10);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_4_9, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_9, KmFunctionVersion.PullPrintWeb_4_9);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_4_8, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_8, KmFunctionVersion.PullPrintWeb_4_8);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_4_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_5, KmFunctionVersion.PullPrintWeb_4_5);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_4_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_0, KmFunctionVersion.PullPrintWeb_4_0);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_3_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_6, KmFunctionVersion.PullPrintWeb_3_6);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_3_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_5, KmFunctionVersion.PullPrintWeb_3_5);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrintWeb_1_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_1_5, KmFunctionVersion.PullPrintWeb_1_5);
			return Tuple.Create(KmFunctionVersion.OpenAPI_1_0, KmFunctionVersion.PullPrintWeb_1_0);
		}

		/// <summary>
		/// Retrieve the version of the OpenAPI Print supported by the device. <br/>
		/// This method return the highest version of OpenAPI supported.
		/// </summary>
		/// <returns>OpenAPI version and Setup version</returns>
		public async Task<Tuple<Version, KmFunctionVersion>> GetPullPrintOpenAPIVersionAsync(CancellationToken ct, KmFunctionVersion underVersion = default)
		{
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_5_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_1, KmFunctionVersion.PullPrint_5_1);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_5_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_0, KmFunctionVersion.PullPrint_5_0);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_4_10, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_10, KmFunctionVersion.PullPrint_4_10);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_4_9, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_9, KmFunctionVersion.PullPrint_4_9);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_4_8, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_8, KmFunctionVersion.PullPrint_4_8);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_4_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_5, KmFunctionVersion.PullPrint_4_5);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_4_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_0, KmFunctionVersion.PullPrint_4_0);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_3_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_6, KmFunctionVersion.PullPrint_3_6);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_3_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_5, KmFunctionVersion.PullPrint_3_5);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_2_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_5, KmFunctionVersion.PullPrint_2_5);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_2_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_2_0, KmFunctionVersion.PullPrint_2_0);
			if (await this.IsVersionSupported(KmFunctionVersion.PullPrint_1_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_1_1, KmFunctionVersion.PullPrint_1_1);
			return Tuple.Create(KmFunctionVersion.OpenAPI_1_0, KmFunctionVersion.PullPrint_1_0);
		}

		/// <summary>
		/// Retrieve the version of the OpenAPI Scan Web WebService supported by the device. <br/>
		/// This method return the highest version of OpenAPI supported.
		/// </summary>
		/// <returns>OpenAPI version and Setup version</returns>
		public async Task<Tuple<Version, KmFunctionVersion>> GetScanWebOpenAPIVersionAsync(CancellationToken ct, KmFunctionVersion underVersion = default)
		{
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_5_1, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_1, KmFunctionVersion.ScanWeb_5_1);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_5_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_5_0, KmFunctionVersion.ScanWeb_5_0);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_4_10, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_10, KmFunctionVersion.ScanWeb_4_10);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_4_9, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_9, KmFunctionVersion.ScanWeb_4_9);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_4_8, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_8, KmFunctionVersion.ScanWeb_4_8);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_4_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_5, KmFunctionVersion.ScanWeb_4_5);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_4_0, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_4_0, KmFunctionVersion.ScanWeb_4_0);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_3_6, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_6, KmFunctionVersion.ScanWeb_3_6);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_3_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_3_5, KmFunctionVersion.ScanWeb_3_5);
			if (await this.IsVersionSupported(KmFunctionVersion.ScanWeb_1_5, underVersion, ct))
				return Tuple.Create(KmFunctionVersion.OpenAPI_1_5, KmFunctionVersion.ScanWeb_1_5);
			return Tuple.Create(KmFunctionVersion.OpenAPI_1_0, KmFunctionVersion.ScanWeb_1_0);
		}

		private async Task<bool> IsVersionSupported(KmFunctionVersion versionToTest, KmFunctionVersion underVersion, CancellationToken ct)
		{
			// An empty underVersion lets every candidate be probed. Otherwise a candidate is
			// probed only if it is lower than underVersion, comparing major first and then
			// minor. With underVersion 4.8, the 4.8 candidate is skipped,
			// 4.10 and 5.0 are skipped (10 > 8, 5 > 4), and 4.7, 3.8 and 2.1 are probed. Passing
			// back a version found earlier therefore looks for a lower one to fall back to.
			bool res = underVersion.IsEmpty || (underVersion.MajorMinor != versionToTest.MajorMinor && (underVersion.Major > versionToTest.Major || (underVersion.Major == versionToTest.Major && underVersion.Minor > versionToTest.Minor)));
			if (res)
				res = await this.CheckSupportsVersionAsync(versionToTest, ct);
			return res;
		}

		/// <summary>
		/// This function is used to obtain the product name, serial number, model information,<br/>
		/// firmware version, Open API supported version, and authentication information.
		/// </summary>
		/// <param name="setupApiVersion"></param>
		/// <returns>
		/// ErrorCode :<br/>
		/// 0 Normal end<br/>
		/// 9999 System error
		/// </returns>
		public Task<KmOpenApiMessage> GetDeviceInfoAsync(KmFunctionVersion setupApiVersion, CancellationToken ct)
		{
			var req = new KmOpenApiRequest("AppReqExtGetDeviceInfo", setupApiVersion);
			return this.ExecuteOpenApiRequestAsync(req, throwIfError: true, ct: ct);
		}

		///<summary>Retrieves the device info, and returns it parsed as device information and authentication information.</summary>
		/// <remarks>
		/// <p>This method should be used by external spooler to obtain device information, so that the external spooler can send a device driver correstponding to the device.</p></remarks>
		public async Task<(KmDeviceInformation, KmAuthenticationDevice)> GetParsedDeviceInfoAsync(KmFunctionVersion setupApiVersion, CancellationToken ct)
		{
			KmOpenApiMessage res = await this.GetDeviceInfoAsync(setupApiVersion, ct);
			return (new KmDeviceInformation(res.Result), new KmAuthenticationDevice(res.Result));
		}

		/// <summary>
		/// This method sends an ExtGetDeviceSetting message to a KM Device. <br/>
		/// A login session is opened and closed around this message, except if the device is already in Maintenance mode.<br/>
		/// The Result from the OpenApi command should contain a PrintWithoutAuthSetting element at its root.
		/// </summary>
		/// <param name="setupApiVersion"></param>
		/// <param name="ct"></param>
		/// <param name="setting"></param>
		/// <returns>
		/// <b> Result :</b><br/>
		/// PrintWithoutAuthSetting<br/>
		/// LogSetting
		/// </returns>
		public Task<string> GetDeviceSettingAsync(KmFunctionVersion setupApiVersion, CancellationToken ct, KmSettingType setting)
		{
			return this.ExecOperationWhileLoggedInAsync<string>(async () =>
				{
					var req = new KmOpenApiRequest("AppReqExtGetDeviceSetting", setupApiVersion);
					req.AddOperatorAuthKey(m_authKey);
					req.Body.Append($"<SettingType>{(int)setting}</SettingType>");

					var res = await this.ExecuteOpenApiRequestAsync(req, throwIfError: true, ct: ct);

					return res.Result.OuterXml;
				},
				async alreadyLoggedIn =>
				{
					if (!alreadyLoggedIn)
					{
						await this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.Empty, ct).ConfigureAwait(false);
					}
				}
				, setupApiVersion, KmFunctionVersion.Empty, ct);
		}

		/// <summary>
		/// This function permit to find an application by its name
		/// </summary>
		public async Task<bool> HasApplicationAsync(KmFunctionVersion setupApiVersion, string name, CancellationToken ct)
		{
			var app = await this.FindApplicationRegistrationAsync(setupApiVersion, name, ct);
			return app != null;
		}

		/// <summary>
		/// Finds a registrated application on the device
		/// </summary>
		/// <exception cref="InvalidOperationException"></exception>
		/// <returns>Returns the registration information of the specified application if found on the device, NULL otherwise</returns>
		public async Task<KmApplicationInfo> FindApplicationRegistrationAsync(KmFunctionVersion setupApiVersion, string name, CancellationToken ct)
		{
			var apps = await this.ExtGetApplicationListAsync(setupApiVersion, ct);
			// Both a null list and an empty list give null.
			if (apps == null || apps.Length == 0) return null;

			// Names are compared case-insensitively, and the first match wins when there are
			// duplicates.
			return apps.FirstOrDefault(service => string.Equals(name, service.Name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Obtains more infos on the specified application (it's actually not more infos by then, but rather a refresh of the infos)
		/// </summary>
		/// <exception cref="InvalidOperationException"></exception>
		/// <returns>Application infos, or NULL if the application was not installed on the device.</returns>
		public async Task<KmApplicationInfo> GetApplicationInfoAsync(KmFunctionVersion setupApiVersion, string appName, string appId, CancellationToken ct)
		{
			KmApplicationInfo limitedInfo = await this.FindApplicationRegistrationAsync(setupApiVersion, appName, ct);
			if (limitedInfo == null) return null;

			// Without an explicit ID, the one from the registration list is used.
			if (string.IsNullOrEmpty(appId))
			{
				appId = limitedInfo.AppId;
			}

			var fullInfo = await this.ExtGetApplicationDetailsAsync(setupApiVersion, appId, limitedInfo.AppNum, ct);

			return fullInfo;
		}

		/// <summary>
		/// Uploads all the registered icons to the device
		/// </summary>
		/// <exception cref="InvalidOperationException"></exception>
		public async Task UploadIconsAsync(KmFunctionVersion setupApiVersion, Version interfaceVersion, [NotNull] KmApplicationInfo serviceInfo, [NotNull] KmIconList icons, CancellationToken ct)
		{
			Contract.NotNull(serviceInfo, nameof(serviceInfo));
			if (serviceInfo.Version.IsEmpty) throw new ArgumentException("No FunctionVersion specified", nameof(serviceInfo));

			Contract.NotNull(icons, nameof(icons));
			// An empty list returns before any login.
			if (icons.Count == 0) return;

			await this.ExecOperationWhileLoggedInAsync<bool>(async () =>
				{
					foreach (var icon in icons.Icons)
					{
						// Icons are sent one at a time. The first failure stops the rest; the
						// logout still runs and the error is then rethrown.
						await this.ExtSetIconAsync(serviceInfo.Version, interfaceVersion, serviceInfo.AppNum, serviceInfo.AppId, icon.Icon, icon.Type, icon.Name, icon.Number, ct);
					}

					return true;
				},
				async alreadyLoggedIn =>
				{
					if (!alreadyLoggedIn)
					{
						await this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.Empty, ct);
					}
				}
				, setupApiVersion, KmFunctionVersion.Empty, ct);
		}

		/// <summary>
		/// Calls the API Setup method ExtGetDeviceInfo to check the current DeviceSecurityType
		/// </summary>
		/// <param name="setupApiVersion">Setup API version to use</param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<bool> IsRelayServerModeEnabledAsync(KmFunctionVersion setupApiVersion, CancellationToken ct)
		{
			if (setupApiVersion.Type != KmApplicationType.Setup)
				throw new ArgumentException("Invalid function version type", nameof(setupApiVersion));

			// The version type is checked before the device call. A null device-information result
			// is turned into an exception.
			var info = await GetParsedDeviceInfoAsync(setupApiVersion, ct);
			if (info.Item1 == null) throw new InvalidOperationException("Could not get device information");
			return IsRelayServerModeEnabled(info.Item1);
		}

		/// <summary>
		/// Returns true if a KMDeviceInformation object defines the device as using Relay Server Authentication
		/// </summary>
		/// <param name="info"></param>
		/// <returns></returns>
		public bool IsRelayServerModeEnabled([NotNull] KmDeviceInformation info)
		{
			// cf MFP1.4_OpenAPI_Spec.bookmap.doc.pdf chap3.3, note a, p.47 for reference to the UserAuthenticationMode constants
			return info.UserAuthenticationMode == 4;  //4 = Authentication mode is Relay Server Authentication
		}

		/// <summary>
		/// This function change the authentication scenario : <br/>
		/// 4 = The device must select the Relay Server.<br/>
		/// 1 = No operation.<br/>
		/// Caution:<br/>
		/// The Application for the Authentication function must be registered with the Machine prior to selecting 4 = The device must select the Relay Server.<br/>
		/// The Authentication function cannot be executed when, with the [Administrator/Machine Setting/External Server Administration] for Relay Server, selecting [Function Application]<br/>
		/// and [Force to be Serialized(Job)], then executing Processing Job of Copy/Print/Mail with [ON].
		/// </summary>
		/// <param name="authVersion"></param>
		/// <param name="enabled"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		/// <remarks>must call ExtLogin prior to calling this method</remarks>
		public Task ConfigureRelayServerModeAsync(KmFunctionVersion authVersion, bool enabled, CancellationToken ct)
		{
			// Disabling does more than switch authentication off: it also re-allows public users
			// and the box administrator.
			return enabled
					   ? this.ExtChangeAuthenticationSettingAsync(authVersion, KmAuthenticationMode.RelayServerAuthentication, KmPublicPermission.DisallowPublicUser, KmBoxAdminPermission.DisallowBoxAdmin, ct)
					   : this.ExtChangeAuthenticationSettingAsync(authVersion, KmAuthenticationMode.ProhibitAuthentication, KmPublicPermission.AllowPublicUser, KmBoxAdminPermission.AllowBoxAdmin, ct);
		}

		/// <summary>
		/// Sends and wait for a message
		/// </summary>
		/// <param name="setupApiVersion">The version of the OpenApi protocol to send</param>
		/// <param name="ct"></param>
		public async Task NotifyAuthenticateAsync(KmFunctionVersion setupApiVersion, string sessionId, Token userToken, CancellationToken ct)
		{
			// The app name and ID come from the queue configuration, with built-in defaults. This
			// needs Queue, which the host-name constructor leaves null.
			var appName = this.Queue.ConfigNode.GetString("netpod/km/openapi/status-auth/app-name", Renvolia.Oem.Wes.OpenApi.AuthAppName);

			var service = await this.FindApplicationRegistrationAsync(setupApiVersion, appName, ct);
			if (service == null) throw new InvalidOperationException("No authentication application was found on this device");

			var appId = this.Queue.ConfigNode.GetString("netpod/km/openapi/status-auth/app-id", Renvolia.Oem.Wes.OpenApi.AuthAppId);

			// notify the device that some login info is available
			await this.ExtNotifyAuthenticateAsync(service.Version, service.AppNum, appId, sessionId, userToken, ct);
		}

		/// <summary>
		/// Notifies the Device that the watchdoc user has logged out.
		/// </summary>
		public async Task UserLogoutAsync(KmFunctionVersion setupApiVersion, KmFunctionVersion authVersion, CancellationToken ct)
		{
			var appName = this.Queue.ConfigNode.GetString("netpod/km/openapi/status-auth/app-name", Renvolia.Oem.Wes.OpenApi.AuthAppName);

			var service = await this.FindApplicationRegistrationAsync(setupApiVersion, appName, ct); // we don't need the detailed device infos
			if (service == null) throw new InvalidOperationException("No authentication application was found on this device");

			var appId =this.Queue.ConfigNode.GetString("netpod/km/openapi/status-auth/app-id", Renvolia.Oem.Wes.OpenApi.AuthAppId);

			// notify the device that the app has logged out
			await this.ExtUserLogoutAsync(authVersion, service.AppNum, appId, ct);
		}

		/// <summary>
		/// Execute AppReqExtReboot using the watchdoc authentication service information
		/// </summary>
		public async Task RebootAsync(KmFunctionVersion setupApiVersion, CancellationToken ct)
		{
			// The built-in app name and ID are always used here, not the queue's status-auth
			// overrides that NotifyAuthenticate and UserLogout read.
			string appName = Renvolia.Oem.Wes.OpenApi.AuthAppName;
			var info = await this.FindApplicationRegistrationAsync(setupApiVersion, appName, ct);
			if (info == null) throw new InvalidOperationException("Application '" + appName + "' not found: in order to reboot the MFP, this application must be installed on the device");

			bool rebootStarted = false;
			// rebootStarted becomes true only after ExtRebootAsync returns. That call throws on a
			// device error, so a rejected reboot falls through to the normal logout.
			await this.ExecOperationWhileLoggedInAsync<bool>(async () =>
				{
					await this.ExtRebootAsync(setupApiVersion, info.AppNum, Renvolia.Oem.Wes.OpenApi.AuthAppId, ct);
					rebootStarted = true;
					return true;
				},
				async alreadyLoggedIn =>
				{
					// Once the reboot request has succeeded, the session is dropped locally
					// instead of sending a logout to a device that is restarting.
					if (rebootStarted)
					{
						// reboot comands fails always unless already logged out 
						ClearLoginCredentials();
					}
					else if (!alreadyLoggedIn)
					{
						await this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.Empty, ct).ConfigureAwait(false);
					}
				}, setupApiVersion, KmFunctionVersion.Empty, ct);
		}

		/// <summary>
		/// Configures how the Automatic Account Mapping settings should be applied before configuring Special User Capabilities
		/// </summary>
		/// <remarks>
		/// This method must be called after ExtConnect, and before calling SetAccountMap
		/// </remarks>
		public Task ConfigureAccountMapAsync(KmFunctionVersion setupApiVersion, KmApplicationInfo serviceInfo, string currency, int digits, CancellationToken ct)
		{
			// No login check here; the private method throws when no session is held.
			return this.ExtSetAccountMapConfigurationAsync(setupApiVersion, serviceInfo.AppNum, serviceInfo.AppId, currency, digits, ct);
		}

		/// <summary>
		/// Set how to process the Account Map information which is sent as the Special User Capabilities before starting the job.
		/// </summary>
		/// <remarks>This function is available for 4.5 API (application registration and function version).</remarks>
		/// <param name="serviceInfo">Application information (name, id...)</param>
		/// <param name="specialUserType">Specifies whether to match the Special User Capabilities with an internal user or external user.</param>
		/// <param name="ct"></param>
		/// <returns>0=normal end, 9999=system error</returns>
		/// <exception cref="InvalidOperationException"></exception>
		public Task SetAccountMapAsync(KmApplicationInfo serviceInfo, int specialUserType, CancellationToken ct)
		{
			// No login check here; the private method throws when no session is held.
			return this.ExtSetAccountMapAsync(serviceInfo.AppNum, serviceInfo.AppId, specialUserType, ct);
		}

		/// <summary>Selects whether or not to allow the user to execute print functions without authentication<br/>when Auto Login on the machine is turned ON in the user authentication mode.</summary>
		/// <remarks>
		/// At present, the <see href="http://www.konicaminolta.com/service/OpenAPI-105-0#AppReqExtSetDeviceSetting"/> API does not specify which Web Services are involved.
		/// relevant documentation for explanation of Print Without setting.<br/>
		/// Refer to the Web Services specification of each application to check whether or not Auto Login then applies.
		/// </remarks>
		public Task SetPrintWithoutAuthAsync(KmFunctionVersion setupApiVersion, CancellationToken ct, bool allow = true)
		{
			var sbPrintWithoutAuth = new StringBuilder();
			sbPrintWithoutAuth.Append($"<PrintWithoutAuthSetting>");
			KmOpenApiHelper.AppendField(sbPrintWithoutAuth, "PrintWithoutAuth", allow);
			sbPrintWithoutAuth.Append($"</PrintWithoutAuthSetting>");
			// The current auth key is sent without a check, so call this while logged in. Device
			// errors are not thrown, and the result cannot be inspected through the returned Task.
			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetDeviceSetting(setupApiVersion, this.m_authKey, KmSettingType.PrintWithoutAuth, sbPrintWithoutAuth), throwIfError: false, ct: ct);
		}

		/// <summary>
		/// Set how to handle the device's final authentication settings at the completion of the job.
		/// </summary>
		public Task LogoutConfirmationScreenAsync(KmFunctionVersion setupApiVersion, CancellationToken ct, bool show = false)
		{
			var sbLogout = new StringBuilder();
			sbLogout.Append($"<LogoutSetting>");
			KmOpenApiHelper.AppendField(sbLogout, "ConfirmationScreen", show);
			sbLogout.Append($"</LogoutSetting>");
			// The same rules apply as for SetPrintWithoutAuthAsync: the key is sent as is and
			// errors are not thrown.
			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetDeviceSetting(setupApiVersion, this.m_authKey, KmSettingType.Logout, sbLogout), throwIfError: false, ct: ct);
		}

		/// <summary>This function is used to acquire a work log.</summary>
		/// <param name="setupApiVersion">Specifies the target API version in the format as follows.<br/>
		/// MFP API: Product name (MFP), digits of major rev. (1), digits of minor rev. (4), str0<br/>
		/// API version for the product (numeric seven digits) number).</param>
		/// <param name="session">The app registration information.</param>
		/// <param name="ct"></param>
		/// <param name="force">if true, we force the creation of a new log file. If false (default), we don't refresh the log file if it was already refreshed since the last call.</param>
		/// <returns>0  success<br/>9999 processing failed<br/>-1 Files could not be obtained<br/>True if error</returns>
		public async Task<bool> ExtCreateLogFile(KmFunctionVersion setupApiVersion, KmOpenApiSessionHandler session, CancellationToken ct, bool force = false)
		{
			// Get the API Version we need for request
			if (setupApiVersion.IsEmpty)
			{    // (the API Version need to be at least 2.1) && (Only one Authentification and maintenance is set : the admin only)
				// An empty version triggers a full version probe first, which adds up to about 20
				// device requests.
				var tupleVersion = await this.GetOpenAPIVersionAsync(ct);
				setupApiVersion = tupleVersion.Item2;
			}

			// A creation already in progress is skipped unless force is set. The skip reports
			// false, the same as success.
			if (session.JLState == KmOpenApiSessionHandler.JobLogState.Creating && !force)
			{
				if (Sioux.IsInfo) Sioux.Info("The device " + session.QueueId + " is already making a log file. Skipping the call.");
				return false;
			}
			if (Sioux.IsDebug) Sioux.Debug("Requesting JobLog file creation on queue " + session.QueueId);

			// The job-management login uses its own user name and does not lock the device. It
			// throws if a session is already held.
			await this.ExtLoginAsync(setupApiVersion, KmFunctionVersion.JobManagement_3_5, false, ct, OpenApiConsts.DefaultJobMgntLogin);

			// The timestamp is set before the request, so it moves forward even when creation
			// fails.
			session.JobLogLastCreation = DateTime.Now;

			var req = new KmOpenApiRequest("AppReqExtCreateLogFile", KmFunctionVersion.JobManagement_3_5);
			req.AddOperatorAuthKey(m_authKey);
			req.Body.Append("<ApplicationRegistration><ID>").Append(OpenApiConsts.DefaultJobMgntAppId).Append("</ID><No>").Append(session.JobMgntAppNo).Append("</No></ApplicationRegistration>");

			KmOpenApiMessage res;
			try
			{
				res = await this.ExecuteOpenApiRequestAsync(req, throwIfError: false, ct: ct);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// release the session so that later logins on this object still work
				try { await this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.JobManagement_3_5, CancellationToken.None); }
				catch (Exception ex) when (!ex.IsFatalError()) { this.ClearLoginCredentials(); }
				throw;
			}

			if (res.HasFailed)
			{
				if (Sioux.IsError) Sioux.Error($"ExtCreateLogFile failed on {session.QueueId} : {res.ErrorMessage} ({res.ErrorCode}).");

				// Error 21 leads to fetching the log file immediately. The session is logged out
				// first because ExtGetLogFile performs its own login, and ExtLoginAsync throws
				// while an auth key is still held.
				if (res.ErrorCode == 21)
				{
					await this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.JobManagement_3_5, ct);
					string jobLog = await ExtGetLogFile(setupApiVersion, session, ct);
					var logEntries = KmOpenApiJobMgnt.ParseLog(jobLog, session);
					if (session.WesInstance is KMWesInstance wesInstance && wesInstance.WesAccounting)
					{
						if (wesInstance.UseJobLog)
						{
							await session.AddExternalLogAsync(logEntries, ct);
						}
					}
				}
			}

			// This check is needed because the error 21 branch has already logged out, and
			// ExtLogoutAsync throws when no key is held.
			if (!string.IsNullOrEmpty(m_authKey))
			{
				await this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.JobManagement_3_5, ct);
			}

			// The result is inverted: true means the device reported a failure. Both success and
			// the skip above return false.
			return res.HasFailed;
		}

		/// <summary>This function is used to acquire a work log.</summary>
		/// <param name="setupApiVersion">(in) API version</param>
		/// <param name="session">The app registration informations</param>
		/// <param name="ct"></param>
		/// <returns>Job Log file</returns>
		public async Task<string> ExtGetLogFile(KmFunctionVersion setupApiVersion, KmOpenApiSessionHandler session, CancellationToken ct)
		{
			if (setupApiVersion.IsEmpty)
			{    // (the API Version need to be at least 2.1) && (Only one Authentification and maintenance is set : the admin only)
				var v = await this.GetOpenAPIVersionAsync(ct);
				setupApiVersion = v.Item2;
			}

			// Same login as for log creation. The steps below are wrapped so that the logout at
			// the end always runs.
			await this.ExtLoginAsync(setupApiVersion, KmFunctionVersion.JobManagement_3_5, false, ct, OpenApiConsts.DefaultJobMgntLogin);

			// pour la JobMgnt
			var jobLog = string.Empty;
			try
			{
				var req = new KmOpenApiRequest("AppReqExtGetLogFile", KmFunctionVersion.JobManagement_3_5);
				req.AddOperatorAuthKey(m_authKey);
				req.Body.Append("<ApplicationRegistration><ID>").Append(OpenApiConsts.DefaultJobMgntAppId).Append("</ID><No>").Append(session.JobMgntAppNo).Append("</No></ApplicationRegistration>");

				var res = await this.ExecuteOpenApiRequestAsync(req, throwIfError: false, ct: ct);
				if (res.HasFailed)
				{
					if (Sioux.IsError) Sioux.Error($"AppReqExtGetLogFile failed on {session.QueueId} : {res.ErrorMessage} ({res.ErrorCode}).");
				}

				// the attachment contains the actual log.
				jobLog = res.Attachment;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("AppReqExtGetLogFile failed on " + session.QueueId + ".", e);
				// continue so that the session gets logged out
			}

			// pour la JobMgnt
			try
			{
				// The notification is sent even when the fetch failed, so the device is told in
				// both cases.
				var req = new KmOpenApiRequest("AppReqExtNotifyGetLogFile", KmFunctionVersion.JobManagement_3_5);
				req.AddOperatorAuthKey(m_authKey);
				req.Body.Append("<ApplicationRegistration><ID>").Append(OpenApiConsts.DefaultJobMgntAppId).Append("</ID><No>").Append(session.JobMgntAppNo).Append("</No></ApplicationRegistration>");

				var res = await this.ExecuteOpenApiRequestAsync(req, throwIfError: false, ct: ct);
				if (res.HasFailed)
				{
					if (Sioux.IsError) Sioux.Error($"AppReqExtNotifyGetLogFile failed on {session.QueueId} : {res.ErrorMessage} ({res.ErrorCode}).");
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("AppReqExtNotifyGetLogFile failed on " + session.QueueId + ".", e);
				// continue so that the session gets logged out
			}

			await this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.JobManagement_3_5, ct);

			// Empty when the fetch threw; otherwise whatever the response carried as its
			// attachment.
			return jobLog;
		}

		public async Task SetJobLogSettingsAsync(KmFunctionVersion setupApiVersion, bool enable, CancellationToken ct)
		{
			var sb = new StringBuilder();
			sb.Append("<JobLog>");
			KmOpenApiHelper.AppendField(sb, "Enable", enable);
			sb.Append("<FullSetting><Operation>1</Operation></FullSetting>"); // Start All Operation (1) // in some cases like Bizhub 654, the sum of Options must be 2
			sb.Append("<JobLogFunction><ObtainInfo><Total>2</Total><Account>1</Account><Audit>1</Audit></ObtainInfo></JobLogFunction>"); // will get total count, Account and Audit Log
			sb.Append("</JobLog>");

			// This login locks the device.
			if (string.IsNullOrEmpty(m_authKey)) await this.ExtLoginAsync(setupApiVersion, KmFunctionVersion.Setup_2_0, true, ct);
			// The request always uses Setup 2.0, whatever setupApiVersion is. Device errors are
			// not thrown.
			try
			{
				await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetDeviceSetting(KmFunctionVersion.Setup_2_0, this.m_authKey, KmSettingType.JobLog, sb), throwIfError: false, ct: ct);
			}
			finally
			{
				// This always logs out, including a session that the caller opened before this call.
				await this.ExtLogoutAsync(setupApiVersion, KmFunctionVersion.Empty, ct);
			}
		}

		#endregion

		#region Private methods

		/// <summary>Translate a SoapException to a useful KmException</summary>
		private Exception TranslateSoapException(string call, int httpError, XmlNode node)
		{
			if (httpError == 500 && node != null)
			{
				// Element names are compared with their prefixes ("e:Fault", "m:Result"), not
				// through NS. Other prefixes fall through to the generic translation.
				if (node.Name == "e:Fault")
				{
					var detailMessage = node.SelectSingleNode("detail/*"); // doesn't uses the namespaceManagr
					if (detailMessage != null && detailMessage.Name == "m:Result")
					{
						string resultInfo = KTL.GetTag(detailMessage, "ResultInfo", string.Empty);
						string faultRequest = KTL.GetTag(detailMessage, "FaultRequest", string.Empty);
						string errorDetails = KTL.GetTag(detailMessage, "ErrorDetails", string.Empty);
						string errorDescription = KTL.GetTag(detailMessage, "ErrorDescription", string.Empty);

						// These two cases throw from inside the translator, while the rest return
						// an exception for the caller to throw. The result is the same.
						if (faultRequest == "UnknownRequest")
						{
							if (errorDetails == "OpenApiPasswordMismatch")
							{
								throw new ProtocolViolationException("The remote device rejected the specified OpenAPI access login or password (not to be consufed with the administrator account), or they were missing. Please check the configuration.");
							}
							if (errorDetails == "OpenApiNotPermittedRequest")
							{
								throw new ProtocolViolationException("The remote device does not seem to fully support OpenAPI protocol ('OpenApiNotPermittedRequest'). Please check the firmware version, and upgrade to the latest available" + (!String.IsNullOrEmpty(errorDescription) ? " (" + errorDescription + ")" : String.Empty));
							}
						}

						return new ProtocolViolationException("The remote OpenAPI device failed to execute '" + call + "' with error code " + resultInfo + "/" + faultRequest + ": " + errorDetails + (!String.IsNullOrEmpty(errorDescription) ? " (" + errorDescription + ")" : String.Empty));
					}
				}
			}

			// An HTTP code of -1 with no fault node means no response came back at all.
			if (httpError == -1 && node == null)
			{
				throw new InvalidOperationException("The remote OpenAPI device failed to respond to the " + call + " request. Please check the IP address, Open API port number, or SSL settings.");
			}

			// Every other status and fault shape goes to the shared SOAP translation.
			return SoapHelper.TranslateSoapException(call, httpError, node);
		}

		/// <summary>
		/// Ececute an OpenApi request
		/// </summary>
		/// <param name="request"></param>
		/// <param name="throwIfError"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		private async Task<KmOpenApiMessage> ExecuteOpenApiRequestAsync(KmOpenApiRequest request, bool throwIfError, CancellationToken ct)
		{
			// Without a UserLogin, empty credentials are sent and UserPwd is ignored.
			if (this.UserLogin != null)
			{
				request.SetOpenAPICredentials(this.UserLogin, this.UserPwd);
			}
			else
			{
				request.SetOpenAPICredentials("", "");
			}

			string action;
			// An empty function version selects the service action namespace; any versioned
			// request uses the ExtOpenAPI action.
			if (request.FunctionVersion.IsEmpty)
			{ // pas de version, appel d'une méthode de service
				action = "http://www.konicaminolta.com/service/OpenAPI-101-0#" + request.MethodName;
			}
			else
			{ // utilisation de la version ext
				action = "http://www.konicaminolta.com/service/ExtOpenAPI#" + request.MethodName;
			}

			// Profile level logs the whole request body; verbose level logs only the method and
			// version.
			if (SiouxLog.IsProfile)
			{
				Sioux.Profile($"ExecuteOpenApiRequest({request.MethodName}, {request.FunctionVersion}) on {this.Address.Host} : {request.GetBody()}");
			}
			else if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"ExecuteOpenApiRequest({request.MethodName}, {request.FunctionVersion}) on {this.Address.Host}");
			}

			if (this.Queue?.DeviceSessionHandler.Logger.LogEnabled ?? false) this.Queue?.DeviceSessionHandler.Logger.DumpKmRequest(WesTraceLevel.API, "WDSETUP", this.Queue.IpAddress, request);

			// A new client is built for every request, so a change to Timeout applies from the
			// next call.
			var client = new SoapClient(this.Address.Url) { Timeout = this.Timeout };

			var soapRequest = client.CreateRequest(additionalHeaders: null, contentType: null);
			if (request.HasAttachement)
			{
				var message = request.GetMultipartMessage();
				soapRequest.RequestHeaders.Add("MIME-Version: " + message.MimeVersion.Value);
				soapRequest.ContentType = message.ContentType.Value;
				await soapRequest.PostAsync(message.ToBytes(), action, ct);
			}
			else
			{
				await soapRequest.PostAsync(request.GetBody(), request.GetHeader(), action, ct);
			}

			if (soapRequest.ResultMessage != null)
			{
				var methodNode = soapRequest.ResultMessage.MethodNode;
				// Dump errors are swallowed so that logging cannot replace the device's answer.
				try { if (this.Queue?.DeviceSessionHandler?.Logger.LogEnabled == true) this.Queue?.DeviceSessionHandler.Logger.DumpKmResponse(WesTraceLevel.API, "WDSETUP", this.Queue.IpAddress, soapRequest.ResultMessage); } catch { }

				// && binds tighter than ||, so a missing method node throws even when throwIfError
				// is false. A failed SOAP call that still has a method node only throws when
				// throwIfError is true.
				if (throwIfError && soapRequest.HasFailed || methodNode == null) throw TranslateSoapException(request.MethodName, soapRequest.Code, methodNode);

				var res = new KmOpenApiMessage(methodNode);
				if (throwIfError && res.HasFailed) res.ThrowIfFailed();

				return res;
			}

			// A response without a SOAP result message is accepted only as a two-part multipart
			// reply. Any other shape falls through to the failure checks below.
			if (soapRequest.IsMultipartMessage)
			{
				if (soapRequest.MultipartMessage?.Count == 2)
				{
					//ExtGetLogFile always return attachment
					try { if (this.Queue?.DeviceSessionHandler.Logger.LogEnabled ?? false) this.Queue?.DeviceSessionHandler.Logger.DumpKmMultipart(WesTraceLevel.API, "WDSETUP", this.Queue.IpAddress, request.MethodName, soapRequest.MultipartMessage); } catch { }

					var doc = new XmlDocument();
					// Section 0 holds the SOAP XML. If it does not parse, only a warning is logged
					// and the document stays empty.
					var messageText = soapRequest.MultipartMessage.GetSectionText(soapRequest.MultipartMessage.GetSectionContentId(0));
					try
					{
						doc.LoadXml(messageText);
					}
					catch (XmlException e)
					{
						Sioux.Warning("Can't parse multipart result : " + e.Message);
						if (Sioux.IsDebug)
						{
							Sioux.Debug(messageText);
						}
					}

					// Only the log file response is recognised here. An empty or different
					// document yields null and falls through to the exceptions below.
					var methodNode = doc.SelectSingleNode("//m:AppResExtGetLogFile", NS);
					if (methodNode != null)
					{
						// Section 1 is the log itself, returned as text in Attachment.
						return new KmOpenApiMessage(methodNode) { Attachment = soapRequest.MultipartMessage.GetSectionText(soapRequest.MultipartMessage.GetSectionContentId(1)) };
					}
				}
			}

			if (soapRequest.HasFailed)
			{
				soapRequest.ThrowIfFailed();
			}

			// This is reached when no usable result exists but the request did not report a
			// failure.
			throw new InvalidOperationException("ResultMessage is null...");
		}
		#endregion

		/// <summary>
		/// Realise an action while loggedin.
		/// If the device is already loggedin, does nothing more.
		/// Logout the device at its end except if the device was already logged in.
		/// </summary>
		/// <typeparam name="T">The result of the method</typeparam>
		/// <param name="action">The action to execute</param>
		/// <param name="logout">The log out method, called with true if the device was already logged in</param>
		/// <param name="setupApiVersion">The set up API version</param>
		/// <param name="version">The API version to use</param>
		/// <param name="ct"></param>
		/// <param name="lockDevice"></param>
		/// <param name="login"></param>
		/// <returns>The result of the action</returns>
		public async Task<T> ExecOperationWhileLoggedInAsync<T>(Func<Task<T>> action, Func<bool, Task> logout, KmFunctionVersion setupApiVersion, KmFunctionVersion version, CancellationToken ct, bool lockDevice = true, string login = null)
		{
			var res = default(T);
			Exception error = null;

			// The state is captured before any login, so the logout callback can tell a session
			// opened here from one that belongs to the caller.
			bool alreadyLoggedIn = !string.IsNullOrEmpty(this.m_authKey);

			if (string.IsNullOrEmpty(this.m_authKey))
			{
				await this.ExtLoginAsync(setupApiVersion, version, lockDevice, ct, login);
			}

			try
			{
				res = await action();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				error = e;
			}

			// Logout runs after success and after any non-fatal exception from the action. Fatal
			// exceptions skip it. If ExtLoginAsync itself throws, neither the action nor the
			// logout runs.
			await logout(alreadyLoggedIn);

			if (error != null)
			{
				throw error;
			}

			return res;
		}

		/// <summary>
		/// Retrieves the KnLanguageCode that corresponds to the specified culture
		/// </summary>
		/// <param name="culture"></param>
		/// <returns></returns>
		public KmLanguageCode GetLangCodeFromCulture(string culture)
		{
			// culture must not be null. Only the first two letters count, so "fr-CA" gives French.
			// Unknown prefixes give English.
			if (culture.StartsWith("FR", StringComparison.OrdinalIgnoreCase)) return KmLanguageCode.French;
			if (culture.StartsWith("EN", StringComparison.OrdinalIgnoreCase)) return KmLanguageCode.English;
			if (culture.StartsWith("NL", StringComparison.OrdinalIgnoreCase)) return KmLanguageCode.Dutch;
			if (culture.StartsWith("DE", StringComparison.OrdinalIgnoreCase)) return KmLanguageCode.German;
			if (culture.StartsWith("ES", StringComparison.OrdinalIgnoreCase)) return KmLanguageCode.Spanish;
			if (culture.StartsWith("IT", StringComparison.OrdinalIgnoreCase)) return KmLanguageCode.Italian;
			if (culture.StartsWith("JA", StringComparison.OrdinalIgnoreCase)) return KmLanguageCode.Japanese;
			if (culture.StartsWith("AR", StringComparison.OrdinalIgnoreCase)) return KmLanguageCode.Arabic;
			return KmLanguageCode.English;
		}

		/// <summary>
		/// Application notifies the MFP of its information.
		/// </summary>
		/// <param name="setupApiVersion"></param>
		/// <param name="ct"></param>
		/// <param name="applicationInfos"></param>
		/// <returns></returns>
		/// <remarks>Must be the first OpenApi command called by a application.</remarks>
		public Task<KmOpenApiMessage> ExtConnectAsync(KmFunctionVersion setupApiVersion, KmApplicationInfo applicationInfos, CancellationToken ct)
		{
			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtConnect(setupApiVersion, applicationInfos), throwIfError: true, ct: ct);
		}

		/// <summary>
		/// The Application logs in to the MFP's service maintenance mode.
		/// </summary>
		/// <param name="setupApiVersion">(in) version of OpenApi to use</param>
		/// <param name="version">(in) specifies the Web service specification version of OpenAPI with major function unit.</param>
		/// <param name="lockDevice"> specifies whether to control the users and guests using the MFP.</param>
		/// <param name="ct"></param>
		/// <param name="login">device admin Login, or null to use the device's one.</param>
		/// <remarks>Do not actually lock the device. Use the Maintenance API to lock it</remarks>
		private async Task ExtLoginAsync(KmFunctionVersion setupApiVersion, KmFunctionVersion version, bool lockDevice, CancellationToken ct, string login = null)
		{
			// Only one session is allowed per instance. Callers must log out, or check
			// IsLoggedAsAdmin, before logging in again.
			if (!string.IsNullOrEmpty(this.m_authKey))
			{
				throw new InvalidOperationException("Already logged in to the device");
			}

			// The override only replaces the user name. The password is always AdminPwd.
			if (string.IsNullOrEmpty(login)) login = this.AdminLogin;

			if (Sioux.IsInfo) Sioux.Info("Entering " + (lockDevice ? "MAINTENANCE" : "ADMIN") + " mode on '" + this.QueueId + "' (" + this.Address.Host + ") ...");
			// Any old state is cleared before the request, so a failed login leaves the object
			// logged out and unlocked.
			m_deviceIsLocked = false;
			m_authKey = null;

			var res = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtLogin(setupApiVersion, lockDevice, version, login, this.AdminPwd), false, ct);
			if (res.HasFailed)
			{
				// Error 14 is surfaced as UnauthorizedAccessException. Every other failure goes
				// through ThrowIfFailed.
				if (res.ErrorCode == 14)
					throw new UnauthorizedAccessException("The specified login or password is invalid and was rejected by the server: " + res.ErrorMessage);

				res.ThrowIfFailed();
			}

			// This is recorded so that CloseAsync and Dispose log out with the same Setup version
			// that was used to log in.
			this.UsedLoginVersion = setupApiVersion;
			// A reply without an AuthKey stores an empty string, and IsLoggedAsAdmin then reads
			// false even though the call succeeded.
			this.m_authKey = KTL.GetTag(res.Result, "OperatorInfo/AuthKey", string.Empty);
			this.m_deviceIsLocked = lockDevice;
		}

		/// <summary>This function logs out the MFP service maintenance mode.</summary>
		/// <param name="setupApiVersion">(in) version of setup OpenApi to use</param>
		/// <param name="version">(in) The user authentication web services version of the MFP that the application supports is expressed.</param>
		/// <param name="ct"></param>
		/// <exception cref="InvalidOperationException">not logged in to the device</exception>
		/// <remarks>Do not actually unlock the device</remarks>
		public async Task ExtLogoutAsync(KmFunctionVersion setupApiVersion, KmFunctionVersion version, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(m_authKey))
			{
				throw new InvalidOperationException("Not logged in to the device");
			}

			if (Sioux.IsInfo) Sioux.Info("Exiting " + (m_deviceIsLocked ? "MAINTENANCE" : "ADMIN") + " mode on '" + this.QueueId + "' (" + this.Address.Host + ") ...");

			var res = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtLogout(version, setupApiVersion, m_authKey), throwIfError: false, ct: ct);
			if (res.HasFailed)
			{ // a usual source of eror is if the Watchdoc agent is trying to logout the device right before it reboots
				// Up to 10 retries, waiting 100, 200, … 1000 ms, which adds up to 5.5 s of delay.
				// The loop exits at the first success.
				for (int retry = 0; retry < 10 && res.HasFailed; retry++)
				{ // if this fails, try again a few tomes, just in case the error is recoverable (device already loggde out but the agent doesn't knows about it)
					await Task.Delay(100 * (retry + 1), ct);
					res = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtLogout(version, setupApiVersion, m_authKey), throwIfError: false, ct: ct);
				}

				if (res.HasFailed) Sioux.Warning($"Failed to properly exit {(m_deviceIsLocked ? "MAINTENANCE" : "ADMIN")} mode on '{this.QueueId}' ({this.Address.Host}): [{res.ErrorCode}] {res.ErrorMessage}. The device may be currently unavailable, or may already have restarted.");
			}

			// Credentials are cleared even when every retry failed, so a normal return always
			// leaves the object logged out.
			this.ClearLoginCredentials();
		}

		/// <summary>
		/// Change the screen of the specified application.
		/// </summary>
		public async Task<KmOpenApiMessage> ExtChangeScreenAsync(int appNumber, string appId, string url, KmFunctionVersion version, CancellationToken ct)
		{
			var req = OpenApiMessages.ExtChangeScreen(version, appId, appNumber, url);

			int retry = 0;
			var res = await this.ExecuteOpenApiRequestAsync(req, false, ct);
			// Up to 5 retries, waiting 100 to 500 ms (1.5 s in total). The last result is returned
			// and a failure is never thrown.
			while (res.HasFailed && retry < 5)
			{
				++retry;
				await Task.Delay(retry * 100, ct);
				res = await this.ExecuteOpenApiRequestAsync(req, false, ct);
			}

			return res;
		}

		private void ClearLoginCredentials()
		{
			// This only resets local state and sends nothing to the device.
			this.UsedLoginVersion = KmFunctionVersion.Empty;
			this.m_authKey = null;
			this.m_deviceIsLocked = false;
		}

		/// <summary>Verify that the device support a specific version of OpenApi setup</summary>
		/// <param name="version">The version to test.</param>
		/// <param name="ct"></param>
		/// <returns>True if the device suppors that version</returns>
		private Task<bool> CheckSupportsVersionAsync(KmFunctionVersion version, CancellationToken ct)
		{
			// Item 3 asks the device to echo the version it supports, which ExtConfirmAsync then
			// compares with the requested one. Failures return false instead of throwing.
			return this.ExtConfirmAsync(version, item: 3, ct: ct, throwIfError: false);
		}

		/// <summary>This function tests communication between the Application and MFP. It can also be used to detect the API version.</summary>
		/// <param name="version">(in) version of setup OpenApi to use</param>
		/// <param name="item">(in) Type of response data
		/// <p>
		/// 0 An resultMessage in which Result is normal.<br/>
		/// A OK response of version "0.1" Considered version "0.1" support.
		/// </p>
		/// <p>
		/// 1 An resultMessage in which Result is normal.<br/>
		/// A OK response of version "0.2" Considered version "0.2" support.
		/// </p>
		/// <p>
		/// 2 An resultMessage in which Result is normal.<br/>
		/// A OK response of version "0.3" Considered version "0.3" support.
		/// </p>	
		/// <p>3 returns the version of the API that the MFP supports in a retResult. <b>Note</b>: this may not work for older API versions (&lt;= 1.1)</p></param>
		/// <param name="ct"></param>
		/// <param name="throwIfError">if true, will throw an exception if the operation failed</param>
		/// <remarks>
		/// Queries whether the specified version of the Web service is supported. Returns OK when a version is matched, or NOTOK otherwise (which <strong>will throw</strong> by default).<br/>
		/// However, since NOTOK is the exception, it will <strong>throw an exception every time it is called</strong>.<br/>
		/// Version 1 : Returns OK when the version is "1.1"<br/>
		/// Version 2 : Returns OK when the version is "1.2"<br/>
		/// Version 3 : Returns the version of the API that the MFP supports in a response<br/>
		/// </remarks>
		private async Task<bool> ExtConfirmAsync(KmFunctionVersion version, int item, CancellationToken ct, bool throwIfError = true)
		{
			var res = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtConfirm(version, item), throwIfError: throwIfError, ct: ct);
			// A successful reply counts only when its major and minor match the requested version.
			// A device that answers with a different version is treated as not supporting this
			// one.
			return !res.HasFailed && version.Major == res.Version.Major && version.Minor == res.Version.Minor;
		}

		/// <summary>This function gets list of all the application registered on the device.</summary>
		/// <param name="setupApiVersion">The version of the OpenAPI http version needed</param>
		/// <param name="ct"></param>
		/// <returns>The function versions supported by the device. Each version is composed from the "XxYy" notation where Xx is the major number (2 digits), and Yy the minor number (2 digits, prefixed by the minor version "letter", if any).
		/// <para>Or null in case of error</para></returns>
		public async Task<KmApplicationInfo[]> ExtGetApplicationListAsync(KmFunctionVersion setupApiVersion, CancellationToken ct)
		{
			var req = new KmOpenApiRequest("AppReqExtGetApplicationList", setupApiVersion);
			var res = await this.ExecuteOpenApiRequestAsync(req, throwIfError: true, ct: ct);

			// Null comes back only when SelectNodes returns null. An empty registration list gives
			// an empty array.
			var apps = res.Result.SelectNodes("ApplicationRegistrationList/ApplicationRegistration", NS);
			if (apps != null)
			{
				var result = new KmApplicationInfo[apps.Count];
				int pos = 0;
				foreach (XmlNode app in apps)
				{
					string name = KTL.GetTag(app, NS, "Name", null);
					// A missing No element becomes app number 0.
					int no = (int)KTL.GetTagLong(app, NS, "No", 0);
					var version = new KmFunctionVersion(KTL.SelectSingleNode(app, "FunctionVersion"));
					result[pos++] = new KmApplicationInfo(name, no, version);
				}
				return result;
			}

			return null;
		}

		/// <summary>This function obtains the information about a specified application.</summary>
		/// <returns>The information for the application specified, or NULL if the application was not found</returns>
		/// <exception cref="ArgumentException"><paramref name="appNo"/> is invalid</exception>
		private async Task<KmApplicationInfo> ExtGetApplicationDetailsAsync(KmFunctionVersion setupApiVersion, string appId, int appNo, CancellationToken ct)
		{
			KmOpenApiMessage message = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtGetApplicationDetails(setupApiVersion, appId, appNo), throwIfError: false, ct: ct);
			if (message.HasFailed)
			{
				// Error 3 with the message "ApplicationID" is surfaced as an ArgumentException on
				// appId. Other failures go through ThrowIfFailed.
				if (message.ErrorCode == 3 && message.ErrorMessage == "ApplicationID")
				{ // Specified ID of application is invalid.
					throw new ArgumentException("The specified Application ID is invalid", nameof(appId));
				}

				message.ThrowIfFailed();
			}

			var node = message.Result.SelectSingleNode("ApplicationRegistration", NS);
			// A reply without an ApplicationRegistration element gives null, not an exception.
			if (node == null) return null;

			var info = new KmApplicationInfo();
			info.LoadFromXml(node);
			return info;
		}

		public Task<KmOpenApiMessage> ExtDeleteApplicationAsync(KmFunctionVersion setupApiVersion, int appNo, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(m_authKey))
			{
				throw new InvalidOperationException("Not logged in to the device! Must call EnterMaintenanceMode(true) prior to deleting an application");
			}
			// Deleting needs a locked session, not just a login.
			if (!m_deviceIsLocked)
			{
				throw new InvalidOperationException("Device should be locked! Must call EnterMaintenandeMode(true) prior to deleting an application");
			}
			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtDeleteApplication(setupApiVersion, m_authKey, appNo), throwIfError: true, ct: ct);
		}

		/// <summary>Close the current application screen, if required, and change the screen.</summary>
		public Task<KmOpenApiMessage> ExtCloseApplication(int sessionId, string appId, int appNo, CancellationToken ct)
		{
			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtCloseApplication(sessionId, appId, appNo), throwIfError: true, ct: ct);
		}

		/// <summary>Registers a new application on the device</summary>
		/// <exception cref="InvalidOperationException">Not logged in to the device</exception>
		/// <returns>Information on the application that was successfully registered ond the device</returns>
		public async Task<KmApplicationInfo> ExtSetApplicationAsync(KmFunctionVersion version, Version interfaceVersion, string appName, string appId, string node, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(m_authKey)) throw new InvalidOperationException("Not logged in to the device! Must call ExtLogin before");

			var res = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetApplication(version, interfaceVersion, m_authKey, appName, appId, node), throwIfError: true, ct: ct);

			// A missing No element becomes 0.
			int appNum = KTL.GetTagInt(res.Result, "ApplicationRegistration/No", 0);

			var info = new KmApplicationInfo()
			{
				Name = appName,
				AppId = appId,
				Node = node,
				Version = version,
				AppNum = appNum,
			};

			return info;
		}

		/// <summary>
		/// Set authentication information.<br/>
		/// Use this method only to register the Setup application.
		/// </summary>
		/// <param name="version">The version of the OpenApi http protocol that's been used to create the <paramref name="authDevice"/></param>
		/// <param name="appNumber">The number of the setup application</param>
		/// <param name="authDevice">Authentication information that can be obtained by using ExtGetDeviceInfo. The information of a specific authentication scenario is stored.
		/// Authenticated information if [DisplayMode] is set to [Description] Where there is a configuration item that is not introduced</param>
		/// <param name="ct"></param>
		/// <returns>
		/// In OpenAPI 3.0, it is necessary to set 'Authentication.Secondary.DisplayMode' to 'Description' to make the request succeed. <br/>
		/// If the call fails otherwise, it will automatically resend the request with DisplayMode set to 'Description'
		/// </returns>
		/// <exception cref="InvalidOperationException">Not logged in to the device or the device is not currently locked</exception>
		/// <remarks>Must call ExtLogin(true) before this method</remarks>		
		public async Task<KmOpenApiMessage> ExtSetApplicationDetailsAsync(KmFunctionVersion version, Version interfaceVersion, KmAuthenticationDevice authDevice, int appNumber, IKmDetailSettings detailSetting, CancellationToken ct)
		{
			Contract.NotNull(detailSetting, nameof(detailSetting));

			if (string.IsNullOrEmpty(this.m_authKey)) throw new InvalidOperationException("Not logged in to the device! Must call ExtLogin before");
			// Changing authentication details needs a locked session.
			if (!this.m_deviceIsLocked) throw new InvalidOperationException("The device needs to be locked before changing Authentication settings");

			var res = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetApplicationDetails(version, interfaceVersion, this.m_authKey, appNumber, authDevice, detailSetting), throwIfError: false, ct: ct);

			// The retry happens only for the settings class that carries AuthVersion, only on
			// error code 3, and only when "SecondarySetting" appears after the first character of
			// the message. Any other failure is returned as is, because the first attempt does not
			// throw.
			if (detailSetting is KmAuthenticationDetailSettings authSettings && res.HasFailed && res.ErrorCode == 3 && res.ErrorMessage.IndexOf("SecondarySetting", StringComparison.Ordinal) > 0)
			{
				// Worked values: 3.7 gives true, 4.1 gives true, 4.2 gives false, 4.10 gives
				// false, 5.0 gives false. Only versions below 4.2 force serialization of the
				// secondary server. This mutates the caller's settings object, so the flag stays
				// set after the call.
				bool serialize = (authSettings.AuthVersion.Major != 4 || authSettings.AuthVersion.Minor < 2) && authSettings.AuthVersion.Major <= 4;
				authSettings.ForceSerializeSecondaryServer = serialize;

				res = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetApplicationDetails(version, interfaceVersion, this.m_authKey, appNumber, authDevice, detailSetting), throwIfError: true, ct: ct);
			}

			return res;
		}

		/// <summary>Registers an Icon, for use on the Setup / Authentication application display</summary>
		/// <exception cref="ArgumentException"><paramref name="icon"/> is null, or empty, or <paramref name="iconType"/> is invalid</exception>
		/// <exception cref="InvalidOperationException">Not logged in to the device</exception>
		public Task ExtSetIconAsync(KmFunctionVersion version, Version interfaceVersion, int appNumber, string appId, KmIcon icon, KmIconType iconType, string iconName, int iconNumber, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(m_authKey))
				throw new InvalidOperationException("Not logged in to the device! Must call ExtLogin before");

			Contract.NotNull(icon, nameof(icon));

			// Only application logos and common icons can be uploaded.
			if (iconType != KmIconType.ApplicationLogo && iconType != KmIconType.CommonIcon) throw new ArgumentException("Invalid icon type", nameof(iconType));

			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetIcon(version, interfaceVersion, m_authKey, appNumber, appId, icon, iconType, iconName, iconNumber), throwIfError: true, ct: ct);
		}

		/// <summary>This function is used to register information on authentication<br/>setup relay server scenario of the user.</summary>
		/// <param name="version">The version of the OpenApi http protocol that's been used to create the authDevice</param>
		/// <param name="authSetting">The authentication mode to apply</param>
		/// <param name="publicSetting">Whether public users are allowed</param>
		/// <param name="boxAdmin">Whether the box administrator is allowed</param>
		/// <param name="ct"></param>
		/// <exception cref="InvalidOperationException">Not logged in to the device or the device is not currently locked</exception>
		/// <remarks>Must call ExtLogin(true) before this method</remarks>		
		private async Task ExtChangeAuthenticationSettingAsync(KmFunctionVersion version, KmAuthenticationMode authSetting, KmPublicPermission publicSetting, KmBoxAdminPermission boxAdmin, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(m_authKey)) throw new InvalidOperationException("Not logged in to the device! Must call ExtLogin(true) before");
			// Changing the authentication mode needs a locked session.
			if (!m_deviceIsLocked) throw new InvalidOperationException("The device needs to be locked before changing Authentication settings");

			KmOpenApiMessage res = await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtChangeAuthenticationSetting(version, this.m_authKey, authSetting, publicSetting, boxAdmin), throwIfError: false, ct: ct);
			if (res.HasFailed)
			{
				// Error 8 is split by its message text. Any text other than the three listed still
				// throws with the message attached.
				if (res.ErrorCode == 8)
				{
					if (res.ErrorMessage == "NotExistAuthApplication") throw new InvalidOperationException("Could not enable Relay Server authentication on the device because no Authentication application is currently defined");
					if (res.ErrorMessage == "SSL") throw new InvalidOperationException("SSL must be enabled in order to use the Relay Server authentication on the device!");
					if (res.ErrorMessage == "Error:Already Auth") throw new InvalidOperationException("Relay Server authentication was already enabled on the device!");
					throw new InvalidOperationException("Could not enable Relay Server authentication on the device because no Authentication application is currently defined, or SSL is not enabled (" + res.ErrorMessage + ")");
				}

				// Error 19 gets its own message. All other codes throw with the code and message.
				if (res.ErrorCode == 19) throw new InvalidOperationException("Could not enable Relay Server authentication on the device because authentication setting was set to OFF during the SecurityLevelUpOn mode.");
				throw new InvalidOperationException("Could not enable Relay Server authentication : " + res.ErrorMessage + "(" + res.ErrorCode.ToString() + ")");
			}
		}

		/// <summary>
		/// Login destination authentication server (Relay Server) which returns the authentication result after the certification will be processed.
		/// </summary>
		/// <remarks>The operation will wait authentication result will come and return the result to the device.</remarks>
		/// <exception cref="ArgumentException">If the specified version type is invalid. <para>Allowed types: <see cref="KmApplicationType.Authentication"/>, <see cref="KmApplicationType.BrowserAuthentication"/>
		/// </para></exception>
		private Task<KmOpenApiMessage> ExtNotifyAuthenticateAsync(KmFunctionVersion version, int appNumber, string appId, string sessionId, Token userToken, CancellationToken ct)
		{
			// Both Authentication and BrowserAuthentication versions are accepted.
			if (version.Type != KmApplicationType.Authentication && version.Type != KmApplicationType.BrowserAuthentication) throw new ArgumentException("Version must be of type Authentication", nameof(version));

			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtNotifyAuthenticate(version, appNumber, appId, sessionId, userToken), throwIfError: true, ct: ct);
		}

		/// <summary>
		/// Notify to destination Device that the application is logging out after it
		/// </summary>
		/// <param name="version">The function version of user authentication</param>
		/// <param name="authAppNumber">The system key of authentication application</param>
		/// <param name="appId">The application ID</param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<KmOpenApiMessage> ExtUserLogoutAsync(KmFunctionVersion version, int authAppNumber, string appId, CancellationToken ct)
		{
			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtUserLogout(version, authAppNumber, appId), throwIfError: true, ct: ct);
		}

		/// <summary>
		/// Reboots the device
		/// </summary>
		/// <param name="version">(IN) Must be of Setup type</param>
		/// <param name="ct"></param>
		/// <exception cref="ArgumentException">The specified version is not a Setup's version</exception>
		/// <exception cref="InvalidOperationException">Not logged in to the device! Must call ExtLogin before</exception>
		/// <remarks>KmDevice must have been initialized with ExtLogin beforehand.</remarks>
		private Task<KmOpenApiMessage> ExtRebootAsync(KmFunctionVersion version, int appNumber, string appId, CancellationToken ct)
		{
			// Only Setup versions are accepted, and a session must already be held.
			if (version.Type != KmApplicationType.Setup) throw new ArgumentException("Version must be of type Setup", nameof(version));
			if (string.IsNullOrEmpty(m_authKey)) throw new InvalidOperationException("Not logged in to the device! Must call ExtLogin(true) before");

			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtReboot(version, m_authKey, appNumber, appId), throwIfError: true, ct: ct);
		}

		/// <summary>
		/// Configures how the Automatic Account Mapping settings should be applied before configuring Special User Capabilities
		/// </summary>
		/// <remarks>
		/// This method must be called after ExtConnect, and before calling SetAccountMap
		/// </remarks>
		private Task<KmOpenApiMessage> ExtSetAccountMapConfigurationAsync(KmFunctionVersion setupApiVersion, int appNumber, string appId, string currency, int digits, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(m_authKey)) throw new InvalidOperationException("Not logged in to the device! Must call ExtLogin(true) before");
			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetAccountMapConfiguration(setupApiVersion, m_authKey, appNumber, appId, currency, digits), throwIfError: true, ct: ct);
		}

		/// <summary>
		/// Set how to process the Account Map information which is sent as the Special User Capabilities before starting the job.
		/// </summary>
		/// <remarks>This function is available for 4.5 API (application registration and function version).</remarks>
		/// <param name="appNumber"></param>
		/// <param name="appId"></param>
		/// <param name="specialUserType">authentication setting for client</param>
		/// <param name="ct"></param>
		/// <returns>0=normal end, 9999=system error</returns>
		/// <exception cref="InvalidOperationException"></exception>
		private Task<KmOpenApiMessage> ExtSetAccountMapAsync(int appNumber, string appId, int specialUserType, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(m_authKey)) throw new InvalidOperationException("Not logged in to the device! Must call ExtLogin(true) before");

			return this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtSetAccountMap(m_authKey, appNumber, appId, specialUserType), throwIfError: true, ct: ct);
		}

		internal async Task<KmOpenApiMessage> SendStartJobRequest(StartJobRequest settings, CancellationToken ct)
		{
			// The auth key is sent as is. The response is returned even on failure.
			return await this.ExecuteOpenApiRequestAsync(OpenApiMessages.ExtStartJobRequest(m_authKey, settings), throwIfError: false, ct: ct);
		}

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			// Fake devices never send a logout on dispose.
			if (IsFakeDevice) return;
			if (!String.IsNullOrEmpty(m_authKey))
			{
				try
				{
					// Blocks until the logout completes. Non-fatal errors are only logged, so
					// Dispose does not throw them.
					this.CloseAsync(CancellationToken.None).GetAwaiter().GetResult();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsError) Sioux.Error("Failed to exit maintenance mode on OpenAPI device '" + QueueId + "' (" + Address.Host + "): " + e.Message + ")");
				}
			}
		}

		public Task CloseAsync(CancellationToken ct)
		{
			// When no login version was recorded, Setup 1.0 is used. In practice
			// ExitMaintenanceModeAsync sends nothing without a session anyway.
			return this.ExitMaintenanceModeAsync(this.UsedLoginVersion == KmFunctionVersion.Empty ? KmFunctionVersion.Setup_1_0 : this.UsedLoginVersion, ct);
		}
		#endregion

	}
}
