/*
 * Holds one log entry as read back from storage: ids, server, timestamp, level and text fields.
 * The PREFIX constants are fixed seven-character level markers, and EnsureRawLevelIsSet fills
 * RawLevel from Level when it is empty.
 */
namespace Renvolia.Logging.Distributed
{
	using NodaTime;
	using Renvolia.Diagnostics.Logging;

	public class Log
	{
		public const string PREFIX_AUDIT = "? AUDIT";
		public const string PREFIX_PROF = "  ~~~~~";
		public const string PREFIX_DEBUG = "  =====";
		public const string PREFIX_TRACE = "  TRACE";
		public const string PREFIX_INFO = "  INFO ";
		public const string PREFIX_WARN = "! WARN ";
		public const string PREFIX_ERROR = "* ERROR";
		public const string PREFIX_FATAL = "**FATAL";
		public const string PREFIX_ASSRT = "*!ASSRT";

		public int Identifier
		{
			get;
			set;
		}

		public string Server
		{
			get;
			set;
		}

		public int InternalId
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

		public string RawLevel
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

		public string AdditionalMessage
		{
			get;
			set;
		}

		public LogType Type
		{
			get;
			set;
		}

		/// <summary>
		/// Leaves a non-empty RawLevel as it is; otherwise maps Level to its prefix, so Warning
		/// becomes "! WARN ". A level outside the seven cases leaves RawLevel empty, and the AUDIT
		/// and ASSRT prefixes are never chosen here.
		/// </summary>
		public void EnsureRawLevelIsSet()
		{
			if (string.IsNullOrEmpty(RawLevel))
			{
				switch (this.Level)
				{
					case LogLevel.Profile:
					{
						RawLevel = PREFIX_PROF;
						break;
					}
					case LogLevel.Debug:
					{
						RawLevel = PREFIX_DEBUG;
						break;
					}
					case LogLevel.Verbose:
					{
						RawLevel = PREFIX_TRACE;
						break;
					}
					case LogLevel.Info:
					{
						RawLevel = PREFIX_INFO;
						break;
					}
					case LogLevel.Warning:
					{
						RawLevel = PREFIX_WARN;
						break;
					}
					case LogLevel.Error:
					{
						RawLevel = PREFIX_ERROR;
						break;
					}
					case LogLevel.Fatal:
					{
						RawLevel = PREFIX_FATAL;
						break;
					}
				}
			}
		}
	}
}
