
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Ricoh.V20.Model
{
	/// <summary>
	/// All three constants share one path and differ only in which query flag is set to 1.
	/// </summary>
	public static class RicohSopServlets
	{
		// used for specific behaviors
		public const string URI_JOBLOGS_INVALID_ADMIN_CREDENTIALS = "/rws/sop/watchdoc/joblogs?invalidadmincredentials=1";
		public const string URI_JOBLOGS_INVALID_ACCESSTOKEN = "/rws/sop/watchdoc/joblogs?invalidaccesstoken=1";
		public const string URI_JOBLOGS_DISABLE_ERROR_STATE = "/rws/sop/watchdoc/joblogs?disableerrorstate=1";
	}

	public enum RicohWebAPIError
	{
		NoError,
		InvalidAccessToken,
		InvalidMachineAdministratorCredentials,
		Other
	}

	/// <summary>State of the Web API access token, reported to the device at each ping: Warn under 30 days left, ExpiresSoon under 15, Expired when past or refused</summary>
	public enum WebApiTokenStatus
	{
		Ok,
		Warn,
		ExpiresSoon,
		Expired
	}

}
