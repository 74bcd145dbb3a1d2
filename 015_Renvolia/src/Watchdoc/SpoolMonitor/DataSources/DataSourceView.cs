using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	/// <summary>
	/// Plain view: only the user token and a count, with no per-user code data.
	/// </summary>
	public class DataSourceView : IDataSourceView
	{
		
		public DataSourceView(Token user)
		{
			Token = user;		
}
		
		public Token Token { get; set; }

		public int CodesCount { get; set; }
	}

	/// <summary>
	/// Implement de <see cref="IDataSource"/> and <see cref="IDataSourceView"/>.
	/// <para>Currently, the implementation is based on the parameters UserTree and MaxDepth for a codetree data source</para>
	/// </summary>
	public class HierarchicalDataSourceView : IHierarchicalDataSourceView
	{
		
		#region Private members

		/// <summary>
		/// Keys are upper-cased with ToUpperInvariant. A lookup must upper-case its query the same
		/// way, e.g. the value "ab-12" is stored under "AB-12".
		/// </summary>
		private Trie<string, char, BillingCode> m_trieByValue;
		private Trie<string, char, BillingCode> m_trieByLabel;
		/// <summary>
		/// The getters of TrieByValue and TrieByLabel check only this flag. The public setter
		/// changes it independently of whether the tries were built.
		/// </summary>
		private bool m_hasTrieInMemory;
		
		#endregion

		/// <summary>
		/// Creates a view for the specified user.
		/// </summary>
		public HierarchicalDataSourceView(Token user)
		{
			Token = user;
		}

		/// <summary>
		/// Current token that identifies an user
		/// </summary>
		public Token Token { get; set; }
		
		/// <summary>
		/// Number of codes that will be retrieved by the computed queries (with NOLOCK whereas this
		/// might not be exact)
		/// </summary>
		/// <remarks>Needed by WSJobPage and WSJobPageData, please do not delete this field. (NODE (and loaded subtrees) if SqlDataSource)</remarks>
		public int CodesCount { get; set; }

		/// <summary>
		/// Indicates when the window presented by the flat codes include all the
		/// codes of the data source. In that case, the tries <see cref="TrieByValue"/>
		/// and <see cref="TrieByLabel"/> optionnally exist and can be used for lookups.
		/// </summary>
		public bool IsFlat => this.MaxActiveDepth == 0;

		/// <summary>
		/// Maximum depth of the flat list of codes in the view
		/// </summary>
		/// <remarks>Needed by WSJobPage and WSJobPageData, please do not delete this field. (NODE if SqlDataSource)</remarks>
		public int MaxActiveDepth { get; set; }

		/// <summary>
		/// Number of codes as selectable that will be retrieved in the window of codes of this view (NODE if SqlDataSource)
		/// </summary>
		/// <remarks>Needed by WSJobPage and WSJobPageData, please do not delete this field.</remarks>
		public int NumberOfActiveSelectableNode { get; set; }

		/// <summary>
		/// Number of codes that will be retrieved in the window of codes of this view (NODE if SqlDataSource)
		/// </summary>
		public int NumberOfActiveNode { get; set; }

		/// <summary>
		/// Total number of codes (NODE if SqlDataSource)
		/// </summary>
		/// <remarks>Needed by WSJobPage and WSJobPageData, please do not delete this field.</remarks>
		public int NumberOfNode { get; set; }

		/// <summary>
		/// List of codes defined by the user mask + depth (LOADEDSUBTREE if SqlDataSource)
		/// </summary>
		public List<BillingCodeHierarchical> FlatCodesWithoutTries { get; set; }

		/// <summary>
		/// Indicates when the object has the require content for query by TRIES (<see cref="TrieByLabel"/> or <see cref="TrieByValue"/>).
		/// <para>True if NumberOfNode &lt;= "max.allowed.nodes.for.trie".</para>
		/// </summary>
		public bool HasTrieInMemory { set { m_hasTrieInMemory = value; } get { return m_hasTrieInMemory; } }

		/// <summary>
		/// Trie used for filter/search query
		/// </summary>
		public Trie<string, char, BillingCode> TrieByValue { get { if (!m_hasTrieInMemory) throw new System.NotSupportedException("The DataSource does not support Trie in-memory (TrieByValue)"); return m_trieByValue; } }

		/// <summary>
		/// Trie used for filter/search query 
		/// </summary>
		public Trie<string, char, BillingCode> TrieByLabel { get { if (!m_hasTrieInMemory) throw new System.NotSupportedException("The DataSource does not support Trie in-memory (TrieByLabel)"); return m_trieByLabel; } }
		
		/// <summary>
		/// Initialize the tries with the list of codes
		/// </summary>
		/// <param name="codeList">The codes that will be added to the tries</param>
		/// <returns>True if the initialization is a success, False otherwise</returns>
		[Obsolete("NOOOOOOO")]
		public bool InitializeTries(IEnumerable<BillingCode> codeList)
		{
			try
			{
				// Builds only on the first call that has a list. Later calls, or a null codeList,
				// just return the current flag.
				if (m_trieByValue == null && m_trieByLabel == null && codeList != null)
				{
					// Materialised once because the codes are enumerated twice, once per trie.
					var tmpCodeList = codeList as BillingCode[] ?? codeList.ToArray();

					var trieBuilderByValue = new TrieBuilder<string, char, BillingCode>(str => str);
					// Any exception while building, for example from a null Value or Label, is
					// swallowed. The method then returns the current flag, which is false on a
					// first call.
					trieBuilderByValue.AddRange(tmpCodeList.Select(bc => new KeyValuePair<string, BillingCode>(bc.Value.ToUpperInvariant(), bc)));
					m_trieByValue = trieBuilderByValue.Build();

					var trieBuilderByLabel = new TrieBuilder<string, char, BillingCode>(str => str);
					trieBuilderByLabel.AddRange(tmpCodeList.Select(bc => new KeyValuePair<string, BillingCode>(bc.Label.ToUpperInvariant(), bc)));
					m_trieByLabel = trieBuilderByLabel.Build();

					// Set only after both tries are built.
					m_hasTrieInMemory = true;
				}
			}
			catch (Exception)
			{
			}
			return m_hasTrieInMemory;
		}
	}
}
