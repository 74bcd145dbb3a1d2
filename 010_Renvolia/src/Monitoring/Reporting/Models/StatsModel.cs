/*
 * Carries the filter values of a statistics request as plain strings, together with the chart
 * models and a raw JSON payload for a report view. Graphs is created with the model, but every
 * chart inside it stays null until something assigns it, so readers must check each one before
 * use.
 */
using System.Collections.Generic;

namespace Renvolia.Monitoring.Reporting.Models
{
	using Renvolia.Charting;
	using Renvolia.Serialization.Json;

	public sealed class StatsModel
	{
		//Models
		public string QueueId { get; set; }
		public string GroupId { get; set; }
		public string FilterRole { get; set; }
		/// <summary>
		/// Dates and period are kept as strings, so this model does no parsing, format or range
		/// check on them.
		/// </summary>
		public string DateFrom { get; set; }
		public string DateTo { get; set; }
		public string Period { get; set; }

		/// <summary>
		/// Created with the model, so callers can set single graphs without building the container
		/// first; assigning null replaces it.
		/// </summary>
		public GraphsModel Graphs { get; set; } = new GraphsModel();

		public JsonObject StatsData { get; set; }

		public sealed class GraphsModel
		{
			/// <summary>
			/// Defaults to false until set.
			/// </summary>
			public bool HiDpi { get; set; }
			public GraphModel Distribution { get; set; }
			public GraphModel TypologyFormat { get; set; }
			public GraphModel TypologyPaperFinishing { get; set; }
			public GraphModel JobType { get; set; }
			public GraphModel Status { get; set; }
			public GraphModel DevicePropertyBrandsNb { get; set; }
			public GraphModel DevicePropertyTypeNb { get; set; }
			public GraphModel DevicePropertyBrands { get; set; }
			public GraphModel DevicePropertyType { get; set; }
			public GraphModel TopQueues { get; set; }
			public GraphModel TopGroups { get; set; }
			public VersusGraphModel VersusPages { get; set; }
			public VersusGraphModel VersusCost { get; set; }

			/// <summary>
			/// These sparkline dictionaries stay null until assigned; each entry pairs a string key
			/// with one pages graph.
			/// </summary>
			public Dictionary<string, PagesGraphModel> ListTopQueuesSparkline { get; set; }
			public Dictionary<string, PagesGraphModel> ListTopGroupsSparkline { get; set; }
			public Dictionary<string, PagesGraphModel> ListTopUsersSparkline { get; set; }

			public PagesGraphModel GraphPagesWeek { get; set; }
			public PagesGraphModel GraphPagesMonth { get; set; }
			public PagesGraphModel GraphPagesYear { get; set; }
			public GraphModel HMapGraph { get; set; }
			public AreaGraphModel QualityOfService { get; set; }
			public Dictionary<string, CountersGraphModel> ListSupplies { get; set; }
		}
	}
}
