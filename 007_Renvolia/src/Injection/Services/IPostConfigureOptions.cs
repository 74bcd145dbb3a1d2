#nullable enable

namespace Renvolia.Injection.Services
{

	/// <summary>Configures the instances of the options <typeparamref name="TOptions"/>, after every <see cref="IConfigureOptions{TOptions}"/></summary>
	public interface IPostConfigureOptions<in TOptions> where TOptions : class
	{
		void PostConfigure(string? name, TOptions options);
	}

}
