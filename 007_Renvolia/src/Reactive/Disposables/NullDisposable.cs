/*
 * Disposable whose Dispose does nothing, returned where nothing needs releasing.
 */
using System;

namespace Renvolia.Reactive.Disposables
{

	internal sealed class NullDisposable : IDisposable
	{
		public void Dispose()
		{
		}
	}

}
