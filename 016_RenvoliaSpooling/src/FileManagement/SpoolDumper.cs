using System;
using System.IO;
using System.Threading.Tasks;
using Renvolia.Spooling.CoreTypes;
using NodaTime;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Configuration;

namespace Renvolia.Spooling.FileManagement
{
	/// <summary>File-based spool dumper</summary>
	public class SpoolDumper
	{
		/// <summary>Unique ID of the spool queue associated with the file manager</summary>
		public string QueueId { get; }

		/// <summary>Base path where all the spools will be written</summary>
		public string BasePath { get; }

		/// <summary>Returns the current dumping level</summary>
		public SpoolDumpingLevel Level { get; private set; }

		/// <summary>Returns <c>true</c> if currently enabled</summary>
		public bool IsEnabled { get; private set; }

		/// <summary>Returns the date until which the spool dumping is enabled</summary>
		public Instant EnabledUntill { get; private set; }

		/// <summary>
		/// Injected so expiry checks and file names can follow a test clock. Defaults to the system
		/// clock.
		/// </summary>
		public IClock Clock { get; }

		private ConfigNode m_config;

		/// <summary>Create a new file manager with the specified path</summary>
		/// <param name="rootPath">Base path where spool can be stored.</param>
		public SpoolDumper(string queueId, string rootPath, ConfigNode config, IClock clock = null)
		{
			Contract.NotNullOrEmpty(rootPath, nameof(rootPath));
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			
			// Creates any missing parent directories and does nothing when the directory already
			// exists.
			Directory.CreateDirectory(rootPath);

			m_config = config;
			this.QueueId = queueId;
			this.BasePath = rootPath;
			this.Clock = clock ?? SystemClock.Instance;

			LoadConfig();
		}

		/// <summary>Load the config</summary>
		public void LoadConfig()
		{
			// Without a config node the properties keep their defaults, so IsEnabled stays false
			// and nothing is dumped.
			if (!m_config.Exists)
				return;

			m_config.Update();

			var enabled = m_config.GetBoolean("@enabled", false);
			if (!enabled)
			{
				// Instant.MinValue puts the window in the past, so IsEnabled is false whatever the
				// level.
				SetLevel(Instant.MinValue, SpoolDumpingLevel.None);
				return;
			}

			// look at what mode has been selected
			var level = m_config.GetEnum("level", SpoolDumpingLevel.None);

			var until = m_config.GetDate("enabled-untill", Instant.MinValue);
			var duration = m_config.GetString("duration", null);

			bool hasChanged = false;
			// A duration is a one-shot request. It becomes an absolute end time counted from now
			// and is then cleared, so reloading does not push the window forward again. MONTH
			// means a fixed 30 days. Any other value keeps the stored end time.
			switch (duration)
			{
				case "HOUR":
					// Enable dumping for 1 hours by default
					until = Clock.GetCurrentInstant() + Duration.FromHours(1);
					hasChanged = true;
					break;

				case "DAY":
					// Enable dumping for one day by default
					until = Clock.GetCurrentInstant() + Duration.FromDays(1);
					hasChanged = true;
					break;

				case "WEEK":
					// Enable dumping for one week by default
					until = Clock.GetCurrentInstant() + Duration.FromDays(7);
					hasChanged = true;
					break;

				case "MONTH":
					// Enable dumping for one month by default
					until = Clock.GetCurrentInstant() + Duration.FromDays(30);
					hasChanged = true;
					break;

			}

			if (hasChanged)
			{
				m_config.SetDate("enabled-untill", until);
				// ReSharper disable once PossibleNullReferenceException
				var tz = NodaTime.DateTimeZoneProviders.Bcl.GetSystemDefault();
				// Local-time copy for people to read. Only enabled-untill is read back.
				m_config.SetDate("displayable-untill", until.InZone(tz));
				m_config.SetString("duration", null);
			}

			SetLevel(until, level);
		}

		/// <summary>Change the dumping level</summary>
		public void SetLevel(Instant validUntill, SpoolDumpingLevel level)
		{
			this.EnabledUntill = validUntill;
			this.Level = level;
			// Evaluated at this moment only. The dump methods re-check the clock before each dump.
			this.IsEnabled = Clock.GetCurrentInstant() < validUntill && level >= 0;
		}

		/// <summary>Dump the errors from a spool to disk</summary>
		public Task DumpErrorSpool(SpoolTicket ticket)
		{
			Contract.NotNull(ticket, nameof(ticket));

			// Relies on the enum order: Errors or any higher level allows error dumps.
			if (!this.IsEnabled || !CheckStillEnabled() || this.Level < SpoolDumpingLevel.Errors)
				return Task.CompletedTask;
			return ticket.MoveFilesTo(this.BasePath, BuildFileName(ticket));
		}

		/// <summary>Dump a spool to disk</summary>
		public Task DumpSpool(SpoolTicket ticket)
		{
			Contract.NotNull(ticket, nameof(ticket));

			// Tickets with edits need Successes or above. Tickets without edits need Everything.
			if (!this.IsEnabled || !CheckStillEnabled() || (ticket.HasEdits ? this.Level < SpoolDumpingLevel.Successes : this.Level < SpoolDumpingLevel.Everything))
				return Task.CompletedTask;
			return ticket.MoveFilesTo(this.BasePath, BuildFileName(ticket));
		}

		/// <summary>Check is the dumping is still enabled</summary>
		/// <returns>True if the dumping is still ON, else false.</returns>
		private bool CheckStillEnabled()
		{
			// Once the end time has passed this clears IsEnabled. The dump methods then return
			// early until SetLevel or LoadConfig sets a new window.
			this.IsEnabled = Clock.GetCurrentInstant() < this.EnabledUntill;
			return this.IsEnabled;
		}

		/// <summary>Build the name of the dupped spooe file</summary>
		private string BuildFileName(SpoolTicket ticket)
		{
			// Unix ticks are 100 ns units. For example, ticks 15000000000000000 and ticket 42 give
			// "15000000000000000-42.SPL". Names sort by dump time while the tick count keeps the
			// same number of digits.
			return String.Format("{0}-{1}.SPL", 
				Clock.GetCurrentInstant().ToUnixTimeTicks(), 
				ticket.Id
			);
		}
	}

}
