using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Declares no members of its own. The content type XpsResourceDictionaryContent is fixed
    /// through the generic base, and the constructor only forwards its arguments.
    /// </summary>
    [DebuggerDisplay("XpsResourceDictionary[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public class XpsResourceDictionary : XpsStructuralElement<XpsResourceDictionaryContent>
    {
        /// <summary>
        /// Cre une nouvelle instance de la classe <see cref="XpsResourceDictionary"/>.
        /// </summary>
        /// <param name="name">Nom de la pice XPS (Nom du fichier)</param>
        /// <param name="xpsDocument">Rfrence  l'instance de <see cref="XpsDocument"/> statut comme conteneur du objet</param>
        /// <param name="xpsPackagePart"><see cref="XpsPackagePart"/> associ au flux de la pice XPS</param>
        public XpsResourceDictionary(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
            
        }
    }
}
