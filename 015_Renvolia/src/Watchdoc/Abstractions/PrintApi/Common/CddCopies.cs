using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes copies capability</summary>
	[PublicAPI]
	public sealed class CddCopies
	{
		/// <summary>Default value (number of copies to be printed if not set by client).</summary>
		[JsonProperty("default")]
		public int? Default { get; set; }

		/// <summary>Maximum number of copies printer supports.</summary>
		[JsonProperty("max")]
		public int? Max { get; set; }
	}
}
