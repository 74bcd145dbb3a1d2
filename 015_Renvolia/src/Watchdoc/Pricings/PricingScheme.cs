using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Queues;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Xml;

// ReSharper disable once CheckNamespace
namespace Renvolia.Watchdoc.Pricings
{

	/// <summary>A pricing of the checkout configuration (checkout/pricings/pricing): the price of a job from its pages, colour, duplex and format.</summary>
	/// <remarks>
	/// A "simple" pricing prices each page by format and colour (cost/a4bw, a4col, a3bw, a3col) plus each sheet of paper (cost/a4paper, a3paper).
	/// A "complex" pricing prices each page at base-cost (base-color-cost for colour pages when color-aware), times duplex-multiplicator (in %) for a duplex job,
	/// times the surface ratio of the page to an A4 page, times the coefficient (in %) of the range segment that the page falls in, plus operation-cost once per job.
	/// </remarks>
	[DebuggerDisplay("Id={m_id}, Complex={IsComplex}")]
	public sealed class PricingScheme : IReplicableItem
	{

		#region Private Fields ...

		private string m_id;
		private string m_guid;
		private string m_xpath;
		private ConfigNode m_config;

		#endregion

		#region Constructors ...

		/// <summary>Loads the pricing from its node in the configuration</summary>
		public PricingScheme(PricingManager manager, XmlNode node)
		{
			Contract.NotNull(manager);
			Contract.NotNull(node);

			this.Manager = manager;
			m_id = KTL.GetAttribute(node, "id");
			if (String.IsNullOrEmpty(m_id)) throw new ArgumentException("XML node does not contain a valid 'id' attribute!", nameof(node));
			KTL.CheckIsValidXmlId(m_id);
			m_xpath = GetXPathFromId(m_id);
			m_config = Config.GetConfigNode(m_xpath);
			Refresh();
		}

		/// <summary>Creates the pricing, or replaces its configuration, from a fragment of xml (/pricing/...)</summary>
		public PricingScheme(PricingManager manager, string id, string guid, long version, string owner, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(manager);
			Contract.NotNull(id);
			KTL.CheckIsValidXmlId(id);

			this.Manager = manager;
			m_id = id;
			m_guid = guid;
			m_xpath = GetXPathFromId(id);
			m_config = Config.GetConfigNode(m_xpath);
			this.SetConfig(xml, guid, version, owner, modified, modifiedUtc, etag);
		}

		#endregion

		#region Private Methods ...

		private static string GetXPathFromId(string id) => "checkout/pricings/pricing[@id='" + id + "']";

		private void Refresh()
		{
			m_config.Update();
			m_guid = m_config.GetString("@item-guid");
			if (String.IsNullOrEmpty(m_guid))
			{ // a pricing seen without a GUID gets one now, with version 1
				m_guid = PricingManager.GetNewPricingId();
				m_config.SetString("@item-guid", m_guid);
				m_config.SetLong("@item-version", 1L);
			}
		}

