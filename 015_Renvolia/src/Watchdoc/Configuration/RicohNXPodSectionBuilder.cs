/*
 * Holds pull-print (pod) settings for a Ricoh NX device and writes them as one pod element with
 * four fields. Its item type and item key both return the fixed ricoh-nx-pod name.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class RicohNXPodSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "ricoh-nx-pod";

		string IConfigurationBuilder.ItemType => RicohNXPodSectionBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return RicohNXPodSectionBuilder.TypeName;
		}

		/// <summary>
		/// Starts at date ascending. The other three settings start at false or null until they are
		/// set.
		/// </summary>
		public PodSortKey SortKey { get; set; } = PodSortKey.DateAscending;

		public bool DisplayOptionsOnDevice { get; set; }

		public string DisplayOptions { get; set; }

		public bool UnblockAtLogin { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("pod");
			builder.WriteField("sortkey", this.SortKey);
			builder.WriteField("displayoptionsondevice", this.DisplayOptionsOnDevice);
			builder.WriteField("displayoptions", this.DisplayOptions);
			builder.WriteField("unblockatlogin", this.UnblockAtLogin);
			builder.EndElement("pod");
		}
	}
}
