namespace Renvolia.Web.Views
{

	/// <summary>Helper of the views, bound to the context of the view being rendered</summary>
	public interface IViewHelper<out TViewContext>
	{
		TViewContext ViewContext { get; }
	}

}
