#nullable enable

namespace Renvolia.Injection.Services
{

	/// <summary>Configures the default instance of the options <typeparamref name="TOptions"/></summary>
	public interface IConfigureOptions<in TOptions> where TOptions : class
	{
		void Configure(TOptions options);
	}

}
