/*
 * Holds one application's registry of controllers and actions, and picks the action that handles a
 * request. Controllers arrive as factories: a factory with a non-empty name is stored under that
 * name, and every action it enumerates is appended to an ordered list and, when it has a full
 * name, indexed by that name. Request matching walks the list in registration order, so the
 * earliest matching action wins. Content folders and bundles also go through RegisterController,
 * and bundles are added only when CompileBundles is called. Dispose empties the collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Razor;
using Renvolia;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc.Factories;
using Renvolia.Web.Mvc.Soap;

namespace Renvolia.Web.Mvc
{
	public sealed class MvcDispatcher : IDisposable
	{
		/// <summary>
		/// Every registered action in registration order, including those added by RegisterAction;
		/// this order decides which action wins during matching.
		/// </summary>
		private readonly List<IMvcAction> m_actions = new List<IMvcAction>();
		/// <summary>
		/// Case-sensitive index by full name; a duplicate name makes registration throw.
		/// </summary>
		private readonly Dictionary<string, IMvcAction> m_actionsByName = new Dictionary<string, IMvcAction>(StringComparer.Ordinal);
		private readonly Dictionary<string, IMvcControllerFactory> m_factories = new Dictionary<string, IMvcControllerFactory>(StringComparer.Ordinal);
		/// <summary>
		/// Created on first use of Bundles, but registered only by CompileBundles.
		/// </summary>
		private MvcBundleControllerFactory m_bundles = null;

		public IMvcControllerFactory GetControllerFactory(string controllerName)
		{
			IMvcControllerFactory factory;
			if (m_factories.TryGetValue(controllerName, out factory))
			{
				return factory;
			}
			return null;
		}

		public IMvcAction GetAction(string name)
		{
			Contract.NotNull(name, nameof(name));

			IMvcAction action;
			// The two-argument overload builds this key as "Controller.Action", so "Home.Index"
			// and "home.index" are different keys; an unknown name yields null.
			return m_actionsByName.TryGetValue(name, out action) ? action : null;
		}

		public IMvcAction GetAction(string controllerName, string actionName)
		{
			Contract.NotNull(controllerName, nameof(controllerName));

			// An empty action name falls back to "Index", but only if the controller exists:
			// ("Home", null) looks up "Home.Index", while ("Missing", "") throws. A non-empty
			// action name skips that check and simply yields null when unknown.
			if (String.IsNullOrEmpty(actionName))
			{
				if (GetControllerFactory(controllerName) == null)
				{
					throw new ArgumentException("This MVC Application does not contain any Controller named '" + controllerName + "'", nameof(controllerName));
				}
				actionName = "Index";
			}
			return GetAction(controllerName + "." + actionName);
		}

		public IMvcControllerFactory RegisterController<TController>(string controllerName = null, string virtualPath = null)
			where TController : MvcController
		{
			var type = typeof(TController);
			// A factory type declared on the controller's attribute takes precedence; otherwise
			// the generic factory is used.
			var factory = TryGetControllerFactory(type, controllerName, virtualPath )
						?? CreateGenericFactory(type, controllerName, virtualPath);

			if (factory == null)
			{
				throw new InvalidOperationException($"Failed to find a valid factory for controller type '{TypeHelper.GetFriendlyName(type)}'");
			}
			this.RegisterController(factory);
			return factory;
		}

		public IMvcControllerFactory RegisterController(Type controllerType, string controllerName = null, string virtualPath = null)
		{
			Contract.NotNull(controllerType, nameof(controllerType));

			var factory = TryGetControllerFactory(controllerType, controllerName, virtualPath)
						?? CreateGenericFactory(controllerType, controllerName, virtualPath);

			this.RegisterController(factory);
			return factory;
		}

		public void RegisterController(IMvcControllerFactory controllerFactory)
		{
			Contract.NotNull(controllerFactory, nameof(controllerFactory));
			var controllerType = controllerFactory.ControllerType;

			// Checked before anything is added, so a rejected factory leaves the registry
			// unchanged.
			if (!typeof(MvcController).IsAssignableFrom(controllerType))
			{
				throw new ArgumentException("This controller factory creates objects for another type", nameof(controllerFactory));
			}

			// An unnamed factory is not reachable through GetControllerFactory, but its actions
			// are still registered.
			if (!String.IsNullOrEmpty(controllerFactory.ControllerName))
			{
				if (m_factories.ContainsKey(controllerFactory.ControllerName))
				{
					throw new InvalidOperationException("There is already a controller with name '" + controllerFactory.ControllerName + "' registered on this MvcApplication");
				}
				m_factories.Add(controllerFactory.ControllerName, controllerFactory);
			}

			foreach (var action in controllerFactory.EnumActions())
			{
				// The action joins the ordered list before its name is checked, so on a duplicate
				// name it, the earlier actions of this factory and the factory itself remain
				// registered when the exception is thrown.
				m_actions.Add(action);
				var name = action.FullName;
				// An action with an empty full name can still match requests but cannot be found
				// through GetAction.
				if (!String.IsNullOrEmpty(name))
				{
					if (m_actionsByName.ContainsKey(name))
					{
						throw new InvalidOperationException("There is already an action with name '" + name + "' registered on this MvcApplication");
					}
					m_actionsByName.Add(name, action);
				}
			}
		}

		public void RegisterController<TController>(Func<MvcControllerContext, TController> generator, string controllerName = null, string virtualPath = null)
			where TController : MvcController
		{
			Contract.NotNull(generator, nameof(generator));

			this.RegisterController(new LambdaMvcControllerFactory<TController>(generator, controllerName: controllerName, virtualPath: virtualPath));
		}

		public void RegisterController<TController, TSettings>(Func<MvcControllerContext, TSettings, TController> generator, TSettings settings, string controllerName = null, string virtualPath = null)
			where TController : MvcController
		{
			Contract.NotNull(generator, nameof(generator));

			this.RegisterController(new LambdaMvcControllerFactory<TController, TSettings>(generator, settings, controllerName: controllerName, virtualPath: virtualPath));
		}

		public void RegisterWebService<TController>(string controllerName = null, string virtualPath = null)
			where TController : SoapWebService
		{
			var type = typeof(TController);
			var factory = SoapWebService.CreateSoapFactory(type, controllerName, virtualPath);
			if (factory == null)
			{
				throw new InvalidOperationException($"Failed to find a valid factory for WebService type '{TypeHelper.GetFriendlyName(type)}'");
			}
			this.RegisterController(factory);
		}

		public void RegisterWebService<TController>(Func<MvcControllerContext, TController> generator, string controllerName = null, string virtualPath = null)
			where TController : SoapWebService
		{
			Contract.NotNull(generator, nameof(generator));

			this.RegisterController(new LambdaSoapWebServiceFactory<TController>(generator, controllerName: controllerName, virtualPath: virtualPath));
		}

		public void RegisterWebService<TController, TSettings>(Func<MvcControllerContext, TSettings, TController> generator, TSettings settings, string controllerName = null, string virtualPath = null)
			where TController : SoapWebService
		{
			Contract.NotNull(generator, nameof(generator));

			this.RegisterController(new LambdaSoapWebServiceFactory<TController, TSettings>(generator, settings, controllerName: controllerName, virtualPath: virtualPath));
		}

		public void RegisterWebService(IMvcSoapWebServiceFactory webServiceFactory)
		{
			Contract.NotNull(webServiceFactory, nameof(webServiceFactory));
			var controllerType = webServiceFactory.ControllerType;

			// Adds a SoapWebService type check on top of the MvcController check done by
			// RegisterController.
			if (!typeof(SoapWebService).IsAssignableFrom(controllerType))
			{
				throw new ArgumentException("This WebService factory creates objects for another type", nameof(webServiceFactory));
			}

			this.RegisterController(webServiceFactory);
		}

		/// <summary>
		/// Uses the first MvcControllerAttribute found, including inherited ones; returns null when
		/// there is none or it names no factory type, so callers fall back to CreateGenericFactory.
		/// </summary>
		private static IMvcControllerFactory TryGetControllerFactory(Type controllerType, string controllerName = null, string virtualPath = null)
		{
			var attrs = controllerType.GetCustomAttributes(typeof(MvcControllerAttribute), true);
			if (attrs.Length == 0) return null;

			var attr = (MvcControllerAttribute)attrs[0];
			if (attr.ControllerFactoryType == null) return null;

			return attr.TryCreateFactoryInstance(controllerType, controllerName, virtualPath);
		}

		/// <summary>
		/// SoapWebService types get a SOAP factory; every other type gets a
		/// DependencyInjectionControllerFactory.
		/// </summary>
		public static IMvcControllerFactory CreateGenericFactory(Type controllerType, string controllerName = null, string virtualPath = null)
		{
			if (typeof(SoapWebService).IsAssignableFrom(controllerType))
			{
				return SoapWebService.CreateSoapFactory(controllerType, controllerName, virtualPath);
			}

			return new DependencyInjectionControllerFactory(controllerType, controllerName, virtualPath);
		}

		public MvcBundleControllerFactory Bundles
		{
			get { return m_bundles ?? (m_bundles = new MvcBundleControllerFactory()); }
		}

		/// <summary>
		/// Call once after configuring Bundles; a second call passes the same factory to
		/// RegisterController again, which throws if that factory has a name.
		/// </summary>
		public void CompileBundles()
		{

			if (m_bundles != null)
			{
				RegisterController(m_bundles);
			}
		}

		/// <summary>
		/// Adds the action only to the ordered list, so it takes part in request matching but is
		/// neither indexed for GetAction nor checked for duplicate names.
		/// </summary>
		public void RegisterAction(IMvcAction action)
		{
			Contract.NotNull(action, nameof(action));

			m_actions.Add(action);
		}

		public ReadOnlyCollection<IMvcAction> Actions
		{
			get { return m_actions.ToReadOnlyList(); }
		}

		public ReadOnlyDictionary<string, IMvcControllerFactory> Controllers
		{
			get { return m_factories.AsReadOnly(); }
		}

		/// <summary>
		/// First pass uses the strict match and returns the first exact match in registration
		/// order. Only for HEAD and OPTIONS does a second pass rerun the test with the relaxed
		/// flag, the one ListHandlersForSpecificUri uses to ignore the verb. Returns null when
		/// neither pass finds an exact match.
		/// </summary>
		internal IMvcAction FindHandlerForRequest(MvcControllerContext context)
		{
			// We first look for exact route match
			foreach (var action in m_actions)
			{
				if (action.IsMatch(context, false) == MvcRouteMatch.ExactRouteMatch)
				{
					return action;
				}
			}

			// if we are using HEAD / OPTIONS, we also look for handlers with another route (GET, POST, PUT, DELETE, ...)
			if (context.Verb == HttpVerb.HEAD || context.Verb == HttpVerb.OPTIONS)
			{
				foreach (var action in m_actions)
				{
					if (action.IsMatch(context, true) == MvcRouteMatch.ExactRouteMatch)
					{
						return action;
					}
				}
			}

			return null;
		}

		#region Debug...

		/// <summary>Returns all the actions that would match the current URL, but not necessarily the HTTP verb</summary>
		/// <returns>List of actions with the same path, but different verbs</returns>
		public ICollection<IMvcAction> ListHandlersForSpecificUri(MvcControllerContext context)
		{
			Contract.NotNull(context, nameof(context));

			var actions = new List<IMvcAction>();
			foreach (var action in m_actions)
			{
				// The relaxed test is used for every verb here, so the result can hold several
				// actions sharing one path.
				if (action.IsMatch(context, true) == MvcRouteMatch.ExactRouteMatch)
				{
					actions.Add(action);
				}
			}
			return actions;
		}

		/// <summary>Returns the list of all actions that were tested to see if they match the current request</summary>
		/// <remarks>For debugging purposes</remarks>
		public List<MatchingTest> GetActionMatchingDiagnostics(MvcControllerContext context)
		{
			Contract.NotNull(context, nameof(context));

			// Records the strict result for every action, in the same order as the first pass of
			// FindHandlerForRequest.
			var results = new List<MatchingTest>(m_actions.Count);
			foreach (var action in m_actions)
			{
				results.Add(new MatchingTest(action, action.IsMatch(context, false)));
			}
			return results;
		}

		public struct MatchingTest
		{
			public readonly IMvcAction Action;
			public readonly MvcRouteMatch Result;
			internal MatchingTest(IMvcAction action, MvcRouteMatch result)
			{
				this.Action = action;
				this.Result = result;
			}
		}

		#endregion

		#region Content...

		/// <summary>
		/// The returned factory is not registered; pass it to RegisterController to activate it.
		/// </summary>
		public static IMvcContentControllerFactory CreateContentFactory(string name = null, IDspContentProvider contentProvider = null)
		{
			return new MvcContentControllerFactory(name, contentProvider);
		}

		public MvcContentFolder MapFolder(string path, string alias = null, string name = null, Func<IDspContentMetadata, TimeSpan?> expiration = null, IDspContentProvider contentProvider = null)
		{
			Contract.NotNull(path, "path");

			// Each call creates its own factory, registered immediately.
			var factory = new MvcContentControllerFactory(name, contentProvider);
			var folder = factory.MapFolder(path, alias, name, expiration);
			RegisterController(factory);
			return folder;
		}

		public List<MvcContentFolder> MapFolders(IEnumerable<string> paths, string name = null, Func<IDspContentMetadata, TimeSpan?> expiration = null, IDspContentProvider contentProvider = null)
		{
			Contract.NotNull(paths, "paths");

			var folders = new List<MvcContentFolder>();
			// All paths share one factory and one expiration handler; a null path throws before
			// registration, so nothing is registered on that failure.
			var factory = new MvcContentControllerFactory(name, contentProvider);
			foreach (var path in paths)
			{
				if (path == null) throw new ArgumentException("At least one path was null", "paths");

				var folder = factory.MapFolder(path);
				folder.ExpirationHandler = expiration;
				folders.Add(folder);
			}

			RegisterController(factory);
			return folders;
		}

		public void MapFolders(IEnumerable<MvcContentFolder> folders)
		{
			Contract.NotNull(folders, nameof(folders));

			// Uses a default-constructed factory; as above, a null folder throws before anything
			// is registered.
			var factory = new MvcContentControllerFactory();
			foreach (var folder in folders)
			{
				if (folder == null) throw new ArgumentException("At least one folder was null", "folders");
				factory.Map(folder);
			}

			RegisterController(factory);
		}

		public MvcContentFolder MapScripts(string path = null)
		{
			if (String.IsNullOrEmpty(path))
				path = "~/Scripts";

			// Maps under the fixed alias "~/Scripts" with a one-hour expiration for every item,
			// whatever physical path is given.
			return MapFolder(path, "~/Scripts",
				expiration: (content) => TimeSpan.FromHours(1)
			);
		}

		public MvcContentFolder MapContent(string path = null)
		{
			if (String.IsNullOrEmpty(path))
				path = "~/Content";

			return MapFolder(path, "~/Content", expiration: (content) => TimeSpan.FromHours(1));
		}

		#endregion

		#region IDisposable...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The collections are cleared only when disposing; the bundle factory reference is dropped
		/// in both cases.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_actions.Clear();
				m_actionsByName.Clear();
				m_factories.Clear();
			}
			m_bundles = null;
		}

		#endregion

	}
}
