/*
 * Extends the per-user view with node counters, a flat code cache, two tries indexed by value and
 * by label, and InitializeTries, which takes the code list for the tries.
 */
using System.Collections.Generic;
using Renvolia.Authentication;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	public interface IHierarchicalDataSourceView : IDataSourceView
	{
		bool IsFlat { get; }
		int MaxActiveDepth { get; set; }

		int NumberOfActiveSelectableNode { get; set; }
		int NumberOfActiveNode { get; set; }
		int NumberOfNode { get; set; }
		bool HasTrieInMemory { get; set; }

		List<BillingCodeHierarchical> FlatCodesWithoutTries { get; set; }

		/// <summary>
		/// TrieByValue and TrieByLabel have no setters, unlike the counters and caches.
		/// </summary>
		Trie<string, char, BillingCode> TrieByValue { get; }
		Trie<string, char, BillingCode> TrieByLabel { get; }

		bool InitializeTries(IEnumerable<BillingCode> codeList);
	}
}
