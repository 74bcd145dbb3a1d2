/*
 * Describes stored chunks without their logs: a source id with its chunk list, and for each chunk
 * its id, first and last dates and log ids, a log count and a completeness flag.
 */
namespace Renvolia.Logging.Distributed
{
	using NodaTime;
	using System.Collections.Generic;

	public class SourceMetaData
	{
		public string Id
		{
			get;
			set;
		}

		public List<ChunkMetaData> ChunkMetaDatas
		{
			get;
			set;
		}
	}

	public class ChunkMetaData
	{
		public long Id
		{
			get;
			set;
		}

		public OffsetDateTime FirstDate
		{
			get;
			set;
		}

		public long FirstLogId
		{
			get;
			set;
		}

		public int LogsCount
		{
			get;
			set;
		}

		public bool Complete
		{
			get;
			set;
		}

		public OffsetDateTime LastDate
		{
			get;
			set;
		}

		public long LastLogId
		{
			get;
			set;
		}
	}
}
