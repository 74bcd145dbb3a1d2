/*
 * Holds two sets of settings, pricing for the checkout and izly service parameters, as items that
 * can be replicated. Each class is built from an XML configuration node by FromXml, which fills
 * any missing attribute or tag with a default, and keeps that node in Node. ExportToXml turns the
 * object back into an XML element, and ItemGetData hands that text to replication with the format
 * "xml". Only CurrencyMetadata can also write its values into a live ConfigNode through
 * WriteToXml. The izly class needs a SecureConfigurationHelper when it loads, so that it can
 * decrypt its license key.
 */
using Renvolia.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Web.Soap;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Tasks;
using Renvolia.Threading;

namespace Renvolia.Watchdoc.Servers
{
	/// <summary>
	/// Pricing settings replicated as item type "currency"; the XML element is named checkout,
	/// which is also the default Id when the node has no id attribute.
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Owner={" + nameof(ItemOwner) + "}")]
	public sealed class CurrencyMetadata : IReplicableItem
	{

		public string Id { get; set; }

		public string ItemType => "currency";

		public string ItemGUID { get; set; }

		public long ItemVersion { get; set; }

		public bool ItemScopeIsLocal { get; set; }

		public string ItemLocalId => this.Id;

		public string ItemOwner { get; set; }

		public DateTime ItemLastModified { get; set; }

		public DateTime ItemLastModifiedUtc { get; set; }

		public string ItemEtag { get; set; }

		public double PriceFactor { get; set; }

		public int PricePrecision { get; set; }

		public string PriceUnit { get; set; }

		public int CostPrecision { get; set; }

		public string CostUnit { get; set; }

		public bool PricingDebug { get; set; }

		/// <summary>Noeud de configuration utilisé pour initialiser cet objet</summary>
		public required XmlNode? Node { get; init; }

		/// <summary>
		/// Shallow copy: Node is an XmlNode reference, so the copy and the original share the same
		/// configuration node, and changes made through one are seen by the other.
		/// </summary>
		public CurrencyMetadata Copy()
		{
			return new()
			{
				Id = this.Id,
				ItemGUID = this.ItemGUID,
				ItemVersion = this.ItemVersion,
				ItemScopeIsLocal = this.ItemScopeIsLocal,
				ItemOwner = this.ItemOwner,
				ItemLastModified = this.ItemLastModified,
				ItemLastModifiedUtc = this.ItemLastModifiedUtc,
				ItemEtag = this.ItemEtag,
				PriceFactor = this.PriceFactor,
				PriceUnit = this.PriceUnit,
				PricePrecision = this.PricePrecision,
				CostPrecision = this.CostPrecision,
				CostUnit = this.CostUnit,
				PricingDebug = this.PricingDebug,
				Node = this.Node,
			};
		}

		/// <summary>
		/// Lets a caller pass the result of a node lookup directly: a null node becomes an
		/// ArgumentException, and FromXml runs only when a node is present.
		/// </summary>
		public static CurrencyMetadata FromConfig(XmlNode? node)
		{
			if (node == null) throw new ArgumentException("No valid domain metadata found at the specified config location");
			return FromXml(node);
		}

		public static CurrencyMetadata FromXml(XmlNode node)
		{
			Contract.NotNull(node);

			// Every value falls back to its second argument when absent. For example, an empty
			// checkout node gives PriceFactor 1, PriceUnit "u", PricePrecision 1, CostPrecision 2
			// and CostUnit "€". ItemScopeIsLocal is the negation of is-global, so a node with no
			// is-global tag gives a local item.
			var tmp = new CurrencyMetadata
			{
				Id = node.GetAttribute("id", "checkout"),
				ItemGUID = node.GetAttribute("item-guid", "57415443-4844-4f43-0018-000000000001"),
				ItemVersion = node.GetAttributeLong("item-version", 0),
				ItemLastModified = node.GetAttributeDate("item-modified", DateTime.MinValue),
				ItemLastModifiedUtc = node.GetAttributeDate("item-modified-utc", DateTime.MinValue),
				ItemScopeIsLocal = !node.GetTagBool("is-global", false),
				ItemOwner = node.GetAttribute("item-owner"),
				ItemEtag = node.GetAttribute("item-etag"),
				PriceFactor = node.GetTagDouble("price-factor", 1d),
				PriceUnit = node.GetTag("price-unit", "u"),
				PricePrecision = node.GetTagInt("price-precision", 1),
				CostPrecision = node.GetTagInt("cost-precision", 2),
				CostUnit = node.GetTag("cost-unit", "€"),
				PricingDebug = node.GetTagBool("pricing-debug", false),
				Node = node
			};

			return tmp;
		}

