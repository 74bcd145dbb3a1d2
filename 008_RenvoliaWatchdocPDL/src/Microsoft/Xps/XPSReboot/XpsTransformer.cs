/*
 * Writes a new XPS package from a classification result, one part per item, in the order the
 * classifier produced them. Unchanged items are copied from their original stream. Modified items
 * are loaded into a DOM, passed through their DOM transformations and then through their stream
 * transformations. Deleted items give no stream, and a null stream at any point means the part is
 * left out of the output package.
 */
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsTransformer
    {
        public void Transform(XpsTransformationElementClassifierResult classifierResult, Stream output, XpsTransformationParams transformationParams)
        {
            // The package writer wraps output for the whole run and is flushed after all parts are
            // added.
            using (var packageWriter = XpsPackageFactory.Create(output))
            {
                foreach (var classifierResultItem in classifierResult)
                {
                    var stream = Transform(classifierResultItem, transformationParams);
                    // Null means a deleted item or a transformation chain that returned null; that
                    // part is not written.
                    if (stream != null)
                        packageWriter.Add(classifierResultItem.XpsStructuralElement.Name, stream);
                }
                packageWriter.Flush();
            }
        }

        public Stream Transform(XpsTransformationElementClassifierResult.Item classifierResultItem, XpsTransformationParams transformationParams)
        {
            var xpsStructuralElement = classifierResultItem.XpsStructuralElement;

            if (classifierResultItem.TransformationElementAction == XpsTransformationElementClassifierResult.TransformationElementActions.NothingToDo)
            {
                //Get original stream from structural element before return because original stream is closed by reader
                var stream = xpsStructuralElement.GetStream();

                return stream;
            }
            if (classifierResultItem.TransformationElementAction == XpsTransformationElementClassifierResult.TransformationElementActions.Modify)
            {
                Stream resultStream;
                XpsContentElement xpsContentElement;
                // If the content cannot be loaded, the DOM transformations are skipped and only
                // the stream transformations run on the raw part stream.
                if (xpsStructuralElement.TryLoadContent(XpsDOMParserValueCreationStrategy.All, out xpsContentElement))
                    resultStream = TransformFromDOM(xpsStructuralElement, xpsContentElement, transformationParams, classifierResultItem.DOMTransformations);
                else
                    resultStream = xpsStructuralElement.GetStream();

                if (resultStream != null)
                    resultStream = TransformFromStream(xpsStructuralElement, resultStream, transformationParams, classifierResultItem.StreamTransformations);

                return resultStream;
            }

            // Delete, the only other action, yields null.
            return null;
        }

        Stream TransformFromDOM(XpsStructuralElement xpsStructuralElement, XpsContentElement xpsContentElement, XpsTransformationParams transformationParams, System.Collections.Generic.List<IXpsElementTransformationDOMBased> domTransformations)
        {
            // Each transformation receives the previous one's output; the first null ends the
            // chain and drops the part.
            foreach (var tranformation in domTransformations)
            {
                xpsContentElement = tranformation.Transform(xpsStructuralElement, transformationParams, xpsContentElement);
                if (xpsContentElement == null)
                    return null;
            }

            // The original part size is passed to GetStream when serializing the transformed
            // content.
            uint length = xpsStructuralElement.PackagePart.Size;

            return xpsContentElement == null ? null : xpsContentElement.GetStream(length);
        }

        Stream TransformFromStream(XpsStructuralElement xpsStructuralElement, Stream xpsContentElementStream, XpsTransformationParams transformationParams, System.Collections.Generic.List<IXpsElementTransformationStreamBased> streamTransformations)
        {
            // Same chaining as the DOM pass: each stream transformation gets the previous stream,
            // and a null result stops the chain.
            foreach (var tranformation in streamTransformations)
            {
                xpsContentElementStream = tranformation.Transform(xpsStructuralElement, transformationParams, xpsContentElementStream);
                if (xpsContentElementStream == null)
                    return null;
            }

            return xpsContentElementStream;
        }
    }
}
