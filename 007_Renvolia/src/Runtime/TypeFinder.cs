using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Renvolia.Runtime
{
	/// <summary>Helper class to build <see cref="ITypeFinder{T}"/> instances</summary>
	public static class TypeFinder
	{

		/// <summary><see cref="ITypeFinder{T}"/> that looks for types in the assemblies of the <see cref="AppDomain.CurrentDomain"/></summary>
		public static Func<IEnumerable<Assembly>> FromAppDomain()
		{
			// The assembly list is read each time the returned function runs, so assemblies loaded
			// later are included.
			return () => AppDomain.CurrentDomain.GetAssemblies();
		}

		/// <summary><see cref="ITypeFinder{T}"/> that looks for types in the assemblies of the <see cref="Assembly.GetEntryAssembly"/></summary>
		public static Func<IEnumerable<Assembly>> FromEntryAssembly()
		{
			return () => new [] { Assembly.GetEntryAssembly() };
		}

		/// <summary><see cref="ITypeFinder{T}"/> that looks for types in the assemblies of the <see cref="Assembly.GetExecutingAssembly"/></summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Func<IEnumerable<Assembly>> FromExecutingAssembly()
		{
			// The caller's assembly is captured here, outside the lambda, because inside it the
			// executing assembly would be the one containing TypeFinder.
			var assembly = Assembly.GetCallingAssembly();
			return () => new[] { assembly };
		}

		/// <summary><see cref="ITypeFinder{T}"/> that looks for types in the several assemblies</summary>
		public static Func<IEnumerable<Assembly>> FromAssemblies(params Assembly[] assemblies)
		{
			// The array itself is captured, so later edits to its elements are visible.
			return () => assemblies;
		}
		/// <summary><see cref="ITypeFinder{T}"/> that looks for types in the several assemblies</summary>
		public static Func<IEnumerable<Assembly>> FromAssemblies(IEnumerable<Assembly> assemblies)
		{
			// The sequence is materialized now; later changes to it are not seen.
			return TypeFinder.FromAssemblies(assemblies.ToArray());
		}

	}

	public sealed class TypeFinder<T> : ITypeFinder<T>
	{

		public TypeFinder(Func<IEnumerable<Assembly>> assemblies)
		{
			// Types are reloaded on every GetDerivedTypes call. Types of an assembly that cannot be
			// loaded are skipped.
			this.Source = () => assemblies().SelectMany(ass => GetLoadableTypes(ass));
		}

		private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}

		public TypeFinder(Func<IEnumerable<Type>> types)
		{
			this.Source = types;
		}

		private Func<IEnumerable<Type>> Source { get; }

		public IEnumerable<Type> GetDerivedTypes()
		{
			foreach(var type in this.Source())
			{
				// Also matches T itself, interfaces and abstract types, not only concrete
				// subclasses.
				if (typeof(T).IsAssignableFrom(type))
				{
					yield return type;
				}
			}
		}
	}

}
