using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Renvolia.Collections
{
	/// <summary>Compares the items seen during a pass with those of the previous pass: which are new, which are lost, which came back</summary>
	/// <remarks>A pass starts with <see cref="Cycle"/>, adds its items with <see cref="Add"/>, and ends with <see cref="Diff"/>.</remarks>
	[DebuggerDisplay("Current={m_current.Count}, Previous={m_previous.Count}, New={NewCount}, Lost={LostCount}")]
	public sealed class RollingList<T>
	{
		private HashSet<T> m_previous;
		private HashSet<T> m_current;
		private readonly IEqualityComparer<T> m_comparer;

		public RollingList()
			: this(null)
		{ }

		public RollingList(IEqualityComparer<T>? comparer)
		{
			m_comparer = comparer ?? EqualityComparer<T>.Default;
			m_previous = new HashSet<T>(m_comparer);
			m_current = new HashSet<T>(m_comparer);
		}

		/// <summary>Items of the current pass that the previous pass did not have (after <see cref="Diff"/>)</summary>
		public List<T> NewItems { get; private set; } = new List<T>();

		/// <summary>Items of the previous pass that the current pass does not have (after <see cref="Diff"/>)</summary>
		public List<T> LostItems { get; private set; } = new List<T>();

		/// <summary>Items of both passes (after <see cref="Diff"/>)</summary>
		public List<T> RecurrentItems { get; private set; } = new List<T>();

		public int NewCount => this.NewItems.Count;

		public int LostCount => this.LostItems.Count;

		/// <summary>True if an item came or went between the two passes</summary>
		public bool IsDifferent => this.NewCount > 0 || this.LostCount > 0;

		/// <summary>Adds an item to the current pass</summary>
		public void Add(T item)
		{
			m_current.Add(item);
		}

		/// <summary>Starts a new pass: the current items become the previous ones</summary>
		public void Cycle()
		{
			m_previous = m_current;
			m_current = new HashSet<T>(m_comparer);
		}

		/// <summary>Compares the current pass with the previous one</summary>
		public void Diff()
		{
			this.NewItems = m_current.Where(x => !m_previous.Contains(x)).ToList();
			this.LostItems = m_previous.Where(x => !m_current.Contains(x)).ToList();
			this.RecurrentItems = m_current.Where(x => m_previous.Contains(x)).ToList();
		}
	}
}
