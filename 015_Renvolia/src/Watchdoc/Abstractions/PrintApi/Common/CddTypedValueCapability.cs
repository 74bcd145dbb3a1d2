using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes a singular value of a certain type, that is not necessarily meant to be selectable from some list of options.</summary>
	[PublicAPI]
	public sealed class CddTypedValueCapability
	{
		/// <summary>Value of the capability.</summary>
		/// <seealso cref="ValueTypes"/>
		[JsonProperty("value_type")]
		public string ValueType { get; set; }

		/// <summary>Default value of the capability.</summary>
		[JsonProperty("default")]
		public string Default { get; set; }

		/// <summary>Allowed types of values</summary>
		public static class ValueTypes
		{
			/// <summary>
			/// Default is held as a string for every value type, and this constant says how to
			/// parse it. For example, a BOOLEAN default is still written as text.
			/// </summary>
			public const string Boolean = "BOOLEAN";
			public const string Float = "FLOAT";
			public const string Integer = "INTEGER";
			public const string String = "STRING";
		}
	}
}
