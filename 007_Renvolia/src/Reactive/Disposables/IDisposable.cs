using System;

namespace Renvolia.Reactive.Disposables
{

	/// <summary>Disposable handle on a value, that stays readable through <see cref="Value"/></summary>
	public interface IDisposable<T> : IDisposable
	{
		/// <summary>Value wrapped by this handle</summary>
		T Value { get; }
	}

}
