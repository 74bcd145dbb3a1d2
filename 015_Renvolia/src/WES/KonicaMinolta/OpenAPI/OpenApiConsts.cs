namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	/// <summary>Names and versions shared by the OpenAPI applications that WES registers on a KM device</summary>
	public static class OpenApiConsts
	{
		/// <summary>Name of the job-management application, registered at setup and deleted at uninstall</summary>
		public const string DefaultJobMgntAppName = "Watchdoc-JobMgnt";

		/// <summary>Id of the job-management application, sent with each job-log request</summary>
		public const string DefaultJobMgntAppId = "WatchdocJobMgnt";

		/// <summary>User name of the job-management login; the password sent is the device's admin password</summary>
		public const string DefaultJobMgntLogin = "admin";

		/// <summary>Version of the requests sent on behalf of the web pull-print application</summary>
		public static readonly KmFunctionVersion WebPullPrintVersion = KmFunctionVersion.PullPrintWeb_1_0;
	}
}
