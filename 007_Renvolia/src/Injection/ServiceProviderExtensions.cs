using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;

#nullable enable

namespace Renvolia.Injection
{

	/// <summary>
	/// Helpers resolve through the concrete ServiceProvider when possible, and otherwise fall back
	/// to the IServiceProvider, INamedServiceProvider or IServiceActivator contracts.
	/// </summary>
	[DebuggerNonUserCode]
	public static class ServiceProviderExtensions
	{

		/// <summary>
		/// Shared lookup behind all resolve, define and lifecycle helpers. A null name asks for the
		/// unnamed registration. When required is false, a missing service yields default(T): null
		/// for reference types, the zero value for value types.
		/// </summary>
		internal static T? GetServiceInternal<T>(IServiceProvider provider, string? name, bool required)
		{
			Contract.NotNull(provider);

			var type = typeof(T);

			object? service;
			if (provider is ServiceProvider sp)
			{ // IServiceResolver.GetService<T> is super slow because it does not have a static type available, and must lookup the service type definition at runtime.
				service = sp.GetService(type, name);
			}
			else if (name is null)
			{
				service = provider.GetService(type);
			}
			else
			{
				// named services
				if (provider is not (INamedServiceProvider namedResolver))
				{ // cannot resolve named service
					// A plain IServiceProvider only knows types, so a name is never silently
					// dropped; the lookup throws instead.
					throw FailCannotResolveNamedService(provider, type, name);
				}
				service = namedResolver.GetService(type, name);
			}

			// Checked before the null return, so required callers never receive default(T).
			if (required && service is null)
			{ // does not support @type and is required
				throw FailCannotResolveRequiredService(type, name);
			}
			if (service is null)
			{ // was not registered
				return default;
			}

			// A non-null result that is not a T is reported as a cast error rather than returned
			// as default. This keeps a mismatched registration distinct from a missing one.
			if (service is not T instance)
			{ // typed service provider returned an object of the wrong type ?
				throw FailCannotCastServiceToSpecifiedType(service, type, name);
			}
			return instance;
		}

