using Renvolia.Globalization.Wml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renvolia.Authentication;
using Renvolia.Data;


namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using Renvolia.Globalization;
	using Renvolia.Watchdoc.Crystal;
	using Renvolia.Watchdoc.SpoolMonitor.Reports;

	public partial class CrystalQueue
	{
		#region Private Helper Methods

		/// <summary>
		/// Splits a free-text query into (field, value) filters. A colon before the first space
		/// starts a FIELD:VALUE token. Otherwise the rest of the text becomes one filter with a
		/// null field, meaning all fields. For example, "user:bob size:10 foo bar" gives
		/// (user,bob), (size,10), (null,"foo bar"). A null or blank query gives an empty list.
		/// </summary>
		internal static List<(string Field, string Value)> ParseFilters(string query)
		{
			var res = new List<(string, string)>();

			while(!string.IsNullOrWhiteSpace(query))
			{ // extraire 'FIELD:VALUE' ou 'VALUE'
				int p = query.IndexOf(':');
				int q = query.IndexOf(' ');

				// A leading colon (p == 0) also counts as having no field.
				if ((p <= 0) || ((q >= 0) && (p > q)))
				{ // pas de champ => le filtre est sur tous les champs
					res.Add((null, query)); // pas de champ
					query = null;
				}
				else if (q > 0)
				{ // FIELD:VALUE SUITE...
					res.Add((query.Substring(0, p), query.Substring(p + 1, q - p - 1).Trim()));
					query = query.Substring(q + 1).Trim();
				}
				else
				{ // FIELD:VALUE (en fin de chaine)
					res.Add((query.Substring(0, p), query.Substring(p + 1).Trim()));
					query = null;
				}
			}

			return res;
		}

		#endregion
	}
}
