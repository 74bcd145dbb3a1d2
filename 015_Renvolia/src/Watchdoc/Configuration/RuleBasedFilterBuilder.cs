/*
 * Builds a filter whose rules are written in list order inside a 'rules' element, with
 * DefaultAction as its type attribute. Each fluent method appends one FilterRule with a fixed pair
 * of yes and no outcomes chosen from accept, reject and continue, and some of them also change
 * DefaultAction.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;
using static Renvolia.Watchdoc.Filters.RuleAction;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class RuleBasedFilterBuilder : FilterBuilder<RuleBasedFilterBuilder>
	{
		/// <summary>
		/// Defaults to reject; Must, Either and the Otherwise methods overwrite it, so the last of
		/// them called wins.
		/// </summary>
		public string DefaultAction { get; set; } = REJECT;

		/// <summary>(Optional) List of rules that compose the filter</summary>
		public List<FilterRule> Rules { get; set; } = [ ];

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElementWithAttribute("rules", "type", DefaultAction);
			foreach (var rule in Rules)
			{
				builder.OpenElement("rule");
				builder.WriteAttribute("action", rule.Action);
				if (rule.Param != null)
				{
					builder.WriteAttribute("param", rule.Param);
				}
				builder.WriteAttribute("yes", rule.Yes);
				builder.WriteAttribute("no", rule.No);
				builder.EndElement();
			}
			builder.EndElement("rules");
		}

		public RuleBasedFilterBuilder AddRule(Rule rule, string yes, string no)
		{
			Rules.Add(new FilterRule(rule, yes, no));
			return this;
		}

		/// <summary>
		/// Example: Must(a).And(b) gives rules a and b, each with yes=continue and no=reject,
		/// inside a rules element of type accept.
		/// </summary>
		public RuleBasedFilterBuilder Must(Rule rule)
		{
			Rules.Add(new FilterRule(rule, CONTINUE, REJECT));
			DefaultAction = ACCEPT;
			return this;
		}

		public RuleBasedFilterBuilder Either(Rule rule)
		{
			Rules.Add(new FilterRule(rule, ACCEPT, CONTINUE));
			DefaultAction = REJECT;
			return this;
		}

		public RuleBasedFilterBuilder And(Rule rule)
		{
			Rules.Add(new FilterRule(rule, CONTINUE, REJECT));
			return this;
		}

		public RuleBasedFilterBuilder AndNot(Rule rule)
		{
			Rules.Add(new FilterRule(rule, REJECT, CONTINUE));
			return this;
		}

		public RuleBasedFilterBuilder Or(Rule rule)
		{
			Rules.Add(new FilterRule(rule, ACCEPT, CONTINUE));
			return this;
		}

		public RuleBasedFilterBuilder OrNot(Rule rule)
		{
			Rules.Add(new FilterRule(rule, CONTINUE, ACCEPT));
			return this;
		}

		public RuleBasedFilterBuilder OtherwiseAccept()
		{
			DefaultAction = ACCEPT;
			return this;
		}

		public RuleBasedFilterBuilder OtherwiseReject()
		{
			DefaultAction = REJECT;
			return this;
		}
	}
}
