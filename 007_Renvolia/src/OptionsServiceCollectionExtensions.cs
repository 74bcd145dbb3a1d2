using Renvolia.Injection.Services;namespace Renvolia.Injection;public static class OptionsServiceCollectionExtensions{
/// <summary>Adds services required for using options.</summary>
/// <param name="services">The <see cref="IServiceCollection"/> to add the services to.</param>
/// <returns>The <see cref="IServiceCollection"/> so that additional calls can be chained.</returns>
    public static IServiceCollection AddOptions(this IServiceCollection services){Contract.NotNull(services);services.TryAdd(ServiceDescriptor.Singleton(typeof(IOptions<>), typeof(OptionsManager<>)));services.TryAdd(ServiceDescriptor.Transient(typeof(IOptionsFactory<>), typeof(OptionsFactory<>)));return services;}
/// <summary>Registers a configuration to instantiate <typeparamref name="TOptions"/>.</summary>
/// <typeparam name="TOptions">The options type to be configured.</typeparam>
/// <param name="services">The <see cref="IServiceCollection"/> to add the services to.</param>
/// <param name="configureOptions">Used to configure the <typeparamref name="TOptions"/>.</param>
/// <returns>The <see cref="IServiceCollection"/> so that additional calls can be chained.</returns>
    public static IServiceCollection Configure<TOptions>(this IServiceCollection services, Action<TOptions> configureOptions) where TOptions : class, new(){return Configure(services, string.Empty, configureOptions);}
/// <summary>Registers a configuration to instantiate <typeparamref name="TOptions"/>.</summary>
/// <typeparam name="TOptions">The options type to be configured.</typeparam>
/// <param name="services">The <see cref="IServiceCollection"/> to add the services to.</param>
/// <param name="name">The name of the options instance.</param>
/// <param name="configureOptions">Used to configure the <typeparamref name="TOptions"/>.</param>
/// <returns>The <see cref="IServiceCollection"/> so that additional calls can be chained.</returns>
    public static IServiceCollection Configure<TOptions>(this IServiceCollection services, string? name, Action<TOptions> configureOptions) where TOptions : class, new(){Contract.NotNull(services);Contract.NotNull(configureOptions);services.TryAdd(ServiceDescriptor.Singleton(typeof(IOptions<TOptions>), typeof(OptionsManager<TOptions>)));services.TryAdd(ServiceDescriptor.Transient(typeof(IOptionsFactory<TOptions>), typeof(OptionsFactory<TOptions>)));services.AddSingleton<IConfigureOptions<TOptions>>(new ConfigureNamedOptions<TOptions>(name, configureOptions));return services;}}
