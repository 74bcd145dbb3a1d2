namespace Renvolia.Web.Hosting.Profiling
{

	/// <summary>Kind of a profiled step</summary>
	public enum ProfiledAction
	{
		Info = 0,
		Server,
		Framework,
		IO,
		Wait,
		Create,
		Rendering,
		Serialization,
		Deserialize,
	}

}
