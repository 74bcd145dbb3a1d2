/*
 * Replaces each image resource with a grayscale copy when ForceBlack is true. NeedToModify returns
 * true for any element once the flag is set, so XpsResourceImage, the only concerned type, decides
 * which elements are affected. Transform decodes the image bytes with GDI+ and converts them
 * through PreviewImageFilter.ConvertToGrayscale. It then re-encodes the result into a new stream
 * in the source image's format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsElementTransformerForceGrayscaleImage : IXpsTransformationElementClassifierRule, IXpsElementTransformationStreamBased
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
            if (transformationParams.ForceBlack.GetValueOrDefault(false))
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
            // The input must report its Length, which only presizes the buffer; a part over
            // int.MaxValue bytes makes Convert.ToInt32 throw OverflowException.
            int bufferInitialSize = Convert.ToInt32(input.Length);
            using (var memorySource = new MemoryStream(bufferInitialSize))
            {
                // Copying into a memory stream gives the Bitmap a seekable source read from
                // position 0. That stream stays open until the Bitmap is disposed, since a GDI+
                // Bitmap built from a stream needs it for its whole lifetime.
                input.CopyTo(memorySource);
                memorySource.Seek(0, SeekOrigin.Begin);
                using (var bitmap = new Bitmap(memorySource))
                {
                    using (var grayscaleImage = PreviewImageFilter.ConvertToGrayscale(bitmap))
                    {
                        var result = new MemoryStream();
                        // Saving with the source's RawFormat keeps the original encoding, so a PNG
                        // stays a PNG. The new stream is rewound and handed to the caller, who
                        // owns it; the input stream is not closed here.
                        grayscaleImage.Save(result, bitmap.RawFormat);
                        result.Seek(0, SeekOrigin.Begin);
                        return result;
                    }
                }
            }
        }

        #endregion
    }
}
