using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Converts a JSON value into an instance of <paramref name="type"/></summary>
	public delegate object CrystalJsonTypeBinder(JsonValue value, Type type, ICrystalJsonTypeResolver resolver);
}
