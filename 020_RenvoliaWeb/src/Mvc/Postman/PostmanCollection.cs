/*
 * Plain data models that PostmanController fills and serializes to JSON as a Postman collection:
 * one PostmanCollection owns a list of PostmanRequest entries.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Web.Mvc.Postman
{
	// cf https://www.getpostman.com/docs/collections

	/// <summary>Modèle d'une collection de requêtes (format Postman)</summary>
	/// <remarks>Example: http://www.getpostman.com/collections/xxx</remarks>
	sealed class PostmanCollection
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public long Timestamp { get; set; }
		/// <summary>
		/// PostmanController adds one entry for each pair of action and accepted verb.
		/// </summary>
		public List<PostmanRequest> Requests { get; set; }
	}

	/// <summary>Modèle d'une requête individuelle (format Postman)</summary>
	sealed class PostmanRequest
	{
		/// <summary>
		/// PostmanController sets this to the owning PostmanCollection.Id, so that every request
		/// points back to the collection that holds it.
		/// </summary>
		public Guid CollectionId { get; set; }
		public Guid Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Url { get; set; }
		public string Method { get; set; }
		public string Headers { get; set; }
		public string[] Data { get; set; }
		public string DataMode { get; set; }
		public long Timestamp { get; set; }
		public string[] Responses { get; set; }
		public int Version { get; set; }
	}

}
