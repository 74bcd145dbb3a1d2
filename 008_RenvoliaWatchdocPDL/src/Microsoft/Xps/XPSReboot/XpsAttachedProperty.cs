/*
 * Local attribute name and value of one attached property collected while parsing an element.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public struct XpsAttachedProperty
    {
        /// <summary>Attribute name</summary>
        public string Name { get; set; }

        /// <summary>Attribute value</summary>
        public XpsAttributeValue Value { get; set; }
    }
}
