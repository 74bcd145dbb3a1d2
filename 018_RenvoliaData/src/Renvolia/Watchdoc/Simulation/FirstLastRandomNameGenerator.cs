/*
 * Generates random user names from a JSON object whose "FirstNames" and "LastNames" arrays hold
 * weighted entries. The constructor parses both arrays into weighted lists and builds one selector
 * per list. GenerateOne draws a first name, a last name and, when MiddleFormat is not None, a
 * middle name from the first-name selector. It formats each with the inherited FormatName, joins
 * them according to Ordering, and returns a UserNameDescriptor that also carries lowercased,
 * accent-stripped copies of the raw names.
 */
using System;
using System.Collections.Generic;
using Renvolia.Mathematics.Statistics;
using Renvolia.Serialization.Json;
using System.Globalization;

namespace Renvolia.Watchdoc.Simulation
{
	public class FirstLastRandomNameGenerator : RandomNameGenerator
	{

		public JsonObject Data { get; }

		public List<(string FirstName, double Ratio)> FirstNames { get; }

		public List<(string LastName, double Ratio)> LastNames { get; }

		public NameOrdering Ordering { get; }

		public NameFormat FirstFormat { get; }

		public NameFormat MiddleFormat { get; }

		public NameFormat LastFormat { get; }

		public CultureInfo Culture { get; }

		/// <summary>Générateur de nombre alétoires interne</summary>
		public IRandomNumberGenerator Rng { get; set; }

		/// <summary>Générateur aléatoire de prénoms</summary>
		private RandomItemSelector<string> FirstNamesPdf { get; }

		/// <summary>Générateur aléatoire de noms de famille</summary>
		private RandomItemSelector<string> LastNamesPdf { get; }

		public FirstLastRandomNameGenerator(JsonObject data, NameOrdering ordering, NameFormat firstFormat, NameFormat middleFormat, NameFormat lastFormat, CultureInfo culture, IRandomNumberGenerator rng)
		{
			this.Data = data;
			this.FirstNames = ParseNamesWithFrequency(this.Data.GetArray("FirstNames", true));
			this.LastNames = ParseNamesWithFrequency(this.Data.GetArray("LastNames", true));
			this.Ordering = ordering;
			this.FirstFormat = firstFormat;
			this.MiddleFormat = middleFormat;
			this.LastFormat = lastFormat;
			this.Culture = culture;
			// A null generator is replaced by a new UniformDistributionGenerator, so Rng is
			// non-null after construction.
			this.Rng = rng ?? new UniformDistributionGenerator();

			this.FirstNamesPdf = RandomItemSelector.FromClosedSet(this.FirstNames, x => x.FirstName, x => x.Ratio);
			this.LastNamesPdf = RandomItemSelector.FromClosedSet(this.LastNames, x => x.LastName, x => x.Ratio);
		}

		/// <summary>
		/// A plain string gets weight 1, and a two-item array gives name and weight, so "Marie"
		/// becomes ("Marie", 1) and ["Jean", 3] becomes ("Jean", 3). Any other JSON kind is skipped
		/// without error.
		/// </summary>
		private List<(string Name, double Ratio)> ParseNamesWithFrequency(IEnumerable<JsonValue> values)
		{
			var names = new List<(string, double)>();
			foreach (var name in values)
			{
				switch(name)
				{
					case JsonString n:
						{
							names.Add((n.Value, 1));
							break;
						}
					case JsonArray a:
						{
							names.Add((a.Get<string>(0), a.Get<double>(1)));
							break;
						}
				}
			}
			return names;
		}

		public override UserNameDescriptor GenerateOne()
		{
			// conposition: prénom + nom sur une ligne
			// LastCommeFirst: NOM Prenom sur une ligne
			// LastCommeFirstWithComma: NOM, prénom sur une ligne

			// tirons le premier et le nom semi-au hasard
			string first = this.FirstNamesPdf.ChooseOne(this.Rng);
			// All draws share the same Rng, so changing the order of first, last and middle draws
			// changes which names a given random sequence yields.
			string last = this.LastNamesPdf.ChooseOne(this.Rng);

			// tirons un deuxième prénom si nécessaire
			string middle = this.MiddleFormat != NameFormat.None ? this.FirstNamesPdf.ChooseOne(this.Rng) : null;

			// nomalisons la forme de tout cela
			string firstNormalized = FormatName(first, this.FirstFormat, this.Culture);
			string lastNormalized = FormatName(last, this.LastFormat, this.Culture);
			string middleNormalized = middle != null ? FormatName(middle, this.MiddleFormat, this.Culture) : null;

			// composons le nom d'affichage
			string display;
			switch (this.Ordering)
			{
				case NameOrdering.FirstLast:
					{ // Prénom [Middle] NOM
						// A null middle part concatenates as an empty string, so "jean" with
						// CamelCasing and "dupont" with AllUpper give "Jean DUPONT". With
						// LastCommaFirst they give "DUPONT, Jean".
						display = firstNormalized + (middleNormalized != null ? " " + middleNormalized : null) + " " + lastNormalized;
						break;
					}
				case NameOrdering.LastFirst:
					{ // NOM Prénom [Middle]
						display = lastNormalized + " " + firstNormalized + (middleNormalized != null ? " " + middleNormalized : null);
						break;
					}
				case NameOrdering.LastCommaFirst:
					{ // NOM, Prénom [Middle]
						display = lastNormalized + ", " + firstNormalized + (middleNormalized != null ? " " + middleNormalized : null);
						break;
					}
				// Any Ordering value outside these three cases throws.
				default:
					{ throw new InvalidOperationException(); }
			}

			// The ASCII-like parts come from the raw draws, not the formatted ones: "Hélène" is
			// lowercased to "hélène", decomposed to FormD, and loses its combining marks to become
			// "helene".
			return new UserNameDescriptor(
				display,
				lastNormalized,
				RemoveAccents(last.ToLowerInvariant()),
				firstNormalized,
				RemoveAccents(first.ToLowerInvariant())
			);
		}
	}
}
