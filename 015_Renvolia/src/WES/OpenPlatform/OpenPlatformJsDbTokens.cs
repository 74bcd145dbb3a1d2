/*
 * Format patterns for JSON DB keys; IpIdMapping maps a device IP address to its queue id.
 */
namespace Renvolia.WES.OpenPlatform
{
	public static class OpenPlatformJsDbTokens
	{
		public static string WorkflowId = "{0}:Workflows:{1}";
		public static string SuspendedJob = "{0}:SuspendedJob:{1}";
		public static string SelfregSession = "{0}:SelfregSession";
		public static string IpIdMapping = "OpenPlatform:IpIdMapping:{0}";
	}
}
