#nullable enable

namespace Renvolia.Injection.Services
{

	/// <summary>Gives the configured instances of the options <typeparamref name="TOptions"/></summary>
	public interface IOptions<out TOptions> where TOptions : class, new()
	{
		/// <summary>Default instance (empty name)</summary>
		TOptions Value { get; }

		/// <summary>Instance configured under a name</summary>
		TOptions Get(string? name);
	}

}
