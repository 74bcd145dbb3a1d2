using System.Collections.Generic;

namespace Renvolia.Web.Owin.Hosting
{
	/// <summary>OWIN environment of a server (the keys and values of the OWIN server properties)</summary>
	public interface IOwinServerContext : IDictionary<string, object>
	{
	}
}
