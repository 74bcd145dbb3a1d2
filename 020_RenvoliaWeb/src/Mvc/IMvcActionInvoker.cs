namespace Renvolia.Web.Mvc
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Calls the method of an action on its controller</summary>
	public interface IMvcActionInvoker
	{
		/// <summary>Calls the method with the bound arguments, and returns its value (or null)</summary>
		Task<object> InvokeAsync(MvcController target, object[] args, CancellationToken cancellationToken);
	}

}
