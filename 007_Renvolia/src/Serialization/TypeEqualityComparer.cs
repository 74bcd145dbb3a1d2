namespace Renvolia.Serialization
{
	/// <summary>Helper to compare two <see cref="System.Type"/> instances.</summary>
	/// <remarks>
	/// <para>Implements the standard  <see cref="System.Collections.Generic.IEqualityComparer{T}"/> interface for <see cref="System.Type"/>, so that it can be used as the comparer in dictionaries of types.</para>
	/// <para>Because there is only one globally unique instance of a specific type per process, a regular <see cref="System.Collections.Generic.Dictionary{TKey,TValue}"/> would also work, but would be slower and consume more memory.</para>
	/// </remarks>
	public sealed class TypeEqualityComparer : System.Collections.Generic.IEqualityComparer<System.Type>
	{
		/// <summary>
		/// The constructor is private so Default is the only instance, shared by every caller.
		/// </summary>
		private TypeEqualityComparer() { }

		/// <summary>The default singleton instance of the comparer</summary>
		public static readonly System.Collections.Generic.IEqualityComparer<System.Type> Default = new TypeEqualityComparer();

		/// <summary>Checks if two <see cref="System.Type"/> references are pointing to the same instance.</summary>
		public bool Equals(System.Type x, System.Type y)
		{
			// Due to the runtime guaranteeing that there is only on REAL instance of a System.Type in a process,
			// it is enough to compare the reference to determine if they are the same type.
			return object.ReferenceEquals(x, y);
		}

		/// <summary>Returns the "HashCode" of the <see cref="System.Type"/> instance.</summary>
		/// <seealso cref="System.Type.GetHashCode"/>
		public int GetHashCode(System.Type obj)
		{
			// A null type hashes to -1 instead of throwing, so it stays consistent with Equals,
			// which treats two nulls as equal. Equal references always yield the same hash, as
			// Equals requires.
			return !object.ReferenceEquals(obj, null) ? obj.GetHashCode() : -1;
		}
	}
}
