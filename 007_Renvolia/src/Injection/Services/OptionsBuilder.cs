#nullable enable

using System;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Injection.Services
{

	/// <summary>
	/// Every registration made through one builder shares its Name, so all of them configure the
	/// same named options instance.
	/// </summary>
	public class OptionsBuilder<TOptions> where TOptions : class
	{
		/// <summary>
		/// Gets the options name.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Gets the <see cref="IServiceCollection"/> to register services in.
		/// </summary>
		public IServiceCollection Services { get; }

		/// <summary>
		/// Constructors the build.
		/// </summary>
		/// <param name="services">The services.</param>
		/// <param name="name">The name.</param>
		/// <exception cref="System.ArgumentNullException">services</exception>
		public OptionsBuilder(IServiceCollection services, string name)
		{
			Contract.NotNull(services);
			// A null name becomes "", the default name that OptionsManager.Value asks for.
			this.Name = name ?? string.Empty;
			this.Services = services;
		}

		/// <summary>
		/// Registers a configuration to use for this option.
		/// </summary>
		/// <param name="configureOptions">Used to configure the <typeparamref name="TOptions" />.</param>
		/// <returns>The current <see cref="OptionsBuilder{TOptions}"/>.</returns>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="configureOptions" /> is <c>null</c>.
		/// </exception>
		public virtual OptionsBuilder<TOptions> Configure(Action<TOptions> configureOptions)
		{
			Contract.NotNull(configureOptions);
			// Registered as a singleton instance, since the action has no dependencies to resolve.
			this.Services.AddSingleton<IConfigureOptions<TOptions>>(new ConfigureNamedOptions<TOptions>(this.Name, configureOptions));
			return this;
		}

		/// <summary>
		/// Registers a configuration to use for this option.
		/// </summary>
		/// <typeparam name="TDep">The type of dependency.</typeparam>
		/// <param name="configureOptions">Used to configure the <typeparamref name="TOptions" />.</param>
		/// <returns>The current <see cref="OptionsBuilder{TOptions}"/>.</returns>
		public virtual OptionsBuilder<TOptions> Configure<TDep>(Action<TOptions, TDep> configureOptions)
			where TDep : class
		{
			Contract.NotNull(configureOptions);
			// Transient, so TDep is resolved from the requesting provider each time the setup is
			// built, and Requires throws if TDep is not registered. The builder is captured by the
			// lambda, but only its Name is read.
			this.Services.AddTransient<IConfigureOptions<TOptions>>((sp) => new ConfigureNamedOptions<TOptions, TDep>(this.Name, sp.Requires<TDep>(), configureOptions));
			return this;
		}

		/// <summary>
		/// Registers a configuration to use for this option.
		/// </summary>
		/// <typeparam name="TDep1">The first type of dependency.</typeparam>
		/// <typeparam name="TDep2">The second type of dependency.</typeparam>
		/// <param name="configureOptions">Used to configure the <typeparamref name="TOptions" />.</param>
		/// <returns>The current <see cref="OptionsBuilder{TOptions}"/>.</returns>
		public virtual OptionsBuilder<TOptions> Configure<TDep1, TDep2>(Action<TOptions, TDep1, TDep2> configureOptions)
			where TDep1 : class
			where TDep2 : class
		{
			Contract.NotNull(configureOptions);
			// Both dependencies are required; TDep1 is resolved before TDep2.
			this.Services.AddTransient<IConfigureOptions<TOptions>>((sp) => new ConfigureNamedOptions<TOptions, TDep1, TDep2>(this.Name, sp.Requires<TDep1>(), sp.Requires<TDep2>(), configureOptions));
			return this;
		}

	}

}