		/// <summary>
		/// Uses the same attribute and tag names that FromXml reads, so changing a name here also
		/// means changing it in FromXml, WriteToXml and the izly class.
		/// </summary>
		public void ExportToXml(CrystalXmlBuilder builder)
		{
#pragma warning disable 618
			// The start tag is left open so that the following WriteAttribute calls add to it. The
			// WriteLine(">") closes it, so any new attribute must be written before that call.
			builder.Write("<checkout");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("item-guid", this.ItemGUID);
			builder.WriteAttribute("item-version", this.ItemVersion);
			builder.WriteAttribute("item-modified", this.ItemLastModified);
			builder.WriteAttribute("item-modified-utc", this.ItemLastModifiedUtc);
			builder.WriteAttribute("item-etag", this.ItemEtag);
			builder.WriteAttribute("item-owner", this.ItemOwner);
			builder.WriteLine(">");
			// Inverted again on output so that the tag stays is-global, which FromXml negates back
			// into ItemScopeIsLocal.
			builder.WriteField("is-global", !this.ItemScopeIsLocal);
			builder.WriteField("price-factor", this.PriceFactor);
			builder.WriteField("price-unit", this.PriceUnit);
			builder.WriteField("price-precision", this.PricePrecision);
			builder.WriteField("cost-precision", this.CostPrecision);
			builder.WriteField("cost-unit", this.CostUnit);
			builder.WriteField("pricing-debug", this.PricingDebug);
			builder.WriteLine("</checkout>");
#pragma warning restore 618
		}

		/// <summary>
		/// Writes the same values into an existing config node instead of building text. Following
		/// XPath notation, "@"-prefixed names address attributes of the node itself, and the others
		/// address child values, matching the layout FromXml reads.
		/// </summary>
		public void WriteToXml(ConfigNode config)
		{
			config.SetString("@id", this.Id);
			config.SetString("@item-guid", this.ItemGUID);
			config.SetLong("@item-version", this.ItemVersion);
			config.SetDate("@item-modified", this.ItemLastModified);
			config.SetDate("@item-modified-utc", this.ItemLastModifiedUtc);
			config.SetString("@item-etag", this.ItemEtag);
			config.SetString("@item-owner", this.ItemOwner);
			config.SetBoolean("is-global", !this.ItemScopeIsLocal);
			config.SetDouble("price-factor", this.PriceFactor);
			config.SetString("price-unit", this.PriceUnit);
			config.SetInt("price-precision", this.PricePrecision);
			config.SetInt("cost-precision", this.CostPrecision);
			config.SetString("cost-unit", this.CostUnit);
			config.SetBoolean("pricing-debug", this.PricingDebug);
		}

#pragma warning restore 618


		/// <summary>
		/// Serialises through ExportToXml into a new builder each time. The payload is therefore
		/// the checkout element as text, and "xml" tells the receiver how to parse it.
		/// </summary>
		public string ItemGetData(out string format)
		{
			format = "xml";
			var writer = new CrystalXmlBuilder();
			this.ExportToXml(writer);
			return writer.ToString();
		}

		/// <summary>Has no dependencies to replicate before it</summary>
		public List<IReplicableItem> ItemGetDependencies() => null;
	}

	/// <summary>
	/// Izly service settings replicated as item type "izly". Unlike the currency class, loading it
	/// requires decrypting the license key through a SecureConfigurationHelper.
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Owner={" + nameof(ItemOwner) + "}")]
	public sealed class IzlyMetadata : IReplicableItem
	{

		public string Id { get; set; }

		public string ItemType => "izly";

		public string ItemGUID { get; set; }

		public long ItemVersion { get; set; }

		public bool ItemScopeIsLocal { get; set; }

		public string ItemLocalId => this.Id;

		public string ItemOwner { get; set; }

		public DateTime ItemLastModified { get; set; }

		public DateTime ItemLastModifiedUtc { get; set; }

		public string ItemEtag { get; set; }

		/// <summary>Le service izly est-il activé</summary>
		public bool IsEnabled { get; set; }

		/// <summary>Numéro du SAM</summary>
		public string NumeroSam { get; set; }

		/// <summary>Numéro Crous</summary>
		public string NumeroCrous { get; set; }

		public string EndpointUrl { get; set; }

		/// <summary>
		/// Decrypted key obtained from the license-key element at load time; this is the value that
		/// ExportToXml writes out.
		/// </summary>
		public string LicenseKeyPlainText { get; set; }

		/// <summary>
		/// Raw text of the license-key tag exactly as stored in the configuration.
		/// </summary>
		public string LicenseKeyHash { get; set; }

		public string LicenseKeyType { get; set; }

		public string LicenseKeyAlgo { get; set; }

		public string LicenseKeyEtag { get; set; }

		/// <summary>Noeud de configuration utilisé pour initialiser cet objet</summary>
		public required XmlNode? Node { get; init; }

		/// <summary>
		/// Node is shared by reference with the original, like in CurrencyMetadata.Copy.
		/// </summary>
		public IzlyMetadata Copy()
		{
			return new()
			{
				Id = this.Id,
				ItemGUID = this.ItemGUID,
				ItemVersion = this.ItemVersion,
				ItemScopeIsLocal = this.ItemScopeIsLocal,
				ItemOwner = this.ItemOwner,
				ItemLastModified = this.ItemLastModified,
				ItemLastModifiedUtc = this.ItemLastModifiedUtc,
				ItemEtag = this.ItemEtag,
				IsEnabled = this.IsEnabled,
				NumeroSam = this.NumeroSam,
				NumeroCrous = this.NumeroCrous,
				EndpointUrl = this.EndpointUrl,
				LicenseKeyAlgo = this.LicenseKeyAlgo,
				LicenseKeyEtag = this.LicenseKeyEtag,
				LicenseKeyHash = this.LicenseKeyHash,
				LicenseKeyType = this.LicenseKeyType,
				Node = this.Node
			};
		}

