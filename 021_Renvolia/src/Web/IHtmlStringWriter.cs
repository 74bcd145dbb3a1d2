/*
 * Defines a single method through which an implementer writes its output into a caller-supplied
 * TextWriter.
 */
namespace Renvolia.Web
{
	using System.IO;

	public interface IHtmlStringWriter
	{

		void WriteHtmlTo(TextWriter writer);

	}

}
