using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Renvolia;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

// ReSharper disable once CheckNamespace
namespace Renvolia.Watchdoc.Printing.TelemetryModel
{
	using System.Security.Authentication;

	/// <summary>
	/// Geographic site in a tree linked through ParentId, with Path and Depth locating it. It also
	/// carries device and server counts for the site and its subtree, plus flags for device
	/// placement and user selection.
	/// </summary>
	public class GeoSiteModel
	{
		/// <summary>
		/// Identifier constant for the top of the site tree. Compare a site Id with RootId rather
		/// than with a literal.
		/// </summary>
		public const string RootId = "/";

		//Id unique du site géographique.
		public string Id { get; set; }
		//Identifiant du site parent.
		public string ParentId { get; set; }
		//Chemin du site géographique.
		public string Path { get; set; }
		//Profondeur de ce site
		public int Depth { get; set; }

		//Nom du site geographique.
		public string Name { get; set; }

		// Libelle d'un site (c'est-à-dire "USA.Washington" ou "FR.Paris"). C'est le nom du site avec comme préfixe le nom de son parent.
		public string LocalLabel { get; set; }

		//Libelle d'un site (c'est-à-dire "USA.Washington" ou "FR.Paris")
		//Si le champ TELEMETRYGEOSITE.LOCALLABEL = ''|| '.' || TELEMETRYGEOSITE.NAME
		//alors le libelle est identique.
		//Dans le cas contraire, le libelle s’affiche avec le format suivant:
		//<NOM_D_UN PARENT>.<NOM_DU_SITE_SELECTIONNE>
		public string Label { get; set; }

		//Libelle du site sans prendre en compte son parent (c'est-à-dire "Washington" ou "Paris")
		public string LabelLocal { get; set; }

		//Noms des localisations du site (séparateur***|||***).
		public string Locations { get; set; }

		//Description du site .
		public string Description { get; set; }

		//L’attribut suivant autorise l’ajout de devices sur ce site.
		public bool AllowDevices { get; set; }

		//Cette propriété permet de choisir un site sur l’interface de gestion des utilisateurs.
		public bool UserSelectable { get; set; }

		//Nombre de périphériques ayant le site courant pour site parent
		public int Devices { get; set; }

		//Nombre de sites descendants
		public int DevicesNode { get; set; }

		//Nombre de serveurs ayant le site courant pour site parent
		public int Servers { get; set; }

		//Nombre de serveurs sous-jacents au site courant
		public int ServersNode { get; set; }

		//Type du site (Variable, crée manuellement ou fixe, crée par pooling).
		public GeoSiteType Type { get; set; }

		//Tags separes par ";" (permet d'associer une imprimante à une groupe d'imprimantes)
		public string Tags { get; set; }

		///-------------------------------------------------------------------------------------------------
		/// <summary>
		///		Subnets (each element contains the SUBNET and a SET of MASKS)
		/// </summary>
		///-------------------------------------------------------------------------------------------------
		public (string data, HashSet<string> masks)[] Subnets { get; set; }

		/// <summary>
		/// Country code stored with the site. No format is enforced by this model.
		/// </summary>
		public string CountryCode { get; set; }
	}
}
