/*
 * Immutable holder pairing a key and its item type with a value of type T, all set once by the
 * constructor.
 */
namespace Renvolia.Data.JsonDb
{
	using System.Diagnostics;

	[DebuggerDisplay("Key={Key}, Type={Type}, Value={Value}")]
	public sealed class JsonDbObject<T>
	{
		public string Key { get; }

		public JsonDbItemType Type { get; }

		public T Value { get; }

		public JsonDbObject(string key, T value, JsonDbItemType type)
		{
			this.Key = key;
			this.Value = value;
			this.Type = type;
		}
	}

}
