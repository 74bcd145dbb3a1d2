/*
 * Lets an entity write itself to a binary writer in a chosen mode and read itself back.
 */
namespace Renvolia.Data.Entities
{
	public interface IBinarySerializable
	{
		void SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode);

		void DeserializeFromBinary(BinarySerializationReader reader);
	}
}
