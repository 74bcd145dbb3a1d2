namespace Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Renvolia.Configuration;
    using Renvolia.FinishingEdition.IppAttributes;
    using Renvolia.Serialization.Json;
    using Renvolia.Tools;
    using Renvolia.Watchdoc.HAL;

    /// <summary>Base class for all finishing templates</summary>
    [DebuggerDisplay("Id={m_id}, Type={m_type}, XPath={m_xpath}")]
    public abstract class FinishingTemplateBase : IReplicableItem
    {
        /// <summary>Unique identifier of this template</summary>
        protected readonly string m_id;
        /// <summary>Name of this template</summary>
        protected readonly string m_name;
        /// <summary>XPath to the configuration node of this template.</summary>
        protected readonly string m_xpath;
        /// <summary>Unique Guid for the whole lifetime of the template</summary>
        protected readonly string m_guid;
        /// <summary>Type of the template</summary>
        protected readonly FinishingType m_type;

        /// <summary>Watchdoc Core main configuration node of the template</summary>
        protected ConfigNode m_config;

        /// <summary>Convert the template to a JSON object, with only export consumable elements, and the minimal set of elements to be used at print time.</summary>
        /// <returns>The JSON object containing this template exportable parts.</returns>
        public abstract JsonObject JsonExport();

        /// <summary>
        /// Creates a new template. Name and type come from the arguments, not the configuration. A
        /// fresh GUID is generated on every call, so two instances created for the same id get
        /// different GUIDs.
        /// </summary>
        internal FinishingTemplateBase(WatchdocContext context, string id, string name, FinishingType type)
        {
            // The id is validated first because it is used to build the XPath.
            KTL.CheckIsValidXmlId(id);

            this.m_id = id;
            this.m_xpath = context.FinishingTemplates.GetTemplateXPath(id);
            this.m_config = Config.GetConfigNode(this.m_xpath);
            this.m_guid = Guid.NewGuid().ToString();
            this.m_type = type;
            this.m_name = name;
            Context = context;
        }

        /// <summary>Loads a template from the configuration</summary>
        /// <param name="context">The context that owns the template.</param>
        /// <param name="id">The id of the template to load.</param>
        protected FinishingTemplateBase(WatchdocContext context, string id)
        {
            // Validation precedes use of the id in the XPath.
            KTL.CheckIsValidXmlId(id);

            this.m_id = id;
            Context = context;
            this.m_xpath = context.FinishingTemplates.GetTemplateXPath(id);
            this.m_config = Config.GetConfigNode(this.m_xpath);

            // A loaded template keeps the GUID stored in @item-guid. It is empty when the
            // attribute is absent.
            this.m_guid = this.m_config.GetString("@item-guid", string.Empty);
            this.m_type = this.m_config.GetEnum<FinishingType>("@type", FinishingType.Unknown);
            // Falls back to the id when no name element exists.
            this.m_name = this.m_config.GetString("name", this.m_id);
        }

        public string Id => this.m_id;

        /// <summary>Return the <see cref="FinishingType"/> of this finishing template.</summary>
        public FinishingType Type => this.m_type;

        /// <summary>Returns the context associated to this finishing template.</summary>
        public WatchdocContext Context { get; }

        /// <summary>Returns the <see cref="ConfigNode">Configuration Node</see> that represents the state of the template.</summary>
        public ConfigNode ConfigNode => this.m_config;

        /// <summary>Returns the name of the finishing template.</summary>
        public string Name => this.m_name;

        /// <summary>Returns the effective language code of the finishing template.</summary>
        public virtual string LanguageCode => this.Context.GetActualCultureCode(this.m_config.GetString("lang-code"));

        #region Override Methods

        /// <summary>Returns the finishing type followed by the unique Id assigned to this template.</summary>
        public override string ToString()
        {
            // Type first, then id: a template with id "t1" gives "Instance[<type>/t1]".
            return $"Instance[{this.m_type}/{this.m_id}]";
        }

        #endregion

        #region IReplicableItem Members

        /// <summary>
        /// Every template replicates under the same type name, whatever its FinishingType.
        /// </summary>
        public string ItemType => "instance";

        public string ItemGUID => this.m_guid;

        public long ItemVersion => this.m_config.GetLong("@item-version", 0);

        public string ItemLocalId => this.m_id;

        public DateTime ItemLastModified => this.m_config.GetDate("@item-modified", DateTime.MinValue);

        public DateTime ItemLastModifiedUtc => this.m_config.GetDate("@item-modified-utc", DateTime.MinValue);

        public string ItemEtag => this.m_config.GetString("@item-etag");

        /// <summary>
        /// Reads the is-global child element, not an attribute. Absent means local.
        /// </summary>
        public bool ItemScopeIsLocal => !this.m_config.GetBoolean("is-global", false);

        public string ItemOwner => this.m_config.GetString("@item-owner");

        public string ItemGetData(out string format)
        {
            format = "xml";
            return this.m_config.OuterXml;
        }

        /// <summary>
        /// Null when there are no dependencies. Derived templates may override it to return their
        /// own.
        /// </summary>
        public virtual List<IReplicableItem> ItemGetDependencies() => null;

        #endregion
    }
}
