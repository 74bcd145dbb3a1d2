namespace Renvolia.Networking
{
	using System.Net;
	using System.Threading.Tasks;

	/// <summary>Queries a name service, such as the system's DNS</summary>
	public interface IDnsResolver
	{
		IPHostEntry Lookup(string dns, bool noCache = false);

		Task<IPHostEntry> LookupAsync(string dns, bool noCache = false);

		IPHostEntry ReverseLookup(string ip, bool noCache = false);

		Task<IPHostEntry> ReverseLookupAsync(string ip, bool noCache = false);
	}

}
