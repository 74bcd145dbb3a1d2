/*
 * Mutable record holding a queue's identifiers, site, tags, job pool, sources and fallbacks.
 * Record equality compares the collection members by reference, not by content.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.HAL
{
	/// <summary>Contient les attributs indexés d'une imprimante</summary>
	public sealed record QueueIndexedAttributes
	{
		public string Id { get; set; }

		public string GroupId { get; set; }

		public string GeoSite { get; set; }

		public ISet<string> Tags { get; set; }

		public string JobPool { get; set; }

		public HashSet<string> Sources { get; set; }

		public List<string> Fallbacks { get; set; }
	}

}
