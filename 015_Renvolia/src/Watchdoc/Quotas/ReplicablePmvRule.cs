/*
 * Wraps a PMV rule so it can be replicated. Every identity, version, owner and timestamp member is
 * forwarded to the rule, and its data is the rule's configuration XML. Unlike the code wrapper, it
 * reports no dependencies.
 */
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;

using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Quotas
{
	public sealed class ReplicablePmvRule : IReplicableItem
	{
		public PmvRule Rule { get; }
		public WatchdocContext Context { get; }

		public ReplicablePmvRule(WatchdocContext context, PmvRule rule)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(rule, nameof(rule));

			this.Context = context;
			this.Rule = rule;
		}

		public string ItemType => this.Rule.ItemType;

		public string ItemGUID => this.Rule.ItemGUID;

		public long ItemVersion => this.Rule.ItemVersion;

		public string ItemLocalId => this.Rule.Id;

		public bool ItemScopeIsLocal => this.Rule.ItemScopeIsLocal;

		public string ItemOwner => this.Rule.ItemOwner;

		public DateTime ItemLastModified => this.Rule.ItemLastModified;

		public DateTime ItemLastModifiedUtc => this.Rule.ItemLastModifiedUtc;

		public string ItemEtag => this.Rule.ItemEtag;

		public string ItemGetData(out string format)
		{
			format = "xml";
			return this.Rule.ConfigNode.OuterXml;
		}

		public List<IReplicableItem> ItemGetDependencies()
		{
			// This returns null rather than an empty list, so anything walking dependencies must
			// check for null.
			return null;
		}

	}
}