		/// <summary>
		/// Throw helpers build the exception out of line and callers write "throw Fail...(...)",
		/// which keeps the resolve path small.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailCannotResolveNamedService(IServiceProvider resolver, Type type, string name)
		{
			return new InvalidOperationException("Cannot resolve service '" + name + "' of type " + TypeHelper.GetFriendlyName(type) + ", because the current Service Provider (" + TypeHelper.GetFriendlyName(resolver.GetType()) + ") does not support Named Services.");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailCannotResolveRequiredService(Type type, string? name)
		{
			return new InvalidOperationException("Could not resolve required service" + (name is not null ? " '" + name + "'" : "") + " of type " + TypeHelper.GetFriendlyName(type) + ".");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailCannotCastServiceToSpecifiedType(object service, Type type, string? name)
		{
			return new InvalidOperationException("Failed to cast service" + (name is not null ? " '" + name + "'" : "") + " of type " + TypeHelper.GetFriendlyName(service.GetType()) + " to " + TypeHelper.GetFriendlyName(type) + ".");
		}

		/// <summary>Tente de récupérer le service enregistré pour <typeparamref name="T"/></summary>
		/// <typeparam name="T">Type de service recherché</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <returns><i>null</i> ou valeur par défaut de <typeparamref name="T"/> si aucun service du type spécifié n'a été enregistré.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static T? Resolve<T>(this IServiceProvider provider)
		{
			return GetServiceInternal<T>(provider, null, false);
		}

		/// <summary>Tente de récupérer le service enregistré pour <typeparamref name="T"/></summary>
		/// <typeparam name="T">Type de service recherché</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <param name="name">Nom optionnel donné au service lors de son inscription</param>
		/// <returns><i>null</i> ou valeur par défaut de <typeparamref name="T"/> si aucun service du type spécifié n'a été enregistré.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static T? Resolve<T>(this IServiceProvider provider, string? name)
		{
			return GetServiceInternal<T>(provider, name, false);
		}

		/// <summary>Tente de récupérer le service enregistré pour <typeparamref name="T"/>, et échoue s'il n'existe pas</summary>
		/// <typeparam name="T">Type de service recherché</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <returns>Instance du service enregistré pour <typeparamref name="T"/></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static T Requires<T>(this IServiceProvider provider)
		{
			// The null-forgiving operator holds because required=true throws instead of returning
			// null.
			return GetServiceInternal<T>(provider, null, true)!;
		}

		/// <summary>Tente de récupérer le service enregistré pour <typeparamref name="T"/>, et échoue s'il n'existe pas</summary>
		/// <typeparam name="T">Type de service recherché</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <returns>Instance du service enregistré pour <typeparamref name="T"/></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static T GetRequiredService<T>(this IServiceProvider provider)
		{
			// Identical lookup to Requires<T>.
			return GetServiceInternal<T>(provider, null, true)!;
		}

		/// <summary>Tente de récupérer le service enregistré pour <typeparamref name="T"/> (avec nom optionnel), et échoue s'il n'existe pas</summary>
		/// <typeparam name="T">Type de service recherché</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <param name="name">Nom optionnel donné au service lors de son inscription</param>
		/// <returns>Instance du service enregistré pour <typeparamref name="T"/></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static T Requires<T>(this IServiceProvider provider, string? name)
		{
			return GetServiceInternal<T>(provider, name, true)!;
		}

		/// <summary>Tente de récupérer le service enregistré pour <typeparamref name="T"/> (avec nom optionnel), et échoue s'il n'existe pas</summary>
		/// <typeparam name="T">Type de service recherché</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <param name="name">Nom optionnel donné au service lors de son inscription</param>
		/// <returns>Instance du service enregistré pour <typeparamref name="T"/></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static T GetRequiredService<T>(this IServiceProvider provider, string? name)
		{
			return GetServiceInternal<T>(provider, name, true)!;
		}

		/// <summary>Defines an instance for a previously declared service</summary>
		/// <typeparam name="TService">Type of the service that this instance implements</typeparam>
		/// <param name="provider">Service provider</param>
		/// <param name="instance">Instance of the service</param>
		/// <param name="name">Optional name of the service (or <see langword="null"/> if unamed)</param>
		public static void Define<TService>(this IServiceProvider provider, TService instance, string? name = null)
			where TService : class
		{
			// The instance goes into the Deferred<TService> box registered under the same name. A
			// null result means no such box is registered.
			var factory = GetServiceInternal<Deferred<TService>>(provider, name, false);
			if (factory is null) throw new InvalidOperationException($"Either there is no service of type '{TypeHelper.GetFriendlyName(typeof(TService))}'" + (name is not null ? $" with name '{name}'" : "") + " defined, or it is not a deferred service");
			factory.Set(instance);
		}

		/// <summary>Changes the instance of a previously declared service</summary>
		/// <typeparam name="TService">Type of the service that this instance implements</typeparam>
		/// <param name="provider">Service provider</param>
		/// <param name="instance">New instance of the service (can be <see langword="null"/>)</param>
		/// <param name="name">Optional name of the service (or <see langword="null"/> if unamed)</param>
		/// <returns>Previous value of the service (can be <see langword="null"/>)</returns>
		public static TService? Replace<TService>(this IServiceProvider provider, TService? instance, string? name = null)
			where TService : class
		{
			var factory = GetServiceInternal<Deferred<TService>>(provider, name, false);
			if (factory is null) throw new InvalidOperationException($"Either there is no service of type '{TypeHelper.GetFriendlyName(typeof(TService))}'" + (name is not null ? $" with name '{name}'" : "") + " defined, or it is not a deferred service");
			// A null instance clears the box instead of storing null. Either way the previous
			// value is returned.
			return instance is null ? factory.Clear() : factory.Exchange(instance);
		}

		/// <summary>Defines an initialization failure for a previously declared service</summary>
		/// <typeparam name="TService">Type of the service that should have been created</typeparam>
		/// <param name="provider">Service provider</param>
		/// <param name="error">Error that explains why the service cannot be created once this method is called</param>
		public static void Fail<TService>(this IServiceProvider provider, Exception error)
			where TService : class
		{
			// Only the unnamed registration is targeted by this overload.
			var factory = GetServiceInternal<Deferred<TService>>(provider, null, false);
			if (factory is null) throw new InvalidOperationException($"Either there is no service of type '{TypeHelper.GetFriendlyName(typeof(TService))}' defined, or it is not a deferred service");
			factory.Fail(error);
		}

		/// <summary>Defines an initialization failure for a previously declared service</summary>
		/// <typeparam name="TService">Type of the service that should have been created</typeparam>
		/// <param name="provider">Service provider</param>
		/// <param name="error">Error that explains why the service cannot be created once this method is called</param>
		/// <param name="name">Optional name of the service (or <see langword="null"/> if unamed)</param>
		public static void Fail<TService>(this IServiceProvider provider, Exception error, string? name)
			where TService : class
		{
			// With required=true, a missing box throws from the lookup itself with the generic
			// resolve message.
			var factory = GetServiceInternal<Deferred<TService>>(provider, name, true);
			if (factory is null) throw new InvalidOperationException($"Either there is no service of type '{TypeHelper.GetFriendlyName(typeof(TService))}' defined, or it is not a deferred service");
			factory.Fail(error);
		}

		/// <summary>Ensures that a required service is defined</summary>
		/// <typeparam name="TService">Type of the required service</typeparam>
		/// <param name="provider">Service provider</param>
		/// <param name="name">Optional name of the service (or <see langword="null"/> if unamed)</param>
		/// <returns>Returns if found</returns>
		/// <exception cref="InvalidOperationException">If a service of type <typeparamref name="TService"/> is not defined by the specified <paramref name="provider"/></exception>
		public static void Ensure<TService>(this IServiceProvider provider, string? name = null)
		{
			// Has throws for provider types it cannot probe, so Ensure can also fail with that
			// message.
			if (!Has<TService>(provider, name))
			{
				if (name is null) throw new InvalidOperationException($"The required service of type '{typeof(TService)}' is not defined by this Service Provider. You may need to declare additional services during startup.");
				else throw new InvalidOperationException($"The required service of type '{typeof(TService)}' with name '{name}' is not defined by this Service Provider. You may need to declare additional services during startup.");
			}
		}

		/// <summary>Check if a service is defined</summary>
		/// <typeparam name="TService">Type of the service to probe</typeparam>
		/// <param name="provider">Service provider</param>
		/// <param name="name">Optional name of the service (or <see langword="null"/> if unamed)</param>
		/// <returns>Returns <b>true</b> if a service of type <typeparamref name="TService"/> is defined by the specified <paramref name="provider"/>; otherwise, <b>false</b>.</returns>
		public static bool Has<TService>(this IServiceProvider provider, string? name = null)
		{
			Contract.NotNull(provider);
			// A wrapping provider is unwrapped and the inner provider is probed.
			if (provider is ObservedServiceProvider wrapper) return Has<TService>(wrapper.Provider, name);

			if (provider is ServiceProvider resolver)
			{
				return resolver.Supports(typeof(TService), name);
			}

			if (provider is IDependencyResolver ctnr)
			{
				// This resolver has no notion of names, so a named probe is rejected instead of
				// being answered for the unnamed service.
				if (name is not null) throw new InvalidOperationException("This type of service provider does not support named services");
				return ctnr.Supports(typeof(TService));
			}

			// Unknown providers throw rather than return false, since IServiceProvider offers no
			// way to probe without resolving.
			throw new InvalidOperationException("The specified provider is not a supported type");
		}

		/// <summary>Instantiate a service by type</summary>
		/// <typeparam name="TInstance">Type of the service</typeparam>
		/// <param name="activator">Instance of <see cref="IServiceActivator"/></param>
		/// <returns>New instance of the service type</returns>
		public static TInstance New<TInstance>(this IServiceActivator activator)
		{
			// The cast throws InvalidCastException if the activator returns something that is not
			// a TInstance.
			return (TInstance) activator.CreateObject(typeof(TInstance));
		}

		/// <summary>Instantiate a service by type, using a service provider</summary>
		/// <typeparam name="TInstance">Type of the service</typeparam>
		/// <param name="provider">Fournisseur de service</param>
		/// <returns>New instance of the service type</returns>
		public static TInstance New<TInstance>(this IServiceProvider provider)
		{
			// Other providers must have an IServiceActivator registered; Requires throws if they
			// do not.
			if (provider is not ServiceProvider resolver) return provider.Requires<IServiceActivator>().New<TInstance>();
			return (TInstance) resolver.CreateObject(typeof(TInstance));
		}

		/// <summary>Instantiate a service by type, using a service provider</summary>
		/// <param name="provider">Fournisseur de service</param>
		/// <param name="instanceType">Type du service</param>
		/// <returns>New instance of the service type</returns>
		public static object New(this IServiceProvider provider, Type instanceType)
		{
			if (provider is not ServiceProvider resolver) return provider.Requires<IServiceActivator>().CreateObject(instanceType);
			return resolver.CreateObject(instanceType);
		}

		/// <summary>Lookup a service and start it</summary>
		/// <typeparam name="TService">Type of the service</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <returns>Instance of the service</returns>
		/// <exception cref="System.InvalidOperationException">If the service does not exist (if <paramref name="provider"/> is a typed fournisseur), or does not implement <see cref="IRequireActivation"/></exception>
		public static TService Start<TService>(this IServiceProvider provider)
		{
			// Starting requires the service to exist; a missing one throws.
			var service = GetServiceInternal<TService>(provider, null, true)!;

			// Checked before activation, so nothing is activated when the implementation does not
			// opt in.
			if (service is not IRequireActivation activator) throw ThrowHelper.InvalidOperationException("Cannot activate service of type " + TypeHelper.GetFriendlyName(typeof(TService)) + " because the concrete implementation (" + TypeHelper.GetFriendlyName(service.GetType()) + ") does not implement 'IRequireActivation'.");

			if (provider is ServiceProvider resolver)
			{ // not typed... untyped resolvers are much slower.
				resolver.ActivateObject(activator);
			}
			else
			{
				// Providers other than ServiceProvider activate through their registered
				// IServiceActivator, which must exist.
				provider.Requires<IServiceActivator>().ActivateObject(activator);
			}
			return service;
		}

		/// <summary>Lookup a service and shut it down</summary>
		/// <typeparam name="TService">Type of the service</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <exception cref="System.InvalidOperationException">If the service does not exist (if <paramref name="provider"/> is a typed fournisseur), or does not implement <see cref="IRequireActivation"/></exception>
		public static void Stop<TService>(this IServiceProvider provider)
		{
			// Unlike Start, stopping a service that is not registered is a silent no-op.
			var service = GetServiceInternal<TService>(provider, null, false);
			if (service is null) return;

			if (service is not IRequireActivation activator) throw ThrowHelper.InvalidOperationException("Cannot stop service of type " + TypeHelper.GetFriendlyName(typeof(TService)) + " because the concrete implementation (" + TypeHelper.GetFriendlyName(service.GetType()) + ") does not implement 'IRequireActivation'.");

			if (provider is ServiceProvider resolver)
			{ // not typed... untyped resolvers are much slower.
				resolver.ShutdownObject(activator);
			}
			else
			{
				provider.Requires<IServiceActivator>().ShutdownObject(activator);
			}
		}

		/// <summary>Lookup a service and start it</summary>
		/// <typeparam name="TService">Type of the service</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <param name="ct">Jeton d'annulation</param>
		/// <returns>Instance of the service</returns>
		/// <exception cref="System.InvalidOperationException">If the service does not exist (if <paramref name="provider"/> is a typed fournisseur), or does not implement <see cref="IRequireAsyncActivation"/></exception>
		public static async Task<TService> StartAsync<TService>(this IServiceProvider provider, CancellationToken ct)
		{
			// Cancellation is checked once before the lookup; after that the token is only handed
			// to the activator.
			ct.ThrowIfCancellationRequested();
			var instance = GetServiceInternal<TService>(provider, null, true)!;

			if (instance is not IRequireAsyncActivation activator) throw ThrowHelper.InvalidOperationException("Cannot activate service of type " + TypeHelper.GetFriendlyName(typeof(TService)) + " because the concrete implementation (" + TypeHelper.GetFriendlyName(instance.GetType()) + ") does not implement 'IRequireAsyncActivation'.");

			if (provider is ServiceProvider resolver)
			{ // not typed... untyped resolvers are much slower.
				await resolver.ActivateObjectAsync(activator, ct);
			}
			else
			{
				await provider.Requires<IServiceActivator>().ActivateObjectAsync(activator, ct);
			}

			return instance;
		}

		/// <summary>Lookup a service and shut it down</summary>
		/// <typeparam name="TService">Type of the service</typeparam>
		/// <param name="provider">Fournisseur de services</param>
		/// <param name="ct">Jeton d'annulation</param>
		/// <returns>Instance of the service that was shutdown</returns>
		/// <exception cref="System.InvalidOperationException">If the service does not exist (if <paramref name="provider"/> is a typed fournisseur), or does not implement <see cref="IRequireAsyncActivation"/></exception>
		public static async Task<TService> StopAsync<TService>(this IServiceProvider provider, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// Unlike Stop, the async variant requires the service and throws when it is missing.
			var instance = GetServiceInternal<TService>(provider, null, true)!;

			if (instance is not IRequireAsyncActivation activator) throw ThrowHelper.InvalidOperationException("Cannot stop service of type " + TypeHelper.GetFriendlyName(typeof(TService)) + " because the concrete implementation (" + TypeHelper.GetFriendlyName(instance.GetType()) + ") does not implement 'IRequireAsyncActivation'.");

			if (provider is ServiceProvider resolver)
			{ // not typed... untyped resolvers are much slower.
				await resolver.ShutdownObjectAsync(activator, ct);
			}
			else
			{
				await provider.Requires<IServiceActivator>().ShutdownObjectAsync(activator, ct);
			}

			return instance;
		}

	}

}
