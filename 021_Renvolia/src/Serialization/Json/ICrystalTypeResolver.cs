using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Finds the CLR type of a serialized value from its class id</summary>
	public interface ICrystalTypeResolver
	{
		/// <summary>Type whose class id is <paramref name="classId"/>, or null</summary>
		Type ResolveClassId(string classId);
	}
}
