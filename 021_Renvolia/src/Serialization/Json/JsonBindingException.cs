using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Raised when a JSON value cannot be converted into the requested type, or a required value is missing</summary>
	[Serializable]
	public class JsonBindingException : InvalidOperationException
	{
		public JsonBindingException(string message)
			: base(message)
		{ }

		public JsonBindingException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
