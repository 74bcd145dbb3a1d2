namespace Renvolia.Injection
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Context used to store temporary state information about modules, during the startup phase</summary>
	[DebuggerDisplay("Module={Module.Name}, State={State}, Height={Height}")]
	internal sealed class ModuleContext : IEquatable<ModuleContext>
	{

		/// <summary>List of services exported (public) by the module at startup</summary>
		public ServiceCollection Exports { get; } = new ServiceCollection();

		/// <summary>List of direct imports used by the module</summary>
		public HashSet<ModuleContext> Imports { get; } = new HashSet<ModuleContext>();

		/// <summary>List of direct children of this module (that directly consume one more more services from this module)</summary>
		public HashSet<ModuleContext> Children { get; } = new HashSet<ModuleContext>();

		/// <summary>List of names of all modules that are this module as a dependency (direct or indirect)</summary>
		public HashSet<string> MergedImports { get; } = new HashSet<string>(StringComparer.Ordinal);

		/// <summary>Initialize a new service module context</summary>
		/// <param name="module">Instance of the service module</param>
		public ModuleContext(IServiceModule module)
		{
			// Module.Name must be non-null, because hashing and equality both use it.
			this.Module = module;
		}

		/// <summary>Instance of the service module</summary>
		public IServiceModule Module { [DebuggerStepThrough] get; }

		/// <summary>Ordering state of this module (during the initialization process)</summary>
		public ServiceModuleState State { [DebuggerStepThrough] get; set; }

		/// <summary>Height of this context in the dependency graph</summary>
		/// <remarks>There are no dependency with the same height, so all modules with the same height can be initialized in parallel (they are already sorted in depency order after Bind())</remarks>
		public int Height { get; set; }

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			return obj is ModuleContext ctx && this.Equals(ctx);
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			// Identity is the module name alone, which matches the key of the host's module map.
			// Two contexts with the same name are therefore equal.
			return this.Module.Name.GetHashCode();
		}

		/// <inheritdoc />
		public bool Equals(ModuleContext other)
		{
			return other != null && string.Equals(this.Module.Name, other.Module.Name);
		}
	}

}
