/*
 * Collects job pools keyed by their Id and writes them inside one job-pools element, each pool
 * producing its own job-pool element in the order Items.Values yields them. Each pool runs its own
 * validation inside AppendXml, so a single invalid pool throws partway through the write.
 */
#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;

	/// <summary>Build the "/Config/jobs-types.xml" configuration file</summary>
	[PublicAPI]
	public class JobPoolsBuilder : CollectionBuilderBase<JobPoolBuilder>
	{
		public const string TypeName = "job-pools";

		protected override string GetItemKey(JobPoolBuilder item) => item.Id;

		public override string GetTypeName() => TypeName;

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);

			// The begin tag is already written here, so an exception from a pool leaves the
			// job-pools element unclosed in the builder.
			foreach (var p in this.Items.Values)
			{
				p.AppendXml(builder);
			}

			builder.EndElement(TypeName);
		}

		protected override void Serialize(JsonObject obj)
		{
		}

		protected override void Deserialize(JsonObject obj)
		{
		}
	}
}
