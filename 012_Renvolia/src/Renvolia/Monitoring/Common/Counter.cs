/*
 * Holds one monitored value (a key, a double and a reliability flag) and converts it to and from a
 * JSON object with the fields K (the key's alias string), V (the value) and F (the flag as an
 * int). There are two paths each way: the interface methods build or read a JsonObject, while the
 * static JsonSerialize writes straight to a CrystalJsonWriter and JsonDeserialize builds a new
 * instance. Both paths use the same field names. Extension methods find a counter by key in a
 * sequence.
 */
namespace Renvolia.Monitoring.Common
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using Renvolia.Serialization.Json;

	#region Counter...

	/// <summary>
	/// The nq specifier shows ToString's output in the debugger without surrounding quotes.
	/// </summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class Counter : IJsonBindable, IJsonPackable
	{
		/// <summary>
		/// Not readonly because JsonUnpack assigns it after the private constructor has run.
		/// </summary>
		private CounterKey m_key;

		public CounterKey Key
		{
			get { return m_key; }
		}

		public ValueFiability Fiability { get; set; }

		public double Value { get; set; }

		#region Constructors...

		/// <summary>Serialization Only</summary>
		private Counter()
		{ }

		/// <summary>
		/// Leaves Value at 0 and Fiability at its default 0 value; Make or an object initializer
		/// sets them afterwards.
		/// </summary>
		public Counter(CounterKey key)
		{
			m_key = key;
		}

		public Counter(CounterKey key, double value, ValueFiability fiab)
		{
			m_key = key;
			this.Value = value;
			this.Fiability = fiab;
		}

		#endregion

		#region Json Serialization...

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			var obj = new JsonObject()
			{
				{ "K", m_key.ToAliasString() },
				{ "V", this.Value }
			};
			// F is written only for a non-zero flag, so the common case packs just K and V.
			if (this.Fiability != 0)
			{
				obj["F"] = (int)this.Fiability;
			}
			return obj;
		}

		void IJsonBindable.JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var obj = value.AsObject(true);
			m_key = CounterKey.FromAliasString(obj.Get<string>("K", true));
			this.Value = obj.Get<double>("V", true);
			// Unlike K and V, F is read without the true argument, since packing may leave it out.
			this.Fiability = (ValueFiability)obj.Get<int>("F");
		}

		public static void JsonSerialize(Counter counter, CrystalJsonWriter writer)
		{
			var __scope__ = writer.BeginObject();
			writer.WriteField("K", counter.m_key.ToAliasString());
			writer.WriteField("V", counter.Value);
			if (counter.Fiability != 0)
			{
				writer.WriteField("F", (int)counter.Fiability);
			}
			writer.EndObject(__scope__);
		}

		public static Counter JsonDeserialize(JsonObject value, ICrystalJsonTypeResolver resolver)
		{
			// A null or missing JSON value yields a null Counter rather than an exception.
			if (value.IsNullOrMissing()) return null;

			return new Counter(CounterKey.FromAliasString(value.Get<string>("K", true)))
			{
				Value = value.Get<double>("V", true),
				Fiability = (ValueFiability)value.Get<int>("F")
			};
		}

		#endregion

		public override string ToString()
		{
			// Invariant culture keeps the decimal separator fixed, giving for example "key = 1.5
			// (calculated)" whatever the thread's culture.
			return String.Format(CultureInfo.InvariantCulture, "{0} = {1} ({2})", m_key.ToString(), this.Value, this.Fiability);
		}

		/// <summary>
		/// Defaults the flag to calculated when none is given, where the key-only constructor
		/// leaves it at 0.
		/// </summary>
		public static Counter Make(CounterKey key, double value, ValueFiability fiab = ValueFiability.calculated)
		{
			return new Counter(key)
			{
				Fiability = fiab,
				Value = value
			};
		}

		/// <summary>Comparer qui utilise seulement les settings pour comparer les counters et pas leur valeur!</summary>
		[Obsolete("DO NOT USE THIS ANYMORE!")]
		public sealed class SettingsComparer : IEqualityComparer<Counter>
		{

			public static readonly SettingsComparer Default = new SettingsComparer();

			private SettingsComparer()
			{ }

			/// <summary>
			/// Only the keys decide equality, so two counters with the same key but different
			/// values count as equal; ReferenceEquals also covers both arguments being null.
			/// </summary>
			public bool Equals(Counter x, Counter y)
			{
				if (object.ReferenceEquals(x, y)) return true;
				if (x == null || y == null) return false;

				return x.m_key.Equals(y.m_key);
			}

			/// <summary>
			/// Null hashes to 0; otherwise the key's hash is used, which matches Equals comparing
			/// keys only.
			/// </summary>
			public int GetHashCode(Counter obj)
			{
				return obj == null ? 0 : obj.m_key.GetHashCode();
			}

		}

	}

	#endregion

	public static class CounterExtensions
	{

		/// <summary>
		/// Linear scan that returns the first counter whose key matches, or null when none does or
		/// the list is empty.
		/// </summary>
		public static Counter Find(this List<Counter> counters, CounterKey key)
		{
			foreach(var c in counters)
			{
				if(key.Equals(c.Key)) return c;
			}
			return null;
		}

		/// <summary>
		/// Overload resolution picks this for arrays and the List version for lists, ahead of the
		/// IEnumerable one; all three share the same first-match logic.
		/// </summary>
		public static Counter Find(this Counter[] counters, CounterKey key)
		{
			foreach(var c in counters)
			{
				if(key.Equals(c.Key)) return c;
			}
			return null;
		}

		public static Counter Find(this IEnumerable<Counter> counters, CounterKey key)
		{
			foreach(var c in counters)
			{
				if(key.Equals(c.Key)) return c;
			}
			return null;
		}


	}

}
