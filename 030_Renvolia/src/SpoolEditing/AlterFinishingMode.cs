/*
 * Enum with explicit values: SpoolTransfo is 0 and IppAttribute is 1.
 */
namespace Renvolia.SpoolEditing
{
	public enum AlterFinishingMode
	{
		SpoolTransfo = 0,
		IppAttribute = 1,
	}
}
