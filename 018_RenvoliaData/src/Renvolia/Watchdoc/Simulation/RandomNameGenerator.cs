using System;
using System.Linq;
using System.Text;
using System.Globalization;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Simulation
{
	/// <summary>
	/// Base for name generators. The shared formatting helpers are static.
	/// </summary>
	public abstract class RandomNameGenerator
	{
		public abstract UserNameDescriptor GenerateOne();

		private static readonly char[] NameSeparators = { '-', '.', ' ' };

		/// <summary>Met en majuscule la première lettre d'un nom, et met le reste en minuscule</summary>
		/// <param name="name">Nom ou prénom</param>
		/// <param name="culture">Culture utilisée pour la conversion de la casse</param>
		/// <returns>Nom en CamelCase</returns>
		private static string CamelCase(string name, CultureInfo culture)
		{
			// name must not be empty, since name[0] throws on an empty string.
			return char.ToUpper(name[0], culture).ToString() + name.Substring(1).ToLower(culture);
		}

		/// <summary>Reformate un nom pour le mettre au format demandé</summary>
		/// <param name="name">Nom ou prénom du contact</param>
		/// <param name="format">Format désiré pour ce nom</param>
		/// <param name="culture">Culture utilisée pour la conversion de la casse</param>
		/// <returns>Nom formaté</returns>
		public static string FormatName(string name, NameFormat format, CultureInfo culture)
		{
			switch (format)
			{
				case NameFormat.None:
					{ // on ne veut pas le nom
						return null;
					}

				case NameFormat.Identity:
					{
						return name;
					}

				case NameFormat.CamelCasing:
					{
						if (name.IndexOf('-') < 0)
						{ // la chaine simple est la plus courante
							return CamelCase(name, culture);
						}

						var sb = new StringBuilder(name.Length);
						int p = 0;
						while (p < name.Length)
						{
							// Separators are copied through and each segment is cased on its own,
							// so "JEAN-PIERRE" gives "Jean-Pierre". Two separators in a row, or
							// one at the start, make an empty segment, which CamelCase rejects.
							int n = name.IndexOfAny(NameSeparators, p);
							if (n < 0)
							{ // fini...
								sb.Append(CamelCase(name.Substring(p), culture));
								break;
							}

							sb.Append(CamelCase(name.Substring(p, n - p), culture)).Append(name[n]);

							p = n + 1;
						}
						return sb.ToString();
					}

				case NameFormat.AllUpper:
					{ // en majuscules
						return name.ToUpper(culture);
					}

				case NameFormat.FirstLetterUpper:
					{ // on veut juste la première lettre
						// Throws on an empty name, as does the next format.
						return name.Substring(0, 1).ToUpper(culture);
					}

				case NameFormat.FirstLetterUpperThenDot:
					{ // on veut la première lettre suivi d'un point
						return char.ToUpper(name[0]).ToString() + ".";
					}

				default:
					{
						throw new ArgumentException("Invalid name format", nameof(format));
					}
			}
		}

		public static string RemoveAccents(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;
			if (value.IsNormalized(NormalizationForm.FormD))
				return value;
			else
			{
				// FormD splits an accented letter into a base letter plus a combining mark.
				// Dropping the NonSpacingMark characters keeps the base, so "Hélène" becomes
				// "Helene".
				var stFormD = value.Normalize(NormalizationForm.FormD);
				var sb = new StringBuilder(stFormD.Length);

				foreach (var ch in stFormD)
				{
					var uc = CharUnicodeInfo.GetUnicodeCategory(ch);
					if (uc != UnicodeCategory.NonSpacingMark)
					{
						sb.Append(ch);
					}
				}

				return (sb.ToString());
			}
		}
	}
}
