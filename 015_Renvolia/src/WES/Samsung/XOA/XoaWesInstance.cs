/*
 * Defines the Samsung embedded-solution instance: a static builder produces the default XML
 * definition of a new instance, with keyboard and card login, release settings, device access,
 * failover rules and miscellaneous limits, and session handling is delegated to
 * SamsungSessionHandler for each queue. The caller supplies the type, id, name, keyboard domain
 * and schema version. The isUiV3 and oem arguments are accepted but not written into the XML.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Java;
using Renvolia.WES.Models;

namespace Renvolia.WES.Samsung.XOA
{
    public class XoaWesInstance : WesJavaInstance
    {
        public XoaWesInstance(WatchdocContext context, string id)
            : base(context, id)
        {
        }

        public static string GetInstanceDefinition(string wesType, string id, string name, bool isUiV3, string keybDomain, string oem, int version = 3)
        {
            var xml = new CrystalXmlBuilder();
            // The attributes come from the anonymous object, so the root is written as <instance>
            // with id, type, enabled and schema_version attributes.
            xml.BeginElementWithAttributes("instance", new { id = id, type = wesType, enabled = true, schema_version = version });
            {
                xml.WriteField("instance-name", name, 2);
                xml.WriteField("lang-code", "AUTO", 2);
                xml.WriteField("from-wizard", true, 2);

                xml.BeginElement("auth", 2);
                {
                    xml.BeginElementWithAttribute("keyb", "enabled", "true", 4);
                    xml.WriteField("domain", keybDomain, 6);
                    xml.WriteField("mode", "PUK", 6);
                    xml.EndElement("keyb", 4);

                    xml.BeginElementWithAttribute("card", "enabled", "true", 4);
                    xml.WriteField("domain", "CARDS", 6);
                    xml.WriteField("selfreg", "PUK", 6);
                    xml.EndElement("card", 4);
                }
                xml.EndElement("auth", 2);

                xml.WriteElementWithFields("pod", new { sort = "date", prompt = "AUTOJOBS", releaseall = false }, 2);
                xml.WriteElementWithAttribute("billingcode", "enabled", false, 2);
                xml.WriteElementWithAttribute("quota", "enabled", false, 2);

                xml.BeginElement("device", 2);
                {
                    xml.WriteField("address-type", "server-ip", 4);
                    // Writes the device admin name and password fields with the literal values
                    // shown.
                    xml.WriteFields(new { protocol = "NOSSL", admin = "admin", password = "CHANGE_ME" }, 4);
                }
                xml.EndElement("device", 2);

                xml.BeginElement("failover", 2);
                {
                    xml.WriteElementWithFields("emergency-acl", new { releasecode = false, copyall = false, autocopy = true, autoprint = true, colormode = false, blackandwhite = false }, 4);
                    xml.WriteField("server-type", "Primary", 4);
                }
                xml.EndElement("failover", 2);

                xml.BeginElement("misc", 2);
                {
                    xml.WriteFields(new { cs_auth_module = "NONE", maxcopy = 6 }, 4);
                }
                xml.EndElement("misc", 2);
            }
            xml.EndElement("instance");

            return xml.ToString();
        }

        public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
        {
            // Each queue gets its own handler built from that queue and this instance.
            return SamsungSessionHandler.CreateFromQueue(queue, this);
        }
    }
}
