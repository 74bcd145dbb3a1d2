#nullable enable

namespace Renvolia.Injection.Services
{

	public class OptionsManager<TOptions> : IOptions<TOptions> where TOptions : class, new()
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="factory">The factory to use to create options.</param>
		public OptionsManager(IOptionsFactory<TOptions> factory)
		{
			this.Factory = factory;
		}

		private IOptionsFactory<TOptions> Factory { get; }

		/// <summary>
		/// Each manager has its own cache, so options are built once per name for this manager's
		/// lifetime.
		/// </summary>
		private OptionsCache<TOptions> Cache { get; } = new OptionsCache<TOptions>();

		/// <summary>
		/// The default configured <typeparamref name="TOptions"/> instance.
		/// </summary>
		public TOptions Value => Get(string.Empty);

		/// <summary>
		/// Returns a configured <typeparamref name="TOptions"/> instance with the given <paramref name="name"/>.
		/// </summary>
		public virtual TOptions Get(string? name)
		{
			// Normalized before the closure, so the factory receives "" rather than null.
			name = name ?? string.Empty;
			return this.Cache.GetOrAdd(name, () => this.Factory.Create(name));
		}

	}

}
