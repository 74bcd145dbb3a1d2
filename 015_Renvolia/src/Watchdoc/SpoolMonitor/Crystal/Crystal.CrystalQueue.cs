/*
 * Builds the XML responses behind the admin pages for queue groups and for a server's pricing,
 * saves pricing changes, and exports the server's devices as CSV. Each read method takes the token
 * from Crystal.CheckSecurityIsAdmin, opens a response with s_builder.OpenResponse, appends
 * sections through the shared Crystal and Output helpers, and returns the text from
 * s_builder.CloseResponse. Secret fields in configuration XML are censored for every account
 * except SystemAuthority.ToolAccount. Except for the token overload of GetGroupInfo and
 * DevicesListExport, each public method passes any exception to CrystalAWD.ReportError, tagged
 * with the method name, and throws what it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Payment.Pmv;
using Renvolia.Serialization.Csv;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Configuration;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal {
    public partial class CrystalQueue {
        /// <summary>Returns a description of the RBAC parameters for a queue group</summary>
        public String GetGroupPricingInfo(String sessionId, String id) {
            try {
                // The admin check comes first, so nothing is looked up or written for a session
                // that fails it; the token it returns supplies the culture, the account and the
                // instance used further down.
                Token session = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

                // The id is validated before the lookup, and an unknown id then stops the call
                // with an ArgumentException, before any output is built.
                ValidateQueueGroupId(id);
                
                // get the group
                var group = Context.GetGroup(id, false);
                if (group == null) throw new ArgumentException("The queue group " + id + " is unknown", nameof(id));
                // A group that exists but is not visible to this admin is rejected here, before
                // any of its details reach the builder.
                Crystal.EnsureQueueGroupIsVisibleByAdmin(group, session);

                // The language pack follows the session culture and is handed to each helper that
                // writes localized text.
                WmlLanguagePack wlp = WmlMessages.CurrentApplication.GetLanguagePack(session.Culture);
                DateTime date1, date2;
                // The dates come from KTL.Date2FromTo with "last" and "month" relative to now, and
                // are then passed through Time0000 and Time2359; the pair becomes the date range
                // of the volumetry query below.
                KTL.Date2FromTo("last", "month", DateTime.Now, true, out date1, out date2);
                date1 = KTL.Time0000(date1);
                date2 = KTL.Time2359(date2);

                // Everything between OpenResponse and CloseResponse goes into this one builder, so
                // the order of the calls below is the order of the sections in the response.
                StringBuilder builder = s_builder.OpenResponse();
                Crystal.OutputSessionInfo(builder, session); // session
                Crystal.OutputRolesInfo(builder, session);
                Crystal.OutputServerInfo(builder, false); // server
                Crystal.OutputLicenseInfo(builder, false); // license
                OutputQueueGroupInfo(builder, group, true, wlp); // group full info

                // Write without a line break, because the raw group XML is appended straight after
                // the opening tag.
                s_builder.Write(builder, "<awd:config>", 1);
                XmlNode node = Config.SelectSingleNode(group.XPath);
                // The non-tool branch appends the XML of the node returned by
                // GetDescendantsPasswordCensoredNode in place of the group node's own XML.
                builder.Append((session.Account == SystemAuthority.ToolAccount) ? node.OuterXml : Context.SecureConfig.GetDescendantsPasswordCensoredNode(node).OuterXml); // hide secured fields, except for the tool account
                s_builder.WriteLine(builder, "</awd:config>", 1);

                s_builder.WriteLine(builder, "<awd:server-config>", 1);
                node = Context.Server.Settings.ConfigNode.Node;
                // The server settings node is censored the same way, so the page gets the server
                // configuration along with the group's.
                builder.Append((session.Account == SystemAuthority.ToolAccount) ? node.OuterXml : Context.SecureConfig.GetDescendantsPasswordCensoredNode(node).OuterXml);
                s_builder.WriteLine(builder, "</awd:server-config>", 1);

                s_builder.Write(builder, "<awd:expiration", 1);
                // The delay is written in whole seconds and the cast drops any fraction: a delay
                // of 1 h 30 min 0.5 s gives timeout="5400".
                s_builder.WriteAttribute(builder, "timeout", (long)group.DefaultJobExpirationDelay.TotalSeconds);
                // The action is the enum member name converted to upper case with invariant
                // culture rules, so the result does not depend on the session culture.
                s_builder.WriteAttribute(builder, "action", group.DefaultJobExpirationAction.ToString().ToUpperInvariant());
                s_builder.WriteLine(builder, "/>", 0);

                // send report collector contact
                // 	<awd:report-contact name="" email="" />
                OutputContactInfos(builder, @group.ContactInfos);

                // The volumetry element is written only when statistics are ready; otherwise it is
                // left out and the rest of the response is unchanged. Only the date range and the
                // group id are passed, and every other filter is null.
                if (Context.Statistics.IsReady) {
                    s_builder.WriteLine(builder, Context.Statistics.VolumetryGetByQueueGroupsAsXML(date1, date2, id, null, null, null, null, null, null, null), 1);
                }

                // The lists of all groups, job pools, directories, filters and pricings give the
                // page its navigation and the choices for its actions.
                OutputQueueGroupsInfo(builder, true, session, wlp); // queue groups (for navigation)
                OutputJobPoolsInfo(builder, wlp); // jobpools (for actions)

                Crystal.Directories.OutputListDirectoriesInfo(builder, false); // directories
                Crystal.Filters.OutputListFiltersInfo(builder, true, true, true, false, true, wlp, false); // filters
                Crystal.OutputListPricingsInfo(builder, true, false, wlp);


                // Account codes are listed only when the bank is ready; otherwise the whole
                // account-codes element is absent.
                if (Context.Bank.IsReady) {
                    List<PmvCode> pmvs = Context.Quotas.EnumPmvCodes();
                    s_builder.WriteLine(builder, "<awd:account-codes>", 3);
                    foreach (PmvCode pmv in pmvs) { // [23739] no check: the supervisor sees every quota.
                        Crystal.OutputPmvCodeInfo(builder, pmv, false, wlp);
                    }
                    s_builder.WriteLine(builder, "</awd:account-codes>", 3);
                }

                // Cost information is keyed on the session's instance.
                Crystal.OutputCostInfo(builder, session.Instance);

                string retValue = s_builder.CloseResponse(builder); ;
                return retValue;
            } catch (Exception ex) {
                // The group id is added to the tag passed to ReportError, so the error names the
                // group that was asked for.
                throw CrystalAWD.ReportError("CrystalQueue.GetGroupPricingInfo," + id, ex);
            }
        }

        /// <summary>Returns the details and the configuration of a queue group</summary>
        public String GetGroupInfo(String sessionId, String id) {
            try {
                // Only the admin check and the wrapping of errors happen here; the work is done by
                // the token overload below.
                return GetGroupInfo(Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All), id);
            } catch (Exception ex) {
                throw CrystalAWD.ReportError("CrystalQueue.GetGroupInfo," + id, ex);
            }
        }

        /// <summary>Returns the details and the configuration (awd:config/group) of a queue group</summary>
        public String GetGroupInfo(Token session, String id) {
            // This overload has no try block of its own, so a caller that passes a token directly
            // gets exceptions without the ReportError wrapping.
            if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.GetGroupInfo({id}) by {session}");
            ValidateQueueGroupId(id);

            var group = Context.GetGroup(id, false);
            if (group == null) throw new ArgumentException("The queue group " + id + " is unknown", nameof(id));
            Crystal.EnsureQueueGroupIsVisibleByAdmin(group, session);

            WmlLanguagePack wlp = WmlMessages.CurrentApplication.GetLanguagePack(session.Culture);
            StringBuilder builder = s_builder.OpenResponse();
            Crystal.OutputSessionInfo(builder, session); // session
            Crystal.OutputRolesInfo(builder, session);
            // This response is a subset of GetGroupPricingInfo: it has no server, license or
            // server-config sections, no statistics, job pools, filters, pricings or account
            // codes.
            OutputQueueGroupInfo(builder, group, true, wlp); // group full info

            s_builder.Write(builder, "<awd:config>", 1);
            XmlNode node = Config.SelectSingleNode(group.XPath);
            // The group XML is appended raw for the tool account and censored for every other
            // account, as in the pricing page.
            builder.Append((session.Account == SystemAuthority.ToolAccount) ? node.OuterXml : Context.SecureConfig.GetDescendantsPasswordCensoredNode(node).OuterXml); // hide secured fields, except for the tool account
            s_builder.WriteLine(builder, "</awd:config>", 1);

            s_builder.Write(builder, "<awd:expiration", 1);
            s_builder.WriteAttribute(builder, "timeout", (long)group.DefaultJobExpirationDelay.TotalSeconds);
            s_builder.WriteAttribute(builder, "action", group.DefaultJobExpirationAction.ToString().ToUpperInvariant());
            s_builder.WriteLine(builder, "/>", 0);
            // Contact information is written right after the expiration element, as in the pricing
            // page.
            OutputContactInfos(builder, @group.ContactInfos);

            OutputQueueGroupsInfo(builder, true, session, wlp); // queue groups (for navigation)
            // The group list gives the page its navigation.
            return s_builder.CloseResponse(builder);
        }

        /// <summary>Returns a description of the RBAC parameters for the create group page</summary>
        public String GetCreateGroupInfo(String sessionId) {
            try {
                Token session = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

                // No group exists yet, so only the session culture and the server state shape this
                // response.
                WmlLanguagePack wlp = WmlMessages.CurrentApplication.GetLanguagePack(session.Culture);

                StringBuilder builder = s_builder.OpenResponse();
                Crystal.OutputSessionInfo(builder, session); // session
                Crystal.OutputRolesInfo(builder, session);
                Crystal.OutputServerInfo(builder, false); // server
                Crystal.OutputLicenseInfo(builder, false); // license

                // This config element is a skeleton for a new group, with default values in place
                // of a saved group's XML.
                s_builder.WriteLine(builder, "<awd:config>", 1);
                s_builder.WriteLine(builder, "<group>", 2);
                // is-global is written only on the domain master; on other servers the element is
                // left out.
                if (Context.Server.IsDomainMaster) s_builder.WriteTextNode(builder, "is-global", true, 3);
                XmlNode node;
                // The default timeout is copied from the queues configuration when that node
                // exists, with its unit attribute or an empty unit when the attribute is absent.
                if ((node = Context.ConfigQueues.SelectSingleNode("default-timeout-delay")) != null) {
                    s_builder.WriteTextAttributeNode(builder, "timeout-delay", "unit", KTL.GetAttribute(node, "unit", String.Empty), node.InnerText, 3);
                }

                // A new group starts with pay-for-printing off, no conditions and no-pmv set.
                s_builder.WriteLine(builder, "<checkout>", 3);
                s_builder.WriteTextNode(builder, "pay-for-printing", false, 4);
                s_builder.WriteLine(builder, "<conditions/>", 4);
                s_builder.WriteLine(builder, "<payments>", 4);
                s_builder.WriteTextNode(builder, "no-pmv", true, 4);
                s_builder.WriteLine(builder, "</payments>", 4);
                s_builder.WriteLine(builder, "</checkout>", 3);

                s_builder.WriteLine(builder, "</group>", 2);
                s_builder.WriteLine(builder, "</awd:config>", 1);

                // The page also needs the existing groups, the job pools and the directories, for
                // navigation and for its choices.
                OutputQueueGroupsInfo(builder, true, session, wlp); // queue groups (for navigation)
                OutputJobPoolsInfo(builder, wlp); // jobpools (for actions)
                Crystal.Directories.OutputListDirectoriesInfo(builder, false); // directories

                string retValue = s_builder.CloseResponse(builder); ;
                return retValue;
            } catch (Exception ex) {
                throw CrystalAWD.ReportError("CrystalQueue.GetCreateGroupInfo", ex);
            }
        }

        /// <summary>Returns all the required RBAC parameters for pricings a queue group</summary>
        public String GetServerPricingInfo(String sessionId, String id) {
            try {
                // The admin check runs before the server id is checked.
                Token session = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);


                // get the server
                if (id != "@local" && id != Context.ServerId) throw new InvalidOperationException("The server " + id + " is unknown");

                // The only server served here is the local one; "@local" and the local server id
                // both refer to it.
                var server = Context.Server;
                WmlLanguagePack wlp = WmlMessages.CurrentApplication.GetLanguagePack(session.Culture);
                StringBuilder builder = s_builder.OpenResponse();
                Crystal.OutputSessionInfo(builder, session); // session
                Crystal.OutputRolesInfo(builder, session);
                Crystal.OutputServerInfo(builder, false); // server

                Crystal.OutputLicenseInfo(builder, false); // license

                s_builder.Write(builder, "<awd:config>", 1);
                // The server configuration XML is appended raw for the tool account and censored
                // for every other account.
                builder.Append((session.Account == SystemAuthority.ToolAccount) ? server.Settings.ConfigNode.OuterXml : Context.SecureConfig.GetDescendantsPasswordCensoredNode(server.Settings.ConfigNode.Node).OuterXml); // hide secured fields, except for the tool account
                s_builder.WriteLine(builder, "</awd:config>", 1);

                OutputQueueGroupsInfo(builder, true, session, wlp); // queue groups (for navigation)
                OutputJobPoolsInfo(builder, wlp); // jobpools (for actions)

                // [11069] To be sure to have access to every ACLs
                OutputQueuesInfo(builder, false, session, wlp, CrystalQueueDetails.Compact);

                Crystal.Directories.OutputListDirectoriesInfo(builder, false); // directories
                Crystal.Filters.OutputListFiltersInfo(builder, true, true, true, false, true, wlp, false); // filters
                Crystal.OutputListPricingsInfo(builder, true, false, wlp);

                // Account codes are listed only when the bank is ready, as in GetGroupPricingInfo.
                if (Context.Bank.IsReady) {
                    List<PmvCode> pmvs = Context.Quotas.EnumPmvCodes();
                    s_builder.WriteLine(builder, "<awd:account-codes>", 3);
                    foreach (PmvCode pmv in pmvs) { // [23739] no check: the supervisor sees every quota.
                        Crystal.OutputPmvCodeInfo(builder, pmv, false, wlp);
                    }
                    s_builder.WriteLine(builder, "</awd:account-codes>", 3);
                }

                Crystal.OutputCostInfo(builder, session.Instance);

                // The response holds the same pricing sections as the group pricing page, based on
                // the server configuration and not on a group.
                return s_builder.CloseResponse(builder);
            } catch (Exception ex) {
                throw CrystalAWD.ReportError("CrystalQueue.GetServerPricingInfo," + id, ex);
            }
        }

        /// <summary>Update pricing configuration of a local Watchdoc server</summary>
        public void UpdateServerPricingInfo(String sessionId, String id, String xml) {

            try {
                // Null arguments are rejected before the admin check.
                Contract.NotNull(id);
                Contract.NotNull(xml);

                // check the session identity
                var session = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
                if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.UpdateServerPricingInfo({id}) by {session}");

                // get the server
                var server = Context.Server;
                // The server is always the local one; id is not matched against it and only
                // appears in the error, audit and report messages.
                if (server == null) throw new ArgumentException($"The server '{id}' is unknown", nameof(id));

                // do the update
                server.UpdatePricingInfo(xml);

                // commit changes to configuration
                Config.SaveIfPending();
                // The configuration is saved first, then PrinterQueueGroup is notified of the
                // change, then an audit entry naming the server id and name is recorded for this
                // session.
                PrinterQueueGroup.NotifyConfigChange(Context);
                Context.AuditConfigChanged($"Cost configuration updated for server '{id}' ('{server.Name}')", session);
            } catch (Exception ex) {
                // Errors are reported with the server id added to the method name.
                throw CrystalAWD.ReportError("CrystalQueue.UpdateServerPricingInfo," + id, ex);
            }
        }

        /// <summary>Exportation de la liste des devices (FIR + FIM + FIL) au format CSV</summary>
        public byte[] DevicesListExport(String sessionId, String filterDevice, String filterBrand, String filterDriver, String sort, String exportTarget, String targetParam, String exportFormat, String formatParam) {
            // Unlike the other methods, this export has no catch, so a failed admin check or a bad
            // argument reaches the caller without ReportError.
            var session = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

            // The comparison is exact, so "csv" in lower case is rejected as well.
            if (exportTarget != "CSV") throw new NotImplementedException("Export target '" + exportTarget + "' is not implemented! Only CSV export are available");

            if (string.IsNullOrEmpty(targetParam)) targetParam = "Standard";
            // An empty parameter falls back to "Standard"; the name is matched to a CsvTarget
            // member ignoring case, and a name that matches no member makes Enum.Parse throw.
            CsvTarget csvTarget = (CsvTarget)Enum.Parse(typeof(CsvTarget), targetParam, true);

            // Three sources fill the file in turn: local print system devices (FIR), NetMonQueue
            // queues (FIM) and the printers listed in each RemoteQueue's configuration (FIL).
            IHALDevice[] localDevices = Context.PrintSystem.EnumDevices();
            // The filters take wildcards and match the Name, Vendor and Driver columns of a row; an
            // empty one keeps every row.
            bool Matches(string name, string brand, string driver) => (string.IsNullOrEmpty(filterDevice) || name.WildcardMatch(filterDevice, true))
                && (string.IsNullOrEmpty(filterBrand) || brand.WildcardMatch(filterBrand, true))
                && (string.IsNullOrEmpty(filterDriver) || driver.WildcardMatch(filterDriver, true));

            // Text is encoded with Encoding.Default, so the bytes depend on the runtime and system
            // code page.
            using (var memoStream = new System.IO.MemoryStream())
            using (var streamWriter = new System.IO.StreamWriter(memoStream, Encoding.Default))
            using (var csvWriter = new CsvStreamWriter(csvTarget, streamWriter)) {
                // Twenty columns: each row below adds exactly twenty values in this order before
                // Commit, using nulls to hold the place of columns a source does not have.
                csvWriter.SetHeaders(new[] { "Server", "Class", "Name", "Vendor", "Kind", "Color", "Duplex", "Large", "ShareName", "Port", "PortType", "IPAdress", "Driver", "DriverVersion", "DriverDate", "HardwareId", "Monitor", "Processor", "Location", "Description" });
                csvWriter.Start();

                foreach (var dev in localDevices)
                {
                    // [22573] Filter "Shadow" printers
                    if (dev.Name.EndsWith(" Shadow", StringComparison.OrdinalIgnoreCase)) continue;
                    // The filters are applied before the device is opened, so devices left out by
                    // the filters are never opened.
                    if (!Matches(dev.Name, dev.Brand, dev.Driver)) continue;

                    try
                    {
                        // A device that fails to open with a non-fatal error is skipped and gets
                        // no row; fatal errors still propagate.
                        dev.Open();
                    }
                    catch (Exception ex) when (!ex.IsFatalError())
                    {
                        continue;
                    }

                    // When no port information is returned, the IP column is left empty through
                    // the null-conditional access.
                    var ports = dev.GetPortInfos();

                    var drvVersion = dev.DriverVersion;
                    var drvDate = dev.DriverDate;

                    csvWriter.Add(Context.ServerId);
                    csvWriter.Add("FIR");
                    csvWriter.Add(dev.Name);
                    csvWriter.Add(dev.Brand);
                    // MFP is checked before plotter and a null flag counts as false: IsMfp null
                    // with IsPlotter true gives "plotter", and both null gives "printer".
                    csvWriter.Add(dev.IsMfp.GetValueOrDefault() ? "mfp" : dev.IsPlotter.GetValueOrDefault() ? "plotter" : "printer");
                    csvWriter.Add(dev.IsColorCapable);
                    csvWriter.Add(dev.IsDuplexCapable);
                    csvWriter.Add(dev.IsLargeCapable);
                    csvWriter.Add(dev.ShareName);
                    csvWriter.Add(dev.Port);
                    csvWriter.Add(dev.PortType.ToString());
                    csvWriter.Add(ports?.PrinterIP);
                    csvWriter.Add(dev.Driver);
                    csvWriter.Add(drvVersion == null ? null : drvVersion.ToString());
                    // DateTime.MinValue means no date and leaves the cell empty. The "/" in the
                    // format is the culture's date separator, so on a culture that uses dots the
                    // cell has dots.
                    csvWriter.Add(drvDate == DateTime.MinValue ? null : drvDate.ToString("yyyy/MM/dd"));
                    csvWriter.Add(dev.PnpHardwareId);
                    csvWriter.Add(dev.DriverMonitor);
                    csvWriter.Add(dev.PrintProcessor);
                    csvWriter.Add(dev.Location);
                    csvWriter.Add(dev.Description);
                    csvWriter.Commit();
                }

                // Queues are enumerated with false passed as the argument; each row is filtered on
                // name, brand and model.
                foreach (var queue in Context.EnumPrinterQueues<NetMonQueue>(false))
                {
                    if (!Matches(queue.Name, queue.Brand, queue.Model)) continue;
                    csvWriter.Add(Context.ServerId);
                    // Columns FIM has no value for are filled with typed nulls to keep the
                    // alignment.
                    csvWriter.Add("FIM");
                    csvWriter.Add(queue.Name);
                    csvWriter.Add(queue.Brand);
                    csvWriter.Add(queue.Kind);
                    csvWriter.Add(queue.IsColorCapable);
                    csvWriter.Add(queue.IsDuplexCapable);
                    csvWriter.Add(queue.IsLargeCapable);
                    csvWriter.Add((string)null); // ShareName
                    csvWriter.Add((string)null); // Port
                    csvWriter.Add((string)null); // PortType
                    csvWriter.Add(queue.IpAddress);
                    csvWriter.Add(queue.Model); // driver => model for FIM
                    // The firmware takes the DriverVersion column, just as the model takes the
                    // Driver column.
                    csvWriter.Add(queue.Firmware);
                    csvWriter.Add((string)null); // DriverDate
                    // The MAC address takes the HardwareId column.
                    csvWriter.Add(queue.MacAddress);
                    csvWriter.Add((string)null); // Monitor
                    csvWriter.Add((string)null); // Processor
                    csvWriter.Add(queue.Location);
                    csvWriter.Add(queue.Description);
                    csvWriter.Commit();
                }

                foreach (var queue in Context.EnumPrinterQueues<RemoteQueue>(false))
                {
                    // Each printer node under the queue's spool profile gives one FIL row, so one
                    // remote queue can give several rows or none.
                    foreach (XmlNode node in Config.SelectNodes(queue.XPath + "/profile/spool/printers/printer"))
                    {
                        var driverName = KTL.GetAttribute(node, "driver", string.Empty);

                        // A driver name containing either quote character is swapped for a fixed
                        // marker, because the name is placed inside a single-quoted XPath literal
                        // just below. The marker then matches no ordinary driver node, so the
                        // version, monitor and date stay empty.
                        if (driverName.IndexOf('\'') >= 0 || driverName.IndexOf('"') >= 0)
                        {
                            driverName = "INVALID (HACKED?) DRIVER"; // Hacking protection
                        }
                        // Here the filters match the printer's name and brand attributes and the
                        // driver name after the quote check.
                        if (!Matches(KTL.GetAttribute(node, "name", string.Empty), KTL.GetAttribute(node, "brand", string.Empty), driverName)) continue;

                        var driverNode = Config.SelectSingleNode(queue.XPath + "/profile/spool/drivers/driver[@name='" + driverName + "']");
                        // Version, monitor and date are read only when there is a driver name and
                        // its driver node exists; otherwise they are null or DateTime.MinValue.
                        var drvVersion = string.IsNullOrEmpty(driverName) || driverNode == null ? null : KTL.GetAttribute(driverNode, "version", null);
                        var drvMonitor = string.IsNullOrEmpty(driverName) || driverNode == null ? null : KTL.GetAttribute(driverNode, "monitor", null);
                        var drvDate = string.IsNullOrEmpty(driverName) || driverNode == null ? DateTime.MinValue : KTL.GetAttributeDate(driverNode, "date", DateTime.MinValue);

                        csvWriter.Add(queue.Name);  // Server column (here, Station Name)
                        csvWriter.Add("FIL"); // Class
                        csvWriter.Add(KTL.GetAttribute(node, "name", string.Empty)); // Name
                        csvWriter.Add(KTL.GetAttribute(node, "brand", string.Empty)); // Brand
                        csvWriter.Add("local"); // Kind
                        // Colour is true only when the driver is not blacklisted and is in the
                        // colour list; a driver found in both lists gives false.
                        csvWriter.Add(!ListManager.IsInBlackList(driverName) && ListManager.IsInColorList(driverName)); // IsColorCapable
                        // Duplex and large-format are unknown for these printers, so they are
                        // written as null booleans.
                        csvWriter.Add((bool?)null); // IsDuplexCapable
                        csvWriter.Add((bool?)null); // IsLargeCapable
                        csvWriter.Add(KTL.GetAttribute(node, "sharename", null)); // ShareName
                        csvWriter.Add(KTL.GetAttribute(node, "port", string.Empty)); // Port
                        csvWriter.Add(KTL.GetAttribute(node, "porttype", string.Empty)); // PortType
                        csvWriter.Add(KTL.GetAttribute(node, "ip", null)); // IpAddress
                        csvWriter.Add(driverName); // DriverName
                        csvWriter.Add(drvVersion); // DriverVersion
                        // The time part is dropped; when no driver date was found,
                        // DateTime.MinValue is passed to the writer unchanged, where the FIR rows
                        // write an empty cell.
                        csvWriter.Add(drvDate.Date); // DriverDate
                        csvWriter.Add(KTL.GetAttribute(node, "hardware-id", null)); // HardwareId
                        csvWriter.Add(drvMonitor); // Monitor
                        csvWriter.Add(KTL.GetAttribute(node, "proc", null)); // PrintProcessor
                        csvWriter.Add(KTL.GetAttribute(node, "location", null)); // Location
                        csvWriter.Add(KTL.GetAttribute(node, "desc", null)); // Description
                        csvWriter.Commit();
                    }
                }

                // The StreamWriter buffers, so it is flushed before the stream is copied; without
                // this the tail of the CSV could be missing from the array.
                streamWriter.Flush();

                // The bytes are copied out inside the using blocks, so they are taken before the
                // writers and the stream are disposed.
                return memoStream.ToArray();
            }
        }
    }
}
