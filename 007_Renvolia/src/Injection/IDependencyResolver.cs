namespace Renvolia.Injection
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	/// <summary>Provider that maps each service type to the delegate that returns its instance (see <see cref="DependencyResolver"/>)</summary>
	public interface IDependencyResolver : IServiceProvider
	{
		/// <summary>Registers or replaces the delegate of <paramref name="type"/></summary>
		void Register(Type type, Func<object?> activator);

		/// <summary>Returns true if <paramref name="type"/> was registered</summary>
		bool Remove(Type type);

		bool Supports(Type type);

		ReadOnlyCollection<KeyValuePair<Type, Func<object?>>> GetRegisteredServices();
	}

}