		/// <summary>
		/// Same null guard as CurrencyMetadata.FromConfig. The secure configuration helper is
		/// passed through because FromXml needs it to read the key.
		/// </summary>
		public static IzlyMetadata FromConfig(XmlNode? node, Security.SecureConfigurationHelper secureConfig)
		{
			if (node == null) throw new ArgumentException("No valid domain metadata found at the specified config location");
			return FromXml(node, secureConfig);
		}

		public static IzlyMetadata FromXml(XmlNode node, Security.SecureConfigurationHelper secureConfig)
		{
			Contract.NotNull(node);

			// Defaults: enabled is true when the tag is missing, the SAM and Crous numbers and the
			// server URL fall back to empty strings, and the key's algo and type fall back to
			// "plain-text" and "password". The license-key element is read twice: GetTag keeps its
			// stored text in LicenseKeyHash, while secureConfig.GetEncryptedString, called with
			// null as its second argument, produces LicenseKeyPlainText.
			var tmp = new IzlyMetadata
			{
				Id = node.GetAttribute("id", "izly"),
				ItemGUID = node.GetAttribute("item-guid", "57415443-4844-4f43-0017-000000000001"),
				ItemVersion = node.GetAttributeLong("item-version", 0),
				ItemLastModified = node.GetAttributeDate("item-modified", DateTime.MinValue),
				ItemLastModifiedUtc = node.GetAttributeDate("item-modified-utc", DateTime.MinValue),
				ItemScopeIsLocal = !node.GetTagBool("is-global", false),
				ItemOwner = node.GetAttribute("item-owner"),
				ItemEtag = node.GetAttribute("item-etag"),
				IsEnabled = node.GetTagBool("enabled", true),
				NumeroSam = node.GetTag("sam-number", String.Empty),
				NumeroCrous = node.GetTag("crous-number", String.Empty),
				EndpointUrl = node.GetTag("server-url", String.Empty),
				LicenseKeyAlgo = node.GetAttribute("license-key@algo", "plain-text"),
				LicenseKeyEtag = node.GetAttribute("license-key@etag"),
				LicenseKeyType = node.GetAttribute("license-key@type", "password"),
				LicenseKeyHash = node.GetTag("license-key"),
				LicenseKeyPlainText = secureConfig.GetEncryptedString(KTL.SelectSingleNode(node, "license-key"), null),
				Node = node
			};

			return tmp;
		}

		/// <summary>
		/// The header and settings follow the same layout as the checkout export. The license key,
		/// however, is written as a child element with attributes rather than with WriteField.
		/// </summary>
		public void ExportToXml(CrystalXmlBuilder builder)
		{
#pragma warning disable 618
			builder.Write("<izly");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("item-guid", this.ItemGUID);
			builder.WriteAttribute("item-version", this.ItemVersion);
			builder.WriteAttribute("item-modified", this.ItemLastModified);
			builder.WriteAttribute("item-modified-utc", this.ItemLastModifiedUtc);
			builder.WriteAttribute("item-etag", this.ItemEtag);
			builder.WriteAttribute("item-owner", this.ItemOwner);
			builder.WriteLine(">");
			builder.WriteField("is-global", !this.ItemScopeIsLocal);
			builder.WriteField("enabled", this.IsEnabled);
			builder.WriteField("sam-number", this.NumeroSam);
			builder.WriteField("crous-number", this.NumeroCrous);
			builder.WriteField("server-url", this.EndpointUrl);
			// The attributes written here are fixed: algo is always "plain" and etag is always
			// empty, whatever LicenseKeyAlgo and LicenseKeyEtag were loaded. Only the type comes
			// from the object. The element content that follows is the decrypted
			// LicenseKeyPlainText.
			builder.BeginElementWithAttributes("license-key", new { type = this.LicenseKeyType, algo = "plain", etag = string.Empty });
			builder.Write(this.LicenseKeyPlainText, -1);
			builder.EndElement("license-key");
			builder.WriteLine("</izly>");
#pragma warning restore 618
		}

		#pragma warning restore 618

		/// <summary>
		/// Same replication path as the currency class: the izly element produced by ExportToXml,
		/// including the plain-text license key, becomes the payload.
		/// </summary>
		public string ItemGetData(out string format)
		{
			format = "xml";
			var writer = new CrystalXmlBuilder();
			this.ExportToXml(writer);
			return writer.ToString();
		}

		/// <summary>Has no dependencies to replicate before it</summary>
		public List<IReplicableItem> ItemGetDependencies() => null;
	}


}
