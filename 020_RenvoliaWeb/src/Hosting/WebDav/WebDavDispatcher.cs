namespace Renvolia.Web.Hosting.WebDav
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Reflection;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	/// <summary>Classe qui s'occupe de diriger les requêtes HTTP vers les bons contrôleurs</summary>
	public class WebDavDispatcher : IDisposable
	{
		// Implementation Note:
		// - We only store one controller per name, for now we don't support overloads where more than one controller would share the same name but be in different assemblies/namespaces

		/// <summary>Dictionnaire de noms de contrôleurs, vers leur factory</summary>
		private readonly Dictionary<string, IWebDavControllerFactory> m_factories
			= new Dictionary<string, IWebDavControllerFactory>(StringComparer.Ordinal);

		/// <summary>List of all known factories</summary>
		public ImmutableDictionary<string, IWebDavControllerFactory> Factories => ImmutableDictionary.CreateRange(m_factories);

		/// <summary>Return the factory associated with a specific controller name</summary>
		/// <param name="controllerName">Name of the controller to resolve</param>
		/// <returns>Matching factory if it exists; otherwise, null</returns>
		public IWebDavControllerFactory GetControllerFactory(string controllerName)
		{
			// Ordinal, case-sensitive lookup. An unknown name gives null, and a null name throws
			// from the dictionary.
			return m_factories.TryGetValue(controllerName, out var f) ? f : null;
		}

		/// <summary>Register a single WebDav Controller</summary>
		/// <typeparam name="TController">Controller type</typeparam>
		/// <param name="controllerName">Optional custom name to use for routing, or that the controller type name minus the 'Controller' suffix will be used.</param>
		/// <param name="virtualPath">Override the controller base virtual path. If null, the default is "~/" + the name of the controller</param>
		public void RegisterController<TController>(string controllerName = null, string virtualPath = null) 
			where TController : WebDavController
		{
			this.RegisterController(new WebDavControllerFactory<TController>(controllerName, virtualPath));
		}

		/// <summary>Register a single WebDav Controller, with a custom creation callback</summary>
		/// <typeparam name="TController">Controller type</typeparam>
		/// <param name="generator">Ownership of the generated controller is transfered to the routing system to test them</param>
		/// <param name="controllerName">Optional custom name to use for routing, or that the controller type name minus the 'Controller' suffix will be used.</param>
		/// <param name="virtualPath">Override the controller base virtual path. If null, the default is "~/" + the name of the controller</param>
		public void RegisterController<TController>(Func<DspWebContext, TController> generator, string controllerName = null, string virtualPath = null)
			where TController : WebDavController
		{
			this.RegisterController(new FuncWebDavControllerFactory<TController>(generator, controllerName, virtualPath));
		}

		/// <summary>Register a controller, with a custom factory</summary>
		public void RegisterController(IWebDavControllerFactory controllerFactory)
		{
			Contract.NotNull(controllerFactory, nameof(controllerFactory));

			var typeOfController = controllerFactory.ControllerType;
			// Custom factories bypass the generic constraint, so the produced type is checked
			// here.
			if (!typeof(WebDavController).IsAssignableFrom(typeOfController))
			{
				throw new ArgumentException("This controller factory creates objects for another type", nameof(controllerFactory));
			}

			if (string.IsNullOrEmpty(controllerFactory.ControllerName))
			{
				throw new InvalidOperationException("Could not retrieve controller name for " + TypeHelper.GetFriendlyName(typeOfController));
			}

			// Names must be unique across all types. With the ordinal comparer, "Files" and
			// "files" are distinct names.
			if (m_factories.ContainsKey(controllerFactory.ControllerName))
			{
				throw new InvalidOperationException("There is already a controller with name '" + controllerFactory.ControllerName + "' registered on this MvcApplication");
			}

			m_factories.Add(controllerFactory.ControllerName, controllerFactory);

		}

		/// <summary>Create the handler for a specific request, based on its virtual uri</summary>
		/// <param name="virtualUri">URI to evaluate</param>
		/// <param name="context">Context of the request</param>
		/// <returns>Controller that will handle the request, or null if no handler was found.</returns>
		internal WebDavController FindHandlerForRequest(string virtualUri, DspWebContext context)
		{
			Contract.NotNull(virtualUri, nameof(virtualUri));

			IWebDavControllerFactory fac = null;
			// Matching runs over a copy of the values. The first match wins, and dictionary order
			// is not defined, so with overlapping paths such as "~/A" and "~/A/B" the chosen
			// factory is not fixed.
			foreach(var controller in new List<IWebDavControllerFactory>(this.m_factories.Values))
			{
				if (controller.Matches(virtualUri))
				{ // found our controller!
					fac = controller;
					break;
				}
			}
			// Null when nothing matches, which the application turns into 404.
			return fac?.CreateController(context);
		}

		/// <summary>Dispose a controller that was created by one the attached factory</summary>
		/// <param name="controller">Controller to dispose</param>
		public void ReleaseController(WebDavController controller)
		{
			(controller as IDisposable)?.Dispose();
		}

		/// <summary>Dispose this instance, and clear the list of attached controller factories.</summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Factories are only removed, not disposed.
				this.m_factories.Clear();
			}
		}
	}

}
