namespace Renvolia.Watchdoc.SpoolMonitor.API.GraphApi._10
{
	using Renvolia.Serialization.Json;

	/// <summary>Vue sérializable d'une erreur</summary>
	public sealed record ApiErrorViewModel
	{

		#region JSON ...

		/// <summary>Code symbolique</summary>
		[JsonProperty("code")]
		public string? Code { get; set; }

		/// <summary>Libellé de l'erreur</summary>
		[JsonProperty("reason")]
		public string? Reason { get; set; }

		/// <summary>Description de l'erreur</summary>
		[JsonProperty("message")]
		public string? Message { get; set; }

		/// <summary>Propriétés optionnelles</summary>
		[JsonProperty("details")]
		public JsonObject? Details { get; set; }

		#endregion
	}
}
