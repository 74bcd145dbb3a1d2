namespace Renvolia.Web.Templating.XForm
{

	/// <summary>Kind of a command column of an XForm table (see XFormHelper.XCol)</summary>
	public enum XcolType
	{
		Down,
		Up,
		Delete,
		SelectOne,
	}

}
