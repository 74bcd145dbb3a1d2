using Renvolia.Watchdoc.PDL;

namespace Renvolia.Watchdoc.PDL
{
	/// <summary>
	/// Nop is 0, so a default or zero-initialised command does nothing. The other values are
	/// implicit (Zoom = 1 through EconoMode = 8), so inserting a member renumbers every member
	/// after it.
	/// </summary>
	public enum JobProcessingCommand
	{
		/// <summary>Commande vide / ignorée</summary>
		Nop = 0,

		/// <summary>Zoom in (+N%) or out (-N%) by 1 factor</summary>
		Zoom,

		/// <summary>Duplex: Convert every N pages to a simplex</summary>
		/// <remarks>Limited to round by default</remarks>
		ToDuplex,

		/// <summary>Page Range: Delete a custom list of pages</summary>
		DeletePages,

		/// <summary>Page Range: Delete all pages after a certain point</summary>
		/// <remarks>Used to make an economy mode (limit to 1 page) or cut headers (delete all pages after first one).</remarks>
		DeletePagesAfter,

		/// <summary>Convert color pages to monochrome</summary>
		ToBlack,

		/// <summary>Remove images from the document</summary>
		RemovePictures,

		/// <summary>Number of copies</summary>
		CopyNumber,

		/// <summary>Economy mode</summary>
		EconoMode,

	}

}
