using Renvolia.Diagnostics;
using Renvolia.Time;
using Renvolia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	/// <summary>
	/// List source backed by a Value-to-Label dictionary. The subclass loads it lazily, and it is
	/// reloaded once the file's last write time is later than the last load.
	/// </summary>
	public abstract class FlatFileDataSource : DataSourceBase, IListableDataSource
	{

		#region Private members...

		private static readonly SiouxSink Sioux = new("AUTH", "FlatFileDataSource");

		#endregion

		#region Constants...

		/// <summary>Duration below which we do not check for a file change</summary>
		private static readonly TimeSpan DoNotCheckCacheSoonerThan = TimeSpan.FromSeconds(1);

		#endregion

		#region Private members...

		protected string m_filePath;
		/// <summary>
		/// Replaced as a whole, never edited here. Null means the next GetRepository call loads it.
		/// </summary>
		private Dictionary<string, string> m_repository;
		Object m_lock = new object();

		/// <summary>
		/// MinValue in both means "not loaded yet", which also disables the change check.
		/// </summary>
		private DateTime m_lastCheck;
		private DateTime m_lastLoad;

		#endregion

		#region Constructors...

		protected FlatFileDataSource(DataSourceManager manager, string xpath, string type)
			: base(manager, xpath, type)
		{ }

		/// <summary>Override pour charger le repository associé à cette DataSource</summary>
		/// <returns>Dictionaire contenant toutes les paires CODE/LABEL</returns>
		protected abstract Dictionary<string, string> LoadRepositoryInMemory();

		#endregion

		/// <summary>Path to the repository file/folder</summary>
		public string RepositoryPath => m_filePath;

		//DataSourceKind
		public override DataSourceKind Kind => DataSourceKind.List;

		/// <summary>
		/// Si nécessaire, indique qu'il faut "recharger" cette DataSource (indique un changement de fichier / couche / ...)
		/// </summary>
		protected override void RefreshInternal()
		{
			// An empty path means an in-memory repository: CheckRepositoryHasChanged then always
			// reports no change. A non-empty path goes through PathEnv.MapPath first.
			lock (m_lock)
			{
				//NOTE: push the current filePath, so that the CSV subclass can use it, if necessary.
				m_filePath = m_config.GetString("repository/path", null);

				if (!string.IsNullOrEmpty(m_filePath))
				{
					m_filePath = PathEnv.MapPath(m_filePath);
				}

				// Clearing both forces the next GetRepository call to load from the current path.
				m_repository = null;
				m_lastLoad = m_lastCheck = DateTime.MinValue;
			}
		}

		/// <summary>
		/// Vérifie que la valeur est valide, et retourne un code d'erreur
		/// </summary>
		/// <param name="value">Valeur à tester</param>
		/// <param name="userView"></param>
		/// <returns>Code d'erreur si la valeur n'est pas correcte (et dans ce cas infos est aussi définie); ou ValidationError.None si ok</returns>
		protected override ValidationError ValidateInternal(string value, IDataSourceView userView = null)
		{
			if (value == null) return ValidationError.Missing;

			// A user token causes an exception, not a ValidationError, unless
			// CanFilterCodesPerUser is overridden to true.
			if (userView?.Token is not null && !this.CanFilterCodesPerUser)
			{
				throw new NotSupportedException("User filtering is not supported on flat file xml/csv");
			}

			var repository = this.GetRepository();
			// Matching follows the comparer of the dictionary that LoadRepositoryInMemory returns.
			if (!repository.ContainsKey(value)) return ValidationError.NotFound;

			return ValidationError.None;
		}

		public override BillingCode MapCode(string value, IDataSourceView userView = null)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(value, "value");

			Dictionary<string, string> repository = this.GetRepository();

			// Only entries with a non-empty label use the file's label. Unknown values and empty
			// labels fall back to the base mapping, with the value as its own label.
			if (repository.TryGetValue(value, out var label) && !string.IsNullOrEmpty(label))
			{
				return new BillingCode(this.Id, value, label, /*verified:*/false, /*hasChildren*/true, /*selectable:*/true, /*deleted*/false, /*depth:*/-1);
			}

			return base.MapCode(value);
		}

		public override IEnumerable<BillingCode> MapCodes(IEnumerable<string> values)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(values, "values");

			// Iterator: the null check above and this load run only on first enumeration. The loop
			// then keeps this dictionary even if a reload happens meanwhile.
			Dictionary<string, string> repository = this.GetRepository();
			foreach (string value in values)
			{
				if (repository.TryGetValue(value, out var label) && !string.IsNullOrEmpty(label))
				{
					yield return new BillingCode(this.Id, value, label, /*verified:*/false, /*hasChildren*/true, /*selectable:*/true, /*deleted*/false, /*depth:*/-1);
				}
				else
				{
					yield return base.MapCode(value);
				}
			}
		}

		public int CountCodes(DataSourceSearchOptions options, Renvolia.Authentication.Token forUser)
		{
			int count;
			// Count only: Search returns null and fills count with the number of matches after
			// filtering.
			this.Search(options ?? DataSourceSearchOptions.Default, forUser, true, 0, 0, out count);
			return count;
		}

		public List<BillingCode> ListCodes(DataSourceSearchOptions options, Renvolia.Authentication.Token forUser, int offset, int count, out int totalCount)
		{
			var results = this.Search(options ?? DataSourceSearchOptions.Default, forUser, false, offset, count, out totalCount);
			// Null, not an empty list, when offset is beyond the number of matches.
			return results != null ? this.ToCodes(results) : null;
		}

		private List<BillingCode> ToCodes(IEnumerable<KeyValuePair<string, string>> enumerable)
		{
			return enumerable.Select(kp => ToCode(kp.Key, kp.Value)).ToList();
		}

		private IEnumerable<KeyValuePair<string, string>> Search(DataSourceSearchOptions options, Renvolia.Authentication.Token forUser, bool countOnly, int offset, int count, out int totalCount)
		{
			//Tests de validité:
			if (forUser != null && !CanFilterCodesPerUser) throw new NotSupportedException("User filtering is not supported on flat file xml/csv");

			//Appliquer les filtres
			IEnumerable<KeyValuePair<string, string>> results = this.GetRepository();

			StringComparison stringComparison = options.StringComparison;
			string matching = options.Matching;

			// A null or empty match string applies no filter.
			if (!string.IsNullOrEmpty(matching))
			{
				if (options.WillLookupValues && options.WillLookupLabels)
				{
					if (options.FilterMethod == DataSourceSearchOptions.SearchMethod.Contains)
					{
						// Union removes duplicate pairs, so a code that matches on both value and
						// label is listed once.
						results = results.Where(kp => kp.Value.IndexOf(matching, stringComparison)>=0).Union(
								  results.Where(kp => kp.Key.IndexOf(matching, stringComparison)>=0));
					}
					else
					{
						results = results.Where(kp => kp.Value.StartsWith(matching, stringComparison)).Union(
								  results.Where(kp => kp.Key.StartsWith(matching, stringComparison)));
					}
				}
				else
				{
					if (options.WillLookupValues)
					{
						if (options.FilterMethod == DataSourceSearchOptions.SearchMethod.Contains)
						{
							results = results.Where(kp => kp.Key.IndexOf(matching, stringComparison)>=0);
						}
						else
						{
							results = results.Where(kp => kp.Key.StartsWith(matching, stringComparison));
						}
					}
					if (options.WillLookupLabels)
					{
						if (options.FilterMethod == DataSourceSearchOptions.SearchMethod.Contains)
						{
							results = results.Where(kp => kp.Value.IndexOf(matching, stringComparison)>=0);
						}
						else
						{
							results = results.Where(kp => kp.Value.StartsWith(matching, stringComparison));
						}
					}
				}
			}

			//count
			totalCount = results.Count();

			// Offset equal to totalCount is not caught here and gives an empty sequence. Only a
			// larger offset gives null.
			if (countOnly || offset > totalCount)
			{ //We ask for a count!
				return null;
			}

			//Appliquer le tri:
			switch (options.OrderBy)
			{
				// Any other order leaves the dictionary's enumeration order.
				case DataSourceSearchOptions.SearchOrder.Value:
					results = results.OrderBy(kp => kp.Key);
					break;
				case DataSourceSearchOptions.SearchOrder.ValueDescending:
					results = results.OrderByDescending(kp => kp.Key);
					break;
				case DataSourceSearchOptions.SearchOrder.Label:
					results = results.OrderBy(kp => kp.Value);
					break;
				case DataSourceSearchOptions.SearchOrder.LabelDescending:
					results = results.OrderByDescending(kp => kp.Value);
					break;
			}

			//Appliquer MaxItems:
			if (options.MaxItems > 0)
			{
				// A count of 0 means "no paging". Min keeps it 0, so MaxItems has no effect then.
				// E.g. MaxItems 50 and count 0 return every match and ignore offset. MaxItems 50
				// and count 100 take 50.
				count = System.Math.Min(options.MaxItems, count);
			}

			//Appliquer le Skip + Take
			if (count > 0) results = results.Skip(offset).Take(count);

			// Still lazy: filters and sort run when the caller enumerates, against the dictionary
			// captured above.
			return results;
		}

		#region Lazy Repository

		/// <summary>Retourne le repository associé à cette DataSource</summary>
		/// <returns>Repository indexé par Value=>Label</returns>
		protected Dictionary<string, string> GetRepository()
		{
			// The file is checked at most once per DoNotCheckCacheSoonerThan. E.g. after a check
			// at t=0, calls at t=0.2s and t=0.9s skip the file lookup.
			DateTime now = this.Clock.Now;

			//Check if we need to check for a change
			if (m_lastLoad != DateTime.MinValue && (now.Subtract(m_lastCheck) > DoNotCheckCacheSoonerThan))
			{ //Check for changement:
				lock (m_lock)
				{ //Won't help if the check is slow, as it will also lock the loading ...
					// Rechecked under the lock because another thread may have cleared the
					// repository since the test above.
					if (m_lastLoad != DateTime.MinValue)
					{
						if (CheckRepositoryHasChanged(m_lastLoad))
						{
							if (Sioux.IsInfo) Sioux.Info("Repository for DataSource " + this.Id + " has changed! Will be reloaded");
							m_repository = null;
							m_lastLoad = DateTime.MinValue;
						}
						// Updated whether or not a change was found, so the next check waits out
						// the full interval.
						m_lastCheck = now;
					}
				}
			}

			if (m_repository == null)
			{ //Reload:
				lock (m_lock)
				{
					// Double-checked so that only one thread loads. Later threads find the
					// dictionary already set.
					if (m_repository == null)
					{
						if (Sioux.IsDebug) Sioux.Debug("Loading repository for DataSource " + this.Id + " from " + (m_filePath ?? "memory"));

						Timestamp ticks = this.Clock.Ticks;
						// If loading throws, m_repository stays null and the next call tries
						// again.
						m_repository = this.LoadRepositoryInMemory();
						TimeSpan dt = this.Clock.ElapsedSince(ticks);

						//note: racy!
						m_lastLoad = this.Clock.Now;

						if (Sioux.IsVerbose) Sioux.Verbose("Loaded repository for DataSource " + this.Id + " in " + Renvolia.Time.GlobalTime.FormatDurationMs(dt, 1));
					}
				}
			}
			// Returned without a lock. Readers share the dictionary that was current when they
			// called.
			return m_repository;
		}

		/// <summary>Test si le repository associé a changé depuis le dernier chargement</summary>
		/// <param name="lastLoad">Heure (locale) du dernier chargement valide</param>
		/// <returns>True si le repository a changé depuis le chargement</returns>
		protected virtual bool CheckRepositoryHasChanged(DateTime lastLoad)
		{
			if (String.IsNullOrEmpty(m_filePath)) return false; //"In memory"
			var fi = new FileInfo(m_filePath);
			// A missing file keeps the last loaded contents in use.
			if (!fi.Exists) return false; //Fichier manquant ne compte pas comme un changement
			// Compares the file's local write time with m_lastLoad, which comes from Clock.Now.
			return fi.LastWriteTime > lastLoad;
		}

		#endregion
	}
}
