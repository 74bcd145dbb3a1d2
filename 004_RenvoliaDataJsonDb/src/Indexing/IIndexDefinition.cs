using System;
using JetBrains.Annotations;

namespace Renvolia.Data.JsonDb.Indexing
{

	/// <summary>Type-less definition of an index</summary>
	public interface IIndexDefinition
	{

		/// <summary>Name of the index</summary>
		string Name { [NotNull] get; }

		/// <summary>Type of the elements stored in this index</summary>
		Type ElementType { [NotNull] get; }

		/// <summary>Type of the key used by this index</summary>
		Type KeyType { [NotNull] get; }

		/// <summary>Type of the values extracted from the elements</summary>
		Type ValueType { [NotNull] get; }

	}

	/// <summary>Definition of an index over elements of type <typeparamref name="TElement"/>, identified by keys of type <typeparamref name="TKey"/></summary>
	public interface IIndexDefinition<TElement, TKey> : IIndexDefinition
		where TKey : IEquatable<TKey>
	{
	}

}
