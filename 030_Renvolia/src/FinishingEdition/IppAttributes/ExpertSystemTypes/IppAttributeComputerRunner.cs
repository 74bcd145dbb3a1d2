/*
 * Expert-system runner that holds the printer-attribute JSON read by IppAttributeComputerRule when
 * rules run. The attributes are set at construction and can be replaced through
 * SwitchPrinterAttributes only while Status is still Created, so a replacement can only happen
 * before the runner leaves that state.
 */
using Renvolia.ExpertSystem;
using NodaTime;
using Renvolia.Serialization.Json;
using System.Threading;

namespace Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes
{
    public class IppAttributeComputerRunner : ExpertSystemRunner
    {
        private JsonObject m_printerAttributes;

        public JsonObject PrinterAttributes
        {
            get
            {
                return m_printerAttributes;
            }
        }

        public IppAttributeComputerRunner(string id, System.Func<string, ExpertSystemRule> getRule, JsonObject attr, IClock clock = null) 
            : base(id, getRule, clock)
        {
            m_printerAttributes = attr;
        }

        public void SwitchPrinterAttributes(JsonObject printerAttributes)
        {
            if (Status != InstanceStatus.Created)
            {
                throw new System.InvalidOperationException("Cannot switch printerAttributes while runner is running");
            }
            // Swaps the reference atomically instead of using a plain assignment.
            Interlocked.Exchange(ref m_printerAttributes, printerAttributes);
        }
    }
}
