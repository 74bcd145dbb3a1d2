using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Gives the name under which a field or property is written to and read from JSON</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class JsonPropertyAttribute : Attribute
	{
		public JsonPropertyAttribute(string propertyName)
		{
			this.PropertyName = propertyName;
		}

		public string PropertyName { get; }
	}
}
