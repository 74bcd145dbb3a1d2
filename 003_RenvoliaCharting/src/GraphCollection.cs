using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Charting
{
	/// <summary>
	/// Stores references, so a graph changed through the collection is the same instance everywhere
	/// else.
	/// </summary>
	[DebuggerDisplay("Graphs={m_graphs.Count}")]
	public sealed class GraphCollection
	{
		private readonly List<GraphData> m_graphs;
		public GraphCollection()
		{
			m_graphs = new List<GraphData>();
		}

		public GraphCollection(int capacity)
		{
			m_graphs = new List<GraphData>(capacity);
		}

		/// <summary>Create a collection of graph from a 2D matrix of values</summary>
		/// <param name="values">2D matrix of Y values</param>
		/// <param name="columns">If true, create one graph by column of values (stride is the width of the matrix). If false, create one graph for each row (stride is 1)</param>
		public GraphCollection(long[,] values, bool columns)
		{
			Contract.NotNull(values, nameof(values));

			// With columns true there is one graph per column, so count is GetLength(1).
			int count = values.GetLength(columns ? 1 : 0);
			var graphs = new List<GraphData>(count);
			for (int i = 0; i < count; i++)
			{
				var gd = new GraphData(values, columns, i);
				// The matrix constructor caches only YMax. XMin and XMax stay 0.
				gd.YMin = gd.ComputeYMin(); //YMax is already computed
				graphs.Add(gd);
			}

			m_graphs = graphs;
		}

		/// <summary>Create a collection from a single graph</summary>
		/// <param name="graph">The only graph that will be part of this collection</param>
		public GraphCollection(GraphData graph)
		{
			m_graphs = new List<GraphData>(1)
			{
				graph
			};
		}

		/// <summary>Create a collection from a two graphs</summary>
		/// <param name="graph1">First graph in the collection</param>
		/// <param name="graph2">Second graph in the collection</param>
		public GraphCollection(GraphData graph1, GraphData graph2)
		{
			m_graphs = new List<GraphData>(2)
			{
				graph1,
				graph2
			};
		}

		/// <summary>Create a collection from three graphs</summary>
		/// <param name="graph1">First graph in the collection</param>
		/// <param name="graph2">Second graph in the collection</param>
		/// <param name="graph3">Third graph in the collection</param>
		public GraphCollection(GraphData graph1, GraphData graph2, GraphData graph3)
		{
			m_graphs = new List<GraphData>(3)
			{
				graph1,
				graph2,
				graph3
			};
		}

		/// <summary>Add a new graph to the collection</summary>
		public void Add(GraphData graph)
		{
			Contract.NotNull(graph, nameof(graph));
			m_graphs.Add(graph);
		}

		public void AddRange(IEnumerable<GraphData> graphs)
		{
			Contract.NotNull(graphs, nameof(graphs));

			m_graphs.AddRange(graphs);
		}

		public void AddRange(GraphCollection collection)
		{
			Contract.NotNull(collection, nameof(collection));

			m_graphs.AddRange(collection.m_graphs);
		}

		/// <summary>Gets or sets the graph at the given index</summary>
		public GraphData this[int index]
		{
			get { return m_graphs[index]; }
			set { m_graphs[index] = value; }
		}

		/// <summary>Number of graphs in the collection</summary>
		public int Count
		{
			get { return m_graphs.Count; }
		}

		/// <summary>
		/// Returns the live list, so edits through it change this collection.
		/// </summary>
		public IList<GraphData> Values
		{
			get { return m_graphs; }
		}

		public double YMin
		{
			get
			{
				var graphs = m_graphs;
				if (graphs.Count == 0) return 0;

				// The minimum of each graph's cached YMin, or 0 when the collection is empty.
				// Bounds are not recomputed here.
				double min = double.MaxValue;
				foreach (var graph in graphs)
				{
					if (graph.YMin < min) min = graph.YMin;
				}

				return min;
			}
			// Overwrites the cached bound on every graph so they all share one scale.
			set
			{
				foreach (var graph in m_graphs)
				{
					graph.YMin = value;
				}
			}
		}

		public double YMax
		{
			get
			{
				var graphs = m_graphs;
				if (graphs.Count == 0) return 0;

				double max = double.MinValue;
				foreach (var graph in graphs)
				{
					if (graph.YMax > max) max = graph.YMax;
				}

				return max;
			}
			// As with YMin, this forces a common upper bound on every graph.
			set
			{
				foreach (var graph in m_graphs)
				{
					graph.YMax = value;
				}
			}
		}

		/// <summary>Remove all graphs from the collection</summary>
		public void Clear()
		{
			m_graphs.Clear();
		}
	}

}
