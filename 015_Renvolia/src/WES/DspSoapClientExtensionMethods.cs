/*
 * Chains a logging step onto a SOAP client's after-parsing callback while keeping any callback
 * already set.
 */
namespace Renvolia.WES
{
	using Renvolia.Web.Client;
	using Renvolia.Web.Soap.DspSoap;

	public static class DspSoapClientExtensionMethods
	{
		public static void WithLogging(this DspSoapClient client, WesLogger logger, WesTraceLevel level = WesTraceLevel.API)
		{
			if (logger == null) return;

			// Captured before reassignment so the earlier handler still runs after logging;
			// calling this twice logs each query twice.
			var baseFunc = client.OnAfterParsing;
			client.OnAfterParsing = (q, msg) =>
			{
				if (q != null)
				{
					logger.DumpDspSoapQuery(level, q, msg);
				}

				baseFunc?.Invoke(q, msg);
			};
		}
	}


}
