namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Collections;
	using Renvolia.Monitoring.Common;

	/// <summary>
	/// Counters keyed by CounterKey, each holding a value, a fiability and the number of merged
	/// contributions. Merge decides what happens when a key is already present.
	/// </summary>
	[DebuggerDisplay("Count={" + nameof(Items) + ".Count}")]
	public sealed class CounterMap : IReadOnlyCollection<(CounterKey key, CounterValue value, ValueFiability fiab, int count)>
	{
		private readonly Dictionary<CounterKey, (CounterValue value, ValueFiability fiab, int count)> Items;

		/// <summary>
		/// Copies every entry, including its count, into a new dictionary of its own.
		/// </summary>
		public CounterMap(CounterMap copy) : this(copy.Count)
		{
			var items = this.Items;
			foreach (var kv in copy.Items)
			{
				items[kv.Key] = kv.Value;
			}
		}

		/// <summary>
		/// Only ICollection inputs presize the dictionary; other sequences start with no capacity
		/// hint.
		/// </summary>
		public CounterMap(IEnumerable<Counter> counters) : this((counters as ICollection<Counter>)?.Count ?? 0)
		{
			this.AddRange(counters);
		}

		public CounterMap(int capacity)
		{
			this.Items = new Dictionary<CounterKey, (CounterValue value, ValueFiability fiab, int count)>(capacity, CounterKey.Comparer.Default);
		}

		public CounterMap()
			: this(0)
		{
		}

		/// <summary>Nombre de compteurs dans la liste</summary>
		public int Count => this.Items.Count;

		#region Serialization...

		/// <summary>
		/// Under the Default strategy a repeated key keeps its first value, so the order of the
		/// counters decides which one stays.
		/// </summary>
		public void AddRange(IEnumerable<Counter> counters, CounterMergeStrategy merge = CounterMergeStrategy.Default)
		{
			foreach (var cnt in counters)
			{
				Merge(cnt.Key, cnt.Value, cnt.Fiability, merge);
			}
		}

		/// <summary>Ajoute un compteur</summary>
		/// <param name="key">Clé du compteur</param>
		/// <param name="value">Valeur du compteur</param>
		/// <param name="fiab">Fiabilité du compteur</param>
		/// <param name="merge">Strategie à utiliser quand le compteur existe déjà</param>
		/// <returns><see langword="true"/> si la valeur a été modifiée (ou ajoutée), <see langword="false"/> si aucun changements</returns>
		public bool Merge(CounterKey key, double value, ValueFiability fiab, CounterMergeStrategy merge)
		{
			// Only negatives are refused. NaN fails this comparison and is not rejected here; the
			// setters taking a double test for NaN before calling.
			if (value < 0)
			{
				throw new InvalidOperationException($"The value of counter '{key}' cannot be negative");
			}

			var items = this.Items;
			if (items.TryGetValue(key, out var existing))
			{
				// The strategy only matters for an existing key. A missing key is always added
				// below, whatever merge holds, even an unsupported value.
				switch (merge)
				{
					case CounterMergeStrategy.Overwrite:
					{ // plus loin
						// Falls through to the write below, which also resets count to 1.
						break;
					}
					case CounterMergeStrategy.Default:
					{
						return false;
					}
					case CounterMergeStrategy.KeepMax:
					{
						// A tie keeps the existing entry and its fiability.
						if (existing.value >= value)
						{
							return false;
						}

						break;
					}
					case CounterMergeStrategy.KeepMin:
					{
						if (existing.value <= value)
						{
							return false;
						}

						break;
					}
					case CounterMergeStrategy.Add:
					{
						// Sums the values, takes the new fiability and counts contributions: (10,
						// fromDevice, 1) plus 5 estimated gives (15, estimated, 2).
						items[key] = (existing.value + value, fiab, existing.count + 1);
						return true;
					}
					default:
						throw new ArgumentException("Unsupported counter merge strategy", nameof(merge));
				}
			}

			//note: on peut considerer que si le compteur n'existe pas, on peut tjrs l'ajouter
			// Default -> add
			// KeepMax -> keep since default is 0, and value cannot be negative
			items[key] = ((CounterValue) value, fiab, 1);
			return true;
		}

		/// <summary>Retournes la valeur d'un compteur s'il existe</summary>
		/// <param name="key">Clé de compteur cherché</param>
		/// <returns>Compteur trouvé, ou la valeur par défaut s'il n'existe pas</returns>
		public (CounterValue value, ValueFiability fiab, int count) this[CounterKey key]
		{
			get
			{
				// A missing key yields the default tuple with count 0, so the count separates
				// absent keys from present ones.
				this.Items.TryGetValue(key, out var value);
				return value;
			}
			// Writes the tuple as given, without the negative and NaN checks.
			set => this.Items[key] = value;
		}

		/// <summary>Tente d'obtenir la valeur d'un compteur</summary>
		/// <param name="key">Clé de compteur cherché</param>
		/// <param name="value">Valeur du compteur s'il existe, ou NULL s'il n'existe pas</param>
		/// <returns><see langword="true"/> si le compteur existe, sinon <see langword="false"/></returns>
		public bool TryGetValue(CounterKey key, out CounterValue value)
		{
			if (!this.Items.TryGetValue(key, out var existing))
			{
				value = default;
				return (false);
			}

			value = existing.value;
			return (true);
		}

		/// <summary>Tente d'obtenir la valeur d'un compteur</summary>
		/// <param name="key">Clé de compteur cherché</param>
		/// <param name="value">Valeur du compteur s'il existe, ou NULL s'il n'existe pas</param>
		/// <returns><see langword="true"/> si le compteur existe, sinon <see langword="false"/></returns>
		public bool TryGetValue(CounterKey key, out CounterValue value, out ValueFiability fiab)
		{
			if (!this.Items.TryGetValue(key, out var existing))
			{
				value = default;
				fiab = ValueFiability.unknown;
				return (false);
			}

			value = existing.value;
			fiab = existing.fiab;
			return (true);
		}

		public Counter GetCounter(CounterKey key)
		{
			TryGetCounter(key, out var cnt);
			return cnt;
		}

		public bool TryGetCounter(CounterKey key, [MaybeNullWhen(false)] out Counter counter)
		{
			if (!this.Items.TryGetValue(key, out var value))
			{
				counter = null;
				return false;
			}

			counter = Counter.Make(key, value.value, value.fiab);
			return true;
		}

		public List<Counter> GetCounters()
		{
			// The count is dropped; only the key, value and fiability are kept.
			return this.Items.ToList((kv) => Counter.Make(kv.Key, kv.Value.value, kv.Value.fiab));
		}

		/// <summary>Vérifie si la liste contient un compteur</summary>
		/// <param name="key">Clé de compteur recherché</param>
		/// <returns><see langword="true"/> s'il est présent, sinon <see langword="false"/></returns>
		public bool Contains(CounterKey key)
		{
			return this.Items.ContainsKey(key);
		}

		/// <summary>Vérifie si la liste contient un compteur</summary>
		/// <param name="counter">Compteur recherché</param>
		/// <returns><see langword="true"/> s'il est présent, sinon <see langword="false"/></returns>
		public bool Contains(Counter counter)
		{
			return this.Items.ContainsKey(counter.Key);
		}

		/// <summary>Supprime un compteur de la liste</summary>
		/// <param name="key">Clé de compteur à supprimer</param>
		/// <returns><see langword="true"/> s'il était présent, sinon <see langword="false"/></returns>
		public bool Remove(CounterKey key)
		{
			return this.Items.Remove(key);
		}

		#endregion Serialization...

		#region Setters...

		/// <summary>
		/// Ajouter ou remplace le compteur
		/// </summary>
		/// <param name="key">Clé de compteur</param>
		/// <param name="value">Valeur du compteur</param>
		/// <param name="fiab">Fiabilité</param>
		public void Set(CounterKey key, CounterValue value, ValueFiability fiab = ValueFiability.calculated)
		{
			// Null throws here, whereas TrySet returns false for null.
			if (!value.HasValue) throw new InvalidOperationException($"Cannot set counter '{key}' to null");
			Set(key, value.Value, fiab);
		}

		/// <summary>
		/// Ajouter ou remplace le compteur. Nécessite qu'une valeur précise soit fourni.
		/// </summary>
		public void Set(CounterKey key, double? value, ValueFiability fiab = ValueFiability.calculated)
		{
			if (!value.HasValue) throw new InvalidOperationException($"Cannot set counter '{key}' to null");
			Set(key, value.Value, fiab);
		}

		/// <summary>
		/// Ajoute ou remplace le compteur. Nécessite qu'une valeur précise soit fournie.
		/// </summary>
		public void Set(CounterKey key, double value, ValueFiability fiab = ValueFiability.calculated)
		{
			if (double.IsNaN(value)) throw new InvalidOperationException($"Cannot set counter '{key}' to NaN");
			// Unlike Merge, a negative value is accepted here. Any existing entry is replaced and
			// its count reset to 1.
			this.Items[key] = ((CounterValue) value, fiab, 1);
		}

		/// <summary>Ajoute un compteur</summary>
		/// <param name="cnt">Compteur à ajouter / remplacer</param>
		/// <returns><see langword="true"/> si la valeur a été modifiée (ou ajoutée), <see langword="false"/> si aucun changements</returns>
		public bool TrySet(Counter cnt)
		{
			// An existing key is left unchanged and false is returned; a negative value still
			// throws.
			return Merge(cnt.Key, cnt.Value, cnt.Fiability, CounterMergeStrategy.Default);
		}

		/// <summary>Ajoute un compteur</summary>
		/// <param name="key">Clé de compteur</param>
		/// <param name="value">Valeur du compteur</param>
		/// <returns><see langword="true"/> si la valeur a été modifiée (ou ajoutée), <see langword="false"/> si aucun changements</returns>
		public bool TrySet(CounterKey key, CounterValue value, ValueFiability fiab = ValueFiability.calculated)
		{
			return value.HasValue && Merge(key, value.Value, fiab, CounterMergeStrategy.Default);
		}

		/// <summary>Ajoute un compteur</summary>
		/// <param name="key">Clé de compteur</param>
		/// <param name="value">Valeur du compteur</param>
		/// <returns><see langword="true"/> si la valeur a été modifiée (ou ajoutée), <see langword="false"/> si aucun changements</returns>
		public bool TrySet(CounterKey key, double? value, ValueFiability fiab = ValueFiability.calculated)
		{
			return value.HasValue && Merge(key, value.Value, fiab, CounterMergeStrategy.Default);
		}

		/// <summary>Ajoute un compteur</summary>
		/// <param name="key">Clé de compteur</param>
		/// <param name="value">Valeur du compteur</param>
		/// <returns><see langword="true"/> si la valeur a été modifiée (ou ajoutée), <see langword="false"/> si aucun changements</returns>
		public bool TrySet(CounterKey key, double value, ValueFiability fiab = ValueFiability.calculated)
		{
			return !double.IsNaN(value) && Merge(key, value, fiab, CounterMergeStrategy.Default);
		}

		/// <summary>Ajouter au compteur (ou le crée s'il n'existe pas)</summary>
		public bool TryAdd(CounterKey key, CounterValue value)
		{
			// Fiability is always calculated and replaces that of an existing entry.
			return value.HasValue && Merge(key, value.Value, ValueFiability.calculated, CounterMergeStrategy.Add);
		}

		/// <summary>Ajouter au compteur (ou le crée s'il n'existe pas)</summary>
		public bool TryAdd(CounterKey key, double? value)
		{
			return value.HasValue && Merge(key, value.Value, ValueFiability.calculated, CounterMergeStrategy.Add);
		}

		/// <summary>Ajouter au compteur (ou le crée s'il n'existe pas)</summary>
		public void Add(Counter counter)
		{
			// The changed flag returned by Merge is discarded.
			Merge(counter.Key, counter.Value, counter.Fiability, CounterMergeStrategy.Add);
		}

		/// <summary>Ajouter au compteur (ou le crée s'il n'existe pas)</summary>
		public void Add(CounterKey key, double value)
		{
			Merge(key, value, ValueFiability.calculated, CounterMergeStrategy.Add);
		}

		/// <summary>Remplace le compteur existant, SSI la nouvelle valeur est supérieure à l'existante</summary>
		public bool ReplaceIfGreater(CounterKey key, CounterValue value, ValueFiability fiab = ValueFiability.calculated)
		{
			// Only a strictly greater value replaces the existing one; a missing key is added.
			return value.HasValue && Merge(key, value.Value, fiab, CounterMergeStrategy.KeepMax);
		}

		/// <summary>Remplace le compteur existant, SSI la nouvelle valeur est supérieure à l'existante</summary>
		public bool ReplaceIfGreater(CounterKey key, double? value, ValueFiability fiab = ValueFiability.calculated)
		{
			return value.HasValue && Merge(key, value.Value, fiab, CounterMergeStrategy.KeepMax);
		}

		/// <summary>Remplace le compteur existant, SSI la nouvelle valeur est supérieure à l'existante</summary>
		public bool ReplaceIfGreater(CounterKey key, double value, ValueFiability fiab = ValueFiability.calculated)
		{
			return !double.IsNaN(value) && Merge(key, value, fiab, CounterMergeStrategy.KeepMax);
		}


		#endregion Setters...

		#region IEnumerable<...>

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<(CounterKey key, CounterValue value, ValueFiability fiab, int count)> GetEnumerator()
		{
			// Enumeration follows the dictionary's order, which is not guaranteed.
			foreach (var kv in this.Items)
			{
				yield return (kv.Key, kv.Value.value, kv.Value.fiab, kv.Value.count);
			}
		}

		#endregion IEnumerable<...>

	}
}
