namespace Renvolia.Web.Hosting
{

	/// <summary>When the requests of an application are authenticated (modes below <see cref="Default"/> are not authenticated before the request is processed)</summary>
	public enum DspAuthenticationMode
	{
		Passive = 0,
		Default,
		Active,
	}

}
