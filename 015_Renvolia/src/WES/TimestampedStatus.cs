/*
 * Pairs a status of any type with a NodaTime Instant in a mutable struct.
 */
#pragma warning disable 1591

namespace Renvolia.WES
{
	using Renvolia.Mathematics;
	using NodaTime;

	internal struct TimestampedStatus<TStatus>
	{
		public Instant Date;
		public TStatus Status;
	}

}

#pragma warning restore 1591
