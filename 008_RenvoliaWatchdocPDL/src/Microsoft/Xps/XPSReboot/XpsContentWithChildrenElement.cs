/*
 * Content element that owns an ordered list of child elements. It presents them to visitors and
 * queries after any special children a subclass yields first, and ReplaceChildren swaps the whole
 * list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public abstract class XpsContentWithChildrenElement : XpsContentElement, IXpsContentWithChildrenElement
    {
        private readonly List<XpsContentElement> m_children = new List<XpsContentElement>();

        protected List<XpsContentElement> Children
        {
            get { return m_children; }
        }


        bool IXpsContentWithChildrenElement.HaveChildren
        {
            get { return HaveChildren(); }
        }

        IEnumerable<XpsContentElement> IXpsContentWithChildrenElement.EnumerateChildren()
        {
            return EnumerateChildren();
        }


        /// <summary>
        /// Counts only the stored list. When that list is empty, special children are not reached
        /// through the interface or QueryChildren unless a subclass overrides this.
        /// </summary>
        protected virtual bool HaveChildren()
        {
            return Children.Count > 0;
        }


        protected virtual IEnumerable<XpsContentElement> EnumerateSpecialChildren()
        {
            yield break;
        }

        public IQueryable<XpsContentElement> QueryChildren()
        {
            return HaveChildren() ? EnumerateChildren().AsQueryable() : new List<XpsContentElement>().AsQueryable();
        }

        private IEnumerable<XpsContentElement> EnumerateChildren()
        {
            foreach (var specialChild in EnumerateSpecialChildren())
                yield return specialChild;

            foreach (var child in Children)
                yield return child;
        }


        public void ReplaceChildren(List<XpsContentElement> newChildren)
        {
            // Because the list is cleared first, passing this same Children list leaves it empty.
            // A null or empty list also leaves no children.
            Children.Clear();

            // Adding new children, if any
            if (newChildren != null && newChildren.Count > 0)
            {
                Children.AddRange(newChildren);
            }
        }
    }
}
