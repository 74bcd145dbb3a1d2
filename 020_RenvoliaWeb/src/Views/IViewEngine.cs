namespace Renvolia.Web.Views
{
	using System.Threading;

	/// <summary>Finds the views that a <see cref="ViewEngineProvider{TContext, TView, TViewContext}"/> asks for</summary>
	public interface IViewEngine<TContext, TView, TViewContext>
		where TContext : class
		where TView : class
		where TViewContext : class
	{
		/// <summary>Returns the view named <paramref name="name"/>, or null if the provider's content has none</summary>
		TView FindView(ViewEngineProvider<TContext, TView, TViewContext> provider, TContext context, string name, CancellationToken ct);
	}

}
