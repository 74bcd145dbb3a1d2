namespace Renvolia.Watchdoc.DSP.Rest
{
	using Renvolia.Serialization.Json;

	public partial class PrintApiController10
	{
		public sealed partial record SuccessResult<T> : IJsonSerializable
		{
		}
	}
}
