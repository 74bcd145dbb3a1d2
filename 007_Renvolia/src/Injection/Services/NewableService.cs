/*
 * Turns a service descriptor into a call site that builds the service by running its instance
 * constructor. CreateCallSite asks the provider for one call site per constructor parameter,
 * passing along the service's name and the shared callChain set. An unresolved parameter falls
 * back to its declared default value, or fails if it has none. The resulting ConstructorCallSite
 * first builds instances through reflection. After Optimize, it uses a delegate compiled by
 * ServiceProvider.CompileExpression, and ToExpression offers the same construction as an
 * expression tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;

namespace Renvolia.Injection.Services
{

	[DebuggerDisplay("{Descriptor.ServiceType.Name}")]
	internal class NewableService : IService
	{

		/// <summary>Name of this service</summary>
		string IService.Name => this.Descriptor.Name;

		/// <summary>Type of service</summary>
		Type IService.ServiceType => this.Descriptor.ServiceType;

		/// <summary>Lifetime of that service</summary>
		ServiceLifetime IService.Lifetime => this.Descriptor.Lifetime;

		/// <summary>Metadata about this service</summary>
		public ServiceDescriptor Descriptor { get; }

		public NewableService(ServiceDescriptor descriptor)
		{
			this.Descriptor = descriptor;
		}

		public IServiceCallSite CreateCallSite(ServiceProvider provider, ISet<Type> callChain)
		{
			var ctor = this.Descriptor.InstanceCtor;

			var parameters = ctor.GetParameters();
			IServiceCallSite[] arguments;
			if (parameters.Length > 0)
			{
				string name = this.Descriptor.Name;
				arguments = new IServiceCallSite[parameters.Length];

				for(int i = 0; i < parameters.Length; i++)
				{
					var p = parameters[i];

					// The same callChain set is handed to every parameter lookup, so each argument
					// is resolved with the chain of the service that requested it.
					var service = provider.GetServiceCallSite(p.ParameterType, name, callChain);

					if (service == null)
					{
						if (!p.HasDefaultValue)
						{
							throw new InvalidOperationException($"Cannot create an instance of type '{this.Descriptor.ServiceType.Name}' because of required constructor parameter '{p.Name}' of type {Serialization.TypeHelper.GetFriendlyName(p.ParameterType)} that is not defined. Did you forget to register this type?");
						}
						// An optional parameter whose type is not registered gets its declared
						// default as a constant. For example, `int retries = 3` becomes a constant
						// call site yielding 3.
						service = new ConstantCallSite(p.ParameterType, p.DefaultValue);
					}

					arguments[i] = service;
				}
			}
			else
			{
				// A parameterless constructor gets an empty argument list, so Invoke later takes
				// its zero-argument branch.
				arguments = Array.Empty<IServiceCallSite>();
			}

			return new ConstructorCallSite(this.Descriptor.ServiceType, ctor, arguments);
		}

		[DebuggerDisplay("[{" + nameof(Type) + ".Name}]")]
		sealed class ConstructorCallSite : IServiceCallSite
		{
			private Type Type { get; }
			private ConstructorInfo Ctor { get; }
			private IServiceCallSite[] Arguments { get; }
			private volatile bool m_compiled;

			public ConstructorCallSite(Type type, ConstructorInfo ctor, IServiceCallSite[] arguments)
			{
				this.Type = type;
				this.Ctor = ctor;
				this.Arguments = arguments;
				// Until Optimize runs, Handler points to the reflection-based Invoke below.
				this.Handler = new Func<ServiceProvider, object>(Invoke);
			}

			/// <summary>Optimized service resolver that converts the service callsite to an expression that can be compiled and turned into the final delegate()</summary>
			public Func<ServiceProvider, object> Handler { get; private set; }

			public void Optimize()
			{
				// The flag is set before compiling, so any later call returns at once instead of
				// rebuilding the delegate.
				if (this.m_compiled) return;

				this.m_compiled = true;

				//compile a Expression to an optimized lambda
				this.Handler = ServiceProvider.CompileExpression(this.Type, this);
			}

			private object Invoke(ServiceProvider provider)
			{
				var ctor = this.Ctor;
				// Open generic types are rejected only when an instance is requested, not when the
				// call site is created.
				if (this.Type.IsGenericTypeDefinition)
				{
					// this means that the instance type is the service type OR an open generic type
					if (Debugger.IsAttached) Debugger.Break();
					throw new NotSupportedException("Creating open generic types is not yet supported!");
				}

				var args = this.Arguments;
				if (args.Length == 0)
				{ // no parameters require injection
					return ctor.Invoke(Array.Empty<object>());
				}

				// We need to forward the call to the final constructor
				var a = new object[args.Length];
				for (int i = 0; i < args.Length; i++)
				{
					var arg = args[i];
					// Each argument is produced through its own Handler, so arguments that are
					// already optimized use their compiled delegates.
					a[i] = arg.Handler(provider);
				}

				return ctor.Invoke(a);
			}

			public Expression ToExpression(Expression builder)
			{
				var args = new Expression[this.Arguments.Length];
				var parameters = this.Ctor.GetParameters();
				for (int i = 0; i < args.Length; i++)
				{
					var expr = this.Arguments[i].ToExpression(builder);
					// Expression.New requires each argument's type to match its parameter type.
					// For example, an argument expression typed as object that feeds a string
					// parameter is wrapped in a cast here.
					if (expr.Type != parameters[i].ParameterType)
					{
						expr = Expression.Convert(expr, parameters[i].ParameterType);
					}
					args[i] = expr;
				}
				return Expression.New(this.Ctor, args);
			}
		}
	}
}
