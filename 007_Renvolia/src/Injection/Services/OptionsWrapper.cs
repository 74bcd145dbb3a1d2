#nullable enable

namespace Renvolia.Injection.Services
{

	/// <summary>Implements IOptions by always returning the given option instance.</summary>
	/// <typeparam name="TOptions">Options type.</typeparam>
	public class OptionsWrapper<TOptions> : IOptions<TOptions> where TOptions : class, new()
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public OptionsWrapper(TOptions value)
		{
			this.Value = value;
		}

		/// <summary>
		/// Gets the options instance.
		/// </summary>
		public TOptions Value { get; }

		/// <summary>
		/// Gets the options instance.
		/// </summary>
		/// <param name="name">The name to use.</param>
		/// <returns>The options instance.</returns>
		public TOptions Get(string? name)
		{
			// The name is ignored: every name yields the same instance, with no factory or setup
			// involved.
			return this.Value;
		}
	}
}
