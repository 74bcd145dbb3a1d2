namespace Renvolia.Web.Hosting.WebDav
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Serialization;
	using Renvolia.Web.Mvc;

	#region Interface...

	/// <summary>Base interface for all WebDav controller factories</summary>
	public interface IWebDavControllerFactory
	{
		/// <summary>Expected type of the controller created by this factory</summary>
		Type ControllerType { get; }

		/// <summary>Name of this controller</summary>
		string ControllerName { get; }

		/// <summary>Virtual path to this controller</summary>
		string VirtualPath { get; }

		/// <summary>Create a controller instance to handle a specific request</summary>
		WebDavController CreateController(DspWebContext context);

		/// <summary>Return true if this controller can handle a request for the specified URL</summary>
		bool Matches(string virtualUri);
	}

	#endregion

	#region Abstract...

	/// <summary>Base classe pour les Factories de contrôleurs, qui possèdent toutes un nom</summary>
	public abstract class WebDavControllerFactoryBase<TController> : IWebDavControllerFactory
		where TController : WebDavController
	{
		/// <summary>
		/// Internal setters, set once by the constructor below.
		/// </summary>
		public Type ControllerType { get; internal set; }
		public string ControllerName { get; internal set; }
		public string VirtualPath { get; internal set; }
		public bool IsReusable { get; internal set; }

		/// <summary>Create a new controller to handle a request</summary>
		public abstract WebDavController CreateController(DspWebContext context);

		#region Private Methods...

		/// <summary>Initialize the internal state of this instance</summary>
		/// <param name="controllerName">Force la valeur du nom du controller (si null, utilie <see cref="ControllerAttribute"/> ou le nom du type)</param>
		/// <param name="virtualPath">Force le chemin virtuel du contrôleur (si null, utilise <see cref="ControllerAttribute"/> ou "~/"+<paramref name="controllerName"/></param>
		public WebDavControllerFactoryBase(string controllerName = null, string virtualPath = null)
		{
			// Name precedence: explicit argument, then ControllerAttribute, then the type name
			// without "Controller". Path precedence: explicit argument, then the attribute, then
			// "~/" + name. Empty values count as missing, and a type with no usable name or path
			// throws.
			this.ControllerType = typeof(TController);

			if (string.IsNullOrEmpty(controllerName))
			{ // by default, the controller and path name is inferred from the controller's type
				controllerName = ComputeControllerName(this.ControllerType);
				if(string.IsNullOrEmpty(controllerName))
				{
					throw ThrowHelper.InvalidOperationException($"Failed to determine a valid Controller name for type '{TypeHelper.GetFriendlyName(this.ControllerType)}'");
				}
			}
		
			this.ControllerName = controllerName;

			if (string.IsNullOrEmpty(virtualPath))
			{ // compute based on the controller name
				virtualPath = ComputeVirtualPath(this.ControllerType, controllerName);
				if (string.IsNullOrEmpty(virtualPath))
				{
					throw ThrowHelper.InvalidOperationException($"Failed to determine the Virtual Path of the Controller for type '{TypeHelper.GetFriendlyName(this.ControllerType)}'");
				}
			}

			this.VirtualPath = virtualPath;
		}

		protected string ComputeControllerName(Type typeOfController)
		{
			string name = null;
			var attrib = MvcController.GetCustomAttribute<ControllerAttribute>(typeOfController);
			if (attrib != null)
			{
				name = attrib.ControllerName;
			}
			if (string.IsNullOrEmpty(name))
			{ // inferred from the type name, minus "Controller"
				name = typeOfController.Name;
				// The length test keeps a type named exactly "Controller" from becoming empty:
				// "FilesController" gives "Files", while "Controller" stays as is.
				if (name.Length > 10 && name.EndsWith("Controller", StringComparison.Ordinal))
				{ // trim "Controller"
					name = name.Substring(0, name.Length - "Controller".Length);
				}
			}

			return name;
		}

		protected string ComputeVirtualPath(Type typeOfController, string controllerName)
		{
			string virtualPath = null;
			var attrib = MvcController.GetCustomAttribute<ControllerAttribute>(typeOfController);
			if (attrib != null)
			{
				virtualPath = attrib.VirtualPath;
			}
			if (string.IsNullOrEmpty(virtualPath))
			{ // default to "~/{name}"
				// For the name "Files", the default path is "~/Files".
				virtualPath = "~/" + controllerName;
			}

			return virtualPath;
		}

		#endregion

		#region IWebDavControllerFactory...

		/// <summary>Indique si le contrôleur peut être utilisé pour traiter le reste de l'URL spécifiée</summary>
		public virtual bool Matches(string virtualUri)
		{
			// Matching is ordinal and case-sensitive: either an exact match, or the virtual path
			// followed by '/' or '?'.
			Contract.NotNull(virtualUri, nameof(virtualUri));

			if (string.IsNullOrEmpty(this.VirtualPath))
			{ // should not match anything!
				return false;
			}

			if (virtualUri == this.VirtualPath)
			{
				return true;
			}

			if (!virtualUri.StartsWith(this.VirtualPath, StringComparison.Ordinal))
			{ // does not start with the controller's virtual path
				return false;
			}

			// ensure that we have exhausted the full path segment
			char c = virtualUri[this.VirtualPath.Length];
			// The index is in range, because the prefix matched and the strings differ, so
			// virtualUri is strictly longer.
			return c == '/' || c == '?'; // "~/Example" match "~/Example" or "~/Example/" or "~/Example/toto" or "~/Example?asdf" (NOT "~/ExampleXYZ")
		}

		#endregion

		#region Private Helpers...

		internal static void FailedToCreateInstance()
		{
			// Always throws. After a call to it, callers' "return controller" is never reached
			// with a null.
			throw ThrowHelper.InvalidOperationException("The custom controller factory for type {0} returned a null instance", TypeHelper.GetFriendlyName(typeof(TController)));
		}

		#endregion

	}

	#endregion

	#region Func<>...

	/// <summary>Factory vers un contrôleur à l'aide d'un délégué</summary>
	/// <typeparam name="TController">Type du contrôleur généré</typeparam>
	public class FuncWebDavControllerFactory<TController> : WebDavControllerFactoryBase<TController>
		where TController : WebDavController
	{
		/// <summary>Fonction utilisée pour construire les instances du contrôleur</summary>
		public Func<DspWebContext, TController> Generator { get; }

		public FuncWebDavControllerFactory(Func<DspWebContext, TController> generator, string controllerName = null, string virtualPath = null)
			: base(controllerName, virtualPath)
		{
			// The base constructor runs first, so name and path errors surface before a null
			// generator is reported.
			Contract.NotNull(generator, nameof(generator));
			this.Generator = generator;
		}

		/// <summary>Create a new controller to handle a request</summary>
		/// <returns>Controller to handle the request</returns>
		public override WebDavController CreateController(DspWebContext context)
		{
			Contract.NotNull(context, nameof(context));

			// The generator is invoked once per request. A null return throws
			// InvalidOperationException.
			var controller = this.Generator.Invoke(context);
			if (controller == null)
			{
				FailedToCreateInstance();
			}
			return controller;
		}
	}

	#endregion

	#region Generic...

	/// <summary>Usine à controlleurs pour un contrôleur générique</summary>
	/// <typeparam name="TController">Type du contrôleur généré par cette usine</typeparam>
	public class WebDavControllerFactory<TController> : WebDavControllerFactoryBase<TController>
		where TController : WebDavController
	{

		/// <summary>Alloue une nouvelle instance de cette usine</summary>
		/// <param name="controllerName">Nom du controller (optionnel)</param>
		/// <param name="virtualPath">Chemin virtuel du controller (optionnel)</param>
		public WebDavControllerFactory(string controllerName = null, string virtualPath = null)
			: base(controllerName, virtualPath)
		{
		}

		/// <summary>Create a new controller to handle a request</summary>
		/// <returns>Controller to handle the request</returns>
		public override WebDavController CreateController(DspWebContext context)
		{
			// Resolved through the request's services. The "as" turns an instance of the wrong
			// type into null, which then fails like a null result.
			var controller = context.RequestServices.New(this.ControllerType) as WebDavController;
			if (controller == null)
			{
				FailedToCreateInstance();
			}
			return controller;
		}

	}

	#endregion

}
