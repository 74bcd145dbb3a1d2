/*
 * Describes one service registration as an immutable record: the service type, an optional name, a
 * lifetime, and at most one source for the instance, which is a ready value, a factory delegate or
 * a constructor. Each public constructor sets one source. The static Singleton, Scoped and
 * Transient helpers first validate implementation types and pick the single public constructor.
 * Equality and hashing look only at service type, name and lifetime, so registrations that differ
 * only in their source compare equal. GetConcreteType derives the implementation type from
 * whichever source is set, and the collection extensions use it to tell multiple registrations
 * apart.
 */
namespace Renvolia.Injection
{
	using System;
	using System.Diagnostics;
	using System.Linq;
	using System.Reflection;
	using System.Collections.Concurrent;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Describes a service registration</summary>
	[DebuggerDisplay("{Lifetime}, {ServiceType.Name}")]
	public sealed class ServiceDescriptor : IEquatable<ServiceDescriptor>
	{

		/// <summary>Service Type</summary>
		public Type ServiceType { get; }

		/// <summary>
		/// Decides how instances are produced and shared; the values used in this code are
		/// Singleton, Scoped, Transient and Deferred.
		/// </summary>
		public ServiceLifetime Lifetime { get; }

		/// <summary>
		/// Null means an unnamed registration; names are compared with ordinal string equality.
		/// </summary>
		public string Name { get; }

		public ServiceDescriptor(ServiceLifetime lifetime, Type type, object value, string name)
			: this(lifetime, type, name)
		{
			// Only lifetimes that hand out one prebuilt value are accepted, so Transient, which
			// produces a fresh instance per request, throws. The value itself may be null, in
			// which case no source property is set at all.
			switch (lifetime)
			{
				case ServiceLifetime.Singleton:
				case ServiceLifetime.Scoped:
				case ServiceLifetime.Deferred:
					break;
				default:
					throw new ArgumentException("Already instantiated value can only be published with a Singleton, Scoped or Deferred lifetime", nameof(lifetime));
			}

			this.InstanceSingleton = value;
		}

		/// <summary>
		/// The delegate is kept untyped; GetConcreteType later reads its result type back from the
		/// delegate type's generic arguments.
		/// </summary>
		public ServiceDescriptor(ServiceLifetime lifetime, Type type, Delegate factory, string name)
			: this(lifetime, type, name)
		{
			Contract.NotNull(factory);

			this.InstanceFactory = factory;
		}

		public ServiceDescriptor(ServiceLifetime lifetime, Type type, ConstructorInfo ctor, string name)
			: this(lifetime, type, name)
		{
			Contract.NotNull(ctor);

			this.InstanceCtor = ctor;
		}

		/// <summary>
		/// Shared by every public constructor: the type must not be null, while the name may be
		/// null.
		/// </summary>
		private ServiceDescriptor(ServiceLifetime lifetime, Type type, string name)
		{
			Contract.NotNull(type);

			this.ServiceType = type;
			this.Lifetime = lifetime;
			this.Name = name;
		}

		public Delegate InstanceFactory { get; }

		public object InstanceSingleton { get; }

		public ConstructorInfo InstanceCtor { get; }

		public override bool Equals(object obj)
		{
			return obj is ServiceDescriptor sd && Equals(sd);
		}

		public override int GetHashCode()
		{
			// Hashes the same three fields that Equals compares, so equal descriptors get equal
			// hashes; a null name contributes 0.
			return HashCodes.Combine(
				this.ServiceType.GetHashCode(),
				this.Name?.GetHashCode() ?? 0,
				(int) this.Lifetime);
		}

		public bool Equals(ServiceDescriptor other)
		{
			// Type objects are compared by reference, which matches type identity for runtime
			// types. The instance source is ignored, so two unnamed IClock singletons holding
			// different values are equal.
			return other != null
				&& object.ReferenceEquals(other.ServiceType, this.ServiceType)
				&& string.Equals(other.Name, this.Name)
				&& other.Lifetime == this.Lifetime;
		}

