namespace Renvolia.Web.Mvc
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Bundles;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;

	/// <summary>Controller Factory that can serve content from multiple bundles</summary>
	public class MvcBundleControllerFactory : IMvcBundleControllerFactory
	{
		private readonly string m_name;
		private readonly IDspContentProvider m_customProvider;

		/// <summary>
		/// Keys are ordinal, so bundle names that differ only in case are distinct.
		/// </summary>
		private readonly Dictionary<string, IDspContentBundle> m_bundles = new Dictionary<string, IDspContentBundle>(StringComparer.Ordinal);

		/// <summary>Creates a controller factory with multiple bundles</summary>
		/// <param name="name">Name of the controller (by default, "Bundles")</param>
		/// <param name="customProvider">Custom content provider</param>
		public MvcBundleControllerFactory(string name = null, IDspContentProvider customProvider = null)
		{
			m_name = name ?? "Bundles";
			m_customProvider = customProvider;
		}

		/// <summary>Adds a bundle to this factory</summary>
		/// <param name="bundle">Descriptor of the bundle to add</param>
		public void Publish(IDspContentBundle bundle)
		{
			Contract.NotNull(bundle, nameof(bundle));

			// Names must be unique per factory; a duplicate throws instead of replacing the
			// existing bundle.
			if (m_bundles.ContainsKey(bundle.Name)) throw new InvalidOperationException("There is already a bundle named '" + bundle.Name + "' on this bundle factory");

			m_bundles.Add(bundle.Name, bundle);
		}

		public Type ControllerType => typeof(MvcBundleController);

		public string ControllerName => m_name;

		public string VirtualPath => null;

		public bool IsReusable => false;

		public IDspContentProvider CustomProvider => m_customProvider;

		/// <summary>
		/// Returns a copy, so later Publish calls do not change it.
		/// </summary>
		public ReadOnlyCollection<IDspContentBundle> Bundles => m_bundles.Values.ToList().AsReadOnly();

		public virtual MvcController CreateController(MvcControllerContext context)
		{
			// even if not reusable, the controller will be created and returned by the Action Handler
			return new MvcBundleController();
		}

		public virtual void ReleaseController(MvcController controller)
		{
			// Controllers are never reused: each one is disposed when it is given back.
			if (controller is IDisposable disp) disp.Dispose();
		}

		public IList<IMvcAction> EnumActions()
		{
			// Builds new handlers on every call, one for each bundle published so far.
			return m_bundles.Values
				.Select((bundle) => (IMvcAction) new MvcBundleActionHandler(this, bundle))
				.ToList();
		}

		public string GetActionUrl(string action)
		{
			return null;
		}

	}
}
