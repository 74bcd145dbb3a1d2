namespace Renvolia.ExpertSystem
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// Holds rules by Id for lookup and groups them by Key, because several rules may produce the
	/// same key.
	/// </summary>
	public sealed class RulesManager
	{
		public static readonly Renvolia.Diagnostics.SiouxSink Sioux = new("ExpSys", "RulesManager");

		public ImmutableDictionary<string, ExpertSystemRule> Rules { get; }

		private Dictionary<string, ExpertSystemRule[]> Keys { get; }

		public RulesManager(IEnumerable<ExpertSystemRule> rules)
		{
			Contract.NotNull(rules);

			var rulesList = rules.ToList();
			var builder = ImmutableDictionary
				.Create<string, ExpertSystemRule>(StringComparer.Ordinal)
				.ToBuilder();
			// Two different rules with the same Id make this throw, so Ids must be unique across
			// all loaded sets.
			builder.AddRange(rulesList.Select(r => Renvolia.Collections.KeyValuePair.Create(r.Id, r)));
			this.Rules = builder.ToImmutableDictionary();
			this.Keys = rulesList.GroupBy(r => r.Key).ToDictionary(ig => ig.Key, ig => ig.ToArray(), StringComparer.Ordinal);
		}

		public List<ExpertSystemGraphElement> GetGraph(IEnumerable<string> ids, JsonObject currentValues, string? label = null, HashSet<string>? overridenKeys = null)
		{
			return GetGraph(ids.ToArray(), currentValues, label, overridenKeys);
		}

		public List<ExpertSystemGraphElement> GetGraph(string[] ids, JsonObject currentValues, string? label = null, HashSet<string>? overridenKeys = null)
		{
			if (this.Rules == null || this.Rules.Count == 0)
				throw new InvalidOperationException("Init RulesManager first!");

			Contract.NotNull(ids);
			Contract.NotNull(currentValues);

			// A null override set behaves like an empty one.
			overridenKeys ??= new HashSet<string>();

			if (ids.Length == 0 && Sioux.IsDebug)
				Sioux.Debug($"Trying to get graph from empty list of ids for {label}...");

			// S'il manque une clef on throw
			foreach (var id in ids)
			{
				// Every id is checked before anything is built, so an unknown id fails without
				// partial work.
				if (!this.Rules.ContainsKey(id))
					throw new InvalidOperationException($"The rule '{id}' ({label}) could not be found in any of the loaded Rule Sets!");
			}
			// Ids must not repeat. A second copy of a rule reaches res.Add in the private GetGraph
			// and throws.
			var rules = new List<ExpertSystemRule>(ids.Length);
			foreach (var id in ids)
			{
				var rule = this.Rules[id];
				if (!overridenKeys.Contains(rule.Key))
					rules.Add(rule);
			}
			// Only the prerequisites of the requested rules are added here. The cycle check below
			// covers the requested rules, and the retry cap in the private GetGraph stops cycles
			// among the added ones.
			var preReqRules = AddPrerequisites(rules, currentValues, overridenKeys);

			// On vérifie s'il n'y a pas un cycle
			if (HasCycles(rules))
			{
				if (Sioux.IsError)
					Sioux.Error($"Could not return graph for {label}, cycle detected...");
				throw new InvalidOperationException($"Rules graph for {label} contains at least one cycle");
			}
			return GetGraph(preReqRules, overridenKeys, label);
		}

		/// <summary>Add all the rules that we need in the graph because of their usage in prerequisites, recursively</summary>
		private List<KeyValuePair<ExpertSystemRule, PrerequisiteScheme[]?>> AddPrerequisites(List<ExpertSystemRule> rules, JsonObject dico, HashSet<string> overridenKeys)
		{
			Contract.NotNull(rules);
			Contract.NotNull(dico);
			// On récupère toutes les schemes de chaque règle de nos règle en s'assurant qu'on va afficher les préconditions en premier
			var allSchemes = rules.Select(r => Renvolia.Collections.KeyValuePair.Create(r, r.Prerequisites?.Schemes))
								  .OrderBy(kvp => kvp.Value?.Length ?? 0)
								  .ToList();
			// Lookup les règles qui sont déjà dans notre graph
			var lookupRules = rules.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);  
			// Toutes les règles dont les clefs sont en prérequis
			var preRequisites = new List<KeyValuePair<ExpertSystemRule, PrerequisiteScheme[]?>>();
			foreach (var kvp in allSchemes)
			{
				if (kvp.Value == null || kvp.Value.Length == 0)
					continue;
				// Toutes les clef des schemes tel que la clef n'est pas overridées ou déjà présente dans nos règles
				var keysToDeepCopy = kvp.Value.Where(p => !overridenKeys.Contains(p.Key) && !lookupRules.Contains(p.Key) && (!p.UseExisting || !dico.ContainsKey(p.Key))).Select(p => p.Key);
				preRequisites.AddRange(keysToDeepCopy.SelectMany(key =>
				{
					// On trouve les règles où la clef est située
					if (this.Keys.TryGetValue(key, out var keyRules))
						//On ajoute ces règles à notre liste si elles ne sont pas déjà présentes (On return un ienumerable de pair rule - precondition)
						return keyRules.Select(r => Renvolia.Collections.KeyValuePair.Create(r, r.Prerequisites?.Schemes));

					return Array.Empty<KeyValuePair<ExpertSystemRule, PrerequisiteScheme[]?>>();
				}));
			}

			// Liste final contenant les rules du début plus les rules des préconditions sans duplicats 
			return allSchemes.Concat(preRequisites.Distinct(RulesByIdComparer.Default)).ToList();
		}

		/// <summary>Returns true if the list of given <paramref name="rules"/> contains at least one cycle</summary>
		private bool HasCycles(List<ExpertSystemRule> rules)
		{
			// Classic Tarjan cycle detection algorithm
			// => https://baike.sogou.com/v5848.htm?fromTitle=Tarjan%27s+Algorithm

			var lookupRules = rules.GroupBy(r => r.Key).ToDictionary(ig => ig.Key, ig => ig.ToList(), StringComparer.Ordinal);

			// Function qui va "link" deux noeuds entre eux (règles) si l'une des règles a une précondition qui pointe sur une clef présente dans l'autre règle 
			Func<ExpertSystemRule, IEnumerable<ExpertSystemRule>> getLinkedRules = rule =>
			{
				// A rule without prerequisites has no outgoing links.
				var linkedRules = new List<ExpertSystemRule>();
				if (rule.Prerequisites == null)
					return linkedRules;

				foreach (var scheme in rule.Prerequisites.Schemes)
				{
					if (lookupRules.TryGetValue(scheme.Key, out var rs))
						linkedRules.AddRange(rs);
				}

				return linkedRules;
			};

			// On cherche un cycle et si on en trouve un on le logg
			if(TarjanCycleDetection.HasCycles(rules, getLinkedRules, RulesByRefComparer.Default))
			{
				// Listing the cycles means a second pass, so it only runs when profile logging is
				// enabled.
				if (Sioux.IsProfile)
				{
					var cycles = TarjanCycleDetection.GetCycles(rules, getLinkedRules, RulesByRefComparer.Default);
					Sioux.Profile($"Found {cycles.Count} cycle(s):");
					foreach (var ratah in cycles)
					{
						var warningMessage = new StringBuilder();
						warningMessage.Append("Cycle detected between rules with id : { ");
						foreach(var rule in ratah)
						{
							warningMessage.Append(rule.Id).Append(", ");
						}
						warningMessage.Append(" }");
						Sioux.Profile(warningMessage.ToString());
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Gives each element a section one above the highest section among the producers of its
		/// prerequisite keys, or 0 without any. For example, A with no prerequisites gets 0, B
		/// needing A's key gets 1, and C needing A and B gets 2.
		/// </summary>
		private static List<ExpertSystemGraphElement> GetGraph(List<KeyValuePair<ExpertSystemRule, PrerequisiteScheme[]?>> rules, HashSet<string> overridenKeys, string label)
		{
			// On crée une liste de ExpertSystemGraphElement à partir des règles données en paramètre
			var list = new List<KeyValuePair<ExpertSystemGraphElement, PrerequisiteScheme[]?>>(rules.Count);
			// On prépare un lookup de clefs -> Graph elements
			var keyLookup = new Dictionary<string, List<ExpertSystemGraphElement>>(StringComparer.Ordinal);
			foreach (var kvp in rules)
			{
				// The section is written on new elements, so the shared rule objects are never
				// changed.
				var nwRule = new ExpertSystemGraphElement
				{
					Id = kvp.Key.Id,
					Key = kvp.Key.Key,
					Prerequisites = kvp.Key.Prerequisites
				};
				list.Add(Renvolia.Collections.KeyValuePair.Create(nwRule, kvp.Value));

				//On remplis notre lookup des clefs aux graph elements correspondants
				if (!keyLookup.TryGetValue(kvp.Key.Key, out var lookup))
				{
					lookup = new List<ExpertSystemGraphElement>();
					keyLookup[kvp.Key.Key] = lookup;
				}
				lookup.Add(nwRule);
			}

			var stackFailureChecker = new Dictionary<string, int>(StringComparer.Ordinal);

			// On prépare une stack de chaque pair rule -> schemes dans l'ordre de rule count asc
			var stack = new Queue<KeyValuePair<ExpertSystemGraphElement, PrerequisiteScheme[]?>>(list.OrderBy(kvp => kvp.Value?.Length ?? 0));

			// Dico de "résultat"
			var res = new Dictionary<string, ExpertSystemGraphElement>(StringComparer.Ordinal);

			// Tant qu'on a des rules à traiter
			while (stack.Count > 0)
			{
				// On vérifie si on n'a pas traité plus de 100 fois la même rule, dans quel cas on a une cycle et on panic
				var kvp = stack.Dequeue();
				stackFailureChecker.TryGetValue(kvp.Key.Id, out var count);
				if (count >= 100)
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"Cycle detected on key {kvp.Key.Id} for {label}: stack = {string.Join(", ", stack.Select(x => x.Key.Id))}");
					}

					if (Debugger.IsAttached)
					{
						Debugger.Break();
					}

					throw new InvalidOperationException($"Cycle detected while creating graph on rule {kvp.Key.Id} of {label}");
				}
				stackFailureChecker[kvp.Key.Id] = count + 1;

				// On compte le nombre de prerequisites
				var el = kvp.Key;
				var schemes = kvp.Value;
				if (schemes == null || schemes.Length == 0)
				{
					// S'il y en a aucun 
					el.GraphSection = 0;
					res.Add(el.Id, el);
					// On le passe à notre dico de résultat, on peut passer au suivant
					continue;
				}
				else
				{
					// On prend tous les éléments du précédent graphe correspondant aux prerequisites
					var previous = schemes
						.Where(p => !overridenKeys.Contains(p.Key))
						.SelectMany<PrerequisiteScheme, ExpertSystemGraphElement>(scheme =>
						{
							if (keyLookup.TryGetValue(scheme.Key, out var rs))
								return rs;
							return Array.Empty<ExpertSystemGraphElement>();
						}).ToList();
					var previousRules = previous
						.Select(r => !res.TryGetValue(r.Id, out var pr) ? null : pr)
						.Where(el => el != null)
						.ToList();

					// Si on est différents, c'est qu'on a eu un problème et qu'il faut repasser plus tard
					if (previous.Count != previousRules.Count)
					{
						stack.Enqueue(kvp);
						continue;
					}

					// Sinon tout est bon, on peut rajouter la section
					el.GraphSection = previousRules.Count > 0
						? previousRules.Max(e => e.GraphSection) + 1
						: 0;
					res.Add(el.Id, el);
				}
			}

			// Return le graphe
			return res.Values.ToList();
		}

		public ExpertSystemRule GetRule(string id)
		{
			if (this.Rules == null || this.Rules.Count == 0)
				throw new InvalidOperationException("Init RulesManager first!");

			Contract.NotNullOrEmpty(id, nameof(id));

			// An unknown id throws KeyNotFoundException from the indexer.
			return this.Rules[id];
		}

	}
}
