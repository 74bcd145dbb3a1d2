/*
 * Resolves services for a dependency-injection container made of one root provider and any number
 * of child scopes that share a single service table. A request becomes a ServiceName, which maps
 * to a cached handler in the shared table. On a miss, the provider walks the registrations to
 * build a call site, checks for dependency cycles along the way, and wraps the result according to
 * its lifetime. Singleton values live once in the root, while scoped values live in each child's
 * own cache. Disposing a provider disposes whatever values it has already created.
 */
namespace Renvolia.Injection
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Collections.Lookup;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection.Services;
	using Renvolia.Serialization;
	using Renvolia.Threading;

	/// <summary>Class that is the core service provider of the static service container</summary>
	internal sealed class ServiceProvider : IServiceProvider, INamedServiceProvider, IServiceActivator, IDisposable
	{
		#region Nested Types...

		/// <summary>
		/// Key for a realized service: the exact Type, matched by reference, and an optional name,
		/// matched with ordinal comparison.
		/// </summary>
		[DebuggerNonUserCode]
		public struct ServiceName : IEquatable<ServiceName>
		{
			public readonly Type Type;
			public readonly string Name;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public ServiceName(Type type, string name)
			{
				this.Type = type;
				this.Name = name;
			}

			public bool Equals(ServiceName other)
			{
				return ReferenceEquals(this.Type, other.Type)
				  && string.Equals(this.Name, other.Name);
			}

		}

		/// <summary>
		/// Shared by the root and every scope created from it. It holds the registrations grouped
		/// by service type, plus caches of compiled handlers keyed by service name and by activated
		/// concrete type.
		/// </summary>
		internal sealed class ServiceTable
		{
			private HashLookup<Type, IService> BoundServices { get; } = new HashLookup<Type, IService>(TypeEqualityComparer.Default);

			public Dictionary<ServiceName, Func<ServiceProvider, object>> RealizedServices { get; } = new Dictionary<ServiceName, Func<ServiceProvider, object>>();

			public Dictionary<Type, Func<ServiceProvider, object>> RealizedActivators { get; } = new Dictionary<Type, Func<ServiceProvider, object>>(TypeEqualityComparer.Default);

			public ServiceTable(IEnumerable<ServiceDescriptor> descriptors)
			{
				foreach (var descriptor in descriptors)
				{
					this.Add(descriptor);
				}
			}

			/// <summary>
			/// Picks the service implementation from the descriptor. A preset instance becomes a
			/// DeferredService if its lifetime is Deferred and an InstanceService otherwise. A
			/// factory becomes a FactoryService. Anything else becomes a NewableService.
			/// </summary>
			internal static IService CreateService(ServiceDescriptor descriptor)
			{
				if (descriptor.InstanceSingleton != null)
				{
					if (descriptor.Lifetime == ServiceLifetime.Deferred)
					{
						return new DeferredService(descriptor);
					}

					return new InstanceService(descriptor);
				}

				if (descriptor.InstanceFactory != null)
				{
					return new FactoryService(descriptor);
				}

				return new NewableService(descriptor);
			}

			public void Add(ServiceDescriptor descriptor)
			{
				Add(descriptor.ServiceType, CreateService(descriptor));
			}

			public void Add(Type type, IService service)
			{
				this.BoundServices.Add(type, service);
			}

			/// <summary>
			/// Returns the first service in the type's group whose Name equals the requested name.
			/// A null name matches only services registered with a null name. A type with no group
			/// or an empty group yields false with a null entry.
			/// </summary>
			public bool TryGetEntry(Type type, string name, out IService entry)
			{
				entry = null;
				var list = BoundServices.GetGrouping(type, false);
				if (list == null || list.Count == 0) return false;
				foreach (var service in list)
				{
					if (string.Equals(service.Name, name))
					{
						entry = service;
						return true;
					}
				}
				return false;
			}

			public IEnumerable<IService> FindServices(Func<IService, bool> predicate)
			{
				foreach (var grouping in this.BoundServices)
				{
					foreach (var service in grouping)
					{
						if (predicate(service)) yield return service;
					}
				}
			}

			public IEnumerable<IService> FindServices(Func<Type, bool> predicate)
			{
				foreach (var grouping in this.BoundServices)
				{
					if (predicate(grouping.Key))
					{
						foreach (var service in grouping)
						{
							yield return service;
						}
					}
				}
			}

			/// <summary>
			/// Lazily yields every service whose registered type can be assigned to baseType. For
			/// example, asking for a base interface also returns services registered under
			/// interfaces that derive from it.
			/// </summary>
			public IEnumerable<IService> FindServices(Type baseType)
			{
				foreach (var grouping in this.BoundServices)
				{
					if (baseType.IsAssignableFrom(grouping.Key))
					{
						foreach (var service in grouping)
						{
							yield return service;
						}
					}
				}
			}

		}
		#endregion

		#region Built-In Services...

		/// <summary>
		/// Built-in entry for IServiceProvider. It is its own call site, and its handler and
		/// expression simply return the provider doing the resolving, so a scope hands back itself
		/// rather than the root.
		/// </summary>
		private sealed class ServiceProviderService : IService, IServiceCallSite
		{
			public string Name => null;

			public Type ServiceType => typeof(IServiceProvider);

			public ServiceLifetime Lifetime => ServiceLifetime.Transient;

			public IServiceCallSite CreateCallSite(ServiceProvider provider, ISet<Type> callChain)
			{
				return this;
			}

			public void Optimize()
			{ }

			public Expression ToExpression(Expression builder)
			{
				return builder;
			}

			public Func<ServiceProvider, object> Handler { get; } =
				(provider) => provider;
		}

		/// <summary>
		/// Built-in entry for IServiceActivator. Like the IServiceProvider entry, it returns the
		/// resolving provider, because ServiceProvider implements IServiceActivator.
		/// </summary>
		private sealed class ServiceActivatorService : IService, IServiceCallSite
		{
			public string Name => null;

			public Type ServiceType => typeof(IServiceActivator);

			public ServiceLifetime Lifetime => ServiceLifetime.Transient;

			public IServiceCallSite CreateCallSite(ServiceProvider provider, ISet<Type> callChain)
			{
				return this;
			}

			public void Optimize()
			{ }

			public Expression ToExpression(Expression builder)
			{
				return builder;
			}

			public Func<ServiceProvider, object> Handler { get; } =
				(provider) => provider;

		}

		#endregion

		#region Call Sites...

		/// <summary>
		/// Wraps a call site so it runs at most once. The Lazy box always runs the inner call site
		/// against the root, even when the first request comes from a scope, so a singleton's
		/// dependencies are resolved from the root.
		/// </summary>
		private sealed class SingletonCallSite : IServiceCallSite
		{
			public Lazy<object> Box { get; }

			private IServiceCallSite CallSite { get; }

			public SingletonCallSite(ServiceProvider root, IServiceCallSite callSite)
			{
				this.CallSite = callSite;
				this.Box = CreateBox(callSite, root);
				// The first call goes through InvokeFirstTime, which forces the box and then swaps
				// Handler for a closure that returns the cached value without touching the Lazy
				// again.
				this.Handler = InvokeFirstTime;
			}

			private static Lazy<object> CreateBox(IServiceCallSite callSite, ServiceProvider root)
			{
				return new Lazy<object>(() => callSite.Handler(root));
			}

			private object InvokeFirstTime(ServiceProvider provider)
			{
				var instance = this.Box.Value;
				this.Handler = MakeConstantHandler(instance);
				return instance;
			}

			private static Func<ServiceProvider, object> MakeConstantHandler(object value)
			{
				return (_) => value;
			}

			public Func<ServiceProvider, object> Handler { get; private set; }

			public void Optimize()
			{
				if (this.Box.IsValueCreated)
				{ // already cached, everything is good!
					return;
				}

				this.CallSite.Optimize();
			}

			/// <summary>
			/// Once the value exists, it is embedded as a constant in compiled code. Before that,
			/// the compiled code reads Box.Value, so creation still happens only once, through the
			/// Lazy.
			/// </summary>
			public Expression ToExpression(Expression builder)
			{
				if (this.Box.IsValueCreated)
				{
					return Expression.Constant(this.Box.Value);
				}

				return Expression.Property(Expression.Constant(this.Box), "Value");
			}

		}

		/// <summary>
		/// One instance per service is shared by all providers. The value itself is stored per
		/// scope in the resolving provider's Cached dictionary, keyed by the service.
		/// </summary>
		private sealed class ScopedCallSite : IServiceCallSite
		{
			private IService Service { get; }

			private IServiceCallSite CallSite { get; }

			public Func<ServiceProvider, object> Handler { get; }

			public ScopedCallSite(IService service, IServiceCallSite callSite)
			{
				this.Service = service;
				this.CallSite = callSite;
				this.Handler = Invoke;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private Exception FailCannotResolveScopedServiceFromRoot()
			{
				return new InvalidOperationException($"Cannot resolve Scoped service {TypeHelper.GetFriendlyName(this.Service.ServiceType)} directly on the root Service Provider. Scoped service are intended to be resolved from Scopes that can be created via the IServiceScopeFactory service.");
			}

			private object Invoke(ServiceProvider provider)
			{
				provider.ThrowIfDisposed();

				// The root has no Cached dictionary, so scoped services may only be resolved from
				// a child provider.
				if (object.ReferenceEquals(provider, provider.Root))
				{
					throw this.FailCannotResolveScopedServiceFromRoot();
				}

				Lazy<object> box;
				// Fast path under a read lock. It only looks up an existing box. Box.Value is
				// evaluated after the lock is released, so constructing the instance never blocks
				// other readers.
				using (ThreadMaster.GetReadLock(provider.CacheLock))
				{
					provider.ThrowIfDisposed();
					provider.Cached.TryGetValue(this.Service, out box);
				}

				if (box == null)
				{
					// We need to materialize the box
					return InvokeSlow(provider);
				}

				// already cached
				return box.Value;
			}

			private object InvokeSlow(ServiceProvider provider)
			{
				provider.ThrowIfDisposed();

				Lazy<object> box;
				// Double-checked under the write lock: another thread may have added the box
				// between the read lock and this point, so the existing box is reused and the
				// instance is created only once per scope.
				using (ThreadMaster.GetWriteLock(provider.CacheLock))
				{
					provider.ThrowIfDisposed();

					var service = this.Service;
					if (!provider.Cached.TryGetValue(service, out box))
					{
						box = AddBox_NeedsLocking(service, this.CallSite, provider);
					}
				}
				return box.Value;
			}

			private static Lazy<object> AddBox_NeedsLocking(IService service, IServiceCallSite callSite, ServiceProvider provider)
			{
				var box = CreateBox(callSite, provider);
				provider.Cached[service] = box;
				return box;
			}

			private static Lazy<object> CreateBox(IServiceCallSite callSite, ServiceProvider provider)
			{
				return new Lazy<object>(() => callSite.Handler(provider));
			}

			public void Optimize()
			{
				this.CallSite.Optimize();
			}

			public Expression ToExpression(Expression builder)
			{
				// Emits a call to Invoke with the builder expression as the provider argument, so
				// compiled code keeps the per-scope lookup and the check that refuses the root.
				return Expression.Call(Expression.Constant(this), "Invoke", [], builder);
			}

		}

		#endregion

		/// <summary>
		/// Guards each provider's Cached dictionary. Scoped lookups take the read lock and
		/// insertions and Dispose take the write lock.
		/// </summary>
		private readonly ReaderWriterLockSlim CacheLock = new();

		/// <summary>Flag that is set once when the service provider is disposed</summary>
		private bool m_disposed;

		/// <summary>Cache for all singleton services</summary>
		private Dictionary<IService, IServiceCallSite> Singletons { get; }

		/// <summary>Cache for all realized services either rooted in this Container or in a Scope</summary>
		/// <remarks>Not assigned for the root Container</remarks>
		private Dictionary<IService, Lazy<object>> Cached { get; }

		/// <summary>Raw service table (shared accross all scopes)</summary>
		internal ServiceTable Table { get; }

		/// <summary>The root Service Provider of this chain (is ourselves if we are root)</summary>
		private ServiceProvider Root { get; }

		/// <summary>Create a new root Service Provider</summary>
		/// <param name="descriptors">List of the services provided by this provider</param>
		public ServiceProvider(IEnumerable<ServiceDescriptor> descriptors)
		{
			// The root's Cached stays null. The built-in entries are added after the user
			// descriptors.
			this.Table = new ServiceTable(descriptors);
			this.Root = this;
			this.Singletons = [];

			this.Table.Add(typeof(IServiceProvider), new ServiceProviderService());
			this.Table.Add(typeof(IServiceActivator), new ServiceActivatorService());

			this.Table.Add(typeof(IServiceScopeFactory), new ServiceScopeFactory(this));
			this.Table.Add(typeof(IServiceStartupManager), new ServiceStartupManager(this));
		}

		/// <summary>Create a new child Service Provider</summary>
		/// <param name="provider">Parent Service Provider</param>
		internal ServiceProvider(ServiceProvider provider)
		{
			// A scope shares the table and the root's Singletons dictionary, which also holds the
			// shared ScopedCallSite wrappers. Only Cached, the store of scoped instances, is new
			// for each scope.
			this.Table = provider.Table;
			this.Root = provider.Root;
			this.Singletons = provider.Root.Singletons;
			this.Cached = [];
		}

		/// <inheritdoc />
		public bool Supports(Type serviceType, string name = null)
		{
			// Looks up only the exact type and name. It does not use the open-generic fallback
			// that GetServiceCallSite tries.
			ThrowIfDisposed();
			return this.Table.TryGetEntry(serviceType, name, out var service) && service != null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[DebuggerNonUserCode]
		public object GetService(Type serviceType)
		{
			return GetService(new ServiceName(serviceType, null));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[DebuggerNonUserCode]
		public object GetService(Type serviceType, string name)
		{
			return GetService(new ServiceName(serviceType, name));
		}

		[DebuggerNonUserCode]
		internal object GetService(ServiceName sn)
		{
			ThrowIfDisposed();
			// A cached handler from the shared table is used when one exists. Otherwise the call
			// site is built and cached first. The handler always receives this provider, so scoped
			// lookups land in the right cache.
			return (GetRealizedService(sn) ?? RealizeServiceCallSite(sn)).Invoke(this);
		}

		private Func<ServiceProvider, object> RealizeServiceCallSite(ServiceName sn)
		{ // called once for each new service per ServiceProvider
			// An unknown service is cached as a handler that returns null, so later misses for the
			// same name skip the registration walk. If two threads race here,
			// GetOrUpdateRealizedService keeps whichever handler was stored first.
			return GetOrUpdateRealizedService(sn, ActivateService(sn) ?? ((_) => null));
		}

		private Func<ServiceProvider, object> ActivateService(ServiceName sn)
		{
			// get descriptor
			var site = GetServiceCallSite(sn.Type, sn.Name, new HashSet<Type>());

			if (site == null)
			{
				return null;
			}
			return ActivateServiceCallSite(sn, site);
		}

		private Func<ServiceProvider, object> GetRealizedService(ServiceName sn)
		{
			lock (this.Table.RealizedServices)
			{
				this.Table.RealizedServices.TryGetValue(sn, out var callSite);
				return callSite;
			}
		}

		private Func<ServiceProvider, object> GetOrUpdateRealizedService(ServiceName sn, Func<ServiceProvider, object> handler)
		{
			lock (this.Table.RealizedServices)
			{
				if (this.Table.RealizedServices.TryGetValue(sn, out var continuation))
				{
					handler = continuation;
				}
				else
				{
					this.Table.RealizedServices[sn] = handler;
				}
				return handler;
			}
		}

		private void UpdateRealizedService(ServiceName sn, Func<ServiceProvider, object> handler)
		{
			lock (this.Table.RealizedServices)
			{
				this.Table.RealizedServices[sn] = handler;
			}
		}

		/// <summary>
		/// Wraps the call site with a call counter. The first two calls run the handler as it is.
		/// On the third call and later, Optimize runs and the table entry is replaced with
		/// callSite.Handler directly, so later lookups bypass this wrapper. For example, the counts
		/// 1 and 2 skip optimization, and count 3 triggers it.
		/// </summary>
		private Func<ServiceProvider, object> ActivateServiceCallSite(ServiceName sn, IServiceCallSite callSite)
		{
			int count = 0;
			return (p) =>
			{
				if (Interlocked.Increment(ref count) > 2)
				{
					callSite.Optimize();
					UpdateRealizedService(sn, callSite.Handler);
				}
				return callSite.Handler(p);
			};
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailDependencyCycleDetected(Type type, ISet<Type> callChain)
		{
			return new InvalidOperationException("Dependency cycle detected for type " + type.Name + ", that may be due to one or more of the following types: " + string.Join(", ", callChain.Select(t => t.Name)));
		}

		private bool TryGetExact(Type type, string name, out IService service)
		{
			return this.Table.TryGetEntry(type, name, out service);
		}

		private bool TryGetOpenType(Type type, string name, out IService service)
		{
			if (type.IsGenericType)
			{
				var typedef = type.GetGenericTypeDefinition();
				return this.Table.TryGetEntry(typedef, name, out service);
			}

			service = null;
			return false;
		}

		/// <summary>
		/// Builds the call site for a type and name. An exact registration is tried first. If none
		/// matches, the generic type definition is tried, so a closed type such as List&lt;int&gt;
		/// can use a registration made for List&lt;&gt;. The type stays in callChain while
		/// CreateCallSite resolves dependencies, and the finally block removes it again.
		/// </summary>
		internal IServiceCallSite GetServiceCallSite(Type type, string name, ISet<Type> callChain)
		{
			ThrowIfDisposed();

			// A type that is already in the chain means a dependency is being resolved inside
			// itself, so resolution stops with the list of types in the chain.
			if (!callChain.Add(type))
				throw FailDependencyCycleDetected(type, callChain);

			try
			{
				if (TryGetExact(type, name, out var service) || TryGetOpenType(type, name, out service))
				{
					// The dependency call site is built before the lifetime is known, and it is
					// then wrapped or returned as it is below.
					var descriptor = service.CreateCallSite(this, callChain);
					switch (service.Lifetime)
					{
						case ServiceLifetime.Singleton:
						{
							lock (this.Singletons)
							{
								ThrowIfDisposed();
								if (!this.Singletons.TryGetValue(service, out var singletonCallSite))
								{
									switch (service)
									{
										case InstanceService singleton:
										{
											// An InstanceService provides its own call site, which
											// is not wrapped in a SingletonCallSite.
											singletonCallSite = singleton.CreateCallSite();
											break;
										}
										default:
										{
											// Other singletons are wrapped so they are created
											// once, against the root, and shared by all scopes
											// through the common Singletons dictionary.
											singletonCallSite = new SingletonCallSite(this.Root, descriptor);
											break;
										}
									}
									this.Singletons.Add(service, singletonCallSite);
								}
								
								return singletonCallSite;
							}
						}
						case ServiceLifetime.Scoped:
						{
							lock (this.Singletons)
							{
								ThrowIfDisposed();

								// The scoped wrapper is shared by all providers. Each scope still
								// gets its own instance through Cached.
								if (!this.Singletons.TryGetValue(service, out var scopedCallSite))
								{
									scopedCallSite = new ScopedCallSite(service, descriptor);
									this.Singletons.Add(service, scopedCallSite);
								}
								return scopedCallSite;
							}
						}
						// Transient and Deferred call sites are returned unwrapped, so each
						// invocation runs the underlying site again.
						case ServiceLifetime.Transient:
						{
							return descriptor;
						}
						case ServiceLifetime.Deferred:
						{
							return descriptor;
						}
						default:
						{
							throw new NotSupportedException($"Invalid or unexpected lifetime '{service.Lifetime}' for service of type '{TypeHelper.GetFriendlyName(service.ServiceType)}'!");
						}
					}
				}
				return null;
			}
			finally
			{
				callChain.Remove(type);
			}
		}

		/// <summary>
		/// Creates an instance of a type that need not be registered. The creator for each concrete
		/// type is cached in the shared table.
		/// </summary>
		public object CreateObject(Type instanceType)
		{
			ThrowIfDisposed();

			Func<ServiceProvider, object> func;
			var table = this.Table.RealizedActivators;
			lock (table)
			{
				table.TryGetValue(instanceType, out func);
			}

			if (func == null)
			{
				return ActivateCreator(instanceType).Invoke(this);
			}
			return func(this);
		}

		public void ActivateObject(IRequireActivation instance)
		{
			instance.Startup(this);
		}

		public Task ActivateObjectAsync(IRequireAsyncActivation instance, CancellationToken ct)
		{
			// A token that is already cancelled returns a cancelled task without calling the
			// instance.
			if (ct.IsCancellationRequested) return Task.FromCanceled(ct);
			return instance.StartupAsync(this, ct);
		}

		public void ShutdownObject(IRequireActivation instance)
		{
			instance.Shutdown(this);
		}

		public Task ShutdownObjectAsync(IRequireAsyncActivation instance, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled(ct);
			return instance.ShutdownAsync(this, ct);
		}

		/// <summary>
		/// A type without a usable constructor is cached as a throwing generator, so later requests
		/// fail straight away without another constructor search. If another thread cached a
		/// creator first, that one is returned.
		/// </summary>
		private Func<ServiceProvider, object> ActivateCreator(Type instanceType)
		{
			Func<ServiceProvider, object> func;
			var callSite = GetCreatorCallSite(instanceType);
			if (callSite == null)
			{
				func = CreateThrowingGenerator(instanceType);
			}
			else
			{
				func = CreateGeneratorFor(callSite);
			}

			var table = this.Table.RealizedActivators;
			lock (table)
			{
				if (table.TryGetValue(instanceType, out var activator))
				{
					func = activator;
				}
				else
				{
					table[instanceType] = func;
				}
			}
			return func;
		}

		private static Func<ServiceProvider, object> CreateGeneratorFor(IServiceCallSite callSite)
		{
			return (provider) => callSite.Handler(provider);
		}

		private static Func<ServiceProvider, object> CreateThrowingGenerator(Type instanceType)
		{
			return (provider) =>
			{
				throw new InvalidOperationException($"The type '{instanceType.FullName}' is not defined by the Service Provider, and is too complex to be created without assistance. You must either simplify the type, or register it during Startup of the application.");
			};
		}

		private IServiceCallSite GetCreatorCallSite(Type instanceType)
		{
			//note: no need for an IService container here, because we don't bind this directly
			var ctor = ServiceDescriptor.GetBestConstructor(instanceType);
			if (ctor == null) return null;
			// The transient descriptor built here is only used to produce a call site. It is never
			// added to the bound services.
			var svc = ServiceTable.CreateService(new ServiceDescriptor(ServiceLifetime.Transient, instanceType, ctor, null));
			return svc.CreateCallSite(this, new HashSet<Type>());
		}

		internal static Func<ServiceProvider, object> CompileExpression(Type serviceType, IServiceCallSite callSite)
		{
			var provider = Expression.Parameter(typeof(ServiceProvider), "provider");

			// Compiles the call site's expression tree into a delegate whose only parameter is the
			// resolving provider, with tail calls enabled.
			var lambda = Expression.Lambda<Func<ServiceProvider, object>>(callSite.ToExpression(provider), true, new[] { provider });

			return lambda.Compile();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void ThrowIfDisposed()
		{
			if (m_disposed) throw FailServiceProviderAlreadyDisposed();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private ObjectDisposedException FailServiceProviderAlreadyDisposed()
		{
			return ThrowHelper.ObjectDisposedException(this, "The Service Provider has already been disposed");
		}

		public void Dispose()
		{
			if (!m_disposed)
			{
				// The flag is set before anything is disposed, so ThrowIfDisposed checks inside
				// the locks reject resolutions that start during disposal.
				m_disposed = true;
				using (var locked = ThreadMaster.GetWriteLock(this.CacheLock))
				{
					if (this.Cached != null)
					{
						foreach (var kvp in this.Cached)
						{
							// Only instances that were actually created are disposed. Boxes that
							// were never evaluated are skipped, so disposal never builds an
							// instance.
							if (kvp.Value.IsValueCreated)
							{
								(kvp.Value.Value as IDisposable)?.Dispose();
							}
						}
						this.Cached.Clear();
					}

					// Only the root disposes singletons, and only those behind a
					// SingletonCallSite. Values provided through an InstanceService call site are
					// not disposed here. Scopes leave the shared Singletons dictionary untouched.
					if (ReferenceEquals(this.Root, this))
					{ // if we are the root, we remove our singletons from everywhere
						lock (this.Singletons)
						{
							foreach (var kvp in this.Singletons)
							{
								if (kvp.Value is ServiceProvider.SingletonCallSite { Box.IsValueCreated: true } sc)
								{
									(sc.Box.Value as IDisposable)?.Dispose();
								}
							}
							this.Singletons.Clear();
						}
					}
				}
			}
		}

	}
}
