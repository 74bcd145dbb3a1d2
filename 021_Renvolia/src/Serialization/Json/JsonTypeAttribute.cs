using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Class id written in the "_class" field of an instance serialized under the base type <see cref="BaseType"/>, and used to find the type back when it is read</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
	public sealed class JsonTypeAttribute : Attribute
	{
		public Type BaseType { get; set; }

		public string ClassId { get; set; }
	}
}
