namespace Renvolia.Web.Templating.XForm
{

	/// <summary>Kind of a value item of an XForm model node</summary>
	public enum ValueMode
	{
		/// <summary>One of the accepted values</summary>
		Enum,
		/// <summary>A value that is refused</summary>
		Reject,
		/// <summary>Pattern that the values must match</summary>
		RegExp,
		/// <summary>Group of accepted values</summary>
		OptGroup,
	}

}
