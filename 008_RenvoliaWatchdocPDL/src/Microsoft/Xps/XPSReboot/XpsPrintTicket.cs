using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Unlike XpsFixedPage and XpsResourceDictionary, this type derives from
    /// XpsStructuralElementKeepContent. The constructor only forwards its arguments.
    /// </summary>
    [DebuggerDisplay("XpsPrintTicket[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
    public class XpsPrintTicket: XpsStructuralElementKeepContent<XpsPrintTicketContent>
    {
        /// <summary>
        /// Cre une nouvelle instance de la classe <see cref="XpsPrintTicket"/>.
        /// </summary>
        /// <param name="name">Nom de la pice XPS (Nom du fichier)</param>
        /// <param name="xpsDocument">Rfrence  l'instance de <see cref="XpsDocument"/> statut comme conteneur du objet</param>
        /// <param name="xpsPackagePart"><see cref="XpsPackagePart"/> associ au flux de la pice XPS</param>
        public XpsPrintTicket(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
            : base(name, xpsDocument, xpsPackagePart)
        {
            
        }
    }
}
