namespace Renvolia.Networking
{

	/// <summary>Remembers the names and IP addresses already resolved, and the lookups that failed</summary>
	public interface IDnsCacheProvider
	{
		bool TryReverseLookupIp(string ip, bool failed, out string dns);

		void UpdateIpToDns(string ip, string dns, bool failed);

		bool TryLookupDns(string dns, bool failed, out string ip);

		void UpdateDnsToIp(string dns, string ip, bool failed);

		void Reset();

		void ForgetAbout(string ipOrDns);
	}

}
