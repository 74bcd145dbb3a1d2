/*
 * Wraps a list of lazy values that belong to one multi-valued IPP attribute, exposing it both as
 * an IList and as an ILazyIppValue whose Type is the internal set tag. Serialization writes the
 * attribute name once, and each later value gets a header of its tag plus a zero name length. The
 * struct holds only a list reference, so copies share the same list.
 */
namespace Renvolia.Spooling.IPP.Serialisation
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	public struct SetOfLazyValues : Renvolia.Spooling.IPP.Serialisation.ILazyIppValue, IList<ILazyIppValue>
	{
		public static SetOfLazyValues FromValues(List<ILazyIppValue> values)
		{
			return new SetOfLazyValues(values);
		}

		/// <summary>
		/// A null list is replaced with an empty one.
		/// </summary>
		public SetOfLazyValues(List<ILazyIppValue> values)
		{
			this.Values = values ?? new List<ILazyIppValue>();
		}

		public IppValueTags Type
		{
			get { return IppValueTags.InternalSetOfVals; }
		}

		public List<ILazyIppValue> Values { get; private set; }

		public bool IsSetOfVals
		{
			get { return true; }
		}

		public void Add(ILazyIppValue item)
		{
			this.Values.Add(item);
		}

		public void Clear()
		{
			this.Values.Clear();
		}

		public bool Contains(ILazyIppValue item)
		{
			return this.Values.Contains(item);
		}

		public void CopyTo(ILazyIppValue[] array, int arrayIndex)
		{
			this.Values.CopyTo(array, arrayIndex);
		}

		public bool Remove(ILazyIppValue item)
		{
			return this.Values.Remove(item);
		}

		public int Count
		{
			// Tolerates a default instance whose list is null, reporting zero.
			get { return this.Values?.Count ?? 0; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Unlike Add, this creates the list when it is missing. Because this is a struct, the new
		/// list is stored in this copy only.
		/// </summary>
		public void AddValue(ILazyIppValue val)
		{
			if (this.Values == null)
				this.Values = new List<ILazyIppValue>();
			this.Values.Add(val);
		}

		/// <summary>
		/// Rejects bad indexes with InvalidOperationException, then defers to the element's own
		/// conversion.
		/// </summary>
		public T As<T>(int index)
		{
			if (index < 0 || index >= this.Count)
				throw new InvalidOperationException("trying to get item " + index + " while count is " + this.Count);

			var v = this.Values[index];
			return v.As<T>();
		}

		/// <summary>
		/// Only List&lt;IIppValue&gt; and List&lt;ILazyIppValue&gt; are supported. Either way a new
		/// list is returned, so changing it leaves the set untouched. Cast throws if an element
		/// does not implement IIppValue.
		/// </summary>
		public T As<T>()
		{
			if (TypeHelper.IsGenericInstanceOf(typeof(T), typeof(List<>)))
			{
				var t = typeof(T).GetGenericArguments()[0];
				if (t == typeof(IIppValue))
				{
					var values = new List<IIppValue>(this.Values.Count);
					values.AddRange(this.Values.Cast<IIppValue>());
					return (T)(object)values;
				}
				if (t == typeof(ILazyIppValue))
				{
					var values = new List<ILazyIppValue>(this.Values.Count);
					values.AddRange(this.Values);
					return (T)(object)values;
				}
			}

			throw new System.NotImplementedException("conversion of SetOfLazyValues to " + typeof(T).Name + " is not implemented");
		}

		/// <summary>
		/// Each element converts through its own AsJson, in list order.
		/// </summary>
		public JsonValue AsJson()
		{
			return JsonArray.FromValues(this.Select(v => v.AsJson()));
		}

		public string Dump()
		{
			return CrystalJson.Serialize(this.Select(v => v.Dump()));
		}

		/// <summary>
		/// Two values are written as [tag][name][value 1][tag][00 00][value 2], where the zero name
		/// length marks each extra value of the same attribute. Nothing is written for an empty
		/// set.
		/// </summary>
		public void Serialize<TName>(ref SliceWriter writer, TName name)
		{
			for (int i = 0; i < this.Values.Count; i++)
			{
				writer.WriteByte((byte)this.Values[i].Type);
				if (i == 0)
					IppValue.WriteAttributeName<TName>(ref writer, name);
				if (i > 0)
					writer.WriteFixed16BE(0);

				this.Values[i].SerializeValue(ref writer);
			}
		}

		/// <summary>
		/// For callers that have already written the first tag and name. The first value goes out
		/// bare, and each later one gets its own tag and a zero name length.
		/// </summary>
		public void SerializeValue(ref SliceWriter writer)
		{
			for (int i = 0; i < this.Values.Count; i++)
			{
				var val = this.Values[i];
				if (i == 0)
				{
					val.SerializeValue(ref writer);
				}
				else
				{
					writer.WriteByte((byte)val.Type);
					writer.WriteFixed16BE(0);
					val.SerializeValue(ref writer);
				}
			}
		}

		public void Parse(ref SliceReader reader, IppValueTags type)
		{
			throw new System.NotImplementedException();
		}

		#region IEnumerable<LazyIppValue> Members

		public IEnumerator<ILazyIppValue> GetEnumerator()
		{
			return ((IEnumerable<ILazyIppValue>)this.Values).GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#endregion

		public int IndexOf(ILazyIppValue item)
		{
			return Values.IndexOf(item);
		}

		public void Insert(int index, ILazyIppValue item)
		{
			Values.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			Values.RemoveAt(index);
		}

		public ILazyIppValue this[int index]
		{
			get { return Values[index]; }
			set { Values[index] = value; }
		}
	}
}
