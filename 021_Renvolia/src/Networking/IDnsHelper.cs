namespace Renvolia.Networking
{

	/// <summary>Resolves host names into IP addresses, with a cache</summary>
	public interface IDnsHelper
	{
		/// <summary>IP address of a host name; on failure, the name itself</summary>
		string GetHostIp(string dns, bool noCache = false);

		/// <summary>Drops what the cache knows about an IP address or a host name</summary>
		void ForgetAbout(string ipOrDns);
	}

}
