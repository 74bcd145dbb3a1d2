using Renvolia.Configuration;

namespace Renvolia.SpoolEditing.SpoolEdition
{
	/// <summary>
	/// Default behaviour when only some secctions of a metadata list are specified, on the remaining sections
	/// </summary>
	public enum DefaultAction
	{
		/// <summary>
		/// Remove is 0, so an unset DefaultAction removes the remaining sections.
		/// </summary>
		Remove,
		AsIs,
		Add
	}
}