		public Type GetConcreteType()
		{
			// /!\ in case of deferred service, those might be null
			if (this.InstanceCtor != null)
			{
				// Constructor source: the declaring class of the chosen constructor is the
				// implementation type.
				return this.InstanceCtor.DeclaringType;
			}
			if (this.InstanceFactory != null)
			{
				var args = this.InstanceFactory.GetType().GenericTypeArguments;
				// Factory source: the last generic argument of the delegate type is its declared
				// return type. For example, Func<IServiceProvider, TextLogProvider> gives
				// TextLogProvider, whatever runtime type the factory actually returns.
				return args[args.Length - 1];
			}
			if (this.InstanceSingleton != null)
			{
				if (this.Lifetime == ServiceLifetime.Deferred)
				{
					var deferred = ((Deferred) this.InstanceSingleton);
					var instance = deferred.GetInstance(false);
					// Deferred source: the runtime type of the instance when GetInstance(false)
					// returns one, otherwise the Deferred's own ServiceType.
					return instance?.GetType() ?? deferred.ServiceType;
				}
				// Ready value: its runtime type, so a value registered as IClock reports the
				// concrete class of that value.
				return this.InstanceSingleton.GetType();
			}
			// With no source set (a null value), this falls back to the service type, which
			// TryAddEnumerable treats as impossible to distinguish.
			return this.ServiceType;
		}

		internal static ConstructorInfo GetBestConstructor(Type type)
		{
			// ensure type is not an interface or abstract
			if (type.IsInterface)
			{
				throw new InvalidOperationException("Type " + type.Name + " is an interface and cannot be used as a concrete implementation for dependency injection");
			}

			// Types that are not classes, such as structs and enums, are refused even though a
			// struct always has a default constructor.
			if (!type.IsClass)
			{
				throw new InvalidOperationException("Type " + type.Name + " is not a class and cannot be used as a concrete implementation for dependency injection");
			}

			if (type.IsAbstract)
			{
				throw new InvalidOperationException("Type " + type.Name + " is abstract and cannot be used as a concrete implementation for dependency injection");
			}

			var ctors = type.GetConstructors()
				.Where((c) => c.IsPublic)
				.ToList();

			if (ctors.Count == 0)
			{
				throw new InvalidOperationException("Type " + type.Name + " does not have any public constructor. must either add a public constructor, or register the type using a singleton instance or a factory lambda function.");
			}

			// Exactly one public constructor is required. For example, a class exposing both a
			// parameterless constructor and one taking IClock throws NotSupportedException rather
			// than having one chosen.
			if (ctors.Count > 1)
			{
				throw new NotSupportedException("Type " + type.Name + " has multiple candidate constructors which is currently not supported.");
			}

			return ctors[0];
		}

		private static void EncureImplementationTypeIsValid(Type serviceType, Type implementationType)
		{
			// Runs before constructor selection, so an interface or abstract TImplementation fails
			// with this message rather than with the one from GetBestConstructor.
			if (implementationType.IsInterface || implementationType.IsAbstract)
			{
				throw FailImplementationTypeCannotBeInterfaceOrAbstract(implementationType);
			}

			if (!serviceType.IsAssignableFrom(implementationType))
			{
				throw FailImplementationTypeDoesNotDeriveFromServiceType(implementationType, serviceType);
			}
		}

