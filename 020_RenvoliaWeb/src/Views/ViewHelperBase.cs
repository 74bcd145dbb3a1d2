/*
 * Base for view helpers that keeps the view context given at construction, checked by
 * Contract.NotNullAllowStructs.
 */
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Views
{

	public abstract class ViewHelperBase<TViewContext> : IViewHelper<TViewContext>
	{

		protected ViewHelperBase(TViewContext context)
		{
			Contract.NotNullAllowStructs(context, nameof(context));
			this.ViewContext = context;
		}

		public TViewContext ViewContext { get; }

	}
}
