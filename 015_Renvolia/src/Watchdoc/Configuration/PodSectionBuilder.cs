/*
 * Two builders for the pod settings. The abstract PodSectionBuilder writes a pod element with the
 * sort key, unblock flag, price display and three page toggles, then any subclass content;
 * GenericPodSectionBuilder adds none. PodEditSpoolSectionBuilder is a separate section with its
 * own key. It writes an edit-spools element whose enabled attribute is followed by four spool-edit
 * switches.
 */
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public abstract class PodSectionBuilder<TBuilder> : IConfigurationBuilder
        where TBuilder : PodSectionBuilder<TBuilder>
    {
        public const string TypeName = "pod";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        /// <summary>
        /// SortKey is null by default. The cast in AppendXml turns null into "date", the ascending
        /// key.
        /// </summary>
        public PodSortKey SortKey { get; set; }

        public bool UnblockAtLogin { get; set; }

        public PodPriceDisplay PriceDisplay { get; set; }

        /// <summary>
        /// Zoom, edit and job preview default to true, while UnblockAtLogin defaults to false.
        /// </summary>
        public bool ZoomPage { get; set; } = true;

        public bool EditPage { get; set; } = true;

        public bool JobPreview { get; set; } = true;

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement(PodSectionBuilder<TBuilder>.TypeName);

            builder.WriteField("sortkey", (string)this.SortKey);
            builder.WriteField("unblockatlogin", this.UnblockAtLogin);
            builder.WriteField("price-display", this.PriceDisplay.ToString());
            builder.WriteField("zoom-page", this.ZoomPage);
            builder.WriteField("edit-page", this.EditPage);
            builder.WriteField("job-preview", this.JobPreview);

            // Subclass content follows the six common fields inside the pod element.
            this.AppendXmlCore(builder);

            builder.EndElement(PodSectionBuilder<TBuilder>.TypeName);
        }

        protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

    }

    /// <summary>
    /// PodSectionBuilder does not include this element; it is a section of its own under the key
    /// pod-editspool.
    /// </summary>
    public sealed class PodEditSpoolSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "pod-editspool";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public bool Enabled { get; set; }

        public bool EnableToMono { get; set; }

        public bool EnableChangeNbCopies { get; set; }

        public bool EnableToDuplex { get; set; }

        public bool EnableToSimplex { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            // The four switches are written even when Enabled is false; only the attribute
            // reflects that setting.
            builder.BeginElementWithAttribute("edit-spools", "enabled", this.Enabled);
            
            builder.WriteField("enable-to-mono", this.EnableToMono);
            builder.WriteField("enable-change-nbcopies", this.EnableChangeNbCopies);
            builder.WriteField("enable-to-duplex", this.EnableToDuplex);
            builder.WriteField("enable-to-simplex", this.EnableToSimplex);

            builder.EndElement("edit-spools");
        }

    }

    public sealed class GenericPodSectionBuilder : PodSectionBuilder<GenericPodSectionBuilder>
    {
        protected override void AppendXmlCore(CrystalXmlBuilder builder)
        {
        }
    }

}
