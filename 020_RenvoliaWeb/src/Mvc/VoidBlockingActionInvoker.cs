namespace Renvolia.Web.Mvc
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	internal sealed class VoidBlockingActionInvoker : IMvcActionInvoker
	{
		private readonly Action<MvcController, object[]> m_invoker;

		public VoidBlockingActionInvoker(Action<MvcController, object[]> method)
		{
			m_invoker = method;
		}

		public Task<object> InvokeAsync(MvcController target, object[] args, CancellationToken cancellationToken)
		{
			var invoker = m_invoker;
			// Runs the synchronous action on the thread pool so callers can await it. The result
			// is always null, typed as an object: a bare null would pick the overload that awaits
			// a returned task, and a null task ends canceled.
			return Task.Run<object>(() =>
			{
				invoker(target, args);
				return (object) null;
			}, cancellationToken);
		}
	}
}