		/// <summary>Coefficient (in %) of the range segment that the page of rank <paramref name="page"/> (from 1) falls in: the segment with the highest 'pages' not above it.</summary>
		private double GetRangeCoefficient(int page)
		{
			double coeff = 100;
			int start = 0;
			foreach (XmlNode segment in GetSegments())
			{
				int pages = KTL.GetAttributeInt(segment, "pages", 0);
				if (pages <= page && pages >= start)
				{
					start = pages;
					coeff = Double.TryParse(KTL.GetAttribute(segment, "coeff", null), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 100;
				}
			}
			return coeff;
		}

		#endregion

		#region Public Methods ...

		/// <summary>Price of a job, on the given queue</summary>
		/// <param name="job">Job to price</param>
		/// <param name="queue">Queue that prints the job (or null for the job's own)</param>
		/// <param name="forceMono">If true, the job is priced as printed in black and white</param>
		/// <param name="forceDuplex">If not null, the job is priced as printed in duplex (true) or simplex (false)</param>
		/// <param name="nbCopies">If not null, number of copies to price instead of the job's</param>
		public double Evaluate(IJob job, IPrinterQueue queue = null, bool? forceMono = null, bool? forceDuplex = null, int? nbCopies = null)
		{
			Contract.NotNull(job);

			bool mono = forceMono == true;
			int colorPages = mono ? 0 : job.GetColorPages(queue);
			bool isColor = !mono && job.GetIsColor(queue);
			bool isDuplex = forceDuplex ?? job.GetIsDuplex(queue);
			int copies = nbCopies ?? job.Copies;
			return Compute(job.LogicalPages, colorPages, copies, isColor, isDuplex, job.MediaName, job.SurfaceRatio, job.IsLargeFormat);
		}

		/// <summary>Price of a job logged by an external accounting (HAL)</summary>
		public double Evaluate(HALLogEntry log)
		{
			Contract.NotNull(log);

			// the log names its paper format, whose surface gives the ratio to an A4 page
			double surfaceRatio = PageFormat.GetSurfaceRatio(log.Media);
			return Compute(log.LogicalPages, log.ColorPages, log.Copies, log.IsColor, log.IsDuplex, log.Media, surfaceRatio, PageFormat.IsLargeFormat(surfaceRatio));
		}

		/// <summary>Price of one page of the given format, without the cost of the operation</summary>
		public double EvaluateOnePage(PageFormat format, bool color, bool duplex)
		{
			if (this.IsComplex)
			{
				double ratio = this.IsSurfaceRatioEnabled && format.SurfaceA4 > 0 ? format.SurfaceA4 : 1;
				return GetComplexPageCost(color) * ratio * (duplex ? this.DuplexRatio : 1);
			}

			bool large = PageFormat.IsLargeFormat(format.SurfaceA4);
			double paper = large ? this.CostA3Paper : this.CostA4Paper;
			double page = large ? (color ? this.CostA3Col : this.CostA3BW) : (color ? this.CostA4Col : this.CostA4BW);
			// a duplex page uses half a sheet
			return page + (duplex ? paper / 2 : paper);
		}

		/// <summary>Prices of one simplex copied page: A4 black and white, A4 colour, A3 black and white, A3 colour</summary>
		public double[] GetCopyPrices() => new[] { EvaluateOnePage(PageFormat.A4, false, false), EvaluateOnePage(PageFormat.A4, true, false), EvaluateOnePage(PageFormat.A3, false, false), EvaluateOnePage(PageFormat.A3, true, false) };

		private double Compute(int logicalPages, int colorPages, int copies, bool isColor, bool isDuplex, string mediaName, double surfaceRatio, bool isLargeFormat)
		{
			if (copies <= 0) copies = 1;
			if (this.IsComplex)
			{
				return ComputeComplexCost(logicalPages, colorPages, copies, isColor, isDuplex, mediaName, surfaceRatio);
			}

			colorPages = Math.Min(Math.Max(colorPages, 0), logicalPages);
			int sheets = isDuplex ? (int) Math.Ceiling(logicalPages / 2.0) : logicalPages;
			double cost = isLargeFormat
				? ComputeSimpleCost(0, 0, logicalPages - colorPages, colorPages, 0, sheets)
				: ComputeSimpleCost(logicalPages - colorPages, colorPages, 0, 0, sheets, 0);
			return cost * copies;
		}

		/// <summary>Price of a job by a simple pricing, from its counts of pages and sheets by format and colour</summary>
		/// <remarks>Colour pages cost as black and white ones when the pricing is not colour aware, A3 as A4 when it is not format aware, and paper is free when it is not paper aware.</remarks>
		public double ComputeSimpleCost(int a4bw, int a4col, int a3bw, int a3col, int a4paper, int a3paper)
		{
			double costA4Col = this.IsCostColorAware ? this.CostA4Col : this.CostA4BW;
			double costA3BW = this.IsCostFormatAware ? this.CostA3BW : this.CostA4BW;
			double costA3Col = this.IsCostFormatAware ? (this.IsCostColorAware ? this.CostA3Col : this.CostA3BW) : costA4Col;
			double cost = a4bw * this.CostA4BW + a4col * costA4Col + a3bw * costA3BW + a3col * costA3Col;
			if (this.IsCostPaperAware)
			{
				cost += a4paper * this.CostA4Paper + a3paper * (this.IsCostFormatAware ? this.CostA3Paper : this.CostA4Paper);
			}
			return cost;
		}

		/// <summary>Price of a job by a complex pricing</summary>
		/// <param name="logicalPages">Pages of one copy</param>
		/// <param name="colorPages">Colour pages of one copy</param>
		/// <param name="copies">Number of copies</param>
		/// <param name="isColor">True if the job prints in colour</param>
		/// <param name="isDuplex">True if the job prints in duplex</param>
		/// <param name="mediaName">Name of the paper format (used when <paramref name="surfaceRatio"/> is not known)</param>
		/// <param name="surfaceRatio">Surface of a page, relative to an A4 page</param>
		public double ComputeComplexCost(int logicalPages, int colorPages, int copies, bool isColor, bool isDuplex, string mediaName, double surfaceRatio)
		{
			if (copies <= 0) copies = 1;
			colorPages = Math.Min(Math.Max(colorPages, 0), logicalPages);
			if (this.IsColorAware && isColor && !this.IsColorByPage) colorPages = logicalPages;
			if (!isColor || !this.IsColorAware) colorPages = 0;

			double ratio = 1;
			if (this.IsSurfaceRatioEnabled)
			{
				if (surfaceRatio <= 0 && !String.IsNullOrEmpty(mediaName)) surfaceRatio = PageFormat.GetSurfaceRatio(mediaName);
				if (surfaceRatio > 0) ratio = surfaceRatio;
			}

			// colour pages come first in each copy, and the range applies to the rank of each page in the whole job
			double cost = 0;
			int rank = 0;
			bool range = this.IsRangeAware;
			for (int copy = 0; copy < copies; copy++)
			{
				for (int page = 0; page < logicalPages; page++)
				{
					++rank;
					double unit = GetComplexPageCost(page < colorPages);
					cost += range ? unit * GetRangeCoefficient(rank) / 100 : unit;
				}
			}

			cost *= ratio;
			if (isDuplex) cost *= this.DuplexRatio;
			cost += this.OperationCost;
			if (this.IsRounded) cost = Math.Round(cost, MidpointRounding.AwayFromZero);
			return cost;
		}

		private double GetComplexPageCost(bool color) => color && this.IsColorAware ? this.BaseColorCost : this.BaseCost;

		/// <summary>Segments of the range (range/segments/segment, with attributes 'pages' and 'coeff')</summary>
		public XmlNodeList GetSegments() => m_config.SelectNodes("range/segments/segment");

		/// <summary>Queues and groups of queues whose configuration uses this pricing</summary>
		public List<object> GetObjectDependencies()
		{
			var context = this.Manager.Context;
			string match = "[(cost|checkout)//@pricing=\"" + m_id + "\" or checkout/conditions/@default=\"" + m_id + "\" or cost/real-pricing=\"" + m_id + "\"]";
			var list = new List<object>();
			foreach (XmlNode node in context.ConfigQueues.SelectNodes("queue" + match))
			{
				var queue = context.GetQueue(KTL.GetAttribute(node, "id", null) ?? string.Empty);
				if (queue != null) list.Add(queue);
			}
			foreach (XmlNode node in context.ConfigQueueGroups.SelectNodes("group" + match))
			{
				var group = context.GetGroup(KTL.GetAttribute(node, "id", null) ?? string.Empty);
				if (group != null) list.Add(group);
			}
			return list;
		}

		#endregion

		#region Public Properties ...

		/// <summary>Identifier of the pricing, unique in the list of pricings</summary>
		public string Id => m_id;

		/// <summary>Parent pricing manager</summary>
		public PricingManager Manager { get; }

		public string Name => m_config.GetString("pricing-name", m_id);

		public string Description => m_config.GetString("pricing-description", string.Empty);

		/// <summary>True for a "complex" pricing, false for a "simple" one</summary>
		public bool IsComplex => m_config.GetString("@type", "simple") == "complex";

		public double CostA4BW => m_config.GetDouble("cost/a4bw", 0);

		public double CostA4Col => m_config.GetDouble("cost/a4col", 0);

		public double CostA3BW => m_config.GetDouble("cost/a3bw", 0);

		public double CostA3Col => m_config.GetDouble("cost/a3col", 0);

		public double CostA4Paper => m_config.GetDouble("cost/a4paper", 0);

		public double CostA3Paper => m_config.GetDouble("cost/a3paper", 0);

		public bool IsCostColorAware => m_config.GetBoolean("cost/@color", false);

		public bool IsCostFormatAware => m_config.GetBoolean("cost/@a3", false);

		public bool IsCostPaperAware => m_config.GetBoolean("cost/@paper", false);

		public double BaseCost => m_config.GetDouble("base-cost", 0);

		public double BaseColorCost => m_config.GetDouble("base-color-cost", this.BaseCost);

		public bool IsColorAware => m_config.GetBoolean("color-aware", false);

		public bool IsColorByPage => m_config.GetBoolean("color-by-pages", true);

		public double OperationCost => m_config.GetDouble("operation-cost", 0);

		public bool IsRounded => m_config.GetBoolean("rounded", false);

		public bool IsRangeAware => m_config.GetBoolean("range/@enabled", false);

		public bool IsSurfaceRatioEnabled => m_config.GetBoolean("surface-ratio-enabled", true);

		/// <summary>Factor of the price of a duplex page (duplex-multiplicator, in %, 100 by default)</summary>
		private double DuplexRatio => m_config.GetDouble("duplex-multiplicator", 100) / 100;

		#endregion

		#region IReplicableItem Members

		public ConfigNode ConfigNode => m_config;

		public XmlNode GetConfig()
		{
			lock (this)
			{
				return Config.SelectSingleNode(m_xpath);
			}
		}

		public void SetConfig(string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag)
		{
			Contract.NotNullOrEmpty(xml);

			lock (this)
			{
				var xdoc = new XmlDocument();
				xdoc.LoadXml(xml);
				if (xdoc.DocumentElement == null) throw new ArgumentException("XML has not root element!", nameof(xml));
				if (xdoc.DocumentElement.Name != "pricing") throw new ArgumentException("The root node is not /pricing (=" + xdoc.DocumentElement.Name + ")", nameof(xml));
				var node = Config.SelectSingleNode(m_xpath);
				long ver;
				if (node == null)
				{
					node = this.Manager.ConfigPricings.CreateNode("pricing");
					KTL.SetAttribute(node, "id", m_id);
					ver = newVersion > 0 ? newVersion : 1;
				}
				else
				{
					ver = newVersion > 0 ? newVersion : KTL.GetAttributeLong(node, "item-version", 0L) + 1;
				}

				node.InnerXml = xdoc.DocumentElement.InnerXml;
				KTL.SetAttribute(node, "type", KTL.GetAttribute(xdoc.DocumentElement, "type", "simple"));
				if (!String.IsNullOrEmpty(newGuid)) KTL.SetAttribute(node, "item-guid", newGuid);
				KTL.SetAttribute(node, "item-version", ver);
				if (dateModified != DateTime.MinValue) KTL.SetAttribute(node, "item-modified", dateModified);
				if (dateModifiedUtc != DateTime.MinValue) KTL.SetAttribute(node, "item-modified-utc", dateModifiedUtc);
				if (etag != null) KTL.SetAttribute(node, "item-etag", etag);
				if (!String.IsNullOrEmpty(newOwner)) KTL.SetAttribute(node, "item-owner", newOwner);

				if (String.IsNullOrEmpty(newOwner))
				{ // the author asks to save the configuration
					Config.Save();
				}
				else
				{
					Config.SaveLater();
				}

				Refresh();
			}
		}

		public string ItemType => "pricing";

		public string ItemGUID => m_guid;

		public long ItemVersion => m_config.GetLong("@item-version", 0L);

		public string ItemLocalId => m_id;

		public DateTime ItemLastModified => m_config.GetDate("@item-modified", DateTime.MinValue);

		public DateTime ItemLastModifiedUtc => m_config.GetDate("@item-modified-utc", DateTime.MinValue);

		public string ItemEtag => m_config.GetString("@item-etag");

		public bool ItemScopeIsLocal => !m_config.GetBoolean("is-global", false);

		public string ItemOwner => m_config.GetString("@item-owner");

		public string ItemGetData(out string format)
		{
			format = "xml";
			return m_config.OuterXml;
		}

		/// <summary>A pricing depends on no other item</summary>
		public List<IReplicableItem> ItemGetDependencies() => null;

		#endregion

		public override string ToString() => $"Pricing[{m_id}]\"{Name}\"({(IsComplex ? "complex" : "simple")})";

	}

}
