/*
 * Blanks out image resources when RemovePictures is true. NeedToModify returns true for any
 * element once the flag is set, with XpsResourceImage as the only concerned type. Transform
 * decodes each image with GDI+ and returns a new stream holding a white image of the same width
 * and height. The white image is encoded in the original format, so only the pixels change, not
 * the dimensions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;


namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerRemovePictures : IXpsTransformationElementClassifierRule, IXpsElementTransformationStreamBased
    {
        #region IXpsTransformationElementClassifierRule

        public IEnumerable<Type> EnumerateXpsElementTypesConcerned()
        {
            yield return typeof (XpsResourceImage);
        }


        public bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            return false;
        }


        public bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams)
        {
            if (transformationParams.RemovePictures.GetValueOrDefault(false))
            {
                return true;
            }

            return false;
        }


        public IXpsElementTransformation Transformation
        {
            get { return this; }
        }

        #endregion

        #region IXpsElementTransformation

        public bool IsDOMBased
        {
            get { return false; }
        }

        public bool IsStreamBased
        {
            get { return true; }
        }

        public Stream Transform(XpsStructuralElement xpsStructuralElement, XpsTransformationParams transformationParams,
            Stream input)
        {
            // The input must report its Length; a part over int.MaxValue bytes makes
            // Convert.ToInt32 throw OverflowException.
            int bufferInitialSize = Convert.ToInt32(input.Length);
            using (var memorySource = new MemoryStream(bufferInitialSize))
            {
                input.CopyTo(memorySource);
                memorySource.Seek(0, SeekOrigin.Begin);
                // The source is decoded only for its size and RawFormat; its pixels are never
                // used.
                using (var bitmap = new Bitmap(memorySource))
                {
                    // A new Bitmap starts fully transparent, so it is painted opaque white over
                    // its whole area.
                    using (var emptyImage = new Bitmap(bitmap.Width, bitmap.Height))
                    {
                        // The Graphics is disposed before Save, so the fill is flushed to the
                        // bitmap before it is encoded.
                        using (Graphics gr = Graphics.FromImage(emptyImage))
                        {
                            gr.FillRectangle(Brushes.White, 0, 0, bitmap.Width, bitmap.Height);
                        }

                        var result = new MemoryStream();
                        // The result keeps the source format, is rewound for reading and belongs
                        // to the caller; the input stream is left open.
                        emptyImage.Save(result, bitmap.RawFormat);
                        result.Seek(0, SeekOrigin.Begin);
                        return result;
                    }
                }
            }
        }

        #endregion
    }
}
