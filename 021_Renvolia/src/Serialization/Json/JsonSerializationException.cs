using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>Raised when a value cannot be written as JSON</summary>
	[Serializable]
	public class JsonSerializationException : InvalidOperationException
	{
		public JsonSerializationException(string message)
			: base(message)
		{ }

		public JsonSerializationException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
