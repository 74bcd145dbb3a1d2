using System.Net;
using System.Security.Authentication;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService.Clients;
/// <summary>
/// Timeouts are in seconds. Worked default: a 100 MB request gets 1 + 100/20 = 6 seconds under the
/// BaseRequestSize formula.
/// </summary>
public class PrivilegedWorkerClientOptions
{
	/// <summary>
	/// Connection timeout in seconds will be used for connecting to server, default value 5
	/// </summary>
	public int ConnectionTimeout { get; set; } = 5;

	/// <summary>
	/// Send timeout in seconds will be used for sending the request bytes, default value 5
	/// </summary>
	public int SendTimeout { get; set; } = 5;

	/// <summary>
	/// The base request timeout in seconds, will be used for waiting the http response, default value the minimum 20
	/// </summary>
	public int RequestTimeout { get; set; } = MIN_REQUEST_TIMEOUT;

	/// <summary>
	/// The timeout used for small request, it's defferent that request timeout because we suppose that small data is fast to return, default value 1
	/// </summary>
	public int BaseRequestTimeout { get; set; } = 1;
	/// <summary>
	/// The threshold size for a base request timeout, a minimum timeout is always required for 20MB, i. e. a file with 20MB or less will be sent at least for 1 second
	/// If BaseRequestTimeout = 1 and BaseRequestSize = 20_971_520, default value we suspect the minimum network capacity of 20971520 bytes/s
	/// Is used like this: requestTimeout = min(BaseRequestTimeout) + (requestLength * (BaseRequestTimeout / BaseRequestSize)) // if BaseRequestTimeout = 1 and BaseRequestSize = 20M this is 1 sec for each 20M
	/// </summary>
	public long BaseRequestSize { get; set; } = 20 * 1024 * 1024;

	/// <summary>
	/// Size of the supported buffer for http sender
	/// Default value is 128KB
	/// </summary>
	public int BufferSize { get; set; } = 128 * 1024;

	/// <summary>
	/// The default targets the local loopback address, since the privileged service runs on the
	/// same machine.
	/// </summary>
	public string ServiceHost { get; set; } = IPAddress.Loopback.ToString();
	public int ServicePort { get; set; } = 5758;
	public bool UseChunkEncoding { get; set; } = true;

	/// <summary>
	/// The default and minimum for RequestTimeout.
	/// </summary>
	public const int MIN_REQUEST_TIMEOUT = 20;
	/// <summary>
	/// InitAsync overwrites this with the server's SSL protocols, so a caller's value is replaced.
	/// </summary>
	public SslProtocols SecureProtocols { get; set; }
}
