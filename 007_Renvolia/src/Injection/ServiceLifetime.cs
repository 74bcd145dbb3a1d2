namespace Renvolia.Injection
{

	/// <summary>How long an instance of a registered service lives (see <see cref="ServiceDescriptor"/>)</summary>
	public enum ServiceLifetime
	{
		/// <summary>One instance for the whole application</summary>
		Singleton,
		/// <summary>One instance per scope</summary>
		Scoped,
		/// <summary>A new instance on each use</summary>
		Transient,
		/// <summary>One instance, resolved at a later time (see <see cref="Deferred{TService}"/>)</summary>
		Deferred,
	}

}
