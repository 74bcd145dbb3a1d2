/*
 * Configuration models that share one list of server end points through an abstract base; the Java
 * variant adds authentication, offline, emergency-access, polling, ping-retry and session
 * settings, and the OSA variant adds secure flags and UI and web-service paths.
 */
using System.Collections.Generic;

namespace Renvolia.WES.Models
{
	public abstract class WesBaseConfig
	{
		public List<WesServerEndPoint> Configuration { get; set; }
	}

	public class JavaBaseConfig : WesBaseConfig
    {
        public AuthenticationMode AuthMode { get; set; }

        public string OfflineMode { get; set; }

        public IDictionary<string, bool> EmergencyAcl { get; set; }

        public int PollingInterval { get; set; }

        public int PingRetries { get; set; }

        public int SessionTimeout { get; set; }
    }

    public class OsaBaseConfig : WesBaseConfig
    {
        public bool SecureUI { get; set; }

        public bool SecureWS { get; set; }

        public string WebUIPath { get; set; }

        public string WebServicePath { get; set; }
    }
}
