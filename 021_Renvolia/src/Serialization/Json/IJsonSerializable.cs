using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Type that writes itself to a JSON writer, and fills a new instance of itself from a JSON object</summary>
	public interface IJsonSerializable
	{
		void JsonSerialize(CrystalJsonWriter writer);

		void JsonDeserialize(JsonObject value, Type declaredType, ICrystalJsonTypeResolver resolver);
	}
}
