/*
 * Abstract base for the device SOAP section. Subclasses supply the login and password and may
 * append extra fields. AppendXml writes a soap element containing the credentials, the SSL flag,
 * the device port and path, three integer timing settings, and then the subclass content.
 */
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public abstract class DeviceSoapSectionBuilder<TBuilder> : IConfigurationBuilder
        where TBuilder : DeviceSoapSectionBuilder<TBuilder>
    {
        public const string TypeName = "device-soap";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public bool Secure { get; set; }

        /// <summary>
        /// Secure and MfpPort are independent: setting Secure does not change the default port of
        /// 80.
        /// </summary>
        public int MfpPort { get; set; } = 80;

        public string MfpPath { get; set; } = "/OutputManagementService";

        public int TokenValidityDuration { get; set; } = 90;

        public int CheckSubcriptionsInterval { get; set; } = 5;

        public int RenewSubscriptionIfLess { get; set; } = 5;

        public abstract string Login { get; set; }

        public abstract string Password { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement("soap");

            builder.WriteField("login", this.Login);
            // The password is written with type="password", the same tagging the LDAP section
            // uses.
            builder.WriteFieldWithAttribute("password", "type", "password", this.Password);
            builder.WriteField("usessl", this.Secure);
            builder.WriteField("mfpport", this.MfpPort);
            builder.WriteField("mfppath", this.MfpPath);
            builder.WriteField("tokenvalidityduration", this.TokenValidityDuration);
            builder.WriteField("checksubscriptionsinterval", this.CheckSubcriptionsInterval);
            builder.WriteField("renewsubscriptionifless", this.RenewSubscriptionIfLess);

            // Subclass fields go after the common ones, inside the soap element.
            this.AppendXmlCore(builder);

            builder.EndElement("soap");
        }

        protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

    }

}
