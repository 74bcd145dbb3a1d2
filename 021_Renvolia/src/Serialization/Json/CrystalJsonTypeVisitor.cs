using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Writes a value, declared as <paramref name="declaredType"/>, to a JSON writer</summary>
	public delegate void CrystalJsonTypeVisitor(object value, Type declaredType, Type runtimeType, CrystalJsonWriter writer);
}
