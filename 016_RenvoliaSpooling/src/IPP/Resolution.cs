/*
 * A mutable value holding feed and cross-feed resolution numbers plus their unit, compared field
 * by field.
 */
using System;

namespace Renvolia.Spooling.IPP
{
	public struct Resolution : IEquatable<Resolution>
	{
		public int FeedDirectionResolution;
		public int CrossFeedDirectionResolution;
		public ResolutionUnits Unit;

		/// <summary>
		/// The constructor takes cross-feed first and feed second, the reverse of the field order,
		/// so new Resolution(600, 300, u) gives CrossFeed=600 and Feed=300.
		/// </summary>
		public Resolution(int crossFeed, int feed, ResolutionUnits unit)
		{
			this.FeedDirectionResolution = feed;
			this.CrossFeedDirectionResolution = crossFeed;
			this.Unit = unit;
		}

		public bool Equals(Resolution other)
		{
			return FeedDirectionResolution == other.FeedDirectionResolution
			       && CrossFeedDirectionResolution == other.CrossFeedDirectionResolution
				   && Unit == other.Unit;
		}

		public override string ToString()
		{
			return string.Format("Resolution[CrossFeed={0},Feed={1},Unit={2}]", CrossFeedDirectionResolution, FeedDirectionResolution, Unit);
		}
	}

}
