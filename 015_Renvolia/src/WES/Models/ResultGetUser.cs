using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.WES.Models
{
	/// <summary>
	/// Get user result
	/// </summary>
	public sealed record ResultGetUser
	{
		#region Public members/methods

		/// <summary>
		/// User list
		/// </summary>
		[JsonProperty("users")]
		public List<WesGalleryUser>? Users { get; init; }

		/// <summary>
		/// Search expression
		/// </summary>
		[JsonProperty("search")]
		public string? Search { get; init; }

		/// <summary>
		/// User list sorting
		/// </summary>
		[JsonProperty("sorting")]
		public WesGalleryUserListSorting Sorting { get; init; }

		#endregion
	}
}
