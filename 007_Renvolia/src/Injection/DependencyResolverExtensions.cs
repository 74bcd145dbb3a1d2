namespace Renvolia.Injection;using System.Diagnostics.CodeAnalysis;[Obsolete("Use ServiceCollection and ServiceProvider instead")]public static class DependencyResolverExtensions{
	/// <summary>Replace all existing registrations of <typeparamref name="T"/> with a shared instance</summary>
	public static void Register<T>(this IDependencyResolver resolver, T service){Contract.NotNull(resolver);if (service is null){resolver.Remove(typeof(T));return;}resolver.Register(typeof(T), () => service);}
	/// <summary>Remove all existing registrations of <typeparamref name="T"/></summary>
	public static bool Remove<T>(this IDependencyResolver resolver){Contract.NotNull(resolver);return resolver.Remove(typeof(T));}
	/// <summary>Replace/Register a singleton service of type <typeparamref name="T"/></summary>
	/// <typeparam name="T">Type of the service to register</typeparam>
	/// <param name="resolver">Resolver where a singleton instance should be registered</param>
	/// <param name="activator">Delegate that will be invoked on first call to <see cref="IServiceProvider.GetService(Type)"/> for this instance. The instance will be cached after that</param>
	/// <exception cref="System.ArgumentException"><paramref name="activator"/> must be not-null</exception>
	public static void Register<T>(this IDependencyResolver resolver, Func<T> activator){Contract.NotNull(activator);resolver ??= DependencyResolver.Default;var fetcher = new Lazy<T>(activator);resolver.Register(typeof(T), () => fetcher.Value);}
	/// <summary>
	/// Clone an existing dependency resolver into a new instance.
	/// </summary>
	/// <param name="resolver">Dependency resolver to copy</param>
	/// <returns>New instance of a <see cref="DependencyResolver"/> that contains a shallow copy of the original resolver.</returns>
	public static DependencyResolver Clone(this IDependencyResolver resolver){Contract.NotNull(resolver);return new DependencyResolver(resolver);}}
