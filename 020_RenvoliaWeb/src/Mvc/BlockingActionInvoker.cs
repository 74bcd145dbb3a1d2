/*
 * Adapts a synchronous delegate to the task-based invoker interface: the delegate runs on the
 * calling thread, and its result, exception or cancellation is returned as an already-completed
 * task.
 */
using System;
using System.Web;
using Renvolia.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Linq.Expressions;

namespace Renvolia.Web.Mvc
{
	internal sealed class BlockingActionInvoker<T> : IMvcActionInvoker
	{

		private readonly Func<MvcController, object[], T> m_invoker;

		public BlockingActionInvoker(Func<MvcController, object[], T> method)
		{
			m_invoker = method;
		}

		public Task<object> InvokeAsync(MvcController target, object[] args, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<object>(cancellationToken);

			try
			{
				return Task.FromResult((object) m_invoker.Invoke(target, args));
			}
			catch (Exception e)
			{
				// An OperationCanceledException counts as cancellation only while the token is
				// cancelled; any other failure becomes a faulted task.
				if (cancellationToken.IsCancellationRequested && e is OperationCanceledException) return Task.FromCanceled<object>(cancellationToken);
				return Task.FromException<object>(e);
			}
		}

	}

}
