using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>A field or property of a type, as it is written to JSON and bound from JSON</summary>
	public sealed class CrystalJsonMemberDefinition
	{
		/// <summary>Name of the JSON field</summary>
		public string Name { get; set; }

		/// <summary>Declared type of the member</summary>
		public Type Type { get; set; }

		/// <summary>Value that is left out when the settings hide default values</summary>
		public object DefaultValue { get; set; }

		/// <summary>True if the member is written but never bound</summary>
		public bool ReadOnly { get; set; }

		public Func<object, object> Getter { get; set; }

		public Action<object, object> Setter { get; set; }

		public CrystalJsonTypeVisitor Visitor { get; set; }

		public CrystalJsonTypeBinder Binder { get; set; }
	}
}
