namespace Renvolia.Serialization.Json
{
	/// <summary>Type that converts itself into a JSON value</summary>
	public interface IJsonPackable
	{
		JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver);
	}
}
