using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Represents classification result of elements
    /// </summary>
    public class XpsTransformationElementClassifierResult
        : IEnumerable<XpsTransformationElementClassifierResult.Item>
    {
        /// <summary>
        /// Items keep the order in which they are added. The classifier adds them in the document's
        /// structural element order, and the transformer writes parts in that order.
        /// </summary>
        public void Add(Item item)
        {
            m_items.Add(item);
        }

        public IEnumerator<XpsTransformationElementClassifierResult.Item> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        readonly List<Item> m_items = new List<Item>();

        /// <summary>
        /// Represents one item of classified result
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("Item[XpsStructuralElement={XpsStructuralElement.Name} / TransformationElementAction={TransformationElementAction} / HaveTransformations={HaveTransformations} / DOMTransformationsCount={DOMTransformations.Count} / StreamTransformations={StreamTransformations.Count} ]")]
        public class Item
        {
            /// <summary>
            /// Gets or sets the classified structural element
            /// </summary>
            public XpsStructuralElement XpsStructuralElement
            {
                get;
                set;
            }

            /// <summary>
            /// Get or set the element transformation status
            /// </summary>
            public TransformationElementActions TransformationElementAction
            {
                get;
                set;
            }

            /// <summary>
            /// gets if there were any transformation
            /// </summary>
            public bool HaveTransformations
            {
                get
                {
                    // Every item classified as Modify has this true, since the classifier sets
                    // Modify only after adding at least one transformation.
                    return DOMTransformations.Count > 0 ||
                        StreamTransformations.Count > 0;
                }
            }

            /// <summary>
            /// gets the list of DOM transformations to apply <see cref="TransformationElementActions"/>
            /// </summary>
            public List<IXpsElementTransformationDOMBased> DOMTransformations
            {
                get
                {
                    return m_domTransformations;
                }
            }

            /// <summary>
            /// gets the list of stream transformations to apply<see cref="TransformationElementActions"/>
            /// </summary>
            public List<IXpsElementTransformationStreamBased> StreamTransformations
            {
                get
                {
                    return m_streamTransformations;
                }
            }

            readonly List<IXpsElementTransformationDOMBased> m_domTransformations = new List<IXpsElementTransformationDOMBased>();

            readonly List<IXpsElementTransformationStreamBased> m_streamTransformations = new List<IXpsElementTransformationStreamBased>();

            /// <summary>
            /// Adds the transforamtion
            /// </summary>
            /// <param name="transformation"></param>
            public void Add(IXpsElementTransformation transformation)
            {
                // A transformation that implements both interfaces lands in both lists. It then
                // runs twice: once on the DOM and once on the serialized stream.
                if (transformation is IXpsElementTransformationDOMBased)
                    DOMTransformations.Add((IXpsElementTransformationDOMBased)(object)transformation);
                if (transformation is IXpsElementTransformationStreamBased)
                    StreamTransformations.Add((IXpsElementTransformationStreamBased)(object)transformation);
            }
        }

        /// <summary>
        /// NothingToDo copies the original part, Modify writes the transformed part, and Delete
        /// leaves the part out of the output package.
        /// </summary>
        public enum TransformationElementActions
        {
            NothingToDo,
            Modify,
            Delete
        }
    }
}
