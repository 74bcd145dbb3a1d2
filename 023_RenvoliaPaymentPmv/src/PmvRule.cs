namespace Renvolia.Payment.Pmv
{
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.Xml;

	/// <summary>
	/// Represents a PMV rule
	/// </summary>
	[DebuggerDisplay("Id={Id}, Name={Name})")]
	public sealed class PmvRule
	{
		/// <summary>
		/// One log sink shared by every PmvRule instance.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("QUOTA", "PmvRule");

		/// <summary>PMV manager to which this rule belongs</summary>
		public Bank Manager { get; }

		/// <summary>Unique GUID</summary>
		private string m_guid;

		/// <summary>XML node where the rule is stored</summary>
		private ConfigNode m_config;

		/// <summary>
		/// Create a new PMV rule
		/// </summary>
		public PmvRule(Bank manager, string id, ConfigNode node)
		{
			// Unlike PmvCode, an empty id is accepted here.
			Contract.NotNull(manager, nameof(manager));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(node.XPath, nameof(node));

			this.Manager = manager;
			this.Id = id;

			m_config = node;
			this.LoadInfos();
		}

		/// <summary>True if the rule exists</summary>
		public bool IsValid => m_config.Exists;

		/// <summary>Internal Id of the rule</summary>
		public string Id { get; }

		/// <summary>Display name of the current rule</summary>
		public string Name => m_config.GetString("name", this.Id);

		/// <summary>Description of the rule</summary>
		public string Description => m_config.GetString("description", string.Empty);

		/// <summary>PMV value to be applied when this rule is applied (add, sub or set, depending on ResetMode)</summary>
		public double InitialValue => m_config.GetDouble("initial-value", 0);

		#region ResetSchedule...

		/// <summary>When to reset the PMV value of the code</summary>
		public PmvResetSchedule ResetSchedule => m_config.GetEnum<PmvResetSchedule>("reset-schedule", PmvResetSchedule.Manual);

		/// <summary>
		/// Returns the next reset after now. DateTime.MaxValue means "no reset": for Manual, an
		/// empty period, an out-of-range value, an unknown schedule, or any non-fatal exception.
		/// </summary>
		public DateTime NextReset(DateTime now)
		{
			string period = this.ResetPeriod;
			switch (this.ResetSchedule)
			{
				case PmvResetSchedule.Manual:
				{ // no action
					return DateTime.MaxValue;
				}

				case PmvResetSchedule.Yearly:
				{ // reset on a specific date
					if (string.IsNullOrEmpty(period)) return DateTime.MaxValue;
					try
					{
						// The period is either used as it is or given as "month/day". "month/day"
						// becomes month then day, each padded to two characters with '0',
						// e.g. "12/25" -> "1225".
						var datePart = period;
						int sep = datePart.IndexOf('/');
						if (sep >= 0)
						{
							var month = datePart.Substring(0, sep);
							var day = datePart.Substring(sep + 1);
							datePart = month.Pad(2, '0') + day.Pad(2, '0');
						}

						// The current year is prefixed, e.g. year 2024 with "12/25" -> "20241225".
						var date = StringConverters.ParseDateTime(now.Year.ToString() + datePart, DateTime.MaxValue);
						// A date already reached rolls to next year. AddYears on DateTime.MaxValue
						// throws, and the catch turns that into MaxValue.
						if (date <= now) date = date.AddYears(1);
						return date;
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("Failed to compute next Yearly/" + period + " reset date for " + now.ToString(CultureInfo.InvariantCulture) + ": [" + e.GetType().Name + "] " + e.Message);
						return DateTime.MaxValue;
					}
				}

				case PmvResetSchedule.Monthly:
				{ // reset every month on a given day
					if (string.IsNullOrEmpty(period)) return DateTime.MaxValue;
					try
					{
						// Takes the day of the month
						int day = StringConverters.ToInt32(period, 1);
						// Fix value to the min-max range
						if (day < 1) day = 1;
						// Clamped to 1..31 so the value is a valid day for at least some month.
						if (day > 31) day = 31;
						// Get the days count of the current month
						int daysInMonth = DateTime.DaysInMonth(now.Year, now.Month);

						// The day is clipped to the month length, e.g. day 31 in April -> 30.
						// Reaching that day, even at 00:00, counts as passed.
						if (now.Day >= Math.Min(day, daysInMonth))
						{ // reset has already passed for this month => next day on next month
							// e.g. day 31 on Jan 31 -> Feb 28 or 29. Day 31 on Apr 30 -> May 31.
							// The reset is always at midnight.
							int prevMonth = now.Month;
							int prevYear = now.Year;
							// Increasing month, this could reset year too if we hit the 13th month
							if (++prevMonth == 13)
							{
								// December rolls over to January of the next year.
								++prevYear;
								prevMonth = 1;
							}
							// Return new valid datetime
							return new DateTime(prevYear, prevMonth, Math.Min(day, DateTime.DaysInMonth(prevYear, prevMonth)), 0, 0, 0);
						}
						else
						{ // Next time is this month
							// Midnight of the chosen (clipped) day in the current month.
							return new DateTime(now.Year, now.Month, Math.Min(day, daysInMonth), 0, 0, 0);
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("Failed to compute next Monthly/" + period + " reset date for " + now.ToString(CultureInfo.InvariantCulture) + ": [" + e.GetType().Name + "] " + e.Message);
						return DateTime.MaxValue;
					}
				}

				case PmvResetSchedule.Weekly:
				{ // reset every week on given days and time
					if (string.IsNullOrEmpty(period)) return DateTime.MaxValue;
					try
					{
						// The number after '/' is passed as the hour of the DateTime and compared
						// with now.Hour. A value outside 0..23 throws and yields MaxValue.
						int minute = 0;
						var startDay = period;
						int p = startDay.IndexOf('/');
						if (p >= 0)
						{
							startDay = startDay.Substring(0, p);
							minute = Convert.ToInt32(period.Substring(p + 1));
						}
						// A non-numeric day throws FormatException, which is caught below.
						int resetDay = Convert.ToInt32(startDay);
						if (resetDay < 1 || resetDay > 7)
							return DateTime.MaxValue;
						int day = (int)now.DayOfWeek;
						// DayOfWeek has Sunday = 0. It is mapped to 7 so that 1 = Monday ... 7 =
						// Sunday, the same scale as resetDay.
						if (day == 0) day = 7;
						DateTime next;
						// On the reset day itself, once that hour is reached, the reset moves a
						// full week ahead.
						if (day > resetDay || (day == resetDay && now.Hour >= minute))
						{  // reset will be on next Week
							var tmp = new DateTime(now.Year, now.Month, now.Day, minute, 0, 0);
							// e.g. now Wednesday (3) 10:00, period "1/6": today at 06:00 + (7 + 1
							// - 3) = 5 days -> Monday 06:00.
							next = tmp.AddDays(7 + resetDay - day);
						}
						else
						{ // reset has not passed yet for this week => next time will be this week
							var tmp = new DateTime(now.Year, now.Month, now.Day, minute, 0, 0);
							// e.g. now Wednesday (3) 10:00, period "3/12": 10 < 12, so +0 days ->
							// today at 12:00.
							next = tmp.AddDays(resetDay - day);
						}
						return next;
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("Failed to compute next Weekly/" + period + " reset date for " + now.ToString(CultureInfo.InvariantCulture) + ": [" + e.GetType().Name + "] " + e.Message);
						return DateTime.MaxValue;
					}
				}

				case PmvResetSchedule.Daily:
				{ // reset every day at a given time
					if (string.IsNullOrEmpty(period)) return DateTime.MaxValue;
					try
					{
						var nextTime = StringConverters.ParseTime(period);
						// A time not after now moves one day ahead, so the result is always later
						// than now.
						if (nextTime <= now) nextTime = nextTime.AddDays(1);
						return nextTime;
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("Failed to compute next Daily/" + period + " reset date for " + now.ToString(CultureInfo.InvariantCulture) + " : " + e.Message);
						return DateTime.MaxValue;
					}
				}

				case PmvResetSchedule.Periodic:
				{ // reset every N hours
					if (string.IsNullOrEmpty(period)) return DateTime.MaxValue;
					try
					{
						// Not anchored to any fixed time: each call gives now + N hours, e.g. "6"
						// -> six hours from now. Zero or a negative N gives a time not after now.
						int reset = Convert.ToInt32(period);
						return now.AddHours(reset);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("Failed to compute next Periodic/" + period + " reset date for " + now.ToString(CultureInfo.InvariantCulture) + " : " + e.Message);
						return DateTime.MaxValue;
					}
				}
			}

			// Reached only for enum values the switch does not handle.
			return DateTime.MaxValue;
		}
		#endregion

		#region ResetMode...

		/// <summary>How to reset the PMV value</summary>
		public PmvResetMode ResetMode => m_config.GetEnum<PmvResetMode>("reset-mode", PmvResetMode.Add);

		/// <summary>Period or date</summary>
		public string ResetPeriod => m_config.GetString("reset-period", string.Empty);

		/// <summary>Value to be used when reseting the PMV (only when ResetMode == PmvResetMode.Add or ResetMode == PmvResetMode.Sub)</summary>
		public double ResetValue => m_config.GetDouble("reset-value", 0);

		/// <summary>Quota</summary>
		public double Quota => m_config.GetDouble("quota", 0);

		/// <summary>True if PMV rule as limit</summary>
		public bool HasQuota => this.Quota > 0;

		/// <summary>Margin</summary>
		public double Margin => m_config.GetDouble("margin", 0);

		/// <summary>True if PMV rule as limit</summary>
		public bool HasMargin => this.Margin > 0;

		/// <summary>Threshold</summary>
		public double Threshold => m_config.GetDouble("threshold", 0);

		/// <summary>True if PMV rule needs to be applied to accounting but not on terminals</summary>
		public bool IsAccounting => m_config.GetBoolean("is-accounting", false);

		#endregion

		#region Checkout / Commit...

		/// <summary>Returns the actual XML node holding the PMV rule definition</summary>
		public XmlNode GetNode()
		{
			return m_config.Node;
		}

		/// <summary>Return a copy of the raw XML config for this rule</summary>
		/// <remarks>This method is generally used to get a working copy of the PMV rule config before committing it to the database.</remarks>
		public string GetConfig()
		{
			return m_config.OuterXml;
		}

		/// <summary>Returns the actual config node holding the PMV rule definition</summary>
		public ConfigNode ConfigNode => m_config;

		/// <summary>
		/// Update the current document of this rule
		/// </summary>
		/// <param name="xml">New XML payload. The XML document must have a top level '/pmv-rule' tag</param>
		/// <param name="newGuid">GUID of the document</param>
		/// <param name="newVersion">Set the version number of the document</param>
		/// <param name="newOwner">Set the machine ID of the server that owns the document</param>
		/// <param name="dateModified">Date at which the document was last modified</param>
		/// <param name="dateModifiedUtc">Same as dateModified, but in UTC format</param>
		/// <param name="etag">Set the ETag of the document</param>
		/// <exception cref="ArgumentException">If the XML document does not have the expected format, or is for the wrong rule.</exception>
		/// <remarks>
		/// <para>This method should be called after <see cref="GetConfig"/> and modifying the document (i.e: a 'pmv-rule' fragment).</para>
		/// <para>Changes will not necessarily we visible until <see cref="Renvolia.Configuration.Config.Save"/> is called!</para>
		/// </remarks>
		public void SetConfig(string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag)
		{
			// Same flow as PmvCode.SetConfig: validate, create or update the node, stamp
			// attributes, save, refresh the cache.
			lock (this)
			{
				// try to parse the xml
				var doc = new System.Xml.XmlDocument();
				doc.LoadXml(xml);

				// root tag should be 'pmv-rule'
				if (doc.DocumentElement == null) throw new ArgumentException("The root XML node /pmv-rule is missing");
				if (doc.DocumentElement.Name != "pmv-rule") throw new ArgumentException("The root XML node must be /pmv-rule (=" + doc.DocumentElement.Name + ")");

				// we should have an "id" attribute, with the same value as our id
				string id = doc.DocumentElement.GetAttribute("id");
				// An empty-id rule would match a document with no id attribute, since both read as
				// "".
				if (id != this.Id)
					throw new ArgumentException("The specified XML document does not correspond to PMV rule " + this.Id + " (=" + id + ")");

				// lookup the xml node or create it...
				XmlNode node = m_config.Node;
				long version;
				if (node == null)
				{ // Create the parent node if needed
					if (this.Manager.ConfigCheckout.SelectSingleNode("pmv-rules") == null)
					{
						this.Manager.ConfigCheckout.CreateNode("pmv-rules");
					}
					node = this.Manager.ConfigCheckout.CreateNode("pmv-rules", "pmv-rule");
					// A caller-supplied version above zero wins. Otherwise a new entry starts at
					// 1.
					version = newVersion > 0 ? newVersion : 1;
					node.SetAttribute("id", id);
				}
				else
				{
					// An existing entry increments its stored version, e.g. 4 -> 5. A missing
					// attribute gives 0 + 1 = 1.
					version = newVersion > 0 ? newVersion : (node.GetAttributeLong("item-version", 0) + 1);
				}

				// ... and update it with the content of the new document
				node.InnerXml = doc.DocumentElement.InnerXml;

				// update serialization attributes
				if (!string.IsNullOrEmpty(newGuid)) node.SetAttribute("item-guid", newGuid);
				node.SetAttribute("item-version", version);
				// DateTime.MinValue means "not supplied" and leaves the existing attribute as it
				// is. A null etag is skipped.
				if (dateModified != DateTime.MinValue) node.SetAttribute("item-modified", dateModified);
				if (dateModifiedUtc != DateTime.MinValue) node.SetAttribute("item-modified-utc", dateModifiedUtc);
				if (etag != null) node.SetAttribute("item-etag", etag);
				// An empty owner also means an immediate Config.Save below. With an owner, the
				// save is only scheduled.
				if (!string.IsNullOrEmpty(newOwner)) node.SetAttribute("item-owner", newOwner);

				// flush changes to disk
				if (string.IsNullOrEmpty(newOwner)) Config.Save(); else Config.SaveLater();

				// update the pmv rule cache
				var config = this.Manager.ConfigCheckout.WrapConfigNodeUnsafe("pmv-rules/pmv-rule[@id='" + id + "']", node);
				// The manager's cache receives a new PmvRule built over the node, not this
				// instance, and replaces the entry for this id.
				var rule = new PmvRule(this.Manager, id, config);
				this.Manager.Manager.UpdatePmvRuleByCode(id, rule);
				// Re-reads the GUID, because newGuid may have replaced item-guid above.
				LoadInfos();
			}

		}

		#endregion

		#region Serialization...

		/// <summary>Loads the GUID of the object</summary>
		private void LoadInfos()
		{
			// A GUID is generated only when none is stored. The version is reset to 1 at the same
			// time and a save is scheduled.
			m_guid = m_config.GetString("@item-guid", null);
			if (string.IsNullOrEmpty(m_guid))
			{ // missing -> generate a guid
				m_guid = Guid.NewGuid().ToString();
				m_config.SetString("@item-guid", m_guid);
				m_config.SetLong("@item-version", 1);
				if (Sioux.IsInfo) Sioux.Info("Generated GUID {" + m_guid + "} for PMV rule #" + Id + " ('" + this.Name + "')");
				Config.SaveLater();
			}
		}

		/// <summary>Get a GUIDwhich uniquely identifies this object</summary>
		public string ItemGUID { get { return m_guid; } }

		/// <summary>Get the type of the object</summary>
		public string ItemType { get { return "pmv-rule"; } }

		/// <summary>Get the version of the stored object</summary>
		public long ItemVersion
		{
			get { return m_config.GetLong("@item-version", 0); }
		}

		/// <summary>Get the date/time at which this object was last modified</summary>
		public DateTime ItemLastModified
		{
			get { return m_config.GetDate("@item-modified", DateTime.MinValue); }
		}

		/// <summary>Get the date/time at which this object was last modified</summary>
		public DateTime ItemLastModifiedUtc
		{
			get { return m_config.GetDate("@item-modified-utc", DateTime.MinValue); }
		}

		/// <summary>Get the Etag of the object</summary>
		public string ItemEtag
		{
			get { return m_config.GetString("@item-etag", null); }
		}

		/// <summary>Get if this object is local, and should not be exported</summary>
		public bool ItemScopeIsLocal
		{
			get { return !m_config.GetBoolean("is-global", false); }
		}

		/// <summary>Get the machine ID of the server that owns the object (null if none)</summary>
		public string ItemOwner
		{
			get { return m_config.GetString("@item-owner", null); }
		}
		#endregion
	}
}
