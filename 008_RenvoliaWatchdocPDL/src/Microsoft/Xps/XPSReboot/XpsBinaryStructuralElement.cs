/*
 * Abstract base for structural elements whose parts hold binary data; it seals TryLoadContent so
 * no derived element yields a parsed content tree, and the call always reports false with a null
 * result.
 */
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    // Thumbnail, Image piece, etc.
    [DebuggerDisplay("XpsBinaryStructuralElement[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public abstract class XpsBinaryStructuralElement : XpsStructuralElement
    {
        protected XpsBinaryStructuralElement(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
        }


        public sealed override bool TryLoadContent(XpsDOMParserValueCreationStrategy valueCreationStrategy, out XpsContentElement xpsContentElement)
        {
            xpsContentElement = null;

            return false;
        }
    }
}
