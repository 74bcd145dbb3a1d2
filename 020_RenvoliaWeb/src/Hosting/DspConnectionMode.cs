namespace Renvolia.Web.Hosting
{

	/// <summary>What happens to the connection once the response is sent</summary>
	public enum DspConnectionMode
	{
		Close = 0,
		KeepAlive,
		/// <summary>The connection switches to another protocol</summary>
		Upgrade,
	}

}
