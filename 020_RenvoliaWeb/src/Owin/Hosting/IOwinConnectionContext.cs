using System.Collections.Generic;
using Renvolia.Web.Hosting;

namespace Renvolia.Web.Owin.Hosting
{
	/// <summary>OWIN environment of a web request (the keys and values of the OWIN request and response)</summary>
	public interface IOwinConnectionContext : IDictionary<string, object>
	{
		/// <summary>Result to send once the OWIN pipeline has written the response into this environment</summary>
		DspResult ToResult();
	}
}
