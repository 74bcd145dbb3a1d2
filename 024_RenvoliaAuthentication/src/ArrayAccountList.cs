namespace Renvolia.Authentication
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Xml;
	using Renvolia.Tools;
	using JetBrains.Annotations;

	/// <summary>List of accounts names that can be enumerated multiple times, and sorted by any <see cref="T:System.Collections.IComparer"/></summary>
	[DebuggerDisplay("Directory={m_directory.Id}, Count={m_length}, Pos={m_position}")]
	[Obsolete]
	internal sealed class ArrayAccountList : IAccountList
	{
		/// <summary>
		/// The list implements the enumerator itself, driven through m_position, and only Reset puts
		/// it back to -1. Both GetEnumerator methods return a separate enumerator over the array.
		/// </summary>
		private UserDirectory m_directory;
		/// <summary>Array of account names</summary>
		private string[] m_accounts;
		/// <summary>Length of the data.</summary>
		private int m_length;
		/// <summary>Position in the array</summary>
		private int m_position = -1;

		/// <summary>
		/// The array is kept as given, not copied, and its length is read only once here.
		/// </summary>
		private ArrayAccountList([NotNull] UserDirectory directory, [NotNull] string[] list)
		{
			m_directory = directory;
			m_length = list.Length;
			m_accounts = list;
		}

		/// <summary>
		/// Wraps the caller's array directly, while the other factories build a new array.
		/// </summary>
		internal static ArrayAccountList FromArray(UserDirectory directory, string[] list)
		{
			return new ArrayAccountList(directory, list);
		}

		internal static ArrayAccountList FromEnumerable(UserDirectory directory, IEnumerable<string> list)
		{
			return new ArrayAccountList(directory, list.ToArray());
		}

		internal static ArrayAccountList FromCollection(UserDirectory directory, ICollection list)
		{
			if (list == null) throw new ArgumentNullException("list");
			var array = new string[list.Count];
			list.CopyTo(array, 0);
			return new ArrayAccountList(directory, array);
		}

		internal static ArrayAccountList FromXmlNodeList(UserDirectory directory, XmlNodeList list)
		{
			return new ArrayAccountList(directory, list.XmlNodeListToArray(string.Empty));
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Clears all state, so afterwards Count is 0 and MoveNext returns false.
		/// </summary>
		private void Dispose(bool disposing)
		{
			m_accounts = null;
			m_directory = null;
			m_position = m_length = 0;
		}

		/// <summary>Current Position in the enumeration</summary>
		public int Position
		{
			get
			{
				return m_position;
			}
		}

		/// <summary>Parent directory</summary>
		public UserDirectory Directory
		{
			get
			{
				return m_directory;
			}
		}

		/// <summary>Sort the list according to the specified comparer</summary>
		/// <param name="comparer">Comparer use to sort the list</param>
		public IEnumerable<string> SortedBy(IComparer<string> comparer, bool descending)
		{
			// Sorting is deferred until the result is enumerated, and it leaves the stored order
			// and Position untouched. A null comparer falls back to the default string comparer.
			if (!descending)
			{
				return m_accounts
					.OrderBy(s => s, comparer);
			}
			else
			{
				return m_accounts
					.OrderByDescending(s => s, comparer);
			}
		}

		#region IList<T> Members

		/// <summary>Return the value at the specified index</summary>
		/// <param name="index">Index of the value in the list</param>
		/// <returns>Value at the specified index in the list</returns>
		public string this[int index]
		{
			get
			{
				return m_accounts[index];
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>Retrieve the index in the list of a given value</summary>
		/// <param name="item">Value to search in the list</param>
		/// <returns>Index of the value in the list. If it does not exist, returns -1</returns>
		public int IndexOf(string item)
		{
			// Uses string equality, so the match is case-sensitive, and a null item matches a null
			// entry.
			return Array.FindIndex(m_accounts, s => s == item);
		}

		public void Insert(int index, string item)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		#endregion IList<T> Members

		#region ICollection<T> Members

		public int Count
		{
			get
			{
				return m_length;
			}
		}

		/// <summary>
		/// All mutating members, including the indexer setter, throw NotSupportedException.
		/// </summary>
		bool ICollection<string>.IsReadOnly
		{
			get
			{
				return true;
			}
		}

		void ICollection<string>.Add(string item)
		{
			throw new NotSupportedException();
		}

		void ICollection<string>.Clear()
		{
			throw new NotSupportedException();
		}

		bool ICollection<string>.Remove(string item)
		{
			throw new NotSupportedException();
		}

		public bool Contains(string item)
		{
			return this.IndexOf(item) >= 0;
		}

		public void CopyTo(string[] array, int arrayIndex)
		{
			m_accounts.CopyTo(array, arrayIndex);
		}

		#endregion ICollection<T> Members

		#region IEnumerable<T> Members

		IEnumerator<string> IEnumerable<string>.GetEnumerator()
		{
			return ((IEnumerable<string>)m_accounts).GetEnumerator();
		}

		#endregion IEnumerable<T> Members

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<string>)m_accounts).GetEnumerator();
		}

		#endregion IEnumerable Members

		#region IEnumerator<T> Members

		string IEnumerator<string>.Current
		{
			get
			{
				if (m_position < 0) throw new InvalidOperationException("You must call .MoveNext first");
				if (m_position >= m_length) throw new InvalidOperationException("Enumerator has reached the end of the list");
				return m_accounts[m_position];
			}
		}

		#endregion IEnumerator<T> Members

		#region IEnumerator Members

		void IEnumerator.Reset()
		{
			m_position = -1;
		}

		object IEnumerator.Current
		{
			get
			{
				if (m_position < 0) throw new InvalidOperationException("You must call .MoveNext first");
				if (m_position >= m_length) throw new InvalidOperationException("Enumerator has reached the end of the list");
				return m_accounts[m_position];
			}
		}

		bool IEnumerator.MoveNext()
		{
			// Once past the end, the position stays at m_length, so further calls keep returning
			// false. With two items: -1→0 true, 0→1 true, 1→2 false.
			if (m_position >= m_length)
			{
				return false;
			}
			m_position++;
			return (m_position < m_length);
		}

		#endregion IEnumerator Members
	}

}
