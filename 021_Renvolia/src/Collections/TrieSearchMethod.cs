namespace Renvolia.Collections
{
	/// <summary>How <see cref="Trie{TWord,TLetter,TValue}.GetNodeInformation"/> matches the words of a trie</summary>
	public enum TrieSearchMethod
	{
		/// <summary>Words that start with the filter</summary>
		StartsWith,
		/// <summary>Words that contain the filter</summary>
		Contains,
	}
}
