/*
 * Reconfigures the top-menu entries on a device's control panel by driving the device's built-in
 * admin web site over HTTP, in either a JSON flavour or a form/XML flavour selected by the "8"
 * suffix. Each push method follows the same order: log in with the admin password to get a
 * KmSessionCookie, read the current menu to learn the page token and the entry count, write one
 * request per entry, then always log out in a finally block. KmSessionCookie carries the session
 * ID and the logout target that login extracts, and it rebuilds them into a Cookie header for
 * every later GET or POST. All requests share the one DspWebClient created by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Web.Client;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta;

using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Compression;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using Renvolia.Web;
using Renvolia.WES;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Xml;

#pragma warning disable 1591

/// <summary>
/// Holds the connection details for one device and the admin web-site operations on it; the push
/// methods are the entry points, and the other methods expect a session obtained from one of the
/// login methods.
/// </summary>
public class KmOpenApiPanelCustomizer
{

	/// <summary>
	/// Class-wide trace sink; every warning is guarded by its IsWarning or IsInfo check, so a
	/// message string is only built when that level is enabled.
	/// </summary>
	private static readonly SiouxSink Sioux = new SiouxSink("WESKM", "KmOpenApiPanelCustomizer");

	/// <summary>
	/// Mutable and shared by all instances; it is the level passed to Logger.DumpDspQuery after
	/// every request in this class.
	/// </summary>
	public static WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

	public static readonly string LoginPath = "/wcd/login.cgi";
	public static readonly string RootLogoutPath = "/wcd/";
	public static readonly string GetCustomDataPath = "/wcd/api/AppReqGetCustomData/_001_034_STM000";
	public static readonly string SetCustomDataPath = "/wcd/api/AppReqSetCustomMessage/_001_034_STM001";
	/// <summary>
	/// Used only by SetTopMenuEntry8; the login default for the logout target is this same page.
	/// </summary>
	public static readonly string SetMenuItem8Path = "/wcd/a_user.cgi";
	public static readonly string GetTopMenuItems8Path = "/wcd/a_environment_stdtopmenu.xml";

	/// <summary>
	/// The {0} slot receives the admin password after Uri.EscapeDataString, so a character such as
	/// '&amp;' in the password cannot split the form body.
	/// </summary>
	public static readonly string AdminLoginBody = "func=PSL_LP1_LOG&AuthType=None&TrackType=&ExtSvType=0&PswcForm=&Mode=&publicuser=&username=&password={0}&AuthorityType=&R_ADM=AdminAdmin&ExtServ=0&ViewMode=&BrowserMode=&Lang=&trackname=&trackpassword=";
	public static readonly string AdminLoginBody8 = "func=PSL_LP1_LOG&password={0}&R_ADM=AdminAdmin";
	public static readonly string LogoutBody = "func=PSL_ACO_LGO&h_token=";

	/// <summary>
	/// Placeholders: {0} page token, {1} one-based entry index, {2} function type; used when
	/// clearing an entry.
	/// </summary>
	public static readonly string ClearMenuItem8 = "h_token={0}&func=PSL_AV_StdTopMenuSettingEdit&AV_STM_H_NUM={1}&AV_STM_S_SET={2}&T_SIC=1";
	/// <summary>
	/// Same as ClearMenuItem8 plus {3}, the shared key name of the function to place in the entry.
	/// </summary>
	public static readonly string SetMenuItem8 = "h_token={0}&func=PSL_AV_StdTopMenuSettingEdit&AV_STM_H_NUM={1}&AV_STM_S_SET={2}&AV_STM_S_SHK={3}&T_SIC=1";

	/// <summary>
	/// Name of the session cookie read from the login response and sent back on every later
	/// request.
	/// </summary>
	public static readonly string SessionCookieName = "ID";
	/// <summary>
	/// Name of the cookie holding the page to POST to on logout.
	/// </summary>
	public static readonly string LogoutIfCookieName = "logoutIF";

	/// <summary>
	/// Passing this function type clears an entry; the set methods then leave out the shared key
	/// name.
	/// </summary>
	public static readonly string FunctionTypeNone = "None";
	public static readonly string FunctionTypeAppFct = "ApplicationFunction";
	public static readonly string FunctionTypeOpenApiApp = "OpenapiAppli";

	#region Proprietes et Accesseurs

	public string QueueId { get; }
	public string HostName { get; }
	public int Port { get; }
	public bool IsSecure { get; }
	public DspWebClient WebClient { get; }

	public WesLogger Logger { get; }

	#endregion

	#region Constructeur

	/// <summary>
	/// Only stores settings and creates the web client; no request is made until a push or menu
	/// method is called.
	/// </summary>
	public KmOpenApiPanelCustomizer(string queueId, string hostName, int port, bool isSecure, WesLogger logger)
	{
		QueueId = queueId;
		HostName = hostName;
		Port = port;
		IsSecure = isSecure;
		Logger = logger;
		// KeepAlive is off, so requests made through this client do not reuse a kept-alive
		// connection.
		WebClient = new DspWebClient(HostName, Port, IsSecure, null) { KeepAlive = false };
	}

	#endregion

	/// <summary>
	/// Push new panel config to the device using the open api json methods
	/// </summary>
	/// <param name="adminPassword">Admin password from device config, used to login to admin website</param>
	/// <param name="config">List of properties to set in home menu entry</param>
	public async Task PushTargetPanelConfiguration(string adminPassword, List<(string SharedKeyName, string FunctionType)> config, CancellationToken ct)
	{

		// The early returns below still run the finally block, but with a null session there is
		// nothing to release.
		Contract.NotNull(adminPassword);
		KmSessionCookie? session = null;

		try
		{
			try
			{
				// login to website
				session = await LoginToWebSite(adminPassword, ct);
				if (session is null)
				{
					if (Sioux.IsWarning) Sioux.Warning(
						$"Queue[{this.QueueId}] could not login to device, no panel configuration will be performed..."
					);
					return;
				}

				JsonObject? menu = await GetDeviceMenuSettings(session, ct);
				if (menu is null)
				{
					if (Sioux.IsWarning)
						Sioux.Warning($"Queue[{this.QueueId}] could not retrieve current panel config, no panel configuration will be performed...");
					return;
				}

				// The page token and the entry count both come from the MFP object of the menu
				// returned by the device.
				var mfp = menu.GetObject("MFP", true);
				var token = mfp.Get<string>("Token");
				var panelTopMenu = mfp.GetObject("PanelTopMenu", true);
				var nbItems = panelTopMenu.Get<int>("ArraySize");
				var items = panelTopMenu.GetArray("PanelTopMenuList", true);

				// The loop runs nbItems times, so config entries past the device's entry count are
				// never sent; e.g. 6 entries against a 5-entry panel drops the sixth.
				if (nbItems < config.Count)
				{
					if (Sioux.IsWarning)
						Sioux.Warning($"Queue[{this.QueueId}] trying to set a config of {config.Count} elements when panel only contains {nbItems} items, the last one will be skipped");
				}

				// Device indexes start at 1, so slot i is written as entry i + 1; with 3 config
				// entries and 5 items, entries 1–3 are set and 4–5 are cleared unless already
				// empty.
				for (var i = 0; i < nbItems; i++)
				{
					if (i < config.Count)
					{
						var itemToSet = config[i];
						// The bool result is not checked, so a rejected entry does not stop the
						// remaining entries from being sent.
						await this.SetTopMenuEntry(session, token, i + 1, itemToSet.SharedKeyName, itemToSet.FunctionType, ct);
					}
					else
					{
						// entries already cleared on the device are left untouched
						if (!items.TryGet<JsonObject>(i, out var entry))
						{
							// A missing or non-object entry is treated as empty, so it fails the
							// "None" test and is cleared explicitly.
							entry = JsonObject.Empty;
						}
						if (entry.TryGetValue("SelectFunction", out var currentFunction) && Equals(currentFunction, JsonValue.FromValue<string>("None")))
						{
							continue;
						}
						// appName is null here but never read, because SetTopMenuEntry adds it
						// only for a non-"None" type.
						await this.SetTopMenuEntry(session, token, i + 1, KmOpenApiPanelCustomizer.FunctionTypeNone, null!, ct);
					}
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] Could not customize panel, exception occured {e.Message}");
				// Rethrows after logging; the finally block still logs the session out before the
				// exception leaves the method.
				throw;
			}
		}
		finally
		{
			// logout & release session
			if (session is not null)
			{
				try
				{
					// ReleaseSession throws when logout fails; catching it here keeps an exception
					// already in flight from being replaced by the logout error.
					await this.ReleaseSession(session, ct);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning)
						Sioux.Warning(
							$"Queue[{this.QueueId}] could not release web site session due to {e.Message}, device will be locked session timeout or reboot..."
						);
					// ignore
				}
			}
		}
	}

	/// <summary>
	/// Push new panel config to the device using the open api methods
	/// Navigate to open api website and perform actions using cgi
	/// </summary>
	/// <param name="adminPassword">Admin password from device config, used to login to admin website</param>
	/// <param name="config">List of properties to set in home menu entry:(tuple(sharedkeyname,functionType))</param>
	public async Task PushTargetPanelConfiguration8(string adminPassword, List<(string SharedKeyName, string FunctionType)> config, CancellationToken ct)
	{

		Contract.NotNull(adminPassword);
		KmSessionCookie? session = null;

		try
		{
			// login to website
			session = await LoginToWebSite8(adminPassword, ct);
			if (session is null)
			{
				if (Sioux.IsWarning) Sioux.Warning(
					$"Queue[{this.QueueId}] could not login to device, no panel configuration will be performed..."
				);
				return;
			}

			// Same flow as PushTargetPanelConfiguration but with form posts and an XML menu; there
			// is no inner catch, so exceptions propagate without the warning, though the session
			// is still released.
			XmlDocument? menu = await GetDeviceMenuSettings8(session, ct);
			if (menu is null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] could not retrieve current panel config, no panel configuration will be performed...");
				return;
			}

			var token = menu.GetTag("MFP/Token", string.Empty);
			var nbItems = menu.GetTagInt("MFP/Service/Setting/PanelTopMenu/ArraySize", 23);

			// Without a token no entry can be written, so the method returns, and the finally
			// block logs out.
			if (string.IsNullOrEmpty(token))
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] cannot customize panel, could not retrieve token..");
				return;
			}

			// Unlike the JSON variant, every slot past the config is cleared, including ones
			// already set to "None".
			for (var i = 0; i < nbItems; i++)
			{
				if (i < config.Count)
				{
					var itemToSet = config[i];
					await this.SetTopMenuEntry8(session, token, i + 1, itemToSet.SharedKeyName, itemToSet.FunctionType, ct);
				}
				else
				{
					await this.SetTopMenuEntry8(session, token, i + 1, KmOpenApiPanelCustomizer.FunctionTypeNone, null!, ct);
				}
			}
		}
		finally
		{
			// logout & release session
			if (session is not null)
			{
				try
				{
					await this.ReleaseSession(session, ct);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning)
						Sioux.Warning(
							$"Queue[{this.QueueId}] could not release web site session due to {e.Message}, device will be locked session timeout or reboot..."
						);
					// ignore
				}
			}
		}
	}

	#region Web Site

	/// <summary>
	/// Try to login to device's internal web site using provided credentials.
	/// </summary>
	/// <param name="adminPassword"></param>
	/// <param name="ct"></param>
	/// <returns>null if login failed</returns>
	private async Task<KmSessionCookie?> LoginToWebSite(string adminPassword, CancellationToken ct)
	{
		Contract.NotNullOrEmpty(adminPassword);
		// login as administrator
		if (Sioux.IsInfo)
			Sioux.Info($"Queue[{this.QueueId}] trying to login to device's website");

		// Login is a form POST; the response is inspected only for its status and its Set-Cookie
		// headers.
		var query = await this.WebClient.PostAsync(
			KmOpenApiPanelCustomizer.LoginPath, string.Format(KmOpenApiPanelCustomizer.AdminLoginBody, Uri.EscapeDataString(adminPassword)), ct
		);

		Logger.DumpDspQuery(KmOpenApiPanelCustomizer.TRACE_LEVEL, query);

		if (query.HasFailed)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] error while trying to login to device's web site, cannot proceed...");
			return null;
		}

		// Each Set-Cookie header may yield several cookies, so all are flattened into one list
		// before the search.
		var cookies = query.Response.Headers.GetValues("Set-Cookie").SelectMany(HttpCookies.Parse).ToList();
		string? cookie = null, logoutIf = null;
		// If a cookie name appears more than once, the last one wins because each match overwrites
		// the variable.
		foreach (var c in cookies)
		{
			if (c.Name == KmOpenApiPanelCustomizer.SessionCookieName)
				cookie = c.Value;
			else if (c.Name == KmOpenApiPanelCustomizer.LogoutIfCookieName)
				logoutIf = c.Value;
		}

		// With no logoutIF cookie, ReleaseSession posts to "/wcd/" + "a_user.cgi", i.e.
		// "/wcd/a_user.cgi".
		if (string.IsNullOrEmpty(logoutIf))
			logoutIf = "a_user.cgi";

		// A successful HTTP response with no session cookie still counts as a failed login.
		if (string.IsNullOrEmpty(cookie))
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] no session cookie retrieved in login response, cannot proceed...");
			return null;
		}

		// Both values are non-empty here: cookie by the check above and logoutIf by its default,
		// which KmSessionCookie requires.
		return new KmSessionCookie(cookie!, logoutIf!);
	}

	/// <summary>
	/// Identical to LoginToWebSite except for the shorter form body, AdminLoginBody8.
	/// </summary>
	private async Task<KmSessionCookie?> LoginToWebSite8(string adminPassword, CancellationToken ct)
	{
		Contract.NotNullOrEmpty(adminPassword);
		// login as administrator
		if (Sioux.IsInfo)
			Sioux.Info($"Queue[{this.QueueId}] trying to login to device's website");

		var query = await this.WebClient.PostAsync(
			KmOpenApiPanelCustomizer.LoginPath, string.Format(KmOpenApiPanelCustomizer.AdminLoginBody8, Uri.EscapeDataString(adminPassword)), ct
		);

		Logger.DumpDspQuery(KmOpenApiPanelCustomizer.TRACE_LEVEL, query);

		if (query.HasFailed)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] error while trying to login to device's web site, cannot proceed...");
			return null;
		}

		var cookies = query.Response.Headers.GetValues("Set-Cookie").SelectMany(HttpCookies.Parse).ToList();
		string? cookie = null, logoutIf = null;
		foreach (var c in cookies)
		{
			if (c.Name == KmOpenApiPanelCustomizer.SessionCookieName)
				cookie = c.Value;
			else if (c.Name == KmOpenApiPanelCustomizer.LogoutIfCookieName)
				logoutIf = c.Value;
		}

		if (string.IsNullOrEmpty(logoutIf))
			logoutIf = "a_user.cgi";

		if (string.IsNullOrEmpty(cookie))
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] no session cookie retrieved in login response, cannot proceed...");
			return null;
		}

		return new KmSessionCookie(cookie!, logoutIf!);
	}

	public async Task<JsonObject?> GetDeviceMenuSettings(KmSessionCookie sessionCookie, CancellationToken ct)
	{
		Contract.NotNull(sessionCookie);
		if (Sioux.IsInfo)
			Sioux.Info($"Queue[{this.QueueId}] trying to retrieve current panel config");

		// The session and logout cookies go in the Cookie header built by ToGetSettings.
		var query = await this.WebClient.GetAsync(KmOpenApiPanelCustomizer.GetCustomDataPath, sessionCookie.ToGetSettings(), ct);

		Logger.DumpDspQuery(KmOpenApiPanelCustomizer.TRACE_LEVEL, query);

		if (query.HasFailed)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] could not retrieve menu settings, request failed with {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
			return null;
		}

		// A non-JSON body only produces a warning; parsing is still attempted on the next line.
		if (!query.Response.IsJsonBody)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] could not retrieve menu settings, response body is not json...");
		}

		var root = query.Response.GetBodyAsJson();
		return root.AsObject(true);
	}

	public async Task<XmlDocument?> GetDeviceMenuSettings8(KmSessionCookie sessionCookie, CancellationToken ct)
	{
		Contract.NotNull(sessionCookie);
		if (Sioux.IsInfo)
			Sioux.Info($"Queue[{this.QueueId}] trying to retrieve current panel config");

		// Same as GetDeviceMenuSettings, but the menu is read from an XML page rather than the
		// JSON API.
		var query = await this.WebClient.GetAsync(KmOpenApiPanelCustomizer.GetTopMenuItems8Path, sessionCookie.ToGetSettings(), ct);

		Logger.DumpDspQuery(KmOpenApiPanelCustomizer.TRACE_LEVEL, query);

		if (query.HasFailed)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] could not retrieve menu settings, request failed with {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
			return null;
		}

		// As in the JSON variant, a wrong content type is only logged and the body is still parsed
		// as XML.
		if (!query.Response.IsXmlBody)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] could not retrieve menu settings, response body is not xml...");
		}

		return query.Response.GetBodyAsXml();
	}

	/// <summary>
	/// Main panel setup, write entries in one-touch menu
    /// Clear the entry if functionType is "None" and evenkeyname/appName = null
	/// </summary>
	/// <param name="session">Session cookie</param>
	/// <param name="token">Main panel token</param>
	/// <param name="entryIndex">Entry index to write (beginning at 1)</param>
	/// <param name="functionType">Either "None"/"ApplicationFunction"/"OpenapiAppli"(not tested: 開くModernappli/Openapi/で始まるApplicationNo%）⇒「オープンAPIアプリ起動アイコン」を選択できる)</param>
	/// <param name="appName">SharedKeyNames</param>
	/// <param name="ct"></param>
	public async Task<bool> SetTopMenuEntry(KmSessionCookie session, string token
	, int entryIndex, string functionType, string appName
	, CancellationToken ct
	)
	{
		// Every caller in this class passes the token read from the menu, which is why the menu
		// must be fetched before any entry is written.
		Contract.NotNullOrEmpty(functionType);
		Contract.NotNullOrEmpty(token);
		Contract.NotNull(session);

		// The JSON command carries the same field names as the SetMenuItem8 form template, with
		// the entry index sent as a string.
		var cmd = new JsonObject
		{
			{"func", "PSL_AV_StdTopMenuSettingEdit" },
			{"h_token", token},
			{"AV_STM_H_NUM", entryIndex.ToString()},
			{"AV_STM_S_SET", functionType},
			{"T_SIC", 1},
		};

		if (functionType != KmOpenApiPanelCustomizer.FunctionTypeNone)
		{
			// The shared key name is sent only for a real function; clearing an entry sends just
			// the "None" type.
			cmd.Add("AV_STM_S_SHK", appName);
		}

		var body = cmd.ToJson();

		var query = await this.WebClient.PostAsync(
			KmOpenApiPanelCustomizer.SetCustomDataPath,
			body,
			session.ToPostSettings(new List<KeyValuePair<string, string>>() { KeyValuePair.Create("webUI", "new") }),
			ct
		);

		Logger.DumpDspQuery(KmOpenApiPanelCustomizer.TRACE_LEVEL, query);

		if (query.HasFailed)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] could not modify entry {entryIndex} from home panel, device responded with {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
			return false;
		}

		// Success requires a JSON response body as well as a non-failed request; the body's
		// contents are not checked.
		if (!query.Response.IsJsonBody)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] could not modify entry {entryIndex}, expecting json response but got {query.Response.ContentType}");
			return false;
		}

		return true;
	}

	public async Task<bool> SetTopMenuEntry8(KmSessionCookie session, string token
	, int entryIndex, string functionType, string appName
	, CancellationToken ct
	)
	{
		Contract.NotNullOrEmpty(functionType);
		Contract.NotNullOrEmpty(token);
		Contract.NotNull(session);

		string body;
		// Picks the form template: clearing omits the shared key name field, setting includes it
		// as {3}.
		if (functionType == KmOpenApiPanelCustomizer.FunctionTypeNone)
		{
			body = string.Format(KmOpenApiPanelCustomizer.ClearMenuItem8, token, entryIndex, functionType);
		}
		else
		{
			body = string.Format(KmOpenApiPanelCustomizer.SetMenuItem8, token, entryIndex, functionType, appName);
		}

		var query = await this.WebClient.PostAsync(
			KmOpenApiPanelCustomizer.SetMenuItem8Path,
			body,
			session.ToPostSettings(new List<KeyValuePair<string, string>>() { KeyValuePair.Create("webUI", "new") }),
			ct
		);

		Logger.DumpDspQuery(KmOpenApiPanelCustomizer.TRACE_LEVEL, query);

		if (query.HasFailed)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] could not modify entry {entryIndex} from home panel, device responded with {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
			return false;
		}

		// Only the HTTP outcome decides success here; the response body is not inspected.
		return true;
	}

	private async Task ReleaseSession(KmSessionCookie sessionCookie, CancellationToken ct)
	{
		Contract.NotNull(sessionCookie);
		if (Sioux.IsInfo)
			Sioux.Info($"Queue[{this.QueueId}] releasing session {sessionCookie.SessionCookie}");

		// The logout URL is the root path plus the page from login, posted with LogoutBody and the
		// session cookies.
		var query = await this.WebClient.PostAsync(KmOpenApiPanelCustomizer.RootLogoutPath + sessionCookie.LogoutIf, KmOpenApiPanelCustomizer.LogoutBody, sessionCookie.ToPostSettings(), ct);

		Logger.DumpDspQuery(KmOpenApiPanelCustomizer.TRACE_LEVEL, query);

		if (query.HasFailed)
		{
			if (Sioux.IsWarning)
				Sioux.Warning($"Queue[{this.QueueId}] could not release session {sessionCookie.SessionCookie}, device responded with {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
			// Throws rather than returning false so that callers can log the failure; both push
			// methods catch it.
			throw new InvalidOperationException($"Could not release session {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
		}
	}

	#endregion
}

/// <summary>
/// Session cookie returned by web site login.
/// ID=(part)SessionCookie; logoutIf= POST logoutIf to logout
/// </summary>
public sealed class KmSessionCookie
{
	/// <summary>
	/// The value of the "ID" cookie from the login response.
	/// </summary>
	public string SessionCookie { get; }

	/// <summary>
	/// Page name appended to "/wcd/" to build the logout URL, either from the logoutIF cookie or
	/// the login default.
	/// </summary>
	public string LogoutIf { get; }

	public KmSessionCookie(string cookie, string logoutIf)
	{
		// Both values must be non-empty, so a KmSessionCookie can only be built from a successful
		// login.
		Contract.NotNullOrEmpty(cookie);
		Contract.NotNullOrEmpty(logoutIf);
		this.SessionCookie = cookie;
		this.LogoutIf = logoutIf;
	}

	/// <summary>
	/// Builds a Cookie header holding the session ID and the logout page, used for the menu GET
	/// requests.
	/// </summary>
	public DspSettings.Get ToGetSettings()
	{
		return new DspSettings.Get()
		{
			Headers = new HttpHeaderCollection()
			{
				{"Cookie", HttpCookies.BuildCookie(new List<KeyValuePair<string, string>>() {
				KeyValuePair.Create(KmOpenApiPanelCustomizer.SessionCookieName, SessionCookie),
				KeyValuePair.Create(KmOpenApiPanelCustomizer.LogoutIfCookieName, LogoutIf)
				})}
			}
		};
	}

	/// <summary>
	/// Same two cookies as ToGetSettings, followed by any extras; e.g. passing webUI=new gives ID,
	/// logoutIF, then webUI in that order.
	/// </summary>
	public DspSettings.Post ToPostSettings(List<KeyValuePair<string, string>>? cookiesToAdd = null)
	{

		var cookies = new List<KeyValuePair<string, string>>()
		{
			KeyValuePair.Create(KmOpenApiPanelCustomizer.SessionCookieName, SessionCookie),
			KeyValuePair.Create(KmOpenApiPanelCustomizer.LogoutIfCookieName, LogoutIf)
		};
		// A null list adds nothing, which is how ReleaseSession sends only the two session
		// cookies.
		if (cookiesToAdd is not null)
		{
			cookies.AddRange(cookiesToAdd);
		}

		return new DspSettings.Post()
		{
			Headers = new HttpHeaderCollection()
			{
				{"Cookie", HttpCookies.BuildCookie(cookies)}
			}
		};
	}

}
