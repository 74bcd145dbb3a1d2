/*
 * Defines the WES instance for Ricoh scan-and-share. It exposes three quota settings, each read
 * lazily from the instance config node on first access and cached in a nullable field. A setter
 * replaces the cached value, after which the config is no longer read for that setting. A static
 * helper emits the XML definition a wizard-created instance starts from. Session handlers are
 * created per queue through RicohScanAndShareSessionHandler.CreateFromQueue, which throws when the
 * queue has no box id.
 */
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.WES.Ricoh.ScanAndShare;

public class RicohWesInstance : WesInstance
{
    /// <summary>
    /// Null means the setting has not been read from config yet.
    /// </summary>
    private bool? m_sendSmallInsteadNegativeAmount;
    private double? m_smallAmountToSend;
    private bool? m_blockColorCopyWithAcl;

    public RicohWesInstance(WatchdocContext context, string id)
        : base(context, id)
    { }

    public bool SendSmallInsteadNegativeAmount
    {
        get
        {
            if (!this.m_sendSmallInsteadNegativeAmount.HasValue)
            {
                // The config is read once, on the first get, and cached.
                this.m_sendSmallInsteadNegativeAmount = this.ConfigNode.GetBoolean("quota/smallinsteadofnegativeamount", false);
            }

            return this.m_sendSmallInsteadNegativeAmount.GetValueOrDefault();
        }
        set
        {
            this.m_sendSmallInsteadNegativeAmount = value;
        }
    }

    public double SmallAmountToSend
    {
        get
        {
            if (!this.m_smallAmountToSend.HasValue)
            {
                // Falls back to 0.001 when "quota/smallamount" is not configured.
                this.m_smallAmountToSend = this.ConfigNode.GetDouble("quota/smallamount", 0.001);
            }

            return this.m_smallAmountToSend.HasValue ? this.m_smallAmountToSend.GetValueOrDefault() : 0.001;
        }
        set
        {
            this.m_smallAmountToSend = value;
        }
    }

    public bool BlockColorCopyWithAcl
    {
        get
        {
            if (!this.m_blockColorCopyWithAcl.HasValue)
            {
                this.m_blockColorCopyWithAcl = this.ConfigNode.GetBoolean("quota/blockcolorcopywithacl", false);
            }

            return this.m_blockColorCopyWithAcl.GetValueOrDefault();
        }
        set
        {
            this.m_blockColorCopyWithAcl = value;
        }
    }

    /// <summary>
    /// Builds the instance XML. It sets id, type, version and uiv3 on the root, then adds name,
    /// automatic language and the wizard flag. Auth enables keyboard login on the given domain in
    /// PUK mode, and card login on CARDS with PUK self-registration. It also sets pod AUTOJOBS
    /// mode, disabled billing codes and quota, a device addressed by server IP with product NX, and
    /// an empty misc element.
    /// </summary>
    public static string GetInstanceDefinition(string wesType, string id, string name, bool isUiV3, string keybDomain, string oem, int version = 3)
    {
        var xml = new CrystalXmlBuilder();

        // The uiv3 attribute is written as the literal true.
        xml.BeginElementWithAttributes("instance", new { id, type = wesType, uiv3 = true, version });
        xml.WriteField("instance-name", name, 2);
        xml.WriteField("lang-code", "AUTO", 2);
        xml.WriteField("from-wizard", true, 2);

        // The trailing integers grow by two per nesting level: 2 under instance, 4 inside auth or
        // device, 6 inside keyb or card.
        xml.BeginElement("auth", 2);
        {
            xml.BeginElementWithAttribute("keyb", "enabled", "true", 4);
            {
                xml.WriteField("domain", keybDomain, 6);
                xml.WriteField("mode", "PUK", 6);
            }
            xml.EndElement("keyb", 4);

            xml.BeginElementWithAttribute("card", "enabled", "true", 4);
            {
                xml.WriteField("domain", "CARDS", 6);
                xml.WriteField("selfreg", "PUK", 6);
            }
            xml.EndElement("card", 4);
        }
        xml.EndElement("auth", 2);

        xml.WriteElementWithFields("pod", new { device = "date", mode = "AUTOJOBS", premailscanning = false }, 2);

        xml.WriteElementWithAttribute("billingcode", "enabled", false, 2);

        xml.WriteElementWithAttribute("quota", "enabled", false, 2);

        // BeginElement returns the builder, so the address-type field is chained onto it.
        xml.BeginElement("device", 2)
            .WriteField("address-type", "server-ip", 4);
        xml.WriteField("product", "NX", 4);
        xml.EndElement("device", 2);

        xml.WriteElement("misc", 2);

        xml.EndElement("instance");

        return xml.ToString();
    }

    public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
    {
        return RicohScanAndShareSessionHandler.CreateFromQueue(queue, this);
    }

}
