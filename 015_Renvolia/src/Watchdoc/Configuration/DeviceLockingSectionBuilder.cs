/*
 * Abstract base for the device locking section. The type parameter names the concrete subclass, so
 * the fluent methods return it for chaining. AppendXml writes a locking element containing the
 * mode, then the nested services element, then whatever the subclass adds.
 * GenericDeviceLockingSectionBuilder adds nothing.
 */
using System;
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public abstract class DeviceLockingSectionBuilder<TBuilder> : IConfigurationBuilder
        where TBuilder : DeviceLockingSectionBuilder<TBuilder>
    {
        public const string TypeName = "device-locking";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public DeviceLockingMode Mode { get; set; }

        public DeviceLockingServicesSectionBuilder Services { get; set; } = new DeviceLockingServicesSectionBuilder();

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement("locking");

            builder.WriteField("mode", this.Mode.ToString());

            // A null Services omits the services element entirely.
            this.Services?.AppendXml(builder);

            this.AppendXmlCore(builder);

            builder.EndElement("locking");
        }

        protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

        public TBuilder ConfigureServices(Action<DeviceLockingServicesSectionBuilder> configure)
        {
            // If Services was cleared, a new builder with every service allowed is created. The
            // callback therefore always receives an instance, and the result is stored back.
            var builder = this.Services ?? new DeviceLockingServicesSectionBuilder();
            configure(builder);
            this.Services = builder;
            return (TBuilder) this;
        }

        public TBuilder WithServices(DeviceLockingServicesSectionBuilder services)
        {
            // Unlike the Services setter, this path refuses null.
            Contract.NotNull(services, nameof(services));

            this.Services = services;
            return (TBuilder) this;
        }

    }

    public sealed class GenericDeviceLockingSectionBuilder : DeviceLockingSectionBuilder<GenericDeviceLockingSectionBuilder>
    {
        protected override void AppendXmlCore(CrystalXmlBuilder builder)
        {
        }
    }

}
