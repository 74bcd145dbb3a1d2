/*
 * Extension methods that fill an IServiceCollection with ServiceDescriptor entries and turn it
 * into a ServiceProvider. The Add overloads append without checking, while the TryAdd variants
 * first look for an existing registration of the same service type and name. Deferred<T> types get
 * special handling: registering an existing Deferred<T> instance also adds a second descriptor for
 * T with Deferred lifetime that shares the same object. The factory-based and constructor-based
 * overloads reject Deferred<T>, because they would have no existing object to share. WillNeed
 * checks for a dependency, and WillProvide promises one, before the provider is built.
 */
namespace Renvolia.Injection
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Diagnostics.Contracts;

	public static class ServiceCollectionExtensions
	{

		#region Generic extensions...

		public static IServiceProvider BuildServiceProvider(this IServiceCollection collection)
		{
			return new ServiceProvider(collection);
		}

		public static IServiceCollection Add(this IServiceCollection collection, ServiceDescriptor descriptor)
		{
			Contract.NotNull(descriptor);

			collection.Add(descriptor);
			return collection;
		}

		public static IServiceCollection Add(this IServiceCollection collection, IEnumerable<ServiceDescriptor> descriptors)
		{
			Contract.NotNull(descriptors);

			foreach(var desc in descriptors)
			{
				// Descriptors are appended as they are enumerated, so when a null turns up partway
				// through, the ones before it stay in the collection after the ArgumentException
				// is thrown.
				if (desc == null) throw new ArgumentException("At least one item in the list was null", nameof(descriptors));

				collection.Add(desc);
			}

			return collection;
		}

		/// <summary>Attempts to add the specified <see cref="ServiceDescriptor"/> to the <see cref="IServiceCollection"/> if the service type hasn't already been registered.</summary>
		/// <param name="collection">The <see cref="IServiceCollection"/> to add the service to if it doesn't already exist in.</param>
		/// <param name="descriptor">The <see cref="ServiceDescriptor"/> that defines the service.</param>
		public static bool TryAdd(this IServiceCollection collection, ServiceDescriptor descriptor)
		{
			Contract.NotNull(descriptor);

			// ServiceCollection is asked through its own Contains lookup by type and name; any
			// other implementation is scanned linearly in the branch below.
			if (collection is ServiceCollection col)
			{
				if (col.Contains(descriptor.ServiceType, descriptor.Name))
				{
					return false;
				}
			}
			else
			{
				var serviceType = descriptor.ServiceType;
				var name = descriptor.Name;
				foreach (var serviceDescriptor in collection)
				{
					if (serviceDescriptor.ServiceType == serviceType)
					{
						// A null name on the new descriptor conflicts with every existing
						// registration of that type, named or not, while a non-null name conflicts
						// only with an equal name. For example, with (IClock, "utc") registered,
						// adding (IClock, null) returns false; with only (IClock, null)
						// registered, adding (IClock, "local") is appended.
						if (name == null || serviceDescriptor.Name == name)
						{
							return false;
						}
					}
				}
			}

			// Returns true only when the descriptor was actually appended; the TryAddSingleton
			// instance overloads rely on this to decide whether to add the Deferred alias.
			collection.Add(descriptor);
			return true;
		}

		/// <summary>Adds the specified <see cref="ServiceDescriptor"/> to the <see cref="IServiceCollection"/> if the same service type and concrete implementation type have not already been registered.</summary>
		/// <param name="collection">The <see cref="IServiceCollection"/> to add the service to if it doesn't already exist in.</param>
		/// <param name="descriptor">The <see cref="ServiceDescriptor"/> that defines the service.</param>
		/// <returns>True if the service was added. False if the service type with the same implementation type already exists.</returns>
		public static bool TryAddEnumerable(this IServiceCollection collection, ServiceDescriptor descriptor)
		{
			Contract.NotNull(descriptor);

			var serviceType = descriptor.ServiceType;
			var implementationType = descriptor.GetConcreteType();

			// Registrations are told apart by concrete type, so a descriptor whose GetConcreteType
			// yields object or falls back to the service type itself cannot be compared and is
			// refused. For example, a factory typed Func<IServiceProvider, ILogProvider>
			// registered for ILogProvider reports ILogProvider and throws here.
			if (implementationType == typeof(object) || implementationType == serviceType)
			{
				throw new InvalidOperationException("Cannot distinguish between multiple registrations of service type " + descriptor.ServiceType.Name + ". To fix this, the service descriptor should expose valid concrete implementation type.");
			}

			// The duplicate test compares service type plus concrete type and ignores names. Two
			// different implementations of one interface can both be added, but the same
			// implementation is added only once.
			if (collection.Any((ServiceDescriptor desc) => desc.ServiceType == serviceType && desc.GetConcreteType() == implementationType))
			{
				return false;
			}

			collection.Add(descriptor);
			return true;
		}

		#endregion

		#region Helpers...

		internal static bool IsDeferredServiceType(Type maybeDeferredOfT)
		{
			// Matches any type whose generic definition is Deferred<>, such as Deferred<IClock>;
			// the non-generic Deferred type and classes deriving from a Deferred<T> are not
			// matched.
			return maybeDeferredOfT.IsGenericType && maybeDeferredOfT.GetGenericTypeDefinition() == typeof(Deferred<>);
		}

		internal static bool TryGetDeferredServiceType(Type maybeDeferredOfT, out Type typeOfT)
		{
			if (!IsDeferredServiceType(maybeDeferredOfT))
			{
				typeOfT = null;
				return false;
			}

			// For Deferred<X>, the first generic argument is X, the service the deferred value
			// will stand for.
			typeOfT = maybeDeferredOfT.GenericTypeArguments[0];
			return true;
		}

		/// <summary>
		/// Runs after the Deferred&lt;X&gt; descriptor itself has been added. It also registers X
		/// with Deferred lifetime, under the same name and backed by the same Deferred object.
		/// Types that are not Deferred&lt;X&gt; pass through without any change.
		/// </summary>
		internal static void AddDeferredServiceAliasIfRequired(IServiceCollection collection, Type serviceType, object maybeDeferred, string name = null)
		{
			if (TryGetDeferredServiceType(serviceType, out var typeOfT))
			{
				// The alias shares the registered object, so a Deferred<X> registration without an
				// actual instance is refused here rather than producing an alias with nothing
				// behind it.
				if (maybeDeferred == null) throw new InvalidOperationException("Deferred service instance cannot be null. Are you using the proper overload of extension method to define this service?");
				collection.Add(new ServiceDescriptor(ServiceLifetime.Deferred, typeOfT, maybeDeferred, name));
			}
		}

		#endregion

		#region Singleton...

		public static IServiceCollection AddSingleton(this IServiceCollection collection, Type type, object instance, string name = null)
		{
			Contract.NotNull(collection);

			//note: we don't have to prevent registering Deferred<T> because this is the only method that supports adding an existing instance of Deferred<T>!

			collection.Add(ServiceDescriptor.Singleton(type, instance, name));

			// Add T as a service if the type is a Deferred<T>
			AddDeferredServiceAliasIfRequired(collection, type, instance, name);

			return collection;
		}

		/// <summary>
		/// ServiceDescriptor.Singleton selects the single public constructor of implementationType
		/// now, so a type without one, or with several, throws at registration rather than at
		/// resolution.
		/// </summary>
		public static IServiceCollection AddSingleton(this IServiceCollection collection, Type serviceType, Type implementationType, string name = null)
		{
			Contract.NotNull(collection);

			collection.Add(ServiceDescriptor.Singleton(serviceType, implementationType, name));

			return collection;
		}

		public static IServiceCollection TryAddSingleton(this IServiceCollection collection, Type type, object instance, string name = null)
		{
			Contract.NotNull(collection);

			// Add T as a service if the type is a Deferred<T>
			if (collection.TryAdd(ServiceDescriptor.Singleton(type, instance, name)))
			{
				// Because the alias is added only after TryAdd has inserted the descriptor, a
				// skipped duplicate leaves no extra X registration behind.
				AddDeferredServiceAliasIfRequired(collection, type, instance, name);
			}

			return collection;
		}

		public static IServiceCollection AddSingleton<TService>(this IServiceCollection collection, TService instance, string name = null)
		{
			Contract.NotNull(collection);

			var serviceType = typeof(TService);

			// The service type is the static TService, not the runtime type of instance, so
			// AddSingleton<IClock>(clock) registers IClock. Even when TService is a delegate type,
			// the value is stored as an instance, because an unconstrained generic argument binds
			// to the object constructor overload.
			collection.Add(new ServiceDescriptor(ServiceLifetime.Singleton, serviceType, instance, name));

			// Add T as a service if the type is a Deferred<T>
			AddDeferredServiceAliasIfRequired(collection, serviceType, instance, name);

			return collection;
		}

		public static IServiceCollection TryAddSingleton<TService>(this IServiceCollection collection, TService instance, string name = null)
		{
			Contract.NotNull(collection);

			var serviceType = typeof(TService);
			// Add T as a service if the type is a Deferred<T>
			if (collection.TryAdd(new ServiceDescriptor(ServiceLifetime.Singleton, serviceType, instance, name)))
			{
				AddDeferredServiceAliasIfRequired(collection, serviceType, instance, name);
			}

			return collection;
		}

		public static IServiceCollection AddSingleton<TService>(this IServiceCollection collection, Func<TService> factory, string name = null)
			where TService : class
		{
			// The factory is stored as a Delegate, and GetConcreteType later reports TService, the
			// delegate's last generic argument, as the implementation type.
			Contract.NotNull(collection);
			Contract.NotNullAllowStructs(factory);
			// Deferred<X> is refused because the X alias needs an already existing Deferred
			// object, which a factory cannot supply at registration time.
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined using a lambda factory method! You must register the aready created Deferred<T> instance.");
			}

			collection.Add(new ServiceDescriptor(ServiceLifetime.Singleton, typeof(TService), factory, name));

			return collection;
		}

		public static IServiceCollection TryAddSingleton<TService>(this IServiceCollection collection, Func<TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(collection);
			Contract.NotNullAllowStructs(factory);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined using a lambda factory method! You must register the aready created Deferred<T> instance.");
			}

			// The bool from TryAdd is discarded, so an existing registration of TService with a
			// matching name silently wins and the call still returns the collection.
			_ = collection.TryAdd(new ServiceDescriptor(ServiceLifetime.Singleton, typeof(TService), factory, name));

			return collection;
		}

		public static IServiceCollection AddSingleton<TService>(this IServiceCollection collection, Func<IServiceProvider, TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(collection);
			Contract.NotNullAllowStructs(factory);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined using a lambda factory method! You must register the already created Deferred<T> instance and define the value at runtime.");
			}

			// Same as the parameterless factory overload, except that the delegate takes the
			// IServiceProvider as its argument.
			collection.Add(new ServiceDescriptor(ServiceLifetime.Singleton, typeof(TService), factory, name));

			return collection;
		}

		public static IServiceCollection TryAddSingleton<TService>(this IServiceCollection collection, Func<IServiceProvider, TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(collection);
			Contract.NotNullAllowStructs(factory);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined using a lambda factory method! You must register the already created Deferred<T> instance and define the value at runtime.");
			}

			_ = collection.TryAdd(new ServiceDescriptor(ServiceLifetime.Singleton, typeof(TService), factory, name));

			return collection;
		}

		public static IServiceCollection AddSingleton<TService, TImplementation>(this IServiceCollection collection, string name = null)
			where TImplementation : class, TService
		{
			Contract.NotNull(collection);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined using their constructors! You must register the already created Deferred<T> instance and define the value at runtime.");
			}

			// Validation happens now, at registration time: TImplementation must be concrete,
			// assignable to TService and have exactly one public constructor, otherwise
			// ServiceDescriptor.Singleton throws.
			collection.Add(ServiceDescriptor.Singleton<TService, TImplementation>(name));

			return collection;
		}

		public static IServiceCollection TryAddSingleton<TService, TImplementation>(this IServiceCollection collection, string name = null)
			where TImplementation : class, TService
		{
			Contract.NotNull(collection);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined using their constructors! You must register the already created Deferred<T> instance and define the value at runtime.");
			}

			// The descriptor is built before TryAdd runs, so the implementation-type and
			// constructor checks still throw even when an existing registration means nothing
			// would be added.
			_ = collection.TryAdd(ServiceDescriptor.Singleton<TService, TImplementation>(name));

			return collection;
		}

		#endregion

		#region Startable Services

		public static IServiceCollection ConfigureStart<TService>(this IServiceCollection collection, Action<ServiceStartBuilder<TService>> configure = null)
		{
			Contract.NotNull(collection);

			// Builds one StartableService and lets the optional callback configure it through a
			// ServiceStartBuilder that wraps that same object, before it is registered.
			var startable = new StartableService<TService>();
			if (configure != null)
			{
				var builder = new ServiceStartBuilder<TService>(startable);
				configure(builder);
			}

			// Registered with Add rather than TryAdd, so calling ConfigureStart twice for one
			// TService leaves two IStartableService<TService> singletons.
			collection.Add(ServiceDescriptor.Singleton<IStartableService<TService>>(startable));

			return collection;
		}

		#endregion

		#region Dependencies...

		/// <summary>Marks a service as being required, and throw an exception if it is not defined.</summary>
		/// <remarks>This can be used as a form of assertion during startup</remarks>
		public static IServiceCollection WillNeed<TService>(this IServiceCollection collection, string name = null)
		{
			bool exists;
			if (collection is ServiceCollection col)
			{
				exists = col.Contains(typeof(TService), name);
			}
			else
			{
				// A plain IServiceCollection can only be searched by service type, so a named
				// check is refused here instead of being answered by type alone.
				if (name != null) throw new InvalidOperationException("This Service Collection does not support named services");
				// Any registration of TService counts, whatever its lifetime.
				exists = collection.Any(x => x.ServiceType == typeof(TService));
			}

			if (!exists)
			{
				if (name == null)
				{
					throw new InvalidOperationException($"The required service of type '{typeof(TService)}' is not defined in the current Service Collection.");
				}

				throw new InvalidOperationException($"The required service of type '{typeof(TService)}' with name '{name}' is not defined in the current Service Collection.");
			}

			// On success nothing is registered; the collection is returned unchanged for chaining.
			return collection;
		}

		/// <summary>Registers a deferred dependency that must be provided before the startup of the finished provider is complete.</summary>
		/// <remarks>The container will not start until this dependency is provided using <see cref="Deferred{TService}.Publish(TService)"/></remarks>
		public static Deferred<TService> WillProvide<TService>(this IServiceCollection collection, string name = null)
			where TService : class
		{
			Contract.NotNull(collection);

			var deferred = Deferred.Of<TService>();

			// Two descriptors share the one Deferred object. Deferred<TService> is registered as a
			// Singleton so the Deferred itself can be obtained, and TService gets Deferred
			// lifetime, the same shape AddDeferredServiceAliasIfRequired adds for an existing
			// instance.
			collection.Add(new ServiceDescriptor(ServiceLifetime.Singleton, typeof(Deferred<TService>), deferred, name));

			collection.Add(new ServiceDescriptor(ServiceLifetime.Deferred, typeof(TService), deferred, name));

			// The caller keeps this object to publish the value later; both descriptors were
			// appended without any duplicate check.
			return deferred;
		}

		#endregion

		#region Transients...

		public static IServiceCollection AddTransient<TService>(this IServiceCollection collection, Func<TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(factory);
			// Every transient overload refuses a Deferred<X> service type, because a Deferred is a
			// single shared object.
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined as transients because they contain singletons!");
			}

			collection.Add(ServiceDescriptor.Transient<TService>(factory, name));
			return collection;
		}

		public static IServiceCollection AddTransient<TService>(this IServiceCollection collection, Func<IServiceProvider, TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(factory);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined as transients because they contain singletons!");
			}

			collection.Add(ServiceDescriptor.Transient<TService>(factory, name));
			return collection;
		}

		public static IServiceCollection AddTransient<TService, TImplementation>(this IServiceCollection collection, string name = null)
			where TImplementation : TService
		{
			Contract.NotNull(collection);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotSupportedException("Deferred services cannot be defined as transients because they contain singletons!");
			}

			// ServiceDescriptor.Transient checks at registration time that TImplementation is
			// concrete, assignable to TService and has exactly one public constructor.
			collection.Add(ServiceDescriptor.Transient<TService, TImplementation>(name));
			return collection;
		}

		#endregion

		#region Scoped...

		public static IServiceCollection AddScoped(this IServiceCollection collection, Type type, object instance, string name = null)
		{
			Contract.NotNull(collection);
			// Every scoped overload rejects a Deferred<X> service type; this one also stores the
			// value under the explicit Type rather than its runtime type.
			if (IsDeferredServiceType(type))
			{
				throw new NotImplementedException("Scoped Deferred services not yet implemented!");
			}

			collection.Add(new ServiceDescriptor(ServiceLifetime.Scoped, type, instance, name));
			return collection;
		}

		public static IServiceCollection AddScoped<TService>(this IServiceCollection collection, TService instance, string name = null)
		{
			Contract.NotNull(collection);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotImplementedException("Scoped Deferred services not yet implemented!");
			}

			// ServiceDescriptor.Scoped infers its type argument from instance, so the registered
			// service type is the static TService.
			collection.Add(ServiceDescriptor.Scoped(instance, name));
			return collection;
		}

		public static IServiceCollection AddScoped<TService>(this IServiceCollection collection, Func<TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(collection);
			Contract.NotNullAllowStructs(factory);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotImplementedException("Scoped Deferred services not yet implemented!");
			}

			collection.Add(ServiceDescriptor.Scoped(factory, name));
			return collection;
		}

		public static IServiceCollection AddScoped<TService>(this IServiceCollection collection, Func<IServiceProvider, TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(collection);
			Contract.NotNullAllowStructs(factory);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotImplementedException("Scoped Deferred services not yet implemented!");
			}

			collection.Add(ServiceDescriptor.Scoped(factory, name));
			return collection;
		}

		public static IServiceCollection AddScoped<TService, TImplementation>(this IServiceCollection collection, string name = null)
			where TImplementation : TService
		{
			Contract.NotNull(collection);
			if (IsDeferredServiceType(typeof(TService)))
			{
				throw new NotImplementedException("Scoped Deferred services not yet implemented!");
			}
			// Both type arguments are checked, so a Deferred<X> can be neither the scoped service
			// nor its implementation.
			if (IsDeferredServiceType(typeof(TImplementation)))
			{
				throw new NotImplementedException("Scoped Deferred services not yet implemented!");
			}

			collection.Add(ServiceDescriptor.Scoped<TService, TImplementation>(name));
			return collection;
		}

		#endregion

	}

}
