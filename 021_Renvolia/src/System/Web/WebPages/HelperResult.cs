using System.IO;

namespace System.Web.WebPages
{

	/// <summary>Dummy class used only at design time, to detect bad usages of real HelperResults being not allowed in Renvolia MVC</summary>
	public class HelperResult : Renvolia.Web.HelperResult
	{
		public HelperResult(Action<TextWriter> generator)
			: base(generator)
		{
			// The base constructor has already run with the generator; construction always ends in
			// this exception.
			throw new InvalidOperationException("This class should only be used at design time");
		}
	}
	
}
