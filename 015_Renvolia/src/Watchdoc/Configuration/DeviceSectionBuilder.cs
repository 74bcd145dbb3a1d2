/*
 * Abstract base for the device section. The type parameter is the concrete subclass, which the
 * fluent setters return. AppendXml writes a device element containing the address type, the
 * optional static address and then the subclass content. GenericDeviceSectionBuilder adds no
 * content.
 */
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public abstract class DeviceSectionBuilder<TBuilder> : IConfigurationBuilder
        where TBuilder : DeviceSectionBuilder<TBuilder>
    {
        public const string TypeName = "device";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public DeviceAddressType AddressType { get; set; } = DeviceAddressType.ServerIp;

        public string StaticAddress { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement(DeviceSectionBuilder<TBuilder>.TypeName);

            // The cast uses DeviceAddressType's conversion, so a null AddressType is written as
            // "server-ip".
            builder.WriteField("address-type", (string) this.AddressType);
            builder.WriteFieldMaybe("static-address", this.StaticAddress);

            this.AppendXmlCore(builder);

            builder.EndElement(DeviceSectionBuilder<TBuilder>.TypeName);
        }

        public TBuilder WithAddress(DeviceAddressType addressType)
        {
            // The argument is checked after conversion. Because null converts to "server-ip", a
            // null argument passes the check and is also written as server-ip.
            Contract.NotNullOrEmpty((string) addressType, nameof(addressType));

            this.AddressType = addressType;
            return (TBuilder) this;
        }

        public TBuilder WithStaticAddress(string staticAddress)
        {
            Contract.NotNullOrEmpty(staticAddress, nameof(staticAddress));

            // The type is switched to StaticAddress here so that the written address type matches
            // the address field.
            this.AddressType = DeviceAddressType.StaticAddress;
            this.StaticAddress = staticAddress;
            return (TBuilder) this;
        }

        protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
    }

    public sealed class GenericDeviceSectionBuilder : DeviceSectionBuilder<GenericDeviceSectionBuilder>
    {
        protected override void AppendXmlCore(CrystalXmlBuilder builder)
        {
        }
    }

}
