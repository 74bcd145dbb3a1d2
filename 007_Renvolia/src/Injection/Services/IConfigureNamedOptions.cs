#nullable enable

namespace Renvolia.Injection.Services
{

	/// <summary>Configures the instances of the options <typeparamref name="TOptions"/> that have a given name</summary>
	public interface IConfigureNamedOptions<in TOptions> : IConfigureOptions<TOptions> where TOptions : class
	{
		/// <summary>Configures the instance created under <paramref name="name"/> (null for every name)</summary>
		void Configure(string? name, TOptions options);
	}

}
