/*
 * Holds a fixed table of service names, each with a cost center id and a weight, and looks up a
 * service's weight by its name.
 */
using System.Linq;
using Renvolia.Mathematics.Statistics;

namespace Renvolia.Watchdoc.Simulation
{
	public static class ServiceGenerator
	{
		public static double GetWeightForService(string service)
		{
			// Matching is exact and case-sensitive, accents included, as in "COMPTABILITÉ", and
			// the first match wins. An unknown name returns 0.
			return UsersPerService.Where(x => x.Name == service).Select(x => x.PDF).FirstOrDefault();
		}

		public static (string Name, long CostCenterId, double PDF)[] UsersPerService =
		{
			("COMMUNICATION", 250, 10),
			("MARKETING PRODUIT", 100, 8),
			("RESSOURCES HUMAINES", 50, 6),
			("COMMERCE", 50, 6),
			("DROIT INTERNATIONAL", 20, 4),
			("MARKETING DIGITAL", 50, 2),
			("VENTES INTERNATIONALES", 400, 1),
			("FORMATION", 20, 1),
			("RECRUTEMENT", 10, 1),
			("RELATIONS PUBLIQUES", 25, 1),
			("VENTES FRANCAISES", 200, 1),
			("COMPTABILITÉ", 100, 1),
			("DIRECTION DES SYSTEMES D'INFORMATION", 50, 1),
			("QUALITÉ", 100, 1),
			("FINANCE", 100, 1),
			("CODIR", 20, 1),
			("APPROVISIONNEMENT", 100, 1),
			("LOGISTIQUE", 100, 1),
			("MANAGEMENT LOGISTIQUE", 50, 1),
			("MANAGEMENT BUREAUX", 5, 1),
			("MANAGEMENT CONTROLE", 20, 1),
			("PRODUCTION", 50, 1),
			("SUPPORT", 130, 1),
			
		};
	}
}
