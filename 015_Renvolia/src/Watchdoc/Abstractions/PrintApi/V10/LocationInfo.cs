/*
 * Holds one node of a location hierarchy as read from JSON. Its id, parent id, path and depth
 * place it in the tree, alongside naming, device and server counts, and the parent site, city and
 * country.
 */
using NodaTime;
using System;
using System.Diagnostics;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	/// <summary>Contains the details of an organizational location</summary>
	[DebuggerDisplay("Id={Id}, Label={Label}, Path={Path}")]
	public sealed class LocationInfo
	{

		/// <summary>Unique internal identifier </summary>
		[JsonProperty("id")]
		public string?  Id { get; set; }

		/// <summary>Parent's internal identifier (if any)</summary>
		[JsonProperty("parent")]
		public string?  Parent { get; set; }

		[JsonProperty("path")]
		public string?  Path { get; set; }

		/// <summary>
		/// Depth is a non-nullable int, so an instance that is never given a depth keeps 0.
		/// </summary>
		[JsonProperty("depth")]
		public int Depth { get; set; }

		/// <summary>Type of location (Site, Floor, Area, Room...)</summary>
		[JsonProperty("type")]
		public string?  Type { get; set; }

		[JsonProperty("name")]
		public string?  Name { get; set; }

		[JsonProperty("label")]
		public string?  Label { get; set; }

		[JsonProperty("labelLocalized")]
		public string?  LabelLocalized { get; set; }

		[JsonProperty("description")]
		public string?  Description { get; set; }

		[JsonProperty("selectable")]
		public bool?  Selectable { get; set; }

		/// <summary>
		/// Physical is a plain bool that defaults to false, while Selectable and HasSiteChild are
		/// nullable and can tell an absent value apart from false.
		/// </summary>
		[JsonProperty("physical")]
		public bool  Physical { get; set; }

		[JsonProperty("devices")]
		public int?  Devices { get; set; }

		[JsonProperty("devicesNode")]
		public int?  DevicesNode { get; set; }

		[JsonProperty("servers")]
		public int?  Servers { get; set; }

		[JsonProperty("serversNode")]
		public int?  ServersNode { get; set; }

		[JsonProperty("zone")]
		public string?  Zone { get; set; }

		[JsonProperty("countryCode")]
		public string?  CountryCode { get; set; }

		/// <summary>
		/// The JSON names site, city and country map to properties with a Parent prefix, so search
		/// by the JSON name when tracing one of these fields.
		/// </summary>
		[JsonProperty("site")]
		public string?  ParentSite { get; set; }

		[JsonProperty("city")]
		public string?  ParentCity { get; set; }

		[JsonProperty("country")]
		public string?  ParentCountry { get; set; }

		[JsonProperty("children")]
		public int?  Children { get; set; }

		[JsonProperty("hasSiteChild")]
		public bool?  HasSiteChild { get; set; }

	}
}
