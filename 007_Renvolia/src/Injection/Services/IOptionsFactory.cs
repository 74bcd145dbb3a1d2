#nullable enable

namespace Renvolia.Injection.Services
{

	/// <summary>Creates and configures instances of the options <typeparamref name="TOptions"/></summary>
	public interface IOptionsFactory<out TOptions> where TOptions : class, new()
	{
		/// <summary>Creates the instance configured under a name</summary>
		TOptions Create(string? name);
	}

}
