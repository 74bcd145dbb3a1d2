using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using static Renvolia.Tools.KTL;

// ReSharper disable once CheckNamespace
namespace Renvolia.Watchdoc.Pricings
{

	public class PricingManager
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PRICE", "PricingManager");

		internal ConfigNode ConfigCheckout;
		internal ConfigNode ConfigPricings;

		/// <summary>Table des pricings actives, indexées par Id</summary>
		private Dictionary<string, PricingScheme> Schemes { get; } = new(StringComparer.Ordinal);

		/// <summary>Verrou d'accès à la table</summary>
		private ReaderWriterLockSlim Lock { get; } = new();

		public PricingManager(WatchdocContext context)
		{
			this.Context = context;
		}

		public WatchdocContext Context { get; }

		public bool IsReady { get; private set; }

		public void Init()
		{
			if (this.IsReady) return;

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (this.IsReady) return;
				this.IsReady = false;

				this.ConfigCheckout = this.Context.ConfigCheckout;
				if (!this.ConfigCheckout.Exists)
				{
					throw new InvalidOperationException("Invalid configuration file: subtree '/config/checkout' is missing!");
				}

				this.ConfigPricings = this.ConfigCheckout.GetOrCreateConfigNode("pricings");

				bool firstTime = false;
				// Migrates pricings still carrying the old duplex-ignore tag. Only those nodes
				// match, and the tag is removed below, so each pricing goes through this once.
				foreach (XmlNode node in this.ConfigPricings.SelectNodes("pricing[duplex-ignore]"))
				{
					bool ignore = KTL.GetTagBool(node, "duplex-ignore", false);
					if (!ignore)
					{
						// set multiplicator
						double factor = KTL.GetTagDouble(node, "duplex-multiplicator", 100);
						// The stored factor is halved to give the new multiplicator, e.g. the
						// default 100 gives 50.
						double ratio = factor / 2;
						KTL.CreateNodeIfMissing(node, "duplex-multiplicator", ratio.ToString(System.Globalization.CultureInfo.InvariantCulture));
						if (Sioux.IsWarning) Sioux.Warning("Pricing '" + KTL.GetTag(node, "pricing-name", string.Empty) + "' has been converted to the new Duplex settings! The duplex factor was changed from " + factor + "% to " + ratio + "%");
					}
					KTL.RemoveNodeIfFound(node, "duplex-ignore");
					// Any migrated node, even one left unchanged because duplex-ignore was true,
					// marks the configuration as needing a save.
					firstTime = true;
				}

				this.Schemes.Clear();
				foreach (XmlNode node in this.ConfigPricings.SelectNodes("pricing"))
				{
					string id = KTL.GetAttribute(node, "id", null);
					// Pricing nodes without an id are skipped without a log entry.
					if (id == null) continue;
					try
					{
						var scheme = new PricingScheme(this, node);
						// Keyed by the scheme's own Id. When two nodes share an id, the later node
						// replaces the earlier one.
						this.Schemes[scheme.Id] = scheme;
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						// An invalid scheme is logged and left out, so one bad node does not stop
						// startup. Fatal errors still propagate.
						Sioux.Error("The pricing scheme '" + id + "' is invalid! Please check the configuration file manually.", ex);
					}
				}

				if (firstTime)
				{
					if (Sioux.IsInfo) Sioux.Info("Some pricings have been created or migrated!");
					// Saved only when something was migrated, so a plain startup does not rewrite
					// the file.
					Config.SaveLater();
				}

				// Set only after the table is filled. Readers take the read lock, so they never
				// see a partly loaded table.
				this.IsReady = true;

				if (Sioux.IsInfo) Sioux.Info($"Pricing Manager started. ({this.Schemes.Count:N0} pricings loaded)");
			}
		}

		public void Shutdown()
		{
			// Cheap check outside the lock. It is repeated inside because another thread may shut
			// down first.
			if (!this.IsReady) return;
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) return;
				this.IsReady = false;

				this.Schemes.Clear();
				this.ConfigCheckout = ConfigNode.Empty;
			}
		}

		/// <summary>
		/// Kept out of line so callers only pay for building the exception when it is actually
		/// thrown.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private InvalidOperationException FailNotInitialized()
		{
			return new InvalidOperationException("PricingManager is not initialized.");
		}

		#region Pricing Schemes...

		public PricingScheme GetScheme(string id, bool required = false)
		{
			Contract.NotNullOrEmpty(id);

			using (ThreadMaster.GetReadLock(this.Lock))
			{
				// Throws when not initialized. An unknown id returns null unless required is set.
				if (!this.IsReady) throw FailNotInitialized();
				if (this.Schemes.TryGetValue(id, out var scheme)) return scheme;
				if (required) throw ThrowHelper.ArgumentException(nameof(id), $"The required filter {id} was not found.");
				return null;
			}
		}

		/// <summary>
		/// Returns null for an unknown id. It never throws for a missing scheme.
		/// </summary>
		public PricingScheme this[string id] => GetScheme(id);

		/// <summary>Creates a new empty pricing</summary>
		public PricingScheme CreateScheme(string id, string guid, long version, string xml)
		{
			Contract.NotNullOrEmpty(id);

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();

				// Check si elle existe dejà
				if (this.Schemes.ContainsKey(id))
				{
					throw new InvalidOperationException("The pricing '" + id + "' already exists");
				}

				// Register pricing
				var scheme = new PricingScheme(this, id, guid, version, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString(), xml);
				this.Schemes[scheme.Id] = scheme;
				return scheme;
			}
		}

		public static string GetNewPricingId() => Guid.NewGuid().ToString();

		/// <summary>
		/// Removes a configured PricingScheme
		/// </summary>
		public void RemoveScheme(string id)
		{
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();
				// An unknown id is a no-op. Only the table entry is removed here; the XML node is
				// left in place.
				this.Schemes.Remove(id);
			}
		}

		public List<PricingScheme> EnumPricings()
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();
				// Returns a copy, so callers can enumerate after the read lock is released.
				return this.Schemes.Values.ToList();
			}
		}

		#endregion Pricing Schemes...

		#region Properties...

		/// <summary>
		/// Returns the price factor
		/// </summary>
		public double PriceFactor => this.ConfigCheckout.GetDouble("price-factor", 1);

		/// <summary>
		/// Returns the price unit symbol
		/// </summary>
		public string PriceUnit => this.ConfigCheckout.GetString("price-unit", "u");

		public string PriceUnitName => GetIso4217Name(this.PriceUnit);

		/// <summary>
		/// Returns the number of decimal places to show for prices
		/// </summary>
		public int PricePrecision => this.ConfigCheckout.GetInt("price-precision", 1);

		/// <summary>
		/// Returns the cost unit symbol
		/// </summary>
		public string CostUnit => this.ConfigCheckout.GetString("cost-unit", "€");

		/// <summary>
		/// Returns the number of decimal places to show for costs
		/// </summary>
		public int CostPrecision => this.ConfigCheckout.GetInt("cost-precision", 2);

		public static string GetIso4217Name(string symbol)
		{
			switch (symbol)
			{
				case "€":
					return "EUR"; // Euro
				case "$":
					return "USD"; // Dollar américains
				case "£":
					return "GBP"; // British pounds (sterling)
				case "¥":
					return "JPY"; // Yen japonais
				case "CHF":
					return "CHF"; // Franc suisse
				case "FCFA":
					return "XOF"; // Franc CFA de l'AOF
				case "دت":
					return "TND"; // Dinar tunisien
				case "رس":
					return "SAR"; // Riyal saoudien
			}
			// Any other symbol maps to CUSTOM, which falls into the suffix-with-space layout
			// below.
			return "CUSTOM";
		}

		public static string GetJavaStringFormat(int precision, string unit, string unitName)
		{
			// A precision of 2 gives "0.00" and 0 gives "0". A negative precision makes the string
			// constructor throw.
			string text = (precision == 0) ? "0" : "0." + new string('0', precision);
			// An explicit unitName takes precedence over the lookup from the symbol.
			unitName ??= GetIso4217Name(unit);
			// Layouts: USD gives "$0.00", TND gives "0.00دت", and others such as EUR give "0.00
			// €".
			if (unitName == "USD" || unitName == "GBP")
			{ // Dollar americain + Livre
				text = unit + text;
			}
			else if (unitName == "TND" || unitName == "SAR")
			{ // Dinar tunisien, Riyal saoudien
				text += unit;
			}
			else
			{
				text = text + " " + unit;
			}
			return text;
		}

		/// <summary>
		/// Converts a value (in smallest currency unit, with 2 digits precision) to a formatted string according to the current pricing settings
		/// </summary>
		/// <param name="value">Value to convert (2 digits precision)</param>
		/// <param name="culture">Culture to use when formatted the value</param>
		public string FormatPrice(long value, string culture) => KTL.FormatPriceEx(KTL.Multiply(value, this.PriceFactor), this.PricePrecision, this.PriceUnit, WmlMessages.GetCultureInfo(culture));

		/// <summary>
		/// Converts a value (in smallest currency unit, with 2 digits precision) to a formatted string according to the current pricing settings
		/// </summary>
		/// <param name="value">Value to convert (2 digits precision)</param>
		/// <param name="culture">Culture to use when formatted the value</param>
		[Obsolete("Prices should be declared as System.Decimal and not System.Double")]
		// ReSharper disable once MemberCanBePrivate.Global
		public string FormatPrice(double value, string culture) => KTL.FormatPriceEx(KTL.Multiply(value > 7.922816251426434e+28 ? 99999 : value, this.PriceFactor), this.PricePrecision, this.PriceUnit, WmlMessages.GetCultureInfo(culture));

		/// <summary>
		/// Converts a value (in smallest currency unit, with 2 digits precision) to a formatted string according to the current pricing settings
		/// </summary>
		/// <param name="value">Value to convert (2 digits precision)</param>
		/// <param name="culture">Culture to use when formatted the value</param>
		public string FormatPrice(decimal value, string culture) => KTL.FormatPriceEx(value * (decimal) this.PriceFactor, this.PricePrecision, this.PriceUnit, WmlMessages.GetCultureInfo(culture));

		/// <summary>
		/// Type du field 'pricing-debug' pour savoir si on utilise le debugging des pricings
		/// </summary>
		public bool IsPricingDebug => this.ConfigCheckout.GetBoolean("pricing-debug", false);

		/// <summary>
		/// Converts the cost (in smallest currency unit, with 2 digits precision) to a formatted string according to the current settings
		/// </summary>
		/// <param name="value">Value to convert</param>
		/// <param name="culture">Culture to use when formatted the value</param>
		public string FormatCost(long value, string culture) => KTL.FormatPriceEx(value, this.CostPrecision, this.CostUnit, WmlMessages.GetCultureInfo(culture));

		/// <summary>
		/// Converts the cost (in smallest currency unit, with 2 digits precision) to a formatted string according to the current settings
		/// </summary>
		/// <param name="value">Value to convert</param>
		/// <param name="culture">Culture to use when formatted the value</param>
		[Obsolete("Costs should be declared as System.Decimal and not System.Double")]
		// ReSharper disable once MemberCanBePrivate.Global
		public string FormatCost(double value, string culture) => KTL.FormatPriceEx((decimal) (value > 7.922816251426434e+28 ? 99999 : value), this.CostPrecision, this.CostUnit, WmlMessages.GetCultureInfo(culture));

		/// <summary>
		/// Converts the cost (in smallest currency unit, with 2 digits precision) to a formatted string according to the current settings
		/// </summary>
		/// <param name="value">Value to format</param>
		/// <param name="culture">Culture to use when formatted the value</param>
		public string FormatCost(decimal value, string culture) => KTL.FormatPriceEx(value, this.CostPrecision, this.CostUnit, WmlMessages.GetCultureInfo(culture));

		#endregion Properties...

		#region Replication...

		/// <summary>Notify that the config changed</summary>
		internal void NotifyConfigChange()
		{
			this.Context.Server.ConfigHasChanged("pricings", false);
		}

		public IEnumerable<IReplicableItem> ListReplicableItems()
		{
			// Iterating a snapshot means no lock is held across yields. Because the iterator is
			// deferred, the not-initialized check only runs when enumeration starts.
			foreach (var scheme in EnumPricings())
			{
				if (scheme != null && !scheme.ItemScopeIsLocal)
				{
					yield return scheme;
				}
			}
		}

		internal void InsertOrUpdateReplicableItem(string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);
			Contract.NotNull(xml);

			// Only a domain slave accepts replicated items, and never items it owns itself.
			if (owner == this.Context.Server.Id) throw new ArgumentException("Cannot synch a pricing coming from ourself!", nameof(owner));
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();

				// check if the pricing exists already
				if (!this.Schemes.TryGetValue(id, out var scheme) || scheme == null)
				{
					// check if there are more luck with guid?
					var other = this.ConfigCheckout.SelectSingleNode("pricings/pricing[@item-guid='" + guid + "']");
					// The id is unknown but the GUID is already used locally under another id.
					// Failing here avoids creating a second pricing with the same GUID.
					if (other != null) throw new InvalidOperationException("Pricing configuration is out of synch: The pricing with GUID '" + guid + "' is named '" + KTL.GetAttribute(other, "id", "?") + "' locally, but '" + id + "' on the master. Please delete or rename the local pricing and try again.");
				}

				if (scheme == null)
				{ // create now
					// The master is recorded as owner, so later updates and deletes can be matched
					// to it.
					scheme = new PricingScheme(this, id, guid, version, owner, modified, modifiedUtc, etag, xml);
					this.Schemes[id] = scheme;
					return;
				}

				// Check if this is not a filter with the same id that was created on the same server
				if (scheme.ItemOwner != owner)
				{
					if (!string.IsNullOrEmpty(scheme.ItemOwner))
					{
						Sioux.Warning($"The configuration of local Pricing '{id}' (version {scheme.ItemVersion}, modified {scheme.ItemLastModified:O}) will be overwritten by the config from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
					}
					else if (scheme.ItemVersion != 1 || scheme.ItemLastModified != DateTime.MinValue)
					{
						Sioux.Info($"The configuration of local Pricing '{id}' (version {scheme.ItemVersion}, modified {scheme.ItemLastModified:O}) has been taken over by a Pricing with same id from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
					}
				}

				// ok! tu est un filtre géré par le maitre !
				scheme.SetConfig(xml, guid, version, owner, modified, modifiedUtc, etag);
			}
		}

		internal void RemoveReplicableItem(string owner, string id, string guid)
		{
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);

			if (owner == this.Context.Server.Id) throw new ArgumentException("Cannot synch a pricing coming from ourself!", nameof(owner));
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) throw FailNotInitialized();

				// check if the pricing exists already
				if (!this.Schemes.TryGetValue(id, out var scheme) || scheme == null)
				{
					// check if there are more luck with guid?
					var other = this.ConfigCheckout.SelectSingleNode("pricings/pricing[@item-guid='" + guid + "']");
					// Nothing to delete counts as success, so repeating a removal is harmless.
					if (other == null) return;
					throw new InvalidOperationException("Cannot delete pricing '" + id + "' with GUID '" + guid + "' because there is another pricing '" + KTL.GetAttribute(other, "id", "?") + "' using the same GUID! You will need to update the config manually");
				}

				// double check just in case
				if (scheme.ItemGUID != guid) throw new InvalidOperationException("Cannot delete pricing '" + id + "' because its GUID '" + scheme.ItemGUID + "' is different than the GUID on the master '" + guid + "'. You will need to update the config manually");

				if (Sioux.IsDebug) Sioux.Debug("Removing local copy of " + (scheme.IsComplex ? "complex" : "simple") + " pricing '" + id + "' (" + scheme.Name + ")");
				// delete node + enregistrement!
				this.Schemes.Remove(id);

				// The table entry is already gone. The XML node is detached from its parent too,
				// so the pricing is not reloaded by the next Init.
				XmlNode node = scheme.ConfigNode.Node;
				XmlNode parent = node?.ParentNode;
				if (parent != null)
				{
					// Locks on the parent node so concurrent changes to the same XML subtree are
					// serialized.
					lock (parent)
					{
						parent.RemoveChild(node);
					}
					// Saved immediately rather than deferred with SaveLater. The save is skipped
					// when the node has no parent.
					Config.Save();
				}

				if (Sioux.IsInfo) Sioux.Info("Local copy of " + (scheme.IsComplex ? "complex" : "simplex") + " pricing '" + id + "' (" + scheme.Name + ") has been removed");
			}
		}

		#endregion Replication...
	}

}
