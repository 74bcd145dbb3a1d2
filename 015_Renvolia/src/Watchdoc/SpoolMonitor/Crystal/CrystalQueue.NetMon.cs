/*
 * Builds the XML answers used by admin screens to create universal and NetMon printing queues,
 * creates NetMon queues from submitted XML, adds network-scan asset data to a NetMon template,
 * counts queues and matches queues against a search text. Each Get method checks the admin session
 * first, then opens a response buffer on the shared s_builder. It writes the session, roles,
 * server and license sections, appends its own sections in order, and closes the buffer. Any
 * exception is passed to CrystalAWD.ReportError and the result is thrown.
 * InternalCreateNetMonQueue works in a fixed sequence: it validates or derives the queue id,
 * allocates a license unit, appends the node to the configuration, registers and starts the queue,
 * then saves and audits.
 */
using Renvolia.Authentication;
using Renvolia.IO.Hashing;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Soap;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Licensing;
using Renvolia.Watchdoc.Monitoring;
using Renvolia.Watchdoc.Queues;
using Renvolia.Globalization.Wml;
using Renvolia.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Renvolia.Serialization;
using Renvolia.Configuration;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
    /// <summary>Class handling the creation/edition of printing queues</summary>
    public partial class CrystalQueue
    {
        /// <summary>Return all the information useful to create a universal queue</summary>
        /// <param name="session_id">Id of the current admin session token</param>
        /// <param name="group">Queue group</param>
        public string GetCreateUniversalInfo(string session_id, string group)
        {
            try
            {
                // The admin check runs before any buffer is opened, and the returned descriptor
                // supplies the culture, the session and role output, and the group visibility
                // check below.
                var cd = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
                if (Sioux.IsVerbose) Sioux.Verbose($"CrystalQueue.GetCreateUniversalInfo({group}) by {cd}");

                // This one flag decides whether the PMV codes section and the payment instances
                // section are written near the end of the response.
                bool bPmvEnabled = this.Crystal.CheckProductFamily(CrystalProducts.All);

                // get resources
                string culture = cd.Culture;
                // With throwIfNotFound set to false, a culture without a pack does not throw here.
                // Whatever is returned is handed to every section writer that takes msgs.
                WmlLanguagePack msgs = WmlMessages.CurrentApplication.GetLanguagePack(cd.Culture, throwIfNotFound: false);

                // build xml
                var buffer = s_builder.OpenResponse();
                // Sections appear in the XML in the same order they are written to the buffer, so
                // these four header sections always come before awd:config.
                this.Crystal.OutputSessionInfo(buffer, cd);
                this.Crystal.OutputRolesInfo(buffer, cd);
                this.Crystal.OutputServerInfo(buffer, false);
                this.Crystal.OutputLicenseInfo(buffer, false);

                // An empty group becomes "universal", and a missing group falls back to "default".
                // Only when both are absent is an ArgumentException thrown. Example: group null,
                // no "universal" group, "default" present gives pg.Id "default" in queue-group.
                if (String.IsNullOrEmpty(group)) group = "universal";
                var pg = Context.GetGroup(group, false) ?? Context.GetGroup("default", false);
                if (pg == null) throw new ArgumentException("Queue group not found and the 'default' group is missing! Please check the configuration file", nameof(group));
                // The resolved group, which may be the fallback, is the one checked against what
                // this admin is allowed to see.
                this.Crystal.EnsureQueueGroupIsVisibleByAdmin(pg, cd);

                // --- Queues ---

                s_builder.WriteLine(buffer, "<awd:config>");
                // The template has an empty id and starts enabled but paused. The client fills in
                // the name, description and location.
                s_builder.Write(buffer, "<queue");
                s_builder.WriteAttribute(buffer, "id", String.Empty);
                s_builder.WriteAttribute(buffer, "enabled", "true");
                s_builder.WriteAttribute(buffer, "paused", "true");
                s_builder.WriteLine(buffer, ">");
                s_builder.WriteTextNode(buffer, "queue-name", String.Empty);
                s_builder.WriteTextNode(buffer, "queue-description", String.Empty);
                // pg.Id is written rather than the requested name, so a fallback to "default" is
                // visible in the template.
                s_builder.WriteTextNode(buffer, "queue-group", pg.Id);
                s_builder.WriteTextNode(buffer, "queue-location", String.Empty);
                s_builder.WriteTextNode(buffer, "queue-type", "UNIVERSAL");
                // The checkout, cost and backup blocks all set use-group to true, so their
                // settings come from the queue group. Payments additionally carry no-pmv set to
                // true.
                s_builder.WriteLine(buffer, "<checkout>");
                s_builder.WriteTextNode(buffer, "pay-for-printing", false);
                s_builder.WriteTextNode(buffer, "use-group", true);
                s_builder.WriteLine(buffer, "<conditions/>");
                s_builder.WriteLine(buffer, "<payments>");
                s_builder.WriteTextNode(buffer, "use-group", true);
                s_builder.WriteTextNode(buffer, "no-pmv", true);
                s_builder.WriteLine(buffer, "</payments>");
                s_builder.WriteLine(buffer, "</checkout>");

                s_builder.WriteLine(buffer, "<cost>");
                s_builder.WriteTextNode(buffer, "use-group", true);
                s_builder.WriteLine(buffer, "</cost>");

                // Visibility and print accept everyone by default. Admin rejects everyone except
                // $ROLE_ADMINQUEUES. Each *_self right accepts and each *_others right rejects, so
                // users act only on their own jobs.
                s_builder.WriteLine(buffer, "<security>");
                s_builder.WriteNodeAttribute(buffer, "visibility", "default", "accept");
                s_builder.WriteNodeAttribute(buffer, "print", "default", "accept");
                s_builder.WriteLine(buffer, "<admin default=\"reject\">");
                s_builder.WriteLine(buffer, "<cond user=\"$ROLE_ADMINQUEUES\" type=\"accept\"/>");
                s_builder.WriteLine(buffer, "</admin>");
                s_builder.WriteNodeAttribute(buffer, "jobs_self", "default", "accept");
                s_builder.WriteNodeAttribute(buffer, "jobs_others", "default", "reject");
                s_builder.WriteNodeAttribute(buffer, "delete_self", "default", "accept");
                s_builder.WriteNodeAttribute(buffer, "delete_others", "default", "reject");
                s_builder.WriteNodeAttribute(buffer, "unblock_self", "default", "accept");
                s_builder.WriteNodeAttribute(buffer, "unblock_others", "default", "reject");
                s_builder.WriteNodeAttribute(buffer, "archive_self", "default", "accept");
                s_builder.WriteNodeAttribute(buffer, "archive_others", "default", "reject");
                s_builder.WriteNodeAttribute(buffer, "transfert_self", "default", "accept");
                s_builder.WriteNodeAttribute(buffer, "transfert_others", "default", "reject");
                s_builder.WriteLine(buffer, "</security>");

                s_builder.WriteLine(buffer, "<backup>");
                s_builder.WriteTextNode(buffer, "use-group", true);
                s_builder.WriteLine(buffer, "</backup>");

                s_builder.WriteLine(buffer, "</queue>");
                s_builder.WriteLine(buffer, "</awd:config>");

                // --- Devices ---

                s_builder.Write(buffer, "<awd:device");
                // The device element has an empty id, spooler WIN32 and brand "universal", which
                // marks the queue as backed by no physical device.
                s_builder.WriteAttribute(buffer, "id", String.Empty);
                s_builder.WriteAttribute(buffer, "name", "Universal queue");
                s_builder.WriteAttribute(buffer, "spl", "WIN32");
                s_builder.WriteAttribute(buffer, "brand", "universal");
                s_builder.WriteLine(buffer, "/>");

                // --- Drivers ---

                OutputDriversInfos(buffer);

                // --- Filters ---

                this.Crystal.Filters.OutputListFiltersInfo(
                    buffer,
                    true,
                    true,
                    true,
                    false,
                    false, 
                    msgs,
                    false);

                // --- pricing systems ---

                this.Crystal.OutputListPricingsInfo(buffer, false, false, msgs);

                // --- PMVs ---
                if (bPmvEnabled)
                {
                    // When bPmvEnabled is false, both the PMV codes and payment instances sections
                    // are left out of the response entirely.
                    this.Crystal.OutputPmvCodesInfo(buffer, false, msgs);
                }

                // --- Payment Instances ---
                if (bPmvEnabled)
                {
                    this.Crystal.OutputListInstancesInfo(buffer, false, msgs);
                }

                // --- groups ---

                OutputQueueGroupsInfo(buffer, true, cd, msgs);

                // --- job pools ---
                OutputJobPoolsInfo(buffer, msgs);

                // ---- all queues ---

                OutputQueuesInfo(buffer, false, cd, msgs, CrystalQueueDetails.Compact);

                // --- directories ---

                this.Crystal.Directories.OutputListDirectoriesInfo(buffer, false);

                // --- System ---

                OutputPrintSystemInfo(buffer, Context.PrintSystem);

                // build response
                string response = s_builder.CloseResponse(buffer);
                return response;
            }
            catch (Exception ex)
            {
                // ReportError receives the method name and the group, and what it returns is
                // thrown, so callers see that exception rather than ex.
                throw CrystalAWD.ReportError("CrystalQueue.GetCreateUniversalInfo(" + group + ")", ex);
            }
        }

        /// <summary>
        /// The id is the upper-cased server id, then ".NETMON.", then the 64-bit FNV-1a hash of the
        /// IP address as 16 upper-case hex digits. For example, server "srv1" gives "SRV1.NETMON."
        /// plus 16 hex digits. The same IP on the same server always yields the same id, which is
        /// why callers test for an existing queue.
        /// </summary>
        private string GetNetMonQueueIdFromAddress(string ipAddress)
        {
            string id =
                this.Context.ServerId.ToUpperInvariant()
                + ".NETMON."
                + Fnv1aHash64.FromString(ipAddress, true, null).ToString("X16");
            return id;
        }

        /// <summary>Returns a default group name valid for NetMon queues</summary>
        internal string GetNetMonQueueGroupOrDefault(string group)
        {
            // An empty name becomes "default". The lookup only confirms that the named group or
            // "default" exists, and the name after that substitution is what is returned.
            if (string.IsNullOrEmpty(group)) group = "default";
            var pg = this.Context.GetGroup(group, false) ?? this.Context.GetGroup("default", false);
            if (pg == null) throw new InvalidOperationException("Queue group '" + group + "' not found and the 'default' group is missing! Please check the configuration file");

            return group;
        }

        /// <summary>Return all the information useful to create a NetMon queue</summary>
        /// <param name="session_id">Id of the current admin session token</param>
        /// <param name="winQueueId">Id of the device whose IP we want to monitor</param>
        public string GetCreateNetMonInfo(string session_id, string winQueueId)
        {
            try
            {
                // The admin check comes before any output, and the token's culture selects the
                // language pack.
                var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
                if (Sioux.IsVerbose) Sioux.Verbose($"CrystalQueue.GetCreateNetMonInfo({winQueueId}) by {token}");

                // get resources
                WmlLanguagePack msgs = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, throwIfNotFound: false);

                // build xml
                var buffer = s_builder.OpenResponse();
                this.Crystal.OutputSessionInfo(buffer, token);
                this.Crystal.OutputRolesInfo(buffer, token);
                this.Crystal.OutputServerInfo(buffer, false);
                this.Crystal.OutputLicenseInfo(buffer, false);

                // --- groups ---

                OutputQueueGroupsInfo(buffer, true, token, msgs);

                // --- job pools ---
                OutputJobPoolsInfo(buffer, msgs);

                // --- Devices ---
                IHALDevice device;
                // An empty winQueueId skips the lookup and yields no device. A fatal exception is
                // rethrown. Any other exception is logged, written as an awd:error node and
                // treated as no device.
                try
                {
                    device = String.IsNullOrEmpty(winQueueId) ? null : this.Context.GetDeviceById(winQueueId);
                }
                catch (Exception ex)
                {
                    if (ex.IsFatalError()) throw;
                    Sioux.Warning("Failed to get the printing devices list", ex);
                    s_builder.WriteTextNode(buffer, "awd:error", ex.Message);
                    device = null;
                }

                s_builder.WriteLine(buffer, "<awd:config>");
                // Without a device, the response still carries the groups and job pools, with an
                // empty queue element. awd:config is closed before CloseResponse so the XML stays
                // balanced.
                if (device == null)
                {
                    s_builder.WriteLine(buffer, "<queue/>");
                    s_builder.WriteLine(buffer, "</awd:config>");

                    return s_builder.CloseResponse(buffer);
                }


                // The device is refreshed before its id, description, location and port infos are
                // read, so the template reflects its current state.
                device.Refresh();

                // device infos

                string id = ExtractId(device);
                // An existing queue with the extracted id raises an ArgumentException, which the
                // outer catch reports and rethrows.
                if (this.Context.GetQueue(id, false) != null)
                {
                    throw new ArgumentException("queue corresponding to " + winQueueId + " already exists...");
                }

                // Passing null always yields "default", provided a "default" group exists;
                // otherwise InvalidOperationException is thrown.
                string group = GetNetMonQueueGroupOrDefault(null);

                var info = device.GetPortInfos();
                // winQueueId becomes the queue name, "public" is the SNMP read community, and
                // subnet and geosite are null. If GetPortInfos returns null, the address passed is
                // null.
                OutputNetMonQueueTemplate(buffer, id, winQueueId, device.Description, group, device.Location, info?.PrinterIP, "public", null, null);

                s_builder.WriteLine(buffer, "</awd:config>");

                // build response
                string response = s_builder.CloseResponse(buffer);
                return response;
            }
            catch (Exception ex)
            {
                throw CrystalAWD.ReportError("CrystalQueue.GetCreateNetMonInfo," + winQueueId, ex);
            }
        }

        /// <summary>Saves all the informations of a printing queue in XML (NetMon version)</summary>
        private string InternalCreateNetMonQueue(string id, XmlDocument doc, Token token, bool saveLater, bool delayStart)
        {
            var root = doc.DocumentElement;
            // The root element must be named "queue". A non-empty id parameter must equal
            // queue/@id; otherwise the id is read from that attribute.
            if (root == null || root.Name != "queue") throw new ArgumentException("root node 'queue' expected", nameof(doc));

            if (!string.IsNullOrEmpty(id))
            {
                if (root.GetAttribute("id") != id) throw new ArgumentException("parameter 'id' does not match with xml data", nameof(id));
            }
            else
            {
                id = root.GetAttribute("id");
            }

            // When no id is known, it is derived from queue/device-infos/device-ip through
            // GetNetMonQueueIdFromAddress. It is then written back to the root, so the stored
            // configuration carries it. A collision with an existing queue throws instead of
            // overwriting.
            if (string.IsNullOrEmpty(id))
            {
                string ipAddress = root.GetTag("device-infos/device-ip");
                if (string.IsNullOrEmpty(ipAddress)) throw new InvalidOperationException("The IP Address is required to generate a unique id for this queue. Either specify a value for queue/@id, or an IP address in queue/device-infos/ip-address");
                id = GetNetMonQueueIdFromAddress(ipAddress);
                if (this.Context.GetQueue(id, false) != null)
                {
                    throw new InvalidOperationException("Cannot create a new NetMon queue for IP address " + ipAddress + " with id " + id + " because there is already an existing queue with the same id");
                }
                root.SetAttribute("id", id);
            }
            else if (this.Context.GetQueue(id, false) != null)
            {
                // An explicit id that already exists is rejected the same way, so two concurrent
                // calls cannot register the same queue twice.
                throw new InvalidOperationException("The printing queue " + id + " has already been created by another thread!!! This may indicate a timeout in the device driver initialization.");
            }
            string type = root.GetTag("queue-type");
            // The comparison ignores case, so the "NETMON" written by OutputNetMonQueueTemplate
            // passes this check. Any other type is refused.
            if (!string.Equals("NetMon", type, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Cannot create queue '" + id + "' of type '" + type + "' using this method. Please call AdminQueuesCreate or RemoteHandshakeStation instead");
            }

            // One "FIM" license unit is allocated for this id before the node joins the
            // configuration.
            this.Context.License.UsageManager.AllocateOne("FIM", id, true);
            // Each created queue gets a fresh item-guid and starts at item-version 1.
            root.SetAttribute("item-guid", Guid.NewGuid().ToString());
            root.SetAttribute("item-version", 1L);

            // The checkout/conditions and assets nodes are created only if absent. Install date
            // and admin account are likewise added only when missing.
            var checkout = root.CreateNodeIfMissing("checkout");
            checkout.CreateNodeIfMissing("conditions");
            var assets = root.CreateNodeIfMissing("assets");
            assets.CreateNodeIfMissing("install-date", DateTime.Now.ToDateTimeString());
            assets.CreateNodeIfMissing("install-admin", token.Account);
            XmlNode node;
            // Appending under a lock on the "queues" node keeps concurrent creations from
            // interleaving. The returned node is what the queue instance is built from.
            lock (Config.GetOrCreateNode("queues"))
            {
                node = Config.AppendChild("queues", root);
            }

            // The queue is registered in the context before it is started, so it exists even while
            // the start is still running.
            var queue = PrinterQueue.CreateInstance(this.Context, node, false);
            this.Context.AddPrinterQueue(queue, false);

            // When delayStart is false, warm boot, resume and monitoring update run on the
            // caller's thread and their exceptions reach the caller. When it is true, they run on
            // a pool task, a failure is only logged as a warning, and the id is returned before
            // start completes.
            if (!delayStart)
            {
                queue.WarmBoot(true, false);
                queue.Resume();
                queue.UpdateMonitoringData();
            }
            else
            {
                _ = Task
                    .Run(() =>
                    {
                        queue.WarmBoot(true, false);
                        queue.Resume();
                        queue.UpdateMonitoringData();
                    })
                    .Catch((e) =>
                    {
                        if (Sioux.IsWarning) Sioux.Warning($"Failed to start automatically created FIM {queue.Id}: {e.Message}");
                    });
            }

            // saveLater defers the write of the configuration; otherwise it is saved before the
            // audit entry and the change notification.
            if (saveLater)
            {
                Config.SaveLater();
            }
            else
            {
                Config.Save();
            }

            this.Context.AuditConfigChanged("New FIM queue '" + id + "' ('" + queue.Name + "') created", token);

            // Listeners for the "queues" section are told after the save and audit steps have run.
            this.Context.Server.ConfigHasChanged("queues", false);

            return id;
        }

        private void OutputNetMonQueueTemplate(StringBuilder sb, string id, string name, string desc, string group,
            string location, string address, string snmpKey, string subnetId, string geoSite)
        {
            // Unlike the universal template, this queue is enabled and not paused. It has an empty
            // assets element and a monitors entry enabling NETMON. The value "NETMON" satisfies
            // the case-insensitive type check in InternalCreateNetMonQueue.
            s_builder
                .Write(sb, "<queue")
                .WriteAttribute(sb, "id", id)
                .WriteAttribute(sb, "enabled", "true")
                .WriteAttribute(sb, "paused", "false")
                .WriteLine(sb, ">")
                .WriteTextNode(sb, "queue-name", name)
                .WriteTextNode(sb, "queue-description", desc)
                .WriteTextNode(sb, "queue-group", group)
                .WriteTextNode(sb, "queue-location", location)
                .WriteTextNode(sb, "queue-type", "NETMON")
                .WriteTextNode(sb, "geosite-id", geoSite)
                .WriteLine(sb, "<device-infos>")
                .WriteTextNode(sb, "device-ip", address)
                .WriteTextNode(sb, "subnet-id", subnetId)
                .WriteTextNode(sb, "device-snmp-read-community", snmpKey)
                .WriteLine(sb, "</device-infos>")
                .WriteLine(sb, "<assets></assets>")

                .WriteLine(sb, @"<monitors><NETMON enabled=""true""/></monitors>")
                .WriteLine(sb, "</queue>");
        }

        /// <summary>Adds the host infos in a queue template</summary>
        public static void InjectHostInfosIntoNetMonConfig(XmlNode root, NetworkDetectedHost host)
        {
            // Scan ids always go into assets. Model details come from the host model when present,
            // otherwise from SNMP data. Color, large and duplex are written only when known.
            root.CreateNodeIfMissing("assets/scan-host-id", host.Id);
            root.CreateNodeIfMissing("assets/scan-subnet-id", host.Subnet);

            if (host.Model != null)
            {
                root.CreateNodeIfMissing("assets/model", host.Model.ModelName);
                root.CreateNodeIfMissing("assets/kind", host.Model.Category);

                if (host.Model.Color.HasValue) root.CreateNodeIfMissing("assets/color", host.Model.Color.Value ? "true" : "false");
                if (host.Model.Large.HasValue) root.CreateNodeIfMissing("assets/large", host.Model.Large.Value ? "true" : "false");
                if (host.Model.Duplex.HasValue) root.CreateNodeIfMissing("assets/duplex", host.Model.Duplex.Value ? "true" : "false");
            }
            else if (host.Snmp?.Host != null)
            {
                root.CreateNodeIfMissing("assets/model", host.Snmp.Host.Description);
                if (host.Snmp.Vendor != null)
                {
                    root.CreateNodeIfMissing("assets/vendor", host.Snmp.Vendor);
                }
            }
            // The serial number is taken from the SNMP print data whenever it exists, regardless
            // of which branch supplied the model.
            if (host.Snmp?.Print != null)
            {
                root.CreateNodeIfMissing("assets/serial", host.Snmp.Print.SerialNumber);
            }

            if (host.MacAddress != null)
            {
                root.CreateNodeIfMissing("assets/mac-address", host.MacAddress);
                root.CreateNodeIfMissing("assets/mac-vendor", host.MacVendorName);
            }

            // Brand and vendor are taken from the model vendor first, then the SNMP vendor, then
            // the MAC vendor. Note that vendor may already have been written in the SNMP model
            // branch above.
            if (host.Model != null && host.Model.Vendor != null)
            {
                root.CreateNodeIfMissing("assets/brand", host.Model.Vendor);
                root.CreateNodeIfMissing("assets/vendor", host.Model.VendorName);
            }
            else if (host.Snmp?.Vendor != null)
            {
                root.CreateNodeIfMissing("assets/brand", host.Snmp.Vendor);
                root.CreateNodeIfMissing("assets/vendor", host.Snmp.Vendor);
            }
            else if (host.MacVendorName != null)
            {
                root.CreateNodeIfMissing("assets/brand", host.MacVendor);
                root.CreateNodeIfMissing("assets/vendor", host.MacVendorName);
            }
            // The MAC address is used as hardware-id only for hosts with SNMP and the SNMP print
            // MIB but no HTTP.
            if (host.Has(NetworkHostFeature.SnmpPrintMIB) && host.Has(NetworkHostFeature.Snmp) && !host.Has(NetworkHostFeature.Http))
            {
                root.CreateNodeIfMissing("assets/hardware-id", host.MacAddress);
            }
        }

        /// <summary>Get counters about existing queues</summary>
        /// <param name="sessionId">Id of the session running the operation (or null for all)</param>
        /// <param name="restrict">Restricts the counters (might be budgetFromQueue)</param>
        public string GetCounters(string sessionId, string restrict)
        {
            try
            {
                // A null or empty sessionId skips the admin check and counts every queue.
                // Otherwise only queues visible to that admin are counted.
                var token = !String.IsNullOrEmpty(sessionId) ? this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All) : null;

                var queues = token != null
                    ? this.Crystal.EnumQueuesVisibleByAdmin<IPrinterQueue>(token, false)
                    : this.Context.EnumPrinterQueues(false);

                int allCount, enabledCount, disabledCount, remoteCount, usedCount, errorCount, supplyCount, physicalCount, virtualCount, universalCount, externalCount, vipCount;
                // With no filter or sort given, this call is used only to fill the twelve
                // counters.
                CrystalAWD.FilterAndSortQueuesBy(queues, null, null, out allCount, out enabledCount, out disabledCount, out remoteCount, out usedCount, out errorCount, out supplyCount, out physicalCount, out virtualCount, out universalCount, out externalCount, out vipCount);

                // Each known restrict name returns a single counter. Any other value, including
                // null, returns a pipe-joined list that starts with Context.PrinterQueuesCount,
                // the total regardless of visibility. That list does not include the physical and
                // virtual counts. Example: "12|10|9|1|0|4|1|2|0|1|0".
                switch(restrict)
                {
                    case "default": return allCount.ToString();
                    case "enabled": return enabledCount.ToString();
                    case "disabled": return disabledCount.ToString();
                    case "remote": return remoteCount.ToString();
                    case "used": return usedCount.ToString();
                    case "error": return errorCount.ToString();
                    case "supplies": return supplyCount.ToString();
                    case "physical": return physicalCount.ToString();
                    case "virtual": return virtualCount.ToString();
                    case "universal": return universalCount.ToString();
                    case "external": return externalCount.ToString();
                    case "vip": return vipCount.ToString();

                    default: return $"{Context.PrinterQueuesCount}|{allCount}|{enabledCount}|{disabledCount}|{remoteCount}|{usedCount}|{errorCount}|{supplyCount}|{externalCount}|{universalCount}|{vipCount}";
                }
            }
            catch(Exception ex)
            {
                throw CrystalAWD.ReportError("CrystalQueue.GetCounters," + restrict, ex);
            }
        }

        private bool FilterQueue(IPrinterQueue q, string filter)
        {
            if (q.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (q.Description?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (q.Location?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (q.GeoSiteId?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (q.Driver.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (q.Model.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (q.IpAddress?.StartsWith(filter, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (q.MacAddress?.StartsWith(filter, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (q.SerialNumber?.StartsWith(filter, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (q.SnmpModel?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

    }
}
