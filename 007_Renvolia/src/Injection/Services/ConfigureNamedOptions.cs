#nullable enable

using System;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Injection.Services
{

	/// <summary>
	/// Names match by ordinal equality, so "Main" and "main" are different instances.
	/// Configure(options) uses "", so it only reaches setups whose Name is "".
	/// </summary>
	public class ConfigureNamedOptions<TOptions> : IConfigureNamedOptions<TOptions> where TOptions : class
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="name">The name of the options instance.</param>
		/// <param name="action">The action used to configure the options.</param>
		public ConfigureNamedOptions(string? name, Action<TOptions>? action)
		{
			this.Name = name;
			this.Action = action;
		}

		/// <summary>
		/// The name of the options instance.
		/// </summary>
		public string? Name { get; }

		/// <summary>
		/// The action used to configure the options.
		/// </summary>
		public Action<TOptions>? Action { get; }

		/// <summary>
		/// Invokes the registered configure <see cref="Action{TOptions}"/> if the default name matches.
		/// </summary>
		/// <param name="options">The options instance to configure.</param>
		public void Configure(TOptions options) => Configure(string.Empty, options);

		/// <summary>
		/// Invokes the registered configure <see cref="Action{TOptions}"/> if the <paramref name="name"/> matches.
		/// </summary>
		/// <param name="name">The name of the options instance being configured.</param>
		/// <param name="options">The options instance to configure.</param>
		public virtual void Configure(string? name, TOptions options)
		{
			Contract.NotNull(options);

			// Null name is used to configure all named options.
			if (name is null || name == this.Name)
			{
				// A null Action turns a match into a no-op.
				this.Action?.Invoke(options);
			}
		}

	}

}
