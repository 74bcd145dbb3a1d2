using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Tells how CLR types are written to JSON and bound from JSON</summary>
	public interface ICrystalJsonTypeResolver : ICrystalTypeResolver
	{
		/// <summary>Members, constructor and binder of a type</summary>
		CrystalJsonTypeDefinition ResolveJsonType(Type type);

		/// <summary>Class id written in the "_class" field of an instance of <paramref name="type"/></summary>
		string GetClassId(Type type);

		/// <summary>Converts a JSON value into an instance of <paramref name="type"/></summary>
		object BindJsonValue(Type type, JsonValue value);
	}
}
