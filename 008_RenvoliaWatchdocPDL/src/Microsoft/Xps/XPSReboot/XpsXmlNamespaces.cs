namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Xml namespaces
    /// </summary>
    public static class XpsXmlNamespaces
    {
        /// <summary>
        /// XML namespace
        /// </summary>
        public static readonly string Xml = XpsNameTable.NSXml;

        /// <summary>
        /// XMLNS namespace
        /// </summary>
        public static readonly string XmlNamespace = XpsNameTable.NSXmlNamespace;

        /// <summary>
        /// XML schema
        /// </summary>
        public static readonly string XmlSchema = XpsNameTable.NSXmlSchema;

        /// <summary>
        /// XML schema instance
        /// </summary>
        public static readonly string XmlSchemaInstance = XpsNameTable.NSXmlSchemaInstance;

        /// <summary>
        /// Print schema framework
        /// </summary>
        public static readonly string PrintSchemaFramework = XpsNameTable.NSPrintSchemaFramework;

        /// <summary>
        /// Print schema keywords
        /// </summary>
        public static readonly string PrintSchemaKeywords = XpsNameTable.NSPrintSchemaKeywords;

        /// <summary>
        /// Print schema keywords, version 1.1. Like the other fields here, it holds the very
        /// instance from XpsNameTable, so it matches names read through XpsNameTable.Instance by
        /// reference. It is a separate namespace from PrintSchemaKeywords, and neither matches the
        /// other. Reading any field of this class first runs the static setup of XpsNameTable,
        /// since these initializers read its fields.
        /// </summary>
        public static readonly string PrintSchemaKeywordsV11 = XpsNameTable.NSPrintSchemaKeywordsV11;

        /// <summary>
        /// Content types namespace
        /// </summary>
        public static readonly string ContentTypes = XpsNameTable.NSContentTypes;

        /// <summary>
        /// Relationships namespace
        /// </summary>
        public static readonly string Relationships = XpsNameTable.NSRelationships;

        /// <summary>
        /// XPS namespace
        /// </summary>
        public static readonly XpsXmlNamespace Xps = new XpsXmlNamespace(XpsNameTable.NSXpsMicrosoft, XpsNameTable.NSXpsOpenXps);

        /// <summary>
        /// Resource dictionary key namespace
        /// </summary>
        public static readonly XpsXmlNamespace ResourceDictionaryKey = new XpsXmlNamespace(XpsNameTable.NSResourceDictionaryKeyMicrosoft, XpsNameTable.NSResourceDictionaryKeyOpenXps);

        /// <summary>
        /// Document structure namespace
        /// </summary>
        public static readonly XpsXmlNamespace DocumentStructure = new XpsXmlNamespace(XpsNameTable.NSDocumentStructureMicrosoft, XpsNameTable.NSDocumentStructureOpenXps);
    }
}
