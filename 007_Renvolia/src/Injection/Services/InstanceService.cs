/*
 * Serves an instance registered up front. InstanceService hands the descriptor's InstanceSingleton
 * to a ConstantCallSite. Its Handler returns that same object on every call, and its expression
 * embeds it as a constant typed as the service type. Nothing is built or compiled later, so
 * Optimize has nothing to do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;

namespace Renvolia.Injection.Services
{

	[DebuggerDisplay("{Descriptor." + nameof(ServiceDescriptor.ServiceType) + ".Name}")]
	internal class InstanceService : IService
	{
		public InstanceService(ServiceDescriptor descriptor)
		{
			this.Descriptor = descriptor;
		}

		#region IService...

		string? IService.Name => this.Descriptor.Name;

		Type IService.ServiceType => this.Descriptor.ServiceType;

		ServiceLifetime IService.Lifetime => this.Descriptor.Lifetime;

		public ServiceDescriptor Descriptor { get; }

		/// <summary>
		/// Needs neither provider nor call chain, so callers inside the assembly can build the call
		/// site directly.
		/// </summary>
		internal IServiceCallSite CreateCallSite()
		{
			return new ConstantCallSite(this.Descriptor.ServiceType, this.Descriptor.InstanceSingleton!);
		}

		public IServiceCallSite? CreateCallSite(ServiceProvider provider, ISet<Type> callChain)
		{
			return CreateCallSite();
		}

		#endregion

	}

	[DebuggerDisplay("[{" + nameof(Type) + ".Name}]")]
	internal sealed class ConstantCallSite : IServiceCallSite
	{
		public ConstantCallSite(Type type, object instance)
		{
			this.Type = type;
			this.Instance = instance;
			this.Handler = (ServiceProvider _) => instance;
		}

		private object Instance { get; }

		private Type Type { get; }

		public Func<ServiceProvider, object> Handler { get; }

		public void Optimize()
		{
		}

		public Expression ToExpression(Expression builder)
		{
			return Expression.Constant(this.Instance, this.Type);
		}
	}

}
