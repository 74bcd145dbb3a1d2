/*
 * Drives a Sharp OSA multifunction device over SOAP: it builds requests for job creation, scan
 * settings, screens, event subscriptions, device enabling and job results, and turns a user's
 * rights into an access-control document sent to the device. Every request follows the same path:
 * a fresh SoapMessageBuilder, BeginRequest to write the security header and open the method
 * element, method-specific body fields, then ExecuteOsaRequestAsync to close the element, send it,
 * log the exchange and wrap the reply. The optional session handler supplies the logger, the
 * server address for event sinks and a JSON store of started jobs and the enable flag. Device UUID
 * and OSA version are fetched once and cached together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Tools;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Sharp;
using Renvolia.WES.Scan;
using Renvolia.Web.Hosting;
using Renvolia.Web.Soap;
using NodaTime;


namespace Renvolia.WES.Sharp.OSA
{
	/// <summary>
	/// Holds one device's address, timeout and protocol version, and reads the address and version
	/// afresh on every request, so changes made through ChangeDeviceAddress or ProtocolVersion
	/// apply to the next call.
	/// </summary>
	public sealed class SharpOsaDevice : IDisposable
	{

		// logger

		private static readonly SiouxSink Sioux = new ("WES", nameof(SharpOsaDevice));

		private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		/// <summary>Ip endpoint for SOAP calls</summary>
		private SharpDeviceAddress m_address;

		/// <summary>
		/// Used only to label warning messages and passed to the scan-settings parser.
		/// </summary>
		private string m_deviceId;

		/// <summary>
		/// May be null: SubscribeAsync, EnableDeviceAsync and DoPendingAccountingAsync throw
		/// without it, while ExecuteOsaRequestAsync falls back to a per-queue logger.
		/// </summary>
		private readonly SharpOsaSessionHandler m_osaSession;

		/// <summary>
		/// Filled together with m_osaVersion from a single GetDeviceSettings call and kept for
		/// later lookups.
		/// </summary>
		private string m_deviceUuid;

		private string m_osaVersion;

		private string m_protocolVersion = "1.0.0.19";

		/// <summary>
		/// Copied onto each new SoapClient, so a change takes effect on the next request only.
		/// </summary>
		private TimeSpan m_timeout = TimeSpan.FromSeconds(30);

		///<summary>Systems core sub features that should not be disabled</summary>
		public static readonly HashSet<string> AllowedSystemSubFeatures = new HashSet<string>(
		[
			"COPY-SETTINGS",
			"PRINTER-SETTINGS",
			"IMAGESEND-OPERATION-SETTINGS",
			"IMAGESEND-SCANNER-SETTINGS",
			"IMAGESEND-FAX-SETTINGS",
			"IMAGESEND-IFAX-SETTINGS",
			"DOC-FILING-SETTINGS",
			"BYPASS-TRAY",
		], StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Only stores its arguments; no network call is made until a request method runs.
		/// </summary>
		public SharpOsaDevice(WatchdocContext context, string host, int port, bool ssl, string path, SharpOsaSessionHandler osaSession)
		{
			this.Context = context;
			this.m_address = new SharpDeviceAddress(host, port, ssl, path);
			this.m_osaSession = osaSession;
			this.Clock = SystemClock.Instance;
		}

		public WatchdocContext Context { get; }

		public string HostAddress => m_address.Host;

		public string DeviceUrl => m_address.Url;

		public bool UseSsl => m_address.UseSsl;

		public TimeSpan Timeout
		{
			get
			{
				return m_timeout;
			}
			set
			{
				m_timeout = value;
			}
		}

		public string ProtocolVersion
		{
			get
			{
				return m_protocolVersion;
			}
			// Null is rejected because the value becomes a namespace attribute in every request
			// body.
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException(nameof(value));
				}
				m_protocolVersion = value;
			}
		}

		public string DeviceId
		{
			get
			{
				return m_deviceId;
			}
			set
			{
				m_deviceId = value;
			}
		}

		public IClock Clock { get; }

		public void NotifyAuthenticate(string sessionId, Token userToken)
		{
		}

		public void UserLogout()
		{
		}

		/// <summary>
		/// Works on a deep clone, so the caller's ACL template in the preferences is left untouched
		/// and can be reused for each user. A null rights object grants everything; otherwise each
		/// capability also needs Access. For example, rights with Access and Scan but no Fax keep
		/// IMAGE-SEND allowed and turn off only its FAX-SEND sub-feature, while lacking both Scan
		/// and Fax turns off IMAGE-SEND with all its children. Returns the clone as an XML string,
		/// ready to be written into the EnableDevice body.
		/// </summary>
		public string ComputeAclNode(Token token, Persona rights, int accountId, XmlNode aclNode)
		{
			XmlNode xmlNode = aclNode.CloneNode(true);
			// The account id is written into the user-info block so the device records usage
			// against the given number.
			XmlNode xmlNodeAccId = xmlNode.SelectSingleNode("//osa:user-info/osa:account-id", SharpOsaHelper.SharpOsaNamespace);
			if (xmlNodeAccId == null)
			{
				throw new InvalidOperationException("Could not retrieve 'osa:account-id' element.");
			}
			if (xmlNodeAccId.Attributes != null)
			{
				xmlNodeAccId.Attributes["xsi:nil"].Value = "false";
			}
			// Formatted with the current culture's integer format; for example, 42 becomes "42".
			xmlNodeAccId.InnerText = accountId.ToString();
			bool canAccess = rights == null || rights.HasRight(Rights.Access);
			bool canColor = canAccess && (rights == null || rights.HasRight(Rights.Color));
			bool canPrint = canAccess && (rights == null || rights.HasRight(Rights.Print));
			bool canCopy = canAccess && (rights == null || rights.HasRight(Rights.Copy));
			bool canScan = canAccess && (rights == null || rights.HasRight(Rights.Scan));
			bool canFax = canAccess && (rights == null || rights.HasRight(Rights.Fax));
			if (!canCopy)
			{
				this.DisableFeature(xmlNode, "COPY", true);
			}
			if (!canScan)
			{
				this.DisableFeature(xmlNode, "SCAN-TO-HDD", true);
			}
			if (!canPrint)
			{
				this.DisableFeature(xmlNode, "PRINT", true);
			}
			// Image sending serves both scan and fax, so the whole feature is cut only when
			// neither right is present; otherwise only the sub-features of the missing right are
			// cut.
			if (!canScan && !canFax)
			{
				this.DisableFeature(xmlNode, "IMAGE-SEND", true);
			}
			else
			{
				if (!canFax)
				{
					this.DisableSubFeature(xmlNode, "IMAGE-SEND", "FAX-SEND", false, null);
				}
				if (!canScan)
				{
					this.DisableSubFeature(xmlNode, "IMAGE-SEND", "EMAIL-SEND", false, null);
					this.DisableSubFeature(xmlNode, "IMAGE-SEND", "FTP-SEND", false, null);
					this.DisableSubFeature(xmlNode, "IMAGE-SEND", "NETWORK-FOLDER", false, null);
					this.DisableSubFeature(xmlNode, "IMAGE-SEND", "REMOTE-PC-SCAN", false, null);
					this.DisableSubFeature(xmlNode, "IMAGE-SEND", "USB", false, null);
				}
			}
			if (!canColor)
			{
				this.DisableColorSetting(xmlNode, "PRINT");
				this.DisableColorSetting(xmlNode, "COPY");
			}
			// Without a token the user is never treated as an administrator, whatever the rights
			// say.
			bool isAdmin = token != null && SharpOsaHelper.CheckAdminQueue(rights);
			if (!isAdmin)
			{
				// Passing the allowed set leaves the SYSTEM-SETTINGS sub-feature itself allowed
				// and only switches its details: those named in AllowedSystemSubFeatures become
				// true, all others false.
				this.DisableSubFeature(xmlNode, "SETTINGS", "SYSTEM-SETTINGS", true, SharpOsaDevice.AllowedSystemSubFeatures);
				this.DisableSubFeature(xmlNode, "SETTINGS", "WEB-SETTINGS", true, null);
			}
			return xmlNode.OuterXml;
		}

		/// <summary>
		/// Replays accounting for every job recorded as started: it fetches each job's results from
		/// the device and hands them to the session for accounting. A missing JSON store yields an
		/// empty job list.
		/// </summary>
		public async Task DoPendingAccountingAsync(OsaPreferences osaPrefs, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			SharpOsaSessionHandler osaSession = this.m_osaSession;
			if (osaSession == null)
			{
				throw new InvalidOperationException("m_osaSession is null");
			}
			List<OsaStartedJob> jobs = await (osaSession.OsaJsonDb?.GetAllStartedJobs(ct) ?? Task.FromResult(new List<OsaStartedJob>()));
			foreach (OsaStartedJob job in jobs)
			{
				OsaStartedJob startedJob = job;
				if (SharpOsaDevice.Sioux.IsDebug)
				{
					SharpOsaDevice.Sioux.Debug(string.Format("Fetching JobResult for {0}", startedJob));
				}
				// A failure on one job is logged and does not stop the loop; fatal errors still
				// propagate.
				try
				{
					dynamic jobData = await this.GetJobResultAsync(startedJob, osaPrefs, ct).ConfigureAwait(false);
					if (jobData != null)
					{
						await osaSession
							.DoAccountingAsync(jobData, ct).ConfigureAwait(false);
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					if (SharpOsaDevice.Sioux.IsError)
					{
						SharpOsaDevice.Sioux.Error(string.Format("Can't fetch data for : {0}", startedJob), ex);
					}
				}
				// The started-job record is removed whether or not accounting succeeded, so a
				// failed job is not retried on the next pass.
				await (osaSession.OsaJsonDb?.RemoveStartedJobs(startedJob.Uid, ct) ?? Task.CompletedTask).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// don't do that, it is unsecure! need to find another way to get the logged in user in a trusted way
		/// </summary>
		/// <param name="osaPrefs">osaPreference object containing UiSessionId and login info</param>
		/// <param name="ct">cancelation token</param>
		[Obsolete("Don't do that, it is unsecure! need to find another way to get the logged in user in a trusted way")]
		public async Task<string> GetLoggedUser(OsaPreferences osaPrefs, CancellationToken ct = default(CancellationToken))
		{
			// Returns the login-name property of the user logged in on the given UI session, or
			// null when there is no reply, the device answers with a fault, or the property is
			// missing; device faults do not throw because the request is sent with throwIfError
			// false.
			Contract.NotNull(osaPrefs, nameof(osaPrefs));
			OsaSoapMessage message = await this.GetLoginUser(osaPrefs, ct).ConfigureAwait(false);

			if (message == null || message.HasFailed)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Can't find logged user on queue " + this.HostAddress + " : no or bad response");
				}
				return null;
			}

			XmlNode xn = message.BodyNode.SelectSingleNode("osa:GetLoginUserResponse/osa:user-info/osa:metadata/osa:property[@sys-name='login-name']", SharpOsaHelper.NS);
			if (xn == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Can't find logged user on queue " + this.HostAddress + " : error during parsing result");
				}
				return null;
			}
			return xn.InnerText;
		}

		/// <summary>
		/// Returns the cached UUID, querying the device only while it is null or empty. If
		/// GetDeviceSettingsAsync returns null, both cached values stay null and the next call
		/// queries again.
		/// </summary>
		public async Task<string> GetUuidFromDeviceAsync(CancellationToken ct)
		{
			if (string.IsNullOrEmpty(m_deviceUuid))
			{
				OsaSoapMessage resultMessage = await this.GetDeviceSettingsAsync(ct).ConfigureAwait(false);
				// Both values are stored from the same reply so that a later
				// GetOsaVersionFromDeviceAsync call needs no second round trip.
				m_deviceUuid = resultMessage?.Method.DeviceInfo._uuid;
				m_osaVersion = resultMessage?.Method.DeviceInfo._osaversion;
			}
			return m_deviceUuid;
		}

		public async Task<string> GetOsaVersionFromDeviceAsync(CancellationToken ct)
		{
			// Mirror of GetUuidFromDeviceAsync keyed on the version cache; either method fills
			// both fields.
			if (string.IsNullOrEmpty(m_osaVersion))
			{
				OsaSoapMessage resultMessage = await this.GetDeviceSettingsAsync(ct).ConfigureAwait(false);
				m_deviceUuid = resultMessage?.Method.DeviceInfo._uuid;
				m_osaVersion = resultMessage?.Method.DeviceInfo._osaversion;
			}
			return m_osaVersion;
		}

		/// <summary>
		/// Looks up the mfp-feature whose sys-name matches and marks it not allowed; a missing
		/// feature is ignored. With disableChildNodes, every setting-constraint value is set to
		/// "false" and every sub-feature is disabled along with its details.
		/// </summary>
		private void DisableFeature(XmlNode node, string feature, bool disableChildNodes = false)
		{
			// The feature name is inserted directly into the XPath, so it must not contain a
			// single quote.
			XmlNode featureNode = node.SelectSingleNode("osa:mfp-feature[@sys-name='" + feature + "']", SharpOsaHelper.SharpOsaNamespace);
			if (featureNode == null)
			{
				return;
			}
			featureNode.SetAttribute("allow", false);
			if (disableChildNodes && featureNode.HasChildNodes)
			{
				XmlNodeList xnl = featureNode.SelectNodes("osa:setting-constraints/osa:property/osa:setting", SharpOsaHelper.SharpOsaNamespace);
				if (xnl == null)
				{
					return;
				}
				foreach (XmlNode xn in xnl)
				{
					xn.InnerText = "false";
				}
				xnl = featureNode.SelectNodes("osa:sub-feature", SharpOsaHelper.SharpOsaNamespace);
				if (xnl == null)
				{
					return;
				}
				foreach (XmlNode xn in xnl)
				{
					this.DisableSubFeature(xn, true, null);
				}
			}
		}

		/// <summary>
		/// Finds the named sub-feature under the named feature and delegates to the node overload;
		/// nothing happens when either is absent.
		/// </summary>
		private void DisableSubFeature(XmlNode node, string feature, string subFeature, bool disableDetailSubNodes, HashSet<string> allowedFeatures = null)
		{
			XmlNode featureNode = node.SelectSingleNode("osa:mfp-feature[@sys-name='" + feature + "']/osa:sub-feature[@sys-name='" + subFeature + "']", SharpOsaHelper.SharpOsaNamespace);
			if (featureNode == null)
			{
				return;
			}
			this.DisableSubFeature(featureNode, disableDetailSubNodes, allowedFeatures);
		}

		/// <summary>
		/// With no allowed set, the sub-feature's allow attribute is set false. When details must
		/// be handled, or when an allowed set is given, each detail becomes "true" only if its
		/// sys-name is in the set, so an empty set turns every detail off.
		/// </summary>
		private void DisableSubFeature(XmlNode subFeat, bool disableDetailSubNodes, HashSet<string> allowedFeatures = null)
		{
			if (allowedFeatures == null)
			{
				subFeat.SetAttribute("allow", false);
			}
			if (disableDetailSubNodes || allowedFeatures != null)
			{
				if (allowedFeatures == null)
				{
					// An empty set stands in for null here so that every detail compares as not
					// allowed.
					allowedFeatures = new HashSet<string>();
				}
				XmlNodeList detailNodes = subFeat.SelectNodes("osa:details/osa:detail", SharpOsaHelper.SharpOsaNamespace);
				if (detailNodes == null)
				{
					return;
				}
				foreach (XmlNode dn in detailNodes)
				{
					string sysName = dn.GetAttribute("sys-name", string.Empty);
					// Membership uses the set's own comparer; AllowedSystemSubFeatures ignores
					// case, but the empty fallback set is case-sensitive.
					dn.InnerText = allowedFeatures.Contains(sysName) ? "true" : "false";
				}
			}
		}

		/// <summary>
		/// Under the feature's color-mode property, every child whose sys-name contains COLOR in
		/// any case is set to "false"; for example, "FULL-COLOR" is switched off while "MONOCHROME"
		/// is left as it is.
		/// </summary>
		private void DisableColorSetting(XmlNode node, string feature)
		{
			XmlNode fn = node.SelectSingleNode("osa:mfp-feature[@sys-name='" + feature + "']/osa:setting-constraints/osa:property[@sys-name='color-mode']", SharpOsaHelper.SharpOsaNamespace);
			if (fn != null)
			{
				foreach (XmlNode xn in fn.ChildNodes)
				{
					string sysName = xn.GetAttribute("sys-name", string.Empty);
					if (sysName.IndexOf("COLOR", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						xn.InnerText = "false";
					}
				}
			}
		}

		/// <summary>
		/// Writes the Security header, with the license key and with the login and password from
		/// the preferences when asked, then opens the body element named after the SOAP method.
		/// That element stays open: callers add their fields and ExecuteOsaRequestAsync closes it,
		/// so each builder must go through both methods exactly once and in that order.
		/// </summary>
		private void BeginRequest(SoapMessageBuilder builder, string methodName, OsaPreferences osaPrefs, bool addKey = false, bool addCredentials = false)
		{
			builder.Header.WriteLine("<Security xmlns=\"urn:schemas-sc-jp:mfp:osa-1-1\">");
			if (addKey)
			{
				builder.Header.WriteLine("<license-key>YOUR_OSA_LICENSE_KEY</license-key>");
			}
			if (addCredentials)
			{
				builder.Header.WriteLine("<Credentials>")
					.WriteField("account-id", osaPrefs?.Login)
					.WriteLine("<metadata>")
					.WriteField("password", osaPrefs?.Password)
					.WriteLine("</metadata>")
					.WriteLine("</Credentials>");
			}
			builder.Header.WriteLine("</Security>");
			// The method element takes the current protocol version as its default namespace and
			// declares the OSA namespace alongside it.
			builder.Body.BeginElementWithAttributes(methodName, new
			{
				xmlns = this.m_protocolVersion,
				xmlns_osa = "urn:schemas-sc-jp:mfp:osa-1-1"
			});
		}

		/// <summary>
		/// Closes the method element opened by BeginRequest, sends the message with the SOAP action
		/// formed from the OSA namespace and the method name, and logs request and reply with their
		/// start and end instants. Faults throw only when throwIfError is set; otherwise the caller
		/// receives the wrapped reply and checks HasFailed itself. Returns null when the response
		/// has no result message.
		/// </summary>
		private async Task<OsaSoapMessage> ExecuteOsaRequestAsync(SoapMessageBuilder builder, string methodName, bool throwIfError, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (Sioux.IsProfile)
			{
				// At profile level the whole body is logged, including any credentials
				// BeginRequest wrote into it.
				Sioux.Profile(string.Format("ExecuteOsaRequestAsync({0}, {1}) on {2} : {3}", methodName, m_protocolVersion, m_address.Host, builder.Body));
			}
			else if (Sioux.IsVerbose)
			{
				Sioux.Verbose("ExecuteOsaRequestAsync(" + methodName + ", " + m_protocolVersion + ") on " + m_address.Host);
			}
			// Must come after the logging above and before sending; the body is incomplete until
			// this element is closed.
			builder.Body.EndElement(methodName);
			// A new client is built on every call from the current address and timeout.
			SoapClient client = new SoapClient(m_address.Url)
			{
				Timeout = m_timeout
			};
			// Taken before sending so the dump can report how long the round trip took.
			Instant beginTime = this.Clock.GetCurrentInstant();
			SoapRequest request = await client.SendAsync(builder, "urn:schemas-sc-jp:mfp:osa-1-1/" + methodName, cancellationToken: cancellationToken).ConfigureAwait(false);
			if (this.m_osaSession != null)
			{
				this.m_osaSession.Logger.DumpSoapRequestResponse(WesTraceLevel.API, methodName, builder, request, beginTime, this.Clock.GetCurrentInstant());
			}
			else
			{
				// Without a session, the queue whose IP address matches the device host is looked
				// up for logging; if none matches, the exchange is not dumped.
				PrinterQueue queue = this.Context.GetQueueByIpAddress(this.m_address.Host);
				if (queue != null)
				{
					WesLogger logger = new WesLogger(queue.Context, queue.Id, WesTraceLevel.All, null, null);
					logger.DumpSoapRequestResponse(WesTraceLevel.API, methodName, builder, request, beginTime, this.Clock.GetCurrentInstant());
				}
			}
			if (throwIfError)
			{
				request.ThrowIfFailed();
			}
			// An HTTP 500 is additionally logged with the request body when throwIfError is false
			// and the fault came back as a message.
			if (request.Code == 500 && Sioux.IsError)
			{
				Sioux.Error(string.Format("ExecuteOsaRequestAsync failed, request was {0}", builder.Body));
			}
			return request.ResultMessage != null ? new OsaSoapMessage(request.ResultMessage) : null;
		}

		/// <summary>
		/// Asks the device for the settable SCAN job elements and parses them into per-setting
		/// allowed values. A fault reply throws with the device's error code, sub-code and message.
		/// </summary>
		public async Task<Dictionary<string, ScanSettingValues>> GetScanAvailableSettingsAsync(OsaPreferences osaPrefs, CancellationToken ct)
		{
			OsaSoapMessage resp = await this.GetJobSettableElement("SCAN", osaPrefs, ct);
			if (resp.HasFailed)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + this.DeviceId + "] Cannot build available scan settings, device responded with fault");
				}
				throw new InvalidOperationException("Device responded with " + resp.ErrorCode + ":" + resp.ErrorSubCode + "-" + resp.ErrorMessage);
			}
			return SharpOsaDevice.ParseAvailableScanSettings(resp, DeviceId);
		}

		/// <summary>
		/// Reads each property of the GetJobSettableElements response and maps its isType to list,
		/// bool or integer value sets keyed by sys-name; string properties and unknown types are
		/// skipped with a warning. Properties without a name are skipped.
		/// </summary>
		public static Dictionary<string, ScanSettingValues> ParseAvailableScanSettings(XmlNode body, string deviceId)
		{
			Contract.NotNull(body, nameof(body));
			XmlNodeList xnl = body.SelectNodes("osa:GetJobSettableElementsResponse/osa:xml-doc-out/osa:complex/osa:property", SharpOsaHelper.SharpOsaNamespace);
			if (xnl == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + deviceId + "] Cannot parse scan supported values, no properties found in response....");
				}
				return (null);
			}
			Dictionary<string, ScanSettingValues> scanSettings = new Dictionary<string, ScanSettingValues>(xnl.Count);
			foreach (XmlNode node in xnl)
			{
				string isType = node.GetAttribute("isType", null);
				string name = node.GetAttribute("sys-name", null);
				// The flag is true only when minOccurs is exactly 0; a missing attribute gives -1
				// and so false.
				bool required = node.GetAttributeInt("minOccurs", -1) == 0;

				if (string.IsNullOrEmpty(name))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Device[" + deviceId + "] error while parsing a scan property, could not retrieve its name, skipping");
					}
					continue;
				}

				switch (isType)
				{
					case "list":
					{
						XmlNodeList nl = node.SelectNodes("osa:allowedValueList/osa:allowed", SharpOsaHelper.SharpOsaNamespace);
						if (nl == null)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Device[" + deviceId + "], cannot parse property " + name + ", type is list and no allowed values specified, skipping...");
							}
							break;
						}

						var allowedValues = new List<string>(nl.Count);
						foreach (XmlNode n in nl)
						{
							allowedValues.Add(n.InnerText);
						}

						string value = node.SelectSingleNode("osa:value", SharpOsaHelper.SharpOsaNamespace)?.InnerText;
						// The default is the position of the device's current value in the allowed
						// list. For example, allowed ["A", "B"] with value "B" gives index 1; a
						// value absent from the list gives -1, and an empty value gives no default
						// at all.
						int? defaultIndex = string.IsNullOrEmpty(value) ? default(int?) : allowedValues.FindIndex((s) => s == value);
						// When the flag above is set, the values are built with
						// FromValuesAllowingNull, otherwise with FromValues. Add throws if two
						// properties share the same sys-name.
						scanSettings.Add(name, required ? ScanSettingValues.FromValuesAllowingNull(allowedValues, defaultValueIndex: defaultIndex) : ScanSettingValues.FromValues(allowedValues, defaultValueIndex: defaultIndex));
						break;
					}
					case "bool":
					{
						XmlNodeList nl = node.SelectNodes("osa:allowedValueList/osa:allowed", SharpOsaHelper.SharpOsaNamespace);


						if (nl == null)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Device[" + deviceId + "], cannot parse property " + name + ", type is list and no allowed values specified, skipping...");
							}
							break;
						}

						var allowedValues = new List<bool?>(nl.Count);
						foreach (XmlNode n in nl)
						{
							// Any allowed text other than "true" in any case, including "1",
							// counts as false.
							allowedValues.Add(string.Equals(n.InnerText, "true", StringComparison.OrdinalIgnoreCase));
						}

						string value = node.SelectSingleNode("osa:value", SharpOsaHelper.SharpOsaNamespace)?.InnerText;
						bool? defaultValue = null;
						if (!string.IsNullOrEmpty(value))
						{
							defaultValue = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
						}

						// The default index is the first allowed entry equal to the parsed value,
						// or -1 when that value is not listed.
						int? defaultIndex = !defaultValue.HasValue ? default(int?) : allowedValues.FindIndex((s) => s == defaultValue);
						scanSettings.Add(name, required ? ScanSettingValues.FromValuesAllowingNull(allowedValues, defaultValueIndex: defaultIndex) : ScanSettingValues.FromValues(allowedValues, defaultValueIndex: defaultIndex));
						break;
					}
					case "integer":
					{
						// Missing bounds default to 0 and int.MaxValue, so an integer property
						// without constraints accepts any non-negative value.
						int minAllowedValue = node.GetTagInt(SharpOsaHelper.SharpOsaNamespace, "osa:appInfo/osa:hasConstraint[@name='minValue']", 0);
						int maxAllowedValue = node.GetTagInt(SharpOsaHelper.SharpOsaNamespace, "osa:appInfo/osa:hasConstraint[@name='maxValue']", int.MaxValue);
						int defaultValue = node.GetTagInt(SharpOsaHelper.SharpOsaNamespace, "osa:value", -1);
						// A device value of -1, or a missing value, is passed as no default.
						scanSettings.Add(name, ScanSettingValues.FromRange(minAllowedValue, maxAllowedValue, true, defaultValue == -1 ? null : defaultValue, required));
						break;
					}
					case "string":
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Queue[" + deviceId + "] found property named " + name + " of unmanaged type string, skipping...");
						}
						break;
					}
					default:
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Queue[" + deviceId + "] unknown property type : " + isType + " name is " + name);
						}
						// Stops in the debugger only when one is attached; otherwise the property
						// is skipped after the warning.
						if (Debugger.IsAttached)
						{
							Debugger.Break();
						}
						break;
					}
				}
			}
			return (scanSettings);
		}

		/// <summary>
		/// Returns null instead of parsing when the reply is a SOAP fault; otherwise parses its
		/// body node.
		/// </summary>
		public static Dictionary<string, ScanSettingValues> ParseAvailableScanSettings(OsaSoapMessage response, string deviceId)
		{
			Contract.NotNull(response, nameof(response));
			if (response.HasFailed)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + deviceId + "] cannot parse AvailableScanSettings from SoapFault....");
				}
				return null;
			}
			return ParseAvailableScanSettings(response.BodyNode, deviceId);
		}

		/// <summary>
		/// Sends both license key and credentials, and never throws on a device fault; callers
		/// check HasFailed.
		/// </summary>
		private Task<OsaSoapMessage> GetJobSettableElement(string jobType, OsaPreferences osaPrefs, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(jobType, nameof(jobType));
			ct.ThrowIfCancellationRequested();
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "GetJobSettableElements", osaPrefs, true, true);
			builder.Body.BeginElement("arg").WriteField("job-type", jobType).EndElement("arg");
			return this.ExecuteOsaRequestAsync(builder, "GetJobSettableElements", false, ct);
		}

		/// <summary>
		/// Opens a job of the given type on a UI session and returns the uid attribute of the
		/// returned JobId. A missing reply or a fault throws InvalidOperationException carrying
		/// whatever error details are present.
		/// </summary>
		public async Task<string> CreateJobAsync(string jobType, string sessionId, OsaPreferences osaPrefs, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(jobType, nameof(jobType));
			Contract.NotNullOrEmpty(sessionId, nameof(sessionId));
			ct.ThrowIfCancellationRequested();
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "CreateJob", osaPrefs, true);
			builder.Body.WriteField("job-type", jobType).WriteField("UISessionId", sessionId);
			OsaSoapMessage resp = await this.ExecuteOsaRequestAsync(builder, "CreateJob", false, ct);
			if (resp == null || resp.HasFailed)
			{
				throw new InvalidOperationException("Device responded with " + resp?.ErrorCode + ":" + resp?.ErrorSubCode + "-" + resp?.ErrorMessage);
			}
			XmlNode xnJobId = resp.BodyNode.SelectSingleNode("osa:CreateJobResponse/osa:JobId", SharpOsaHelper.SharpOsaNamespace);
			return xnJobId.GetAttribute("uid", null);
		}

		/// <summary>
		/// Writes the JobId block and then the job's own serialized settings after it, and reports
		/// failure through the returned tuple instead of throwing.
		/// </summary>
		public async Task<(bool Success, string ErrorCode, string ErrorSubCode, string ErrorMessage)> SetScanJobProperties(OsaScanSettings job, string sessionId, OsaPreferences osaPrefs, CancellationToken ct)
		{
			Contract.NotNull(job, nameof(job));
			Contract.NotNullOrEmpty(sessionId, nameof(sessionId));
			ct.ThrowIfCancellationRequested();
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "SetJobElements", osaPrefs, true);
			builder.Body.BeginElementWithAttribute("JobId", "uid", job.JobId).WriteField("job-type", "SCAN").WriteField("UISessionId", sessionId).EndElement("JobId");
			job.SerializeTo(builder);
			OsaSoapMessage message = await this.ExecuteOsaRequestAsync(builder, "SetJobElements", false, ct);
			if (message == null || message.HasFailed)
			{
				return (false, message?.ErrorCode, message?.ErrorSubCode, message?.ErrorMessage);
			}
			return (true, null, null, null);
		}

		/// <summary>
		/// Returns the device's reply as is, so the caller decides what a fault means.
		/// </summary>
		public Task<OsaSoapMessage> ExecuteJobAsync(string jobId, string jobType, string sessionId, OsaPreferences osaPrefs, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(jobId, nameof(jobId));
			Contract.NotNullOrEmpty(jobType, nameof(jobType));
			Contract.NotNullOrEmpty(sessionId, nameof(sessionId));
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "ExecuteJob", osaPrefs, true);
			builder.Body.BeginElementWithAttribute("JobId", "uid", jobId).WriteField("job-type", jobType).WriteField("UISessionId", sessionId).EndElement("JobId");
			return this.ExecuteOsaRequestAsync(builder, "ExecuteJob", false, ct);
		}

		/// <summary>
		/// The reply is discarded, so a device fault here goes unnoticed by the caller.
		/// </summary>
		public async Task NotifyReadEnd(string jobId, string jobType, string sessionId, OsaPreferences osaPrefs, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(jobId, nameof(jobId));
			Contract.NotNullOrEmpty(jobType, nameof(jobType));
			Contract.NotNullOrEmpty(sessionId, nameof(sessionId));
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "NotifyReadEnd", osaPrefs, true);
			builder.Body.BeginElementWithAttribute("JobId", "uid", jobId).WriteField("job-type", jobType).WriteField("UISessionId", sessionId).EndElement("JobId");
			OsaSoapMessage resp = await this.ExecuteOsaRequestAsync(builder, "NotifyReadEnd", false, ct);
		}

		/// <summary>
		/// Takes sessionId before jobType, unlike ExecuteJobAsync and NotifyReadEnd; the reply is
		/// discarded, so faults are not reported.
		/// </summary>
		public async Task CloseJobAsync(string jobId, string sessionId, string jobType, OsaPreferences osaPrefs, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(jobId, nameof(jobId));
			Contract.NotNullOrEmpty(jobType, nameof(jobType));
			Contract.NotNullOrEmpty(sessionId, nameof(sessionId));
			ct.ThrowIfCancellationRequested();
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "CloseJob", osaPrefs, true);
			builder.Body.OpenElement("JobId").WriteAttribute("uid", jobId).EndAttributes().WriteField("job-type", jobType).WriteField("UISessionId", sessionId).EndElement("JobId");
			OsaSoapMessage resp = await this.ExecuteOsaRequestAsync(builder, "CloseJob", false, ct);
		}

		/// <summary>
		/// Registers this server as the SOAP sink for the given event type, and a fault throws. The
		/// JobId block is added only when session id, job type and job id are all non-empty, which
		/// scopes the subscription to that job.
		/// </summary>
		public async Task SubscribeAsync(SharpOsaEventType eventType, IDspWebContext context, OsaPreferences osaPrefs, CancellationToken ct, string sessionId = null, string jobType = null, string jobId = null)
		{
			ct.ThrowIfCancellationRequested();
			if (this.m_osaSession == null)
			{
				throw new InvalidOperationException("m_osaSession is null...");
			}

			// get sinkURL
			string sinkUrl = context.GetExternalUrl(m_osaSession.WesInstance.ServerAddress, SharpOsaHelper.DefaultApplicationPath + "/1.0/Service");
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "Subscribe", osaPrefs, true, true);
			if (!string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(jobType) && !string.IsNullOrEmpty(jobId))
			{
				builder.Body.BeginElementWithAttribute("JobId", "uid", jobId).WriteField("job-type", jobType).WriteField("UISessionId", sessionId).EndElement("JobId");
			}
			builder.Body.WriteField("event-type", eventType.ToString()).WriteFieldWithAttribute("sinkURL", "URLType", "SOAP", sinkUrl).WriteField("action", true);
			OsaSoapMessage msg = await this.ExecuteOsaRequestAsync(builder, "Subscribe", true, ct).ConfigureAwait(false);
		}

		/// <summary>
		/// Unlocks the device for a user by sending the ACL computed from the rights and then the
		/// limits document from the preferences. The session id argument is written as the ACL's
		/// account id. The enable flag is stored only after the request succeeds, since a fault
		/// throws before reaching that line.
		/// </summary>
		public async Task EnableDeviceAsync(Token token, Persona rights, int sessionId, OsaPreferences osaPrefs, CancellationToken ct)
		{
			Contract.NotNull(osaPrefs, nameof(osaPrefs));
			ct.ThrowIfCancellationRequested();
			if (m_osaSession == null)
			{
				throw new InvalidOperationException("m_osaSession is null...");
			}

			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "EnableDevice", osaPrefs, true, true);
			builder.Body.WriteLine(this.ComputeAclNode(token, rights, sessionId, osaPrefs.ACLNode)).WriteLine(osaPrefs.LimitsNodeStr);

			OsaSoapMessage msg = await this.ExecuteOsaRequestAsync(builder, "EnableDevice", true, ct).ConfigureAwait(false);
			await (m_osaSession.OsaJsonDb?.SetEnableDeviceDone(true, ct) ?? Task.CompletedTask);
		}

		public Task ShowAppScreenAsync(string url, OsaPreferences osaPrefs, CancellationToken ct)
		{
			return this.ShowScreenAsync(SharpOsaScreenType.APP, url, null, null, osaPrefs, ct);
		}

		public Task ShowMfpScreenAsync(string url, OsaPreferences osaPrefs, CancellationToken ct)
		{
			return this.ShowScreenAsync(SharpOsaScreenType.MFP, url, null, null, osaPrefs, ct);
		}

		public Task ShowDefaultScreenAsync(string url, OsaPreferences osaPrefs, CancellationToken ct, string subUrl = null, string appAddress = null)
		{
			return this.ShowScreenAsync(SharpOsaScreenType.DEFAULT, url, subUrl, appAddress, osaPrefs, ct);
		}

		/// <summary>
		/// Builds a ShowScreen request whose screen-addr holds an app screen, an MFP screen, or a
		/// default screen with main mode, sub mode and application address; a fault throws.
		/// </summary>
		private async Task ShowScreenAsync(SharpOsaScreenType screenType, string url, string subUrl, string appAddress, OsaPreferences osaPrefs, CancellationToken ct)
		{
			Contract.NotNull(osaPrefs, nameof(osaPrefs));
			ct.ThrowIfCancellationRequested();
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "ShowScreen", osaPrefs, true, true);
			builder.Body.WriteFieldRequired("UISessionId", osaPrefs.UISessionId).BeginElement("screen-addr");
			SharpOsaScreenType sharpOsaScreenType = screenType;
			switch (sharpOsaScreenType)
			{
				case SharpOsaScreenType.APP:
				{
					builder.Body.WriteFieldRequired("app-screen", url);
					break;
				}
				case SharpOsaScreenType.MFP:
				{
					builder.Body.WriteFieldRequired("mfp-screen", url);
					break;
				}
				case SharpOsaScreenType.DEFAULT:
				{
					builder.Body.BeginElement("default-screen").WriteFieldRequired("main-mode", url).WriteFieldRequired("sub-mode", subUrl).WriteFieldRequired("app-address", appAddress).EndElement("default-screen");
					break;
				}
				// For any other screen type the method returns without sending anything.
				default:
				{
					return;
				}
			}
			builder.Body.EndElement("screen-addr");
			OsaSoapMessage msg = await this.ExecuteOsaRequestAsync(builder, "ShowScreen", true, ct).ConfigureAwait(false);
		}

		/// <summary>
		/// Sends only the license key, without credentials, and returns null when there is no reply
		/// or the reply is a fault.
		/// </summary>
		private async Task<OsaSoapMessage> GetDeviceSettingsAsync(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "GetDeviceSettings", null, true, false);
			OsaSoapMessage resultMessage = await this.ExecuteOsaRequestAsync(builder, "GetDeviceSettings", true, ct).ConfigureAwait(false);
			if (resultMessage != null && !resultMessage.HasFailed)
			{
				return resultMessage;
			}
			return null;
		}

		/// <summary>
		/// Asks for the results of one started job, identified by uid, job type and UI session, and
		/// returns the JobResults node as a dynamic object, or null after logging a warning when it
		/// is missing. The numbers passed to the builder are nesting depths for the elements.
		/// </summary>
		internal async Task<dynamic> GetJobResultAsync(OsaStartedJob job, OsaPreferences osaPrefs, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			Contract.NotNull(osaPrefs, nameof(osaPrefs));
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "GetJobResults", osaPrefs, false, true);
			builder.Body.BeginElement("arg", 1)
				.BeginElementWithAttribute("JobId", "uid", job.Uid, 2)
				.WriteFieldRequired("job-type", job.JobType, 3)
				.WriteFieldRequired("UISessionId", job.UiSessionId, 3)
				.EndElement("JobId", 2)
				.EndElement("arg", 1);
			OsaSoapMessage xnlJobResults = await this.ExecuteOsaRequestAsync(builder, "GetJobResults", true, ct).ConfigureAwait(false);
			dynamic exJobs = xnlJobResults?.Method.ExecutedJobs.JobResults;
			if (exJobs == null)
			{
				Sioux.Warning("Can't add accounting data : error during extraction. The <jobResults > node is missing.");
			}
			return exJobs;
		}

		/// <summary>
		/// Same request as the job-based overload, but selects results by position with at_offset
		/// instead of by job id.
		/// </summary>
		internal async Task<dynamic> GetJobResultAsync(int index, OsaPreferences osaPrefs, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			Contract.NotNull(osaPrefs, nameof(osaPrefs));
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "GetJobResults", osaPrefs, false, true);
			builder.Body.BeginElement("arg", 1).WriteFieldRequired("at_offset", index.ToString(), 2).EndElement("arg", 1);
			OsaSoapMessage xnlJobResults = await this.ExecuteOsaRequestAsync(builder, "GetJobResults", true, ct).ConfigureAwait(false);
			dynamic exJobs = xnlJobResults.Method.ExecutedJobs.JobResults;
			if (exJobs == null)
			{
				Sioux.Warning("Can't add accounting data : error during extraction. The <jobResults > node is missing.");
			}
			return exJobs;
		}

		[Obsolete("don't do that! it is unsecure! need to find another way")]
		private Task<OsaSoapMessage> GetLoginUser(OsaPreferences osaPrefs, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			Contract.NotNull(osaPrefs, nameof(osaPrefs));
			if (string.Equals(this.ProtocolVersion, "1.0.0.19"))
			{
				this.ProtocolVersion = "1.0.0.23";
			}
			SoapMessageBuilder builder = new SoapMessageBuilder();
			this.BeginRequest(builder, "GetLoginUser", osaPrefs, true);
			builder.Body.BeginElement("arg", 1).WriteFieldRequired("UISessionId", osaPrefs.UISessionId).EndElement("arg", 1);
			return this.ExecuteOsaRequestAsync(builder, "GetLoginUser", false, ct);
		}

		/// <summary>
		/// Replaces the address record and keeps the current value for each argument left null; for
		/// example, ChangeDeviceAddress(port: 443) changes only the port.
		/// </summary>
		public void ChangeDeviceAddress(string host = null, int? port = default, bool? useSsl = default, string path = null)
		{
			this.m_address = new SharpDeviceAddress(host ?? this.m_address.Host, port ?? this.m_address.Port, useSsl ?? this.m_address.UseSsl, path ?? this.m_address.Path);
		}

		/// <summary>
		/// Releases nothing and only suppresses finalization; the session handler stays in use.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}
}
