/*
 * Abstract base for the misc section. It writes a misc element with the trace level and trace
 * mode, followed by the subclass content; GenericMiscSectionBuilder adds none.
 */
using System.Data.Common;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public abstract class MiscSectionBuilder<TBuilder> : IConfigurationBuilder
        where TBuilder : MiscSectionBuilder<TBuilder>
    {
        public const string TypeName = "misc";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public MiscTraceLevel TraceLevel { get; set; } = MiscTraceLevel.None;

        public MiscTraceMode TraceMode { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement(TypeName);

            // TraceLevel is written as its integer value, but TraceMode is written as its member
            // name. Renumbering the level enum or renaming members of the mode enum therefore
            // changes the output.
            builder.WriteField("tracelevel", (int)this.TraceLevel);
            builder.WriteField("tracemode", this.TraceMode.ToString());

            this.AppendXmlCore(builder);

            builder.EndElement(TypeName);
        }

        protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
    }

    public sealed class GenericMiscSectionBuilder : MiscSectionBuilder<GenericMiscSectionBuilder>
    {
        protected override void AppendXmlCore(CrystalXmlBuilder builder)
        {
        }
    }

}
