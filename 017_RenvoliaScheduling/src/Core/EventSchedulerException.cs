/*
 * Sealed exception type that carries only a message string and adds no data of its own.
 */
#pragma warning disable 1591

namespace Renvolia.Scheduling.Core
{
	using System;
	using NodaTime;
	using Renvolia.Serialization.Json;

	public sealed class EventSchedulerException : Exception
	{
		public EventSchedulerException(string message)
			: base(message)
		{
		}
	}
}
