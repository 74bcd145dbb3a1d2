namespace Renvolia.Web.Mvc.Soap
{
	using Renvolia.Serialization;
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Collections.Generic;
	using JetBrains.Annotations;

	/// <summary>Point d'entrée pour un application MVC de type SOAP</summary>
	/// <typeparam name="TController">Type primaire de l'application (doit être un SoapWebService)</typeparam>
	[PublicAPI]
	public class SimpleSoapWebService<TController> : MvcApplication
		where TController : SoapWebService, new()
	{

		/// <summary>Initialise une nouvelle application MVC pour un service web SOAP</summary>
		/// <param name="appName">Nom de l'application</param>
		/// <param name="appPath">Chemin virtuel de l'application</param>
		/// <param name="settings">Configuration de l'application</param>
		/// <param name="factory">Configuration du factory (optionnel)</param>
		public SimpleSoapWebService(string appName, string appPath, IDictionary<string, object> settings = null, IMvcControllerFactory factory = null)
			: base(
				appName,
				appPath,
				settings,
				factory ?? new GenericSoapWebServiceFactory<TController>(null, null),
				null,
				null)
		{ }

	}

}
