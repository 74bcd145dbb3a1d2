/*
 * Holds a keyed collection of FilterBuilder items, each keyed by its Id, plus one Debug flag. The
 * flag is written as the 'filter-debug' field before the filters inside a 'filters' element. It
 * also takes part in JSON round-tripping through the Serialize and Deserialize overrides.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	public class FiltersBuilder : CollectionBuilderBase<FilterBuilder>
	{
		public const string TypeName = "filters";

		protected override string GetItemKey(FilterBuilder item)
		{
			return item.Id;
		}

		public override string GetTypeName() => TypeName;

		public bool Debug { get; set; }

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Filters");
			builder.BeginElement(TypeName);
			builder.WriteField("filter-debug", this.Debug);
			foreach (var filter in this.Items.Values)
			{
				filter.AppendXml(builder);
			}
			builder.EndElement(TypeName);
		}

		protected override void Serialize(Renvolia.Serialization.Json.JsonObject obj)
		{
			obj["Debug"] = Renvolia.Serialization.Json.JsonValue.FromValue(this.Debug);
		}

		protected override void Deserialize(Renvolia.Serialization.Json.JsonObject obj)
		{
			this.Debug = obj.Get<bool>("Debug", true);
		}

		/// <summary>
		/// Called with no argument, this sets Debug to false; debugging is turned on only by
		/// passing true.
		/// </summary>
		public FiltersBuilder UseDebugging(bool debug = false)
		{
			this.Debug = debug;
			return this;
		}
	}

}
