using System;
using System.Diagnostics;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Reprsentation d'une police d'criture stocke dans un package XPS.
    /// </summary>
    [DebuggerDisplay("XpsResourceFont[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public class XpsResourceFont : XpsBinaryStructuralElement
    {
        #region Field(s)

        /// <summary>
        /// Guid.Empty when the file name is not a GUID, so callers can tell such fonts apart by
        /// comparing Id with Guid.Empty.
        /// </summary>
        private readonly Guid m_id;

        #endregion Field(s)

        #region Constructors

        /// <summary>
        /// Cre une nouvelle instance de la classe <see cref="XpsResourceFont"/>.
        /// </summary>
        /// <param name="name">Nom de la pice XPS (Nom du fichier)</param>
        /// <param name="xpsDocument">Rfrence  l'instance de <see cref="XpsDocument"/> statut comme conteneur du objet</param>
        /// <param name="xpsPackagePart"><see cref="XpsPackagePart"/> associ au flux de la pice XPS</param>
        public XpsResourceFont(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
            // "0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0.odttf" gives that GUID. A name like
            // "uri5;#font1.odttf" does not parse.
            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(Name);
            if (!Guid.TryParse(filenameWithoutExtension, out m_id))
            {
                // Parfois, le nom de la font est bizard et pas un Guid.
                // C'est un cas que l'on n'a pas encore croit, dans un document de test
                // on a un filname 'uri5;#font1.odttf'
                // En aucun cas, on ne doit pas crer une XpsResourceFont pour des fonctions non "deobfusqubales",
                // donc cette propert l Id ne sere pasGuidId.Empty pour les polices handles par l'obfuslation
                m_id = Guid.Empty;
            }
        }

        #endregion Constructors

        #region Accessor(s)

        /// <summary>
        /// Guid de la font embarqu dans le package XPS
        /// </summary>
        public Guid Id { get { return m_id; } }
        
        #endregion Accessor(s)

    }
}
