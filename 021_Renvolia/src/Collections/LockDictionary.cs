using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Renvolia.Collections
{
	/// <summary>One lock object per key, created the first time the key is asked for, so that callers can <c>lock</c> on a name</summary>
	public sealed class LockDictionary : IEnumerable<KeyValuePair<string, object>>
	{
		private readonly ConcurrentDictionary<string, object> m_locks = new(StringComparer.Ordinal);

		/// <summary>The lock object of this key: always the same one for the same key</summary>
		public object this[string key] => m_locks.GetOrAdd(key, _ => new object());

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_locks.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
