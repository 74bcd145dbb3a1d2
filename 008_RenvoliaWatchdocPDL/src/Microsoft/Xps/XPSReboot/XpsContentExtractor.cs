/*
 * Abstract base types for print-ticket extractors, each of which copies data from one print ticket
 * element into a JobDocument. Every extractor holds the element name it is meant for. The generic
 * subclass checks that the element has the expected content type and then hands it to a typed
 * override. The static helpers walk down from an element through its first matching child at each
 * level (option, scored property, value). They return null as soon as a level is missing, so
 * subclasses only need to test the final result.
 */
using System;
using System.Linq;
using Renvolia.Serialization;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    /// <summary>
    /// Non-generic root that lets extractors for different element types be kept together, for
    /// example in one list passed to a finder.
    /// </summary>
    public abstract class XpsContentExtractor {
        /// <summary>
        ///   target Xps Print Ticket element (Property, PropertyRef)
        /// </summary>
        public readonly string XpsContentName;

        /// <summary>
        ///   extracts Xps Print Ticket element data to JobDocument
        /// </summary>
        /// <param name="jobDocument"> target JobDocument </param>
        /// <param name="xpsContentElement"> Xps Print Ticket element </param>
        public abstract void ExtractDataTo(JobDocument jobDocument, XpsContentElement xpsContentElement);

        protected XpsContentExtractor(string xpsContentName) {
            XpsContentName = xpsContentName;
        }

        /// <summary>
        /// Goes from the feature to its first Option, then the first ScoredProperty, then the first
        /// Value. A null at any level gives null instead of an exception. Only the first child of
        /// each kind is looked at, and any later siblings are ignored.
        /// </summary>
        protected static int? LoadScorePropertyInt(XpsFeatureContent xpsFeatureContent) {
            var xpsOptionContent = SearchOptionFromFeature(xpsFeatureContent);
            if (xpsOptionContent == null)
                return null;

            var xpsPropertyContent = xpsOptionContent.QueryChildren().OfType<XpsScoredPropertyContent>().FirstOrDefault();
            if (xpsPropertyContent == null)
                return null;

            var xpsValueContext = xpsPropertyContent.QueryChildren().OfType<XpsValueContent>().FirstOrDefault();
            if (xpsValueContext == null)
                return null;

            // The whole value text is converted by ToInt32.
            return xpsValueContext.Value.GetFullValue().ToInt32();
        }

        /// <summary>
        /// Returns the full text of the first Value child. Gives null when the property is null or
        /// has no Value child.
        /// </summary>
        protected static string LoadValue(XpsPropertyContent xpsPropertyContent) {
            if (xpsPropertyContent == null)
                return null;

            var xpsValueContext = xpsPropertyContent.QueryChildren().OfType<XpsValueContent>().FirstOrDefault();
            if (xpsValueContext == null)
                return null;

            return xpsValueContext.Value.GetFullValue();
        }

        /// <summary>
        /// Same lookup as the property overload, applied to a ParameterInit element.
        /// </summary>
        protected static string LoadValue(XpsParameterInitContent xpsParameterInitContent) {
            if (xpsParameterInitContent == null)
                return null;

            var xpsValueContext = xpsParameterInitContent.QueryChildren().OfType<XpsValueContent>().FirstOrDefault();
            if (xpsValueContext == null)
                return null;

            return xpsValueContext.Value.GetFullValue();
        }

        /// <summary>
        /// Integer form of the ParameterInit lookup; null when the element or its Value child is
        /// missing.
        /// </summary>
        protected static int? LoadValueInt(XpsParameterInitContent xpsParameterInitContent) {
            if (xpsParameterInitContent == null)
                return null;

            var xpsValueContent = xpsParameterInitContent.QueryChildren().OfType<XpsValueContent>().FirstOrDefault();
            if (xpsValueContent == null)
                return null;

            return xpsValueContent.Value.GetFullValue().ToInt32();
        }

        /// <summary>
        /// Converts the option's own name, not a Value child.
        /// </summary>
        protected static bool? LoadOptionBool(XpsFeatureContent xpsFeatureContent) {
            var xpsOptionContent = SearchOptionFromFeature(xpsFeatureContent);
            if (xpsOptionContent == null)
                return null;

            return xpsOptionContent.Name.GetValue().ToBoolean();
        }

        protected static string LoadOptionString(XpsFeatureContent xpsFeatureContent) {
            var xpsOptionContent = SearchOptionFromFeature(xpsFeatureContent);
            if (xpsOptionContent == null)
                return null;

            return xpsOptionContent.Name.GetValue();
        }

        /// <summary>
        /// Reads the option's name as an enum member. The comparison ignores case, so an option
        /// named "twosidedlongedge" parses to Duplexing.TwoSidedLongEdge.
        /// </summary>
        protected static TEnum? LoadOptionEnum<TEnum>(XpsFeatureContent xpsFeatureContent) where TEnum : struct {
            var xpsOptionContent = SearchOptionFromFeature(xpsFeatureContent);
            if (xpsOptionContent == null)
                return null;

            var str = xpsOptionContent.Name.GetValue();

            TEnum result;
            // A name that does not parse gives null rather than throwing.
            if (!Enum.TryParse(str, true, out result))
                return null;

            return result;
        }

        /// <summary>
        /// Returns null for a null feature and otherwise its first Option child, so feature helpers
        /// can call it without a null check of their own.
        /// </summary>
        protected static XpsOptionContent SearchOptionFromFeature(XpsFeatureContent xpsFeatureContent) {
            if (xpsFeatureContent == null)
                return null;

            return xpsFeatureContent.QueryChildren().OfType<XpsOptionContent>().FirstOrDefault();
        }

        /// <summary>
        /// Picks the first Property child whose name matches propertyName. Unlike the other
        /// helpers, it returns Value.GetValue(), not GetFullValue().
        /// </summary>
        protected static string LoadValueFromProperty(XpsFeatureContent xpsFeatureContent, string propertyName) {
            if (xpsFeatureContent == null)
                return null;

            var xpsPropertyContent = xpsFeatureContent.QueryChildren().OfType<XpsPropertyContent>().FirstOrDefault(p => p.Name.ValueEqualsTo(propertyName));
            if (xpsPropertyContent == null)
                return null;

            var xpsValueContext = xpsPropertyContent.QueryChildren().OfType<XpsValueContent>().FirstOrDefault();
            if (xpsValueContext == null)
                return null;

            return xpsValueContext.Value.GetValue();
        }
    }

    /// <summary>
    /// Adapter that turns the untyped entry point into a typed override.
    /// </summary>
    public abstract class XpsContentExtractor<TContentElement> : XpsContentExtractor where TContentElement : XpsContentElement {
        public abstract void ExtractDataTo(JobDocument jobDocument, TContentElement xpsContentElement);

        protected XpsContentExtractor(string xpsContentName) : base(xpsContentName) { }

        public override void ExtractDataTo(JobDocument jobDocument, XpsContentElement xpsContentElement) {
            // A null element also fails this cast, so both null and a wrong element type end in
            // InvalidOperationException.
            var contentElement = xpsContentElement as TContentElement;
            if (contentElement == null)
                throw new InvalidOperationException();

            ExtractDataTo(jobDocument, contentElement);
        }
    }
}
