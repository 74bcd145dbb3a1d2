/*
 * Adapts an action that returns Task<T> to IMvcActionInvoker by awaiting it and returning its
 * result as an object. The token is checked only before the call and is not passed to the action.
 */
namespace Renvolia.Web.Mvc
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	internal sealed class TaskActionInvoker<T> : IMvcActionInvoker
	{
		private readonly Func<MvcController, object[], Task<T>> m_invoker;

		public TaskActionInvoker(Func<MvcController, object[], Task<T>> method)
		{
			m_invoker = method;
		}

		public async Task<object> InvokeAsync(MvcController target, object[] args, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			return await m_invoker(target, args).ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}
