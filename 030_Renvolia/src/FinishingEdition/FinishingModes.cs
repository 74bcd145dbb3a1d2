// ReSharper disable InconsistentNaming

using Renvolia.Collections.Generic;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace Renvolia.FinishingEdition
{
	/// <summary>
	/// Values are explicit, so each number stays fixed even if members are reordered.
	/// </summary>
	public enum NbCopiesMode
	{
		AsIs = 0,
		ForceNbCopies = 1,
		SuggestNbCopies = 2,
		Undefined = 3
	}

	public enum TargetColorMode
	{
		AsIs = 0,
		ForceMono = 1,
		SuggestMono = 2,
		ConvertToMono = 3
	}

	/// <summary>
	/// Besides the force, suggest and convert choices, Undefined is 7 and Mixed is 8.
	/// </summary>
	public enum DuplexMode
	{
		AsIs = 0,
		ForceDuplex = 1,
		ForceSimplex = 2,
		SuggestDuplex = 3,
		SuggestSimplex = 4,
		ConvertToDuplex = 5,
		ConvertToSimplex = 6,
		Undefined = 7,
		Mixed = 8,
	}

	/// <summary>
	/// With no explicit values, Simplex is 0, DuplexLongEdge 1 and DuplexShortEdge 2, by
	/// declaration order.
	/// </summary>
	public enum PlexingMode
	{
		Simplex,
		DuplexLongEdge,
		DuplexShortEdge
	}
}
