using System;

namespace Renvolia.Injection
{
	/// <summary>Service instance that will be resolved at a later time, whatever its type (see <see cref="Deferred{TService}"/>)</summary>
	public abstract class Deferred
	{

		/// <summary>Returns true if this instance has been initialized (not necessarily successfully)</summary>
		public abstract bool HasValue { get; }

		/// <summary>Type of the service that can be received from the Locator</summary>
		public abstract Type ServiceType { get; }

		/// <summary>Returns the instance, or null if it is not yet set and <paramref name="required"/> is false</summary>
		internal abstract object GetInstance(bool required = false);

		/// <summary>Creates a deferred instance of <typeparamref name="TService"/>, to be set later</summary>
		public static Deferred<TService> Of<TService>()
			where TService : class
		{
			return new Deferred<TService>();
		}

	}

}