		/// <summary>
		/// The helpers build and return the exception, so callers keep an explicit throw statement
		/// while the message formatting stays in a separate, non-inlined method.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailImplementationTypeCannotBeInterfaceOrAbstract(Type implementationType)
		{
			return new InvalidOperationException("The implementation type '" + implementationType.FullName + "' cannot be an interface or abstract class.");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailImplementationTypeDoesNotDeriveFromServiceType(Type implementationType, Type serviceType)
		{
			return new InvalidOperationException($"The implementation type '{implementationType} does not implement or derive from service type '{serviceType.FullName}'! Make sure that you are reference the correct type, or that it implement the correct interfaces or derive from the expected base class.");
		}

		public static ServiceDescriptor Singleton(Type type, object instance, string name = null)
		{
			return new ServiceDescriptor(ServiceLifetime.Singleton, type, instance, name);
		}

		public static ServiceDescriptor Singleton<TService>(TService instance, string name = null)
		{
			return new ServiceDescriptor(ServiceLifetime.Singleton, typeof(TService), instance, name);
		}

		public static ServiceDescriptor Singleton<TService>(Deferred<TService> deferred, string name = null)
			where TService : class
		{
			// The Deferred is registered under TService itself with Deferred lifetime, not under
			// Deferred<TService>, matching the alias that the collection extensions add.
			return new ServiceDescriptor(ServiceLifetime.Deferred, typeof(TService), deferred, name);
		}

		public static ServiceDescriptor Singleton(Type serviceType, Type implementationType, string name = null)
		{
			// The constructor is chosen from implementationType now, so GetConcreteType later
			// reports implementationType through the constructor's declaring type.
			return new ServiceDescriptor(ServiceLifetime.Singleton, serviceType, GetBestConstructor(implementationType), name);
		}

		public static ServiceDescriptor Singleton<TService, TImplementation>(string name = null)
			where TImplementation : class, TService
		{
			EncureImplementationTypeIsValid(typeof(TService), typeof(TImplementation));

			return new ServiceDescriptor(ServiceLifetime.Singleton, typeof(TService), GetBestConstructor(typeof(TImplementation)), name);
		}

		public static ServiceDescriptor Singleton<TService>(Func<TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(factory);

			return new ServiceDescriptor(ServiceLifetime.Singleton, typeof(TService), factory, name);
		}

		public static ServiceDescriptor Singleton<TService>(Func<IServiceProvider, TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(factory);

			return new ServiceDescriptor(ServiceLifetime.Singleton, typeof(TService), factory, name);
		}

		public static ServiceDescriptor Scoped<TService>(TService instance, string name = null)
		{
			// The type argument, not the runtime type of instance, becomes the service type.
			return new ServiceDescriptor(ServiceLifetime.Scoped, typeof(TService), instance, name);
		}

		public static ServiceDescriptor Scoped<TService, TImplementation>(string name = null)
			where TImplementation : TService
		{
			EncureImplementationTypeIsValid(typeof(TService), typeof(TImplementation));

			return new ServiceDescriptor(ServiceLifetime.Scoped, typeof(TService), GetBestConstructor(typeof(TImplementation)), name);
		}

		public static ServiceDescriptor Scoped<TService>(Func<TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(factory);

			return new ServiceDescriptor(ServiceLifetime.Scoped, typeof(TService), factory, name);
		}

		public static ServiceDescriptor Scoped<TService>(Func<IServiceProvider, TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(factory);

			return new ServiceDescriptor(ServiceLifetime.Scoped, typeof(TService), factory, name);
		}

		public static ServiceDescriptor Transient(Type serviceType, Type implementationType, string name = null)
		{
			// Transient descriptors are built only from constructors or factories, since the value
			// constructor rejects the Transient lifetime.
			return new ServiceDescriptor(ServiceLifetime.Transient, serviceType, GetBestConstructor(implementationType), name);
		}

		public static ServiceDescriptor Transient<TService, TImplementation>(string name = null)
			where TImplementation : TService
		{
			EncureImplementationTypeIsValid(typeof(TService), typeof(TImplementation));

			return new ServiceDescriptor(ServiceLifetime.Transient, typeof(TService), GetBestConstructor(typeof(TImplementation)), name);
		}

		public static ServiceDescriptor Transient<TService>(Func<TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(factory);

			return new ServiceDescriptor(ServiceLifetime.Transient, typeof(TService), factory, name);
		}

		public static ServiceDescriptor Transient<TService>(Func<IServiceProvider, TService> factory, string name = null)
			where TService : class
		{
			Contract.NotNull(factory);

			return new ServiceDescriptor(ServiceLifetime.Transient, typeof(TService), factory, name);
		}

	}

}
