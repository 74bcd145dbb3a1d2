namespace Renvolia.Watchdoc.SpoolMonitor.API.GraphApi._10
{
	using System;

	using Renvolia.Serialization.Json;

	/// <summary>Vue sérializable d'une réponse d'erreur</summary>
	public sealed record ApiErrorResponseViewModel
	{

		#region JSON ...

		/// <summary>Version du schéma JSON utilisé</summary>
		[JsonProperty("version")]
		public string? Version { get; set; }

		/// <summary>Source probable de l'erreur</summary>
		[JsonProperty("source")]
		public string? Source { get; set; }

		/// <summary>Description de l'erreur</summary>
		[JsonProperty("error")]
		public ApiErrorViewModel? Error { get; set; }

		#endregion
	}
}
