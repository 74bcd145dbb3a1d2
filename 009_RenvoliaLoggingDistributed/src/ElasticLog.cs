/*
 * Carries one log entry as sent to ElasticSearch; the subscriber fills it from a log event plus
 * its own server id and host name, then serializes it as one bulk document.
 */
namespace Renvolia.Logging.Distributed
{
	using NodaTime;
	using Renvolia.Diagnostics.Logging;
	using System;
    using Renvolia.Serialization.Json;
	using System.Threading;

	public class ElasticLog
	{
		public string Server
		{
			get;
			set;
		}

		public OffsetDateTime ServerTimeStamp
		{
			get;
			set;
		}

		public string Thread
		{
			get;
			set;
		}

		public string Module
		{
			get;
			set;
		}

		public LogLevel Level
		{
			get;
			set;
		}

		public string Exception
		{
			get;
			set;
		}

		public string Message
		{
			get;
			set;
		}

		public string HostName
		{
			get;
			set;
		}
	}
}
