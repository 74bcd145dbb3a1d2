namespace Renvolia.Web.Templating.XForm
{

	/// <summary>Type of an XForm model node (written lowercase in the script arrays)</summary>
	public enum ModelType
	{
		Group,
		String,
		Integer,
		Boolean,
		Virtual,
	}

}
