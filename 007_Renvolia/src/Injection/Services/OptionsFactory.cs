/*
 * Builds a new options object on each Create call. Setups run in list order, then post-setups run,
 * each receiving the requested name.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Injection.Services
{
	public sealed class OptionsFactory<TOptions> : IOptionsFactory<TOptions> where TOptions : class, new()
	{

		public List<IConfigureOptions<TOptions>> Setups { get; }

		public List<IPostConfigureOptions<TOptions>> PostSetups { get; }

		public OptionsFactory(IEnumerable<IConfigureOptions<TOptions>> setups, IEnumerable<IPostConfigureOptions<TOptions>> postSetups)
		{
			Contract.NotNull(setups);
			Contract.NotNull(postSetups);
			// The sequences are copied into lists once, so Create applies them in the order seen
			// at construction.
			this.Setups = setups.ToList();
			this.PostSetups = postSetups.ToList();
		}

		public TOptions Create(string? name)
		{
			var options = new TOptions();

			#region Configure

			foreach (var setup in this.Setups)
			{
				if (setup is IConfigureNamedOptions<TOptions> namedSetup)
				{
					namedSetup.Configure(name, options);
				}
				else if (name is not null && name.Length == 0)
				{
					setup.Configure(options);
				}
			}

			#endregion

			#region PostConfigure

			foreach (var post in this.PostSetups)
			{
				post.PostConfigure(name, options);
			}

			#endregion

			return options;
		}

	}

}
