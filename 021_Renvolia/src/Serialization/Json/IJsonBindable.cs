namespace Renvolia.Serialization.Json
{
	/// <summary>Type that fills a new instance of itself from a JSON value</summary>
	public interface IJsonBindable
	{
		void JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver);
	}
}
