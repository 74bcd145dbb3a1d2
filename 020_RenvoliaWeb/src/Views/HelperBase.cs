/*
 * Base class that keeps a context value given at construction, checked by
 * Contract.NotNullAllowStructs.
 */
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Views
{

	public abstract class HelperBase<TContext>
	{

		protected HelperBase(TContext context)
		{
			Contract.NotNullAllowStructs(context, nameof(context));
			this.Context = context;
		}

		public TContext Context { get; private set; }

	}
}
