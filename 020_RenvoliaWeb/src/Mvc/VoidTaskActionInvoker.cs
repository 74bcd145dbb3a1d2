/*
 * Adapts an action that returns a plain Task to IMvcActionInvoker. A canceled token yields a
 * canceled task without calling the action; otherwise the action runs at once and its task goes to
 * TaskHelpers.Then with null.
 */
namespace Renvolia.Web.Mvc
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Threading.Tasks;

	internal sealed class VoidTaskActionInvoker : IMvcActionInvoker
	{
		private readonly Func<MvcController, object[], Task> m_invoker;

		public VoidTaskActionInvoker(Func<MvcController, object[], Task> method)
		{
			m_invoker = method;
		}

		public Task<object> InvokeAsync(MvcController target, object[] args, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return Task.FromCanceled<object>(cancellationToken);
			}
			return TaskHelpers.Then<object>(m_invoker(target, args), null);
		}
	}
}
