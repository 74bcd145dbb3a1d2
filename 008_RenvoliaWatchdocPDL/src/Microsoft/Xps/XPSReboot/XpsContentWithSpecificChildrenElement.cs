/*
 * Content element whose children come only from EnumerateSpecialChildren, with no stored list of
 * its own.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    // This content element overrides the way children are enumerated
    public abstract class XpsContentWithSpecificChildrenElement : XpsContentElement, IXpsContentWithChildrenElement
    {
        bool IXpsContentWithChildrenElement.HaveChildren
        {
            get { return HaveChildren(); }
        }

        IEnumerable<XpsContentElement> IXpsContentWithChildrenElement.EnumerateChildren()
        {
            foreach (var specialChild in EnumerateSpecialChildren())
                yield return specialChild;
        }


        /// <summary>
        /// Defaults to false, and visitors check this before enumerating. A subclass must override
        /// it as well as EnumerateSpecialChildren for its children to be visited.
        /// </summary>
        protected virtual bool HaveChildren()
        {
            return false;
        }


        protected virtual IEnumerable<XpsContentElement> EnumerateSpecialChildren()
        {
            yield break;
        }
    }
}
