#nullable enable

using System;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Injection.Services
{

	/// <summary>
	/// Matching works as in ConfigureNamedOptions&lt;TOptions&gt;: a null requested name matches
	/// every setup, otherwise Name must equal it exactly. The dependency is captured at
	/// construction and lives as long as this setup object.
	/// </summary>
	public class ConfigureNamedOptions<TOptions, TDep> : IConfigureNamedOptions<TOptions>
		where TOptions : class
		where TDep : class
	{

		/// <summary>Constructeur</summary>
		/// <param name="name">Nom de l'option à configurer</param>
		/// <param name="dependency">Dépendence à injecter lors de la configuration de cette instance</param>
		/// <param name="action">Delegate configurateur</param>
		public ConfigureNamedOptions(string? name, TDep? dependency, Action<TOptions, TDep>? action)
		{
			this.Name = name;
			this.Action = action;
			// Stored as given; a null dependency reaches the action unchanged.
			this.Dependency = dependency;
		}

		/// <summary>Nom de l'option à configurer</summary>
		public string? Name { get; }

		/// <summary>Delegate configurateur</summary>
		public Action<TOptions, TDep?>? Action { get; }

		/// <summary>Dépendence à injecter lors de la configuration de cette instance</summary>
		public TDep? Dependency { get; }

		/// <summary>Invoquer au delegate configurateur sur une instance</summary>
		/// <param name="options">Options à configurer</param>
		public void Configure(TOptions options) => Configure(string.Empty, options);

		/// <summary>Invoquer au delegate configurateur sur une instance</summary>
		/// <param name="name">Nom de l'instance à configurer</param>
		/// <param name="options">Options à configurer</param>
		public virtual void Configure(string? name, TOptions options)
		{
			Contract.NotNull(options);

			// Null name is used to configure all named options.
			if (name is null || name == this.Name)
			{
				// The action receives the stored dependency, never a freshly resolved one.
				this.Action?.Invoke(options, this.Dependency);
			}
		}
	}


	/// <summary>
	/// Two-dependency form. TDep2 is not constrained to a class, so a value type can be injected as
	/// the second dependency.
	/// </summary>
	public class ConfigureNamedOptions<TOptions, TDep1, TDep2> : IConfigureNamedOptions<TOptions>
		where TOptions : class
		where TDep1 : class
	{

		/// <summary>Constructeur</summary>
		/// <param name="name">Nom de l'option à configurer</param>
		/// <param name="dependency1">Première dépendence à injecter lors de la configuration de cette instance</param>
		/// <param name="dependency2">Seconde dépendence à injecter lors de la configuration de cette instance</param>
		/// <param name="action">Delegate configurateur</param>
		public ConfigureNamedOptions(string name, TDep1? dependency1, TDep2? dependency2, Action<TOptions, TDep1, TDep2> action)
		{
			// Name is non-nullable here. OptionsBuilder passes its own Name, which it has already
			// mapped from null to "".
			this.Name = name;
			this.Action = action;
			this.Dependency1 = dependency1;
			this.Dependency2 = dependency2;
		}

		/// <summary>Nom de l'option à configurer</summary>
		public string Name { get; }

		/// <summary>Delegate configurateur</summary>
		public Action<TOptions, TDep1?, TDep2?>? Action { get; }

		/// <summary>Première dépendence à injecter lors de la configuration de cette instance</summary>
		public TDep1? Dependency1 { get; }

		/// <summary>Seconde dépendence à injecter lors de la configuration de cette instance</summary>
		public TDep2? Dependency2 { get; }

		/// <summary>Invoquer au delegate configurateur sur une instance</summary>
		/// <param name="options">Options à configurer</param>
		public void Configure(TOptions options) => Configure(string.Empty, options);

		/// <summary>Invoquer au delegate configurateur sur une instance</summary>
		/// <param name="name">Nom de l'instance à configurer</param>
		/// <param name="options">Options à configurer</param>
		public virtual void Configure(string name, TOptions options)
		{
			Contract.NotNull(options);

			// Null name is used to configure all named options.
			if (name is null || name == this.Name)
			{
				// Both dependencies are passed in constructor order.
				this.Action?.Invoke(options, this.Dependency1, this.Dependency2);
			}
		}

	}

}
