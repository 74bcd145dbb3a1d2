#pragma warning disable 1591

namespace Renvolia.WES
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Logging.Distributed;
	using Renvolia.Serialization.Json;
	using Renvolia.Security.Cryptography;
	using NodaTime.Text;

	/// <summary>
	/// Values fall as tracing widens, from None at 6 down to WithBinary at -1. The order of the
	/// numbers carries meaning, so do not renumber.
	/// </summary>
	public enum WesTraceLevel
	{
		/// <summary>Trace not activated</summary>
		None = 6,
		/// <summary>Trace only high level API calls</summary>
		API = 2,
		/// <summary>Trace only RPC calls (inner api, communications with the embedded web app, etc...).</summary>
		RPC = 1,
		/// <summary>Trace everything</summary>
		All = 0,
		/// <summary>Trace everything, including binary stream payloads that would normally get truncated</summary>
		WithBinary = -1
	}

}

#pragma warning restore 1591
