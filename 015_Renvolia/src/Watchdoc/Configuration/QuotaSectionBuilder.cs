/*
 * Abstract base for the quota section. AppendXml writes a quota element whose enabled attribute
 * mirrors Enabled and whose body comes entirely from the subclass. The element is written even
 * when disabled, and GenericQuotaSectionBuilder leaves the body empty.
 */
using System.Data.Common;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public abstract class QuotaSectionBuilder<TBuilder> : IConfigurationBuilder
        where TBuilder : QuotaSectionBuilder<TBuilder>
    {
        public const string TypeName = "quota";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public bool Enabled { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElementWithAttribute(QuotaSectionBuilder<TBuilder>.TypeName, "enabled", this.Enabled);

            this.AppendXmlCore(builder);

            builder.EndElement(QuotaSectionBuilder<TBuilder>.TypeName);
        }

        protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
    }

    public sealed class GenericQuotaSectionBuilder : QuotaSectionBuilder<GenericQuotaSectionBuilder>
    {
        protected override void AppendXmlCore(CrystalXmlBuilder builder)
        {
        }
    }

}
