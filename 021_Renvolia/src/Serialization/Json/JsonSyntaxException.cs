using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Raised when a text is not a well-formed JSON document</summary>
	[Serializable]
	public class JsonSyntaxException : FormatException
	{
		public JsonSyntaxException(string message)
			: base(message)
		{ }

		public JsonSyntaxException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
