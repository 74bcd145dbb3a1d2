namespace Renvolia.Serialization.Json
{
	using System.Dynamic;

	/// <summary>Dynamic value that stands for a JSON value that is missing (a key with no document), where <c>null</c> would stand for a JSON null</summary>
	public sealed class DynamicJsonNull : DynamicObject
	{
		/// <summary>The missing value</summary>
		public static readonly DynamicJsonNull Missing = new DynamicJsonNull();

		private DynamicJsonNull()
		{ }
	}
}
