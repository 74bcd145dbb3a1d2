using System;
using System.Collections.Generic;
using System.Reflection;
using Renvolia.Injection;

namespace Renvolia.Runtime
{
	public static class TypeFinderServiceCollectionExtensions
	{

		/// <summary>Registers a singleton <see cref="ITypeFinder{T}"/> that returns types by searching among several assemblies</summary>
		/// <param name="services">Service collection where to register the type finder</param>
		/// <param name="assemblies">List of assemblies to search</param>
		public static IServiceCollection AddTypeFinder<T>(this IServiceCollection services, IEnumerable<Assembly> assemblies)
		{
			// The sequence is captured as is and re-enumerated on each GetDerivedTypes call,
			// unlike TypeFinder.FromAssemblies, which copies it first.
			return services.AddTypeFinder(new TypeFinder<T>(() => assemblies));
		}

		/// <summary>Registers a singleton <see cref="ITypeFinder{T}"/> that returns types by searching among a predefined list of types</summary>
		/// <param name="services">Service collection where to register the type finder</param>
		/// <param name="types">List of types to scan</param>
		public static IServiceCollection AddTypeFinder<T>(this IServiceCollection services, IEnumerable<Type> types)
		{
			// The type sequence is re-enumerated on each GetDerivedTypes call, so a lazy or
			// changing sequence yields different results each time.
			return services.AddTypeFinder(new TypeFinder<T>(() => types));
		}

		/// <summary>Registers a singleton <see cref="ITypeFinder{T}"/> that returns types by searching among several assemblies</summary>
		/// <param name="services">Service collection where to register the type finder</param>
		/// <param name="assemblies">List of assemblies to search</param>
		public static IServiceCollection AddTypeFinder<T>(this IServiceCollection services, Func<IEnumerable<Assembly>> assemblies)
		{
			return services.AddTypeFinder(new TypeFinder<T>(assemblies));
		}

		/// <summary>Registers a singleton <see cref="ITypeFinder{T}"/> that returns types by executing a shared <see cref="TypeFinder{T}"/> instance</summary>
		/// <param name="services">Service collection where to register the type finder</param>
		/// <param name="finder"><see cref="ITypeFinder{T}"/> instance that will return type instances</param>
		public static IServiceCollection AddTypeFinder<T>(this IServiceCollection services, ITypeFinder<T> finder)
		{
			// Every overload ends here; the single finder instance given is what gets registered
			// and shared by all consumers.
			services.AddSingleton(finder);
			return services;
		}

	}
}
