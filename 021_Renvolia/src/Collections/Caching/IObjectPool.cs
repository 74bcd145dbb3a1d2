namespace Renvolia.Collections.Caching
{
	using System;

	/// <summary>Pool that lends instances of <typeparamref name="T"/> and takes them back</summary>
	public interface IObjectPool<T> : IDisposable
	{
		/// <summary>Lends an instance, taken from the pool or created</summary>
		T Take();

		/// <summary>Returns a lent instance to the pool</summary>
		/// <returns>False if the pool did not keep it</returns>
		bool Return(T item);

		/// <summary>Releases the instances that the pool holds beyond its minimum</summary>
		void Scrape();

		/// <summary>Releases every instance that the pool holds</summary>
		void Clear();
	}

}
