/*
 * Favorites request that names an operation and can carry a token, a device list and an origin.
 * The four constants are the operation strings documented above.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class DeviceFavoritesRequest
{
	/// <summary>Ajouter des favoris</summary>
	public const string AddFavorites = "add";

	/// <summary>Supprimer des favoris</summary>
	public const string RemoveFavorites = "remove";

	/// <summary>Lister les favoris</summary>
	public const string QueryFavorites = "query";

	/// <summary>Enregistrer une utilisation</summary>
	public const string AddUsage = "use";

	[JsonProperty("token")]
	public string? Token { get; set; }

	/// <summary>
	/// Operation is a plain string, so nothing here limits it to the four constants. It also stays
	/// null until it is set.
	/// </summary>
	[JsonProperty("operation")]
	public string Operation { get; set; } = null!;

	[JsonProperty("devices")]
	public string[]? Devices { get; set; }

	[JsonProperty("origin")]
	public string? Origin { get; set; }
}
