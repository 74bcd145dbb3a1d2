/*
 * Holds the error flag, Hello app flag and WML text keys for the error view.
 */
namespace Renvolia.WES.Epson.Hello.Models
{
	public class ErrorViewModel
	{
		public bool HelloApp { get; set; }

		public bool HasError { get; set; }

		public string WmlTitleKey { get; set; }

		public string WmlMessageKey { get; set; }
	}
}
