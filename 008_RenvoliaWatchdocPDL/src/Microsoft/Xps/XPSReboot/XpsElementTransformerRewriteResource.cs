/*
 * Rewrites resource references inside fixed pages and resource dictionaries according to the
 * package's resource rewriting mode. The classifier asks NeedToModify, which says yes only when a
 * package id is set and the mode is other than None. Transformation then hands back this same
 * object as the DOM transformation. Transform runs a private visitor over the already-loaded
 * content. Each visit turns a Source, ImageSource or FontUri value, or the part name inside a
 * ContextColor fill or color, into an absolute part name and passes it to
 * XpsRessourceRewriter.Rewrite. The content is changed in place and returned as-is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// The transformer of resource paths
    /// </summary>
    public class XpsElementTransformerRewriteResource : IXpsTransformationElementClassifierRule, IXpsElementTransformationDOMBased
    {
        /// <summary>
        /// These two types are the keys under which the classifier registers this rule; it looks
        /// elements up by exact type, so only these two ever reach NeedToModify.
        /// </summary>
        public IEnumerable<System.Type> EnumerateXpsElementTypesConcerned()
        {
            yield return typeof(XpsFixedPage);
            yield return typeof(XpsResourceDictionary);
        }

        /// <summary>
        /// This rule never deletes; it only takes part in modification.
        /// </summary>
        public bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            return false;
        }

        /// <summary>
        /// Both checks must pass: a missing package id, or a mode that is null or None, leaves the
        /// element untouched. The type tests repeat the registered types, so an element of any
        /// other type gives false even if passed in directly.
        /// </summary>
        public bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            // flag not set ? no transformation is done
            if (transformationParams.PackageId == null)
                return false;

            // flag not set ? no transformation is done
            if (transformationParams.RessourceRewriting.GetValueOrDefault(XpsRessourceRewriter.RessourceRewritingModes.None) ==
                XpsRessourceRewriter.RessourceRewritingModes.None)
                return false;

            // element has resources ?
            if (xpsElement is XpsFixedPage)
                return true;
            if (xpsElement is XpsResourceDictionary)
                return true;

            return false;
        }

        /// <summary>
        /// Returns this instance; because the class implements the DOM-based interface, the
        /// classifier result stores it among an item's DOM transformations.
        /// </summary>
        public IXpsElementTransformation Transformation
        {
            get { return this; }
        }

        public bool IsDOMBased
        {
            get { return true; }
        }

        public bool IsStreamBased
        {
            get { return false; }
        }

        /// <summary>
        /// Anything other than a fixed page or resource dictionary is returned unchanged. For those
        /// two, a fresh visitor is built on each call from the params, so no state carries from one
        /// element to the next.
        /// </summary>
        public XpsContentElement Transform(XpsStructuralElement xpsStructuralElement, XpsTransformationParams transformationParams, XpsContentElement input)
        {
            if (xpsStructuralElement is XpsFixedPage || xpsStructuralElement is XpsResourceDictionary)
            {
                var visitor = new ResourceRewriterVisitor
                                  {
                                      RessourceRewritingMode = transformationParams.RessourceRewriting.GetValueOrDefault(XpsRessourceRewriter.RessourceRewritingModes.None),
                                      XpsPackageId = transformationParams.PackageId,
                                  };
                // Visit changes attribute values of input through their override values; input
                // itself is what the caller receives back.
                visitor.Visit(xpsStructuralElement, input);

            }

            return input;
        }

        class ResourceRewriterVisitor : XpsContentElementVisitor
        {
            /// <summary>
            /// Splits a ContextColor value into three parts: the keyword with its following
            /// whitespace, a part name of one or more slash-led segments, and the rest starting at
            /// whitespace. ExplicitCapture keeps only the named groups, and Singleline lets the
            /// tail run across line breaks.
            /// </summary>
            static readonly Regex ExtractPartNameRegex = new Regex(
     @"^(?<beforePart>ContextColor\s+)(?<partName>(\/[^\/]+)+)(?<afterPart>\s+.*)$",
     RegexOptions.IgnoreCase |
    RegexOptions.ExplicitCapture |
    RegexOptions.Compiled |
    RegexOptions.Singleline);

            /// <summary>
            /// The content element kinds handed to the base visitor; they match the five
            /// VisitContentElement overloads below.
            /// </summary>
            static HashSet<int> ResourceRewriterSet = CreateSet(
             (int)XpsContentElementType.PathContent,
             (int)XpsContentElementType.SolidColorBrushContent,
             (int)XpsContentElementType.ResourceDictionaryContent,
             (int)XpsContentElementType.ImageBrushContent,
             (int)XpsContentElementType.GlyphsContent
             );


            public ResourceRewriterVisitor()
                : base(ResourceRewriterSet)
            {

            }

            public XpsRessourceRewriter.RessourceRewritingModes RessourceRewritingMode
            {
                get;
                set;
            }

            public Guid? XpsPackageId
            {
                get;
                set;
            }
            public DirectoryInfo Directory
            {
                get;
                set;
            }
            #region BaseVisitor implemetation

            /// <summary>
            /// Only values starting with ContextColor carry a part name, here in Fill and in the
            /// brush overload in Color; plain color values are left as they are.
            /// </summary>
            protected override VisitorResult VisitContentElement(XpsPathContent xpsContentElement)
            {
                if (xpsContentElement.Fill != null &&
                    !xpsContentElement.Fill.IsEmpty &&
                    xpsContentElement.Fill.FullValueStartsWith("ContextColor"))
                {
                    xpsContentElement.Fill.SetOverrideFullValue(RewriteIfContexColor(xpsContentElement.Fill));
                }
                return VisitorResult.Continue;
            }

            protected override VisitorResult VisitContentElement(XpsSolidColorBrushContent xpsContentElement)
            {
                if (xpsContentElement.Color != null &&
                    !xpsContentElement.Color.IsEmpty &&
                    xpsContentElement.Color.FullValueStartsWith("ContextColor"))
                {
                    xpsContentElement.Color.SetOverrideFullValue(RewriteIfContexColor(xpsContentElement.Color));
                }

                return VisitorResult.Continue;
            }

            protected override VisitorResult VisitContentElement(XpsResourceDictionaryContent xpsContentElement)
            {
                // any Source property is a resource
                if (xpsContentElement.Source != null &&
                    !xpsContentElement.Source.IsEmpty)
                {
                    // The value is made absolute using the name of the structural element being
                    // visited, then Rewrite maps it according to the mode, package id and
                    // Directory.
                    var absoluteResourceName = this.XpsStructuralElement.Document.XpsPackage.
                        ComputeAbsolutePartName(xpsContentElement.Source.GetFullValue(), this.XpsStructuralElement.Name);
                    xpsContentElement.Source.SetOverrideFullValue(
                    XpsRessourceRewriter.Rewrite(RessourceRewritingMode, absoluteResourceName, XpsPackageId, Directory));
                }
                return VisitorResult.Continue;
            }

            protected override VisitorResult VisitContentElement(XpsImageBrushContent xpsContentElement)
            {
                // any ImageSource property is a resource
                if (xpsContentElement.ImageSource != null &&
                    !xpsContentElement.ImageSource.IsEmpty)
                {
                    // Same resolve-then-rewrite steps as for Source, applied to the image
                    // reference.
                    var absoluteResourceName = this.XpsStructuralElement.Document.XpsPackage.
                        ComputeAbsolutePartName(xpsContentElement.ImageSource.GetFullValue(), this.XpsStructuralElement.Name);
                    xpsContentElement.ImageSource.SetOverrideFullValue(
                        XpsRessourceRewriter.Rewrite(RessourceRewritingMode, absoluteResourceName, XpsPackageId, Directory));
                }


                return VisitorResult.Continue;
            }

            protected override VisitorResult VisitContentElement(XpsGlyphsContent xpsContentElement)
            {
                // any FontUri property is a resource
                if (xpsContentElement.FontUri != null &&
                    !xpsContentElement.FontUri.IsEmpty)
                {
                    // Same resolve-then-rewrite steps, applied to the font reference.
                    var absoluteResourceName = this.XpsStructuralElement.Document.XpsPackage.
                        ComputeAbsolutePartName(xpsContentElement.FontUri.GetFullValue(), this.XpsStructuralElement.Name);
                    xpsContentElement.FontUri.SetOverrideFullValue(
                    XpsRessourceRewriter.Rewrite(RessourceRewritingMode, absoluteResourceName, XpsPackageId, Directory));
                }

                return VisitorResult.Continue;
            }

            #endregion

            /// <summary>
            /// Rewrites only the part name inside a ContextColor value and keeps the surrounding
            /// text. For the sample below, beforePart is "ContextColor ", partName is the .icc path
            /// and afterPart is the space plus the channel values, so the output differs only in
            /// the path.
            /// </summary>
            string RewriteIfContexColor(XpsAttributeValue value)
            {
                string fullvalue = value.GetFullValue();

                // ContextColor /Resources/ColorContexts/JY8C00.icc 1.000000,0.000000,1.000000,0.000000
                Match match = ExtractPartNameRegex.Match(fullvalue);

                // A value that does not fit the pattern, for example ContextColor followed by a
                // path and nothing after it, is returned unchanged.
                if (!match.Success)
                    return fullvalue;
                var partName = match.Groups["partName"].Value;

                var absoluteResourceName = this.XpsStructuralElement.Document.XpsPackage.
                    ComputeAbsolutePartName(partName, this.XpsStructuralElement.Name);
                string newResourceName =
                    XpsRessourceRewriter.Rewrite(RessourceRewritingMode, absoluteResourceName, XpsPackageId, Directory);

                return string.Format("{0}{1}{2}",
                    match.Groups["beforePart"].Value,
                    newResourceName,
                    match.Groups["afterPart"].Value);
            }
        }
    }
}
