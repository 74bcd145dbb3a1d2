/*
 * Holds fourteen service switches for device locking and writes each one as a child field of a
 * services element, in a fixed order. DeviceLockingSectionBuilder nests this element inside its
 * locking element.
 */
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class DeviceLockingServicesSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "device-locking-services";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        /// <summary>
        /// Every switch defaults to true, so an untouched instance writes true for all fourteen
        /// fields.
        /// </summary>
        public bool Copy { get; set; } = true;

        public bool IdCardCopy { get; set; } = true;

        public bool ScanToMail { get; set; } = true;

        public bool ScanToFile { get; set; } = true;

        public bool ScanToUsb { get; set; } = true;

        public bool ScanToHome { get; set; } = true;

        public bool ServerFax { get; set; } = true;

        public bool InternetFax { get; set; } = true;

        public bool EmbeddedFax { get; set; } = true;

        public bool SaveForReprint { get; set; } = true;

        public bool ReprintSavedJob { get; set; } = true;

        public bool MediaPrint { get; set; } = true;

        public bool ScanTo { get; set; } = true;

        public bool PrintFrom { get; set; } = true;

        public void AppendXml(CrystalXmlBuilder builder)
        {
            // All fields are written on every call, including those still at their defaults;
            // nothing is omitted.
            builder.BeginElement("services");

            builder.WriteField("copy", this.Copy);
            builder.WriteField("idcardcopy", this.IdCardCopy);
            // XML names such as scan2mail and inetfax differ from the property names. Renaming a
            // property leaves the output unchanged, while editing a string here changes the
            // written field.
            builder.WriteField("scan2mail", this.ScanToMail);
            builder.WriteField("scan2file", this.ScanToFile);
            builder.WriteField("scan2usb", this.ScanToUsb);
            builder.WriteField("scan2home", this.ScanToHome);
            builder.WriteField("serverfax", this.ServerFax);
            builder.WriteField("inetfax", this.InternetFax);
            builder.WriteField("embeddedfax", this.EmbeddedFax);
            builder.WriteField("saveforreprint", this.SaveForReprint);
            builder.WriteField("reprintsavedjob", this.ReprintSavedJob);
            builder.WriteField("mediaprint", this.MediaPrint);
            builder.WriteField("scanto", this.ScanTo);
            builder.WriteField("printfrom", this.PrintFrom);

            builder.EndElement("services");
        }

    }

}
