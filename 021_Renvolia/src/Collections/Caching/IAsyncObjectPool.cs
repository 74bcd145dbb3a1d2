namespace Renvolia.Collections.Caching
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Reactive.Disposables;

	/// <summary>Pool that lends instances of <typeparamref name="T"/>, waiting when too many are lent</summary>
	public interface IAsyncObjectPool<T> : IDisposable
	{
		/// <summary>Number of instances held in the pool</summary>
		int StoreCount { get; }

		/// <summary>Number of instances currently lent</summary>
		int Loaned { get; }

		/// <summary>Lends an instance, that returns to the pool when it is disposed</summary>
		Task<IDisposable<T>> TakeAsync(CancellationToken ct);

		/// <summary>Releases every instance that the pool holds</summary>
		void Clear();
	}

}
