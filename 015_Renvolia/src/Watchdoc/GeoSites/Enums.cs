/*
 * Enums for filtering geo-sites by their relation in the hierarchy and for describing links
 * between sites.
 */
namespace Renvolia.Watchdoc.GeoSites
{
	using System;

	public enum GeoSiteFilterMode
	{
		Invalid,
		SelfOnly,
		SelfAndAncestorsAndDescendants,
		SelfAndAncestorsOnly,
		AncestorsOnly,
		SelfAndDescendantsOnly,
		DescendantsOnly,
		DirectDescendantsOnly,
	}

	[Flags]
	public enum GeoSiteLinkDirections
	{
		None = 0,
		Direct = 0x0001,
		AllowIncoming = 0x0002,
		AllowOutgoing = 0x0004,
		AllowBoth = AllowIncoming | AllowOutgoing,
		BlockIncoming = 0x0008,
		BlockOutgoing = 0x0010,
		/// <summary>
		/// 0x0018 equals BlockIncoming | BlockOutgoing (0x08 | 0x10).
		/// </summary>
		BlockBoth = 0x0018,
	}

	public enum GeoSiteLinkType
	{
		/// <summary>
		/// Invalid is -1, so zero, the unset value, means Unspecified.
		/// </summary>
		Invalid = -1,
		Unspecified = 0,
		Blocked = 1,
		OutgoingOnly = 2,
		SiteToSiteVpn = 3,
	}
}
