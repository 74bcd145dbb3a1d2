/*
 * Keeps the web instances keyed by Id together with the default instance id. It writes them as one
 * instances element and round-trips only DefaultInstance through JSON.
 */
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	//WatchDoc:2.0:rev. 3
	//Section d'élément enfant <instance>
	//Section d'élément parent <WatchDoc>

	public class InstancesBuilder : CollectionBuilderBase<InstanceBuilder>
	{
		public const string TypeName = "instances";
		
		/// <summary>Default instance id</summary>
		public string DefaultInstance { get; set; } = "default";

		protected override string GetItemKey(InstanceBuilder item)
		{
			return item.Id;
		}

		/// <inheritdoc />
		public override string GetTypeName() => TypeName;

		/// <inheritdoc />
		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Web instances");

			builder.BeginElement(TypeName);
			builder.WriteField("default-instance", this.DefaultInstance);

			// An empty conditions element is written before the instances.
			builder.OpenElement("conditions").EndElement();

			// Section enfant <instance>
			foreach (var instance in this.Items.Values)
			{
				// Instances are written in the order Items.Values yields them.
				instance.AppendXml(builder);
			}

			builder.EndElement(TypeName);
		}

		/// <inheritdoc />
		protected override void Serialize(JsonObject obj)
		{
			obj[nameof(this.DefaultInstance)] = JsonValue.FromValue(this.DefaultInstance);
		}

		/// <inheritdoc />
		protected override void Deserialize(JsonObject obj)
		{
			this.DefaultInstance = obj.Get<string>(nameof(this.DefaultInstance), true);
		}

		public override void Add(InstanceBuilder item)
		{
			// Calls the two-parameter overload with false, so an instance added this way never
			// changes DefaultInstance.
			Add(item, false);
		}

		public void Add(InstanceBuilder item, bool isDefault = false)
		{
			Diagnostics.Contracts.Contract.NotNull(item, nameof(item));

			// The key comes from GetItemKey, which is the instance Id. DefaultInstance is updated
			// only after this add and only when isDefault is true.
			this.Items.Add(GetItemKey(item), item);
			if(isDefault)
			{
				this.DefaultInstance = item.Id;
			}
		}
	}
}
