/*
 * Declares an empty model type; its view gets no data from it.
 */
namespace Renvolia.WES.Web.Models
{
	public sealed class UserAuthErrorViewModel //NOSONAR
	{
	}
}
