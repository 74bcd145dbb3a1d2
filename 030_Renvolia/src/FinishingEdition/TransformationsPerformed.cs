/*
 * Holds which color, duplex and copies modifications were applied, with separate counts of deleted
 * color and mono pages, and formats them as one line of text.
 */
namespace Renvolia.FinishingEdition
{
	public struct TransformationsPerformed
	{
		public FinishingModificationType ColorTransformation;
		public FinishingModificationType DuplexTransformation;
		public FinishingModificationType CopiesTransformation;
		public int ColorPagesDeleted;
		public int MonoPagesDeleted;

		/// <inheritdoc />
		public override string ToString()
		{
			// Writes all five fields as comma-separated name=value pairs, useful for logging.
			return $"color={ColorTransformation}, duplex={DuplexTransformation}, copies={CopiesTransformation}, colorDeleted={ColorPagesDeleted}, monoDeleted={MonoPagesDeleted}";
		}
	}
}
