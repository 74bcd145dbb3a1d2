using System.Text;
using System.Xml.Serialization;

using Renvolia.Collections.Caching;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using Renvolia.WES.Ricoh.Sop;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Ricoh.V20.Model
{
	/// <summary>
	/// Constants for the Ricoh device Web API, plus the host and access token used for calls to it.
	/// </summary>
	public class WebApiConfig
	{

		/// <summary>Web API unsecured port</summary>
		public const int WEB_API_UNSECURED_PORT = 80;

		/// <summary>Web API secured port</summary>
		public const int WEB_API_SECURED_PORT = 443;

		/// <summary>Web API job log URI</summary>
		public const string WEB_API_JOBLOG_URI = "/rws/log/printerlog/devicelog/joblog.json";

		/// <summary>Web API start date format</summary>
		public const string WEB_API_START_DATE_FORMAT = "yyyyMMddHHmm";

		/// <summary>Web API response machine log key</summary>
		public const string WEB_API_RESPONSE__MACHINE_LOG_KEY = "machineLog";

		/// <summary>Web API response next link key</summary>
		public const string WEB_API_RESPONSE__NEXT_LINK_KEY = "nextLink";

		/// <summary>Web API error response errors key</summary>
		public const string WEB_API_ERROR_RESPONSE__ERRORS_KEY = "errors";

		/// <summary>Web API error response message id key</summary>
		public const string WEB_API_ERROR_RESPONSE__MESSAGE_ID_KEY = "message_id";

		/// <summary>Web API error response message key</summary>
		public const string WEB_API_ERROR_RESPONSE__MESSAGE_KEY = "message";

		/// <summary>Web API error response invalid header value message id value</summary>
		public const string WEB_API_ERROR_RESPONSE__INVALID_HEADER_VALUE_MESSAGE_ID_VALUE = "error.invalid_header_value";

		/// <summary>Web API error response login failed message id value</summary>
		public const string WEB_API_ERROR_RESPONSE__LOGIN_FAILED_MESSAGE_ID_VALUE = "error.login_failed";

		/// <summary>Web API error response internal error message id value</summary>
		public const string WEB_API_ERROR_RESPONSE__INTERNAL_ERROR_MESSAGE_ID_VALUE = "error.other_internal_error";

		/// <summary>Web API error response system busy message id value</summary>
		public const string WEB_API_ERROR_RESPONSE__SYSTEM_BUSY_ERROR_MESSAGE_ID_VALUE = "error.system_busy";

		/// <summary>Web API access token header name</summary>
		public const string WEB_API_ERROR_RESPONSE__X_SS_ACCESS_TOKEN_MESSAGE_VALUE = "X-SS-AccessToken";

		/// <summary> Web API WebNX shortcuts URI</summary>
		public const string WEB_API_WEBNX_SHORTCUTS_URI = "/rws/sop/webbrowsernx/shortcuts/";
		/// <summary> Web API WebNX settings URI</summary>
		public const string WEB_API_WEBNX_SETTINGS_URI = "/rws/sop/webbrowsernx/settings";

		/// <summary><b>[APPLICATION PROPERTY]</b> Host</summary>
		public string Host { get; set; }

		/// <summary><b>[APPLICATION PROPERTY]</b> AccessToken</summary>
		public string AccessToken { get; set; }

		/// <summary>
		/// Login and password are chosen independently: each takes the queue value only when that
		/// queue's override flag is set, and the instance value otherwise, so one can be overridden
		/// alone. Here the queue password is read with GetString, not GetEncryptedString, and
		/// neither read is given a default value.
		/// </summary>
		public static (string DeviceLogin, string DevicePassword) GetHttpAuthCredentials(RicohSopWesInstance instance, [NotNull] PrinterQueue queue)
		{
			string deviceLogin = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-login", false) ? queue.ConfigNode.GetString("netpod/wes/device-login") : instance.DeviceLogin;
			string devicePassword = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-password", false) ? queue.ConfigNode.GetString("netpod/wes/device-password") : instance.DevicePassword;
			return (deviceLogin, devicePassword);
		}
	}

}
