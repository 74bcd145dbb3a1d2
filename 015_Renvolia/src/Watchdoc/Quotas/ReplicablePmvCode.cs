/*
 * Wraps a PMV code so it can be replicated. Every identity, version, owner and timestamp member
 * passes straight through to the wrapped code, and its data is the code's configuration XML.
 * ItemGetDependencies collects the filters and rules that the code's conditions and default rule
 * name.
 */
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Quotas
{

	public sealed class ReplicablePmvCode : IReplicableItem
	{

		public PmvCode Code { get; }
		public WatchdocContext Context { get; }

		public ReplicablePmvCode(WatchdocContext context, PmvCode code)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(code, nameof(code));

			this.Context = context;
			this.Code = code;
		}

		public string ItemType => this.Code.ItemType;

		public string ItemGUID => this.Code.ItemGUID;

		public long ItemVersion => this.Code.ItemVersion;

		public string ItemLocalId => this.Code.Id;

		public bool ItemScopeIsLocal => this.Code.ItemScopeIsLocal;

		public string ItemOwner => this.Code.ItemOwner;

		public DateTime ItemLastModified => this.Code.ItemLastModified;

		public DateTime ItemLastModifiedUtc => this.Code.ItemLastModifiedUtc;

		public string ItemEtag => this.Code.ItemEtag;

		public string ItemGetData(out string format)
		{
			format = "xml";
			return Code.ConfigNode.OuterXml;
		}

		public List<IReplicableItem> ItemGetDependencies()
		{
			bool group = this.Code.IsGroup;

			// A group code reports only its group conditions and default group rule, and a plain
			// code only its plain ones.
			var conditions = group
				? this.Code.GroupConditions.Cast<System.Xml.XmlNode>().ToList()
				: this.Code.Conditions.Cast<System.Xml.XmlNode>().ToList();

			// Filter ids are deduplicated before lookup, and ids with no known filter are dropped.
			var filters = conditions
				.Select((node) => node.GetAttribute("filter", null))
				.Distinct()
				.Select((id) => this.Context.Filters[id])
				.WhereNotNull();

			var ruleIds = conditions
				.Select((node) => node.GetAttribute("type", null))
				.ToList();

			var defaultRule = group ? this.Code.DefaultGroupRule : this.Code.DefaultRule;

			if (defaultRule != null)
			{
				ruleIds.Add(defaultRule.Id);
			}

			// A rule named both by a condition and as the default appears once, and ids that
			// GetPmvRule cannot find (it returns null because required is false) are dropped.
			var rules = ruleIds
				.Distinct()
				.Select((id) => this.Context.Quotas.GetPmvRule(id, false))
				.WhereNotNull()
				.Select((r) => new ReplicablePmvRule(Context, r));

			// Filters are listed before rules.
			List<IReplicableItem> deps = new List<IReplicableItem>();
			deps.AddRange(filters);
			deps.AddRange(rules);
			return deps;
		}

	}
}
