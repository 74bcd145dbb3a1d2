using System;
using System.Diagnostics;
using System.IO;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Reprsentation d'une image stocke dans un package XPS.
    /// </summary>
    [DebuggerDisplay("XpsResourceImage[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public class XpsResourceImage : XpsBinaryStructuralElement
    {
        #region Fields(s)

        private readonly Lazy<bool> m_haveColor;

        #endregion

        #region Constructors

        /// <summary>
        /// Cre une nouvelle instance de la classe <see cref="XpsResourceImage"/>.
        /// </summary>
        /// <param name="name">Nom de la pice XPS (Nom du fichier)</param>
        /// <param name="xpsDocument">Rfrence  l'instance de <see cref="XpsDocument"/> statut comme conteneur du objet</param>
        /// <param name="xpsPackagePart"><see cref="XpsPackagePart"/> associ au flux de la pice XPS</param>
        public XpsResourceImage(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
            // The image is decoded at most once, on the first HaveColor read.
            m_haveColor = new Lazy<bool>(ComputeHaveColor);
        }

        #endregion Constructors

        #region Accessor(s)

        /// <summary>
        /// Gets a value indicating whether this <see cref="XpsResourceImage"/> have at least one pixel in another color than gray.
        /// </summary>
        /// <value><c>true</c> if at least one pixel in another color than gray; otherwise, <c>false</c>.</value>
        public bool HaveColor { get { return m_haveColor.Value; } }
        
        #endregion Accessor(s)

        #region Function(s)

        /// <summary>
        /// Gets a value indicating whether this <see cref="XpsResourceImage"/> have at least one pixel in another color than gray.
        /// </summary>
        /// <value><c>true</c> if at least one pixel in another color than gray; otherwise, <c>false</c>.</value>
        private bool ComputeHaveColor()
        {
            var haveColor = false;

            // The MemoryStream wraps the segment's own array slice rather than a copy. The Offset
            // and Count bounds keep GDI+ from reading past the part's bytes.
            var packagepartContent = PackagePart.GetContent();

            // Le stream est utilis ici pour tester les pixels de l'image
            using (var ms = new MemoryStream(packagepartContent.Array, packagepartContent.Offset, packagepartContent.Count))
            {
                // Data GDI+ cannot decode throws ArgumentException here. It is not caught, so
                // HaveColor throws, and Lazy caches that exception.
                using (var bmp = new System.Drawing.Bitmap(ms))
                {
                    haveColor = !PreviewImageFilter.IsGrayScale(bmp);
                }
            }

            return haveColor;
        }

        #endregion Function(s)
    }
}
