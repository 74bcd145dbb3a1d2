using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Collections
{
	/// <summary>
	/// Tarjan's strongly connected components over a graph given as a node list and a child
	/// function. The recursion goes as deep as the longest path it follows.
	/// </summary>
	public class TarjanCycleDetection
	{
		/// <summary>
		/// Stops at the first component with more than one node. A node that only lists itself as a
		/// child forms a one-node component and is not reported.
		/// </summary>
		public static bool HasCycles<T>(IEnumerable<T> g, Func<T, IEnumerable<T>> getChildren, IEqualityComparer<T> comparer = null)
		{
			if (comparer == null) comparer = EqualityComparer<T>.Default;
			var v = new Visitor<T>()
			{
				StronglyConnectedComponents = new List<IList<T>>(),
				S = new Stack<T>(),
				Index = 0,
				GetChildren = getChildren,
				Vertexes = new Dictionary<T, Vertex>(comparer),
				Comparer = comparer
			};
			// Nodes already reached from an earlier start have an index and return straight away.
			foreach (var n in g)
			{
				// Only unvisited nodes will start a new search
				if (v.HasCycle(n)) return true;
			}
			return false;
		}

		/// <summary>
		/// Returns only components of two or more nodes, in the order they complete. Single nodes,
		/// self-loops included, are left out.
		/// </summary>
		public static IList<IList<T>> GetCycles<T>(IEnumerable<T> g, Func<T, IEnumerable<T>> getChildren, IEqualityComparer<T> comparer = null)
		{
			if (comparer == null) comparer = EqualityComparer<T>.Default;
			var v = new Visitor<T>()
			{
				StronglyConnectedComponents = new List<IList<T>>(),
				S = new Stack<T>(),
				Index =  0,
				GetChildren = getChildren,
				Vertexes = new Dictionary<T, Vertex>(comparer),
				Comparer = comparer
			};
			foreach (var n in g)
			{
				// Only unvisited nodes will start a new search
				v.StrongConnect(n);
			}
			return v.StronglyConnectedComponents;
		}
	}

	/// <summary>
	/// A null Index means the node has not been visited yet. LowLink holds the smallest index
	/// reachable that is still on the stack.
	/// </summary>
	public class Vertex
	{
		public int? Index;
		public int LowLink;
	}

	class Visitor<T>
	{
		public IList<IList<T>> StronglyConnectedComponents { get; set; }
		public Stack<T> S { get; set; }
		public int Index { get; set; }
		/// <summary>
		/// Keyed with the given comparer, so nodes it treats as equal share one vertex.
		/// </summary>
		public Dictionary<T, Vertex> Vertexes { get; set; }
		public IEqualityComparer<T> Comparer { get; set; }
		public Func<T, IEnumerable<T>> GetChildren { get; set; }

		
		public bool HasCycle(T elmt)
		{
			var vertex = GetVertex(elmt);
			if (vertex.Index.HasValue) return false;

			vertex.Index = Index;
			vertex.LowLink = Index;
			++Index;
			S.Push(elmt);
			var children = GetChildren(elmt);
			foreach (var w in children)
			{
				var childVertex = GetVertex(w);
				if (!childVertex.Index.HasValue)
				{
					// Successor w has not yet been visited; recurse on it
					if (HasCycle(w)) return true;
					// The child was just visited, so its LowLink is already final and can be
					// merged in.
					vertex.LowLink = Math.Min(vertex.LowLink, childVertex.LowLink);
				}
				else if (S.Contains(w, Comparer))
				{
					// Successor w is in stack S and hence in the current SCC
					vertex.LowLink = Math.Min(vertex.LowLink, childVertex.Index.Value);
				}
			}

			// If v is a root node, pop the stack and check the size of its SCC
			if (vertex.LowLink == vertex.Index.Value)
			{
				var popped = S.Pop();
				if (!Comparer.Equals(popped, elmt))
					// the component holds more than one node: this is a cycle
					return true;
			}

			return false;
		}

		public void StrongConnect(T elmt)
		{
			var vertex= GetVertex(elmt);
			if (vertex.Index.HasValue) return;

			vertex.Index = Index;
			vertex.LowLink = Index;
			++Index;
			S.Push(elmt);
			var children = GetChildren(elmt);
			foreach (var w in children)
			{
				var childVertex = GetVertex(w);
				if (!childVertex.Index.HasValue)
				{
					// Successor w has not yet been visited; recurse on it
					StrongConnect(w);
					vertex.LowLink = Math.Min(vertex.LowLink, childVertex.LowLink);
				}
				else if (S.Contains(w, Comparer))
				{
					// Successor w is in stack S and hence in the current SCC
					vertex.LowLink = Math.Min(vertex.LowLink, childVertex.Index.Value);
				}
			}

			// If v is a root node, pop the stack and generate an SCC
			if (vertex.LowLink == vertex.Index.Value)
			{
				var popped = S.Pop();
				if (!Comparer.Equals(popped, elmt))
				{
					//start a new strongly connected component
					var curScc = new List<T>();
					// Pops down to and including the root. Example: with a, b, c pushed in that
					// order and a as the root, the component is [c, b, a].
					curScc.Add(popped);
					do
					{
						popped = S.Pop();
						curScc.Add(popped);
						//add w to current strongly connected component
					} while (!Comparer.Equals(popped, elmt));
					StronglyConnectedComponents.Add(curScc);
					//output the current strongly connected component
				}
			}
		}

		private Vertex GetVertex(T elmt)
		{
			Vertex ret;
			if (Vertexes.ContainsKey(elmt))
			{
				ret = Vertexes[elmt];
			}
			else
			{
				ret = new Vertex();
				Vertexes[elmt] = ret;
			}
			return ret;
		}
	}
}
