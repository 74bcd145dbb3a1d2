/*
 * Groups logs under a source and an identifier, with date bounds and an ended flag; Logs returns
 * the backing list itself rather than a copy.
 */
namespace Renvolia.Logging.Distributed
{
	using System.Collections.Generic;
	using NodaTime;

	public sealed class Chunk
	{
		public string Source
		{
			get;
			set;
		}

		public long Identifier
		{
			get;
			set;
		}

		public List<Log> Logs()
		{
			return m_logs;
		}

		public bool IsEnded
		{
			get;
			set;
		}

		public OffsetDateTime MinDate
		{
			get;
			set;
		}

		public System.DateTime MaxDate
		{
			get;
			set;
		}

		public void AddLog(Log log)
		{
			m_logs.Add(log);
		}

		private List<Log> m_logs = new List<Log>();

	}
}
