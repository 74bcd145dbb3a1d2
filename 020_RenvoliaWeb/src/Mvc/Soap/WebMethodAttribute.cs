using System;
using Renvolia.Web.Soap;

namespace Renvolia.Web.Mvc.Soap
{
	/// <summary>Attribut d'exposition de methodes de contrôleur en SOAP</summary>
	public sealed class WebMethodAttribute : MvcActionAttribute
	{

		/// <summary>
		/// SOAP methods answer POST only, with an empty route, so that routing falls back to the
		/// service URI.
		/// </summary>
		public WebMethodAttribute() : base(HttpVerbs.POST, String.Empty)
		{ }

		#region Metadata...

		/// <summary>Retourne le nom du nœud XML de la requête</summary>
		public string RequestName { get; set; }

		/// <summary>Retourne le nom du nœud XML de la réponse</summary>
		public string ResultName { get; set; }

		/// <summary>Retourne le nom de l'action SOAP, si elle est utilisée</summary>
		public string SoapAction { get; set; }

		/// <summary>Spécifie que cette méthode doit aussi répondre en fonction du SoapAction (Exemple: SOAP 1.1 pour Sharepoint)</summary>
		public bool RouteOnSoapAction { get; set; }

		#endregion

		/// <summary>
		/// Overlays another WebMethodAttribute onto this one; any other attribute type throws. Null
		/// names leave the current values unchanged.
		/// </summary>
		public override void Merge(MvcActionAttribute item)
		{
			WebMethodAttribute attr = item as WebMethodAttribute;
			if (attr == null) throw new ArgumentException("Can only merge SoapActionAttribute items", nameof(item));
			if (attr.SoapAction != null) this.SoapAction = attr.SoapAction;
			if (attr.RequestName != null) this.RequestName = attr.RequestName;
			if (attr.ResultName != null) this.ResultName = attr.ResultName;
			// Merging can only turn soap-action routing on; a false value never turns it off.
			if (attr.RouteOnSoapAction) this.RouteOnSoapAction = attr.RouteOnSoapAction;
			// The base merge runs after the SOAP fields, so it sees the already merged metadata.
			base.Merge(item);
		}

	}

	/// <summary>Attribut d'exposition de contrôleurs en Web Services SOAP</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class WebServiceAttribute : Attribute
	{

		public WebServiceAttribute()
		{

		}

		public WebServiceAttribute(string serviceUri)
		{
			this.ServiceUri = serviceUri;
		}

		/// <summary>
		/// A null serviceUri leaves the service without an explicit base URI.
		/// </summary>
		public WebServiceAttribute(string serviceUri, bool soapActionRouting)
		{
			this.ServiceUri = serviceUri;
			this.RouteOnSoapAction = soapActionRouting;
		}

		#region Metadata...

		/// <summary>Retourne le nom de service tel qu'il apparait dans le WSDL</summary>
		public string ServiceName { get; set; }

		/// <summary>Retourne l'URI de base de tous les WebMethods du service</summary>
		public string ServiceUri { get; set; }

		/// <summary>Spécifie que le routage doit aussi se faire en fonction du SoapAction (Exemple: SOAP 1.1 pour Sharepoint)</summary>
		public bool RouteOnSoapAction { get; set; }

		#endregion

	}

}
