/*
 * Provides a printer queue's contact details, tags, settings and printer-status handlers, reading
 * most values from the queue configuration `m_config` and falling back to the owning `Group` when
 * a queue value is empty. Several values are computed once and stored in `m_cache`. Readers check
 * the cache without locking, and the slow paths take `lock (this)` and re-check before filling it.
 * `ResetInternalCache` replaces the whole cache, and `ResetGeositeCache` clears only the
 * geosite-derived entries. Tags are built in layers: geosite tags first, then dynamic tags, then
 * local `<tag>` nodes. The printer callbacks record the new status in `m_previousStatus`, log
 * transitions, call a virtual `...Core` hook and, for failures, add statistics and send
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.IO.Compression;
using Renvolia.Logging.Distributed;
using Renvolia.Payment.Pmv;
using Renvolia.Spooling;
using Renvolia.Tools;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Reporting;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Tags;
using Renvolia.WES.JavaScript;
using Renvolia.WES.Models;

namespace Renvolia.Watchdoc.Queues
{
    public abstract partial class PrinterQueue : IPrinterQueue, IReplicableItem
    {

        #region Public Properties...

        /// <summary>
        /// Read from the configuration on every access and not cached, unlike the IP, MAC and
        /// serial values below; it is null when "assets/model" is absent.
        /// </summary>
        public string SnmpModel => m_config.GetString("assets/model", null);

        public virtual string Brand => "generic";

        public virtual JQueryVersion? JQueryVersion => m_config.GetEnum<JQueryVersion>("wes-config/jquery-version");

        /// <summary>
        /// Computed once per cache lifetime. A missing setting yields an empty string, which is
        /// non-null, so it is cached as well and not re-read until `ResetInternalCache` installs a
        /// fresh `m_cache`.
        /// </summary>
        public string IpAddress => m_cache.Ip ??= this.ComputeIpAddress();

        /// <summary>
        /// Default source for the IP; subclasses can override it to obtain the address another way,
        /// and the result still goes through the cache above.
        /// </summary>
        protected virtual string ComputeIpAddress() => m_config.GetString("device-infos/device-ip", string.Empty);

        public string MacAddress => m_cache.MacAddress ??= this.ComputeMacAddress();

        protected virtual string ComputeMacAddress() => m_config.GetString("assets/mac-address", string.Empty);

        public string SerialNumber => m_cache.SerialNumber ??= this.ComputeSerialNumber();

        protected virtual string ComputeSerialNumber() => m_config.GetString("assets/serial", string.Empty);

        /// <summary>
        /// The cache field is nullable, so `DateTime.MinValue`, returned when "assets/install-date"
        /// is missing, is also stored and reused rather than recomputed.
        /// </summary>
        public DateTime InstallDate => m_cache.InstallDate ?? (m_cache.InstallDate = ComputeInstallDate()).Value;

        protected virtual DateTime ComputeInstallDate() => m_config.GetDate("assets/install-date", DateTime.MinValue);

        /// <summary>
        /// The queue-level value wins only when it is non-empty; otherwise the group's value is
        /// used, and an empty string when there is no group. It is not cached here; `ContactInfos`
        /// takes a cached snapshot of it.
        /// </summary>
        public string ContactMail
        {
            get => m_config.IsNotEmpty("queue-admin-email")
                ? m_config.GetString("queue-admin-email", string.Empty)
                : this.Group?.ContactMail ?? string.Empty;
        }

        public string ContactName
        {
            get => m_config.IsNotEmpty("queue-admin")
                ? m_config.GetString("queue-admin", string.Empty)
                : this.Group?.ContactName ?? string.Empty;
        }

        public string ContactPhone
        {
            get => m_config.IsNotEmpty("queue-admin-phone")
                ? m_config.GetString("queue-admin-phone", string.Empty)
                : this.Group?.ContactPhone ?? string.Empty;
        }

        public string ContactMessage
        {
            get => m_config.IsNotEmpty("queue-admin-message")
                ? m_config.GetString("queue-admin-message", string.Empty)
                : this.Group?.ContactMessage ?? string.Empty;
        }

        public string ContactSupplies
        {
            get => m_config.IsNotEmpty("notifications/config/mail-supply-buyer")
                ? m_config.GetString("notifications/config/mail-supply-buyer", string.Empty)
                : this.Group?.ContactSupplies ?? string.Empty;
        }

        /// <summary>
        /// Returned as the raw configured string, empty when unset; nothing here interprets the
        /// mode.
        /// </summary>
        public string MuteMode => this.m_config.GetString("notifications/mute", string.Empty);

        public string ContactSupport
        {
            get
            {
                // A null default lets `IsNullOrEmpty` treat an absent setting and an empty one the
                // same way.
                string contactSupport = this.m_config.GetString("notifications/config/mail-support", null);
                if (!string.IsNullOrEmpty(contactSupport))
                {
                    return contactSupport;
                }
                // if not specified in the queue -> Fetch it from the group
                contactSupport = this.Group?.ContactSupport ?? string.Empty;
                // In the last case, replace @support contact by @admin contact if they are the same
                if (String.Equals(contactSupport, this.Server?.AdminMail, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: if the group's support address is "Admin@x" and the server admin
                    // mail is "admin@x", the comparison ignores case, so the queue's `ContactMail`
                    // is returned instead. An empty group value never matches a null server mail,
                    // so it is returned as an empty string.
                    return this.ContactMail;
                }
                return contactSupport;
            }
        }

        public string ContactQuota
        {
            get => m_config.IsNotEmpty("notifications/config/mail-payment")
                ? m_config.GetString("notifications/config/mail-payment", string.Empty)
                : this.Group?.ContactQuota ?? string.Empty;
        }

        public string ContactManager
        {
            get => m_config.IsNotEmpty("notifications/config/mail-manager")
                ? m_config.GetString("notifications/config/mail-manager", string.Empty)
                : this.Group?.ContactManager ?? string.Empty;
        }

        /// <summary>
        /// The fast path reads the cache without a lock; only a miss goes to the locked builder
        /// below.
        /// </summary>
        public IContactInfos? ContactInfos => m_cache.ContactInfos ?? this.ComputeCachedContactInfos();

        private IContactInfos ComputeCachedContactInfos()
        {
            // Tells an attached debugger that this evaluation may wait on another thread, because
            // the lock below can block.
            Debugger.NotifyOfCrossThreadDependency();
            lock (this)
            {
                // Re-read under the lock so that two threads missing at the same time build the
                // snapshot only once and return the same instance.
                var o = m_cache.ContactInfos;
                if (o == null)
                {
                    // The snapshot copies the current contact values. Later configuration or group
                    // changes are not seen until the cache is replaced.
                    m_cache.ContactInfos = o = new()
                    {
                        AdminName = this.ContactName,
                        AdminEmail = this.ContactMail,
                        AdminPhone = this.ContactPhone,
                        Message = this.ContactMessage,
                        SuppliesEmail = this.ContactSupplies,
                        SupportEmail = this.ContactSupport,
                        QuotaEmail = this.ContactQuota,
                        ManagerEmail = this.ContactManager
                    };
                }
                return o;
            }
        }

        /// <summary>
        /// `All == null` marks the tuple as not yet computed. `All` and `Delta` are computed and
        /// stored together, so the two properties stay consistent.
        /// </summary>
        private (HashSet<string>? All, string[]? Delta) GetTagsCore()
        {
            Debugger.NotifyOfCrossThreadDependency();
            lock (this)
            {
                var item = m_cache.Tags;
                if (item.All == null)
                {
                    item = this.ComputeTagsCore();
                    m_cache.Tags = item;
                }
                return item;
            }
        }

        /// <summary>
        /// Default has no dynamic tags; subclasses can supply tags that are overlaid after the
        /// geosite tags and before the local configuration tags.
        /// </summary>
        protected virtual string[] GetDynamicTags() => [ ];

        /// <summary>
        /// Layer order matters: each later `TagEvaluator.Overlay` call works on the set built so
        /// far. Every overlay also receives `deltaTags`, which becomes `TagsDelta`, while `tags`
        /// becomes `Tags`.
        /// </summary>
        protected virtual (HashSet<string> All, string[] Delta) ComputeTagsCore()
        {
            // May be null when the geosite cannot be found; that case is handled below rather than
            // failing.
            var geoSite = this.Context.GeoSitesManager.GetGeoSite(this.GeoSiteId, false);

            // Fetch GeoSite tags
            HashSet<string> tags;
            List<string> deltaTags = new List<string>();
            if (geoSite != null)
            {
                tags = new HashSet<string>(geoSite.Tags, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                // Without a geosite, the set starts with the single marker tag "geosite_missing"
                // so that the missing site remains visible through `Tags` and `HasTag`.
                tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "geosite_missing" };
            }
            // Add "dynamic" tags from the queue itself
            foreach (var tag in this.GetDynamicTags())
            {
                // Dynamic tags are applied after the geosite tags, so local configuration tags
                // applied later still have the last word.
                TagEvaluator.Overlay(tags, tag, deltaTags);
            }

            // Implement updated from-to tags inheritance: local tags can overwrite site tags
            var tagsNode = m_config.SelectSingleNode("tags");
            // A queue with no "tags" node keeps only the geosite and dynamic layers.
            if (tagsNode != null)
            {
                var nodes = tagsNode.SelectNodes("tag");

                //NOTE: we must move all tags to their own nodes, so that the UI code can display each item individually easily
                // To detect the legacy tag encoding (space separated), we use a "upgraded" attribute
                // - if "upgraded" != true, we have never processed this queue
                // - if "upgraded" == true, look at all the tags:
                //   - if we have just one node, and that node contains ' ', ('IN USE' / 'REQUEST' / 'REPORT'), then we need to split !
                //   - otherwise, nothing to do.
                // On custom values or multiple proper nodes, we won't touch it :)

                if (nodes.Count == 1 && !tagsNode.GetAttributeBool("upgraded", false))
                {
                    // The legacy split only runs when there is exactly one `<tag>` node and
                    // "upgraded" is not true. If that single node holds no space, nothing changes
                    // and the attribute is not set, so the check repeats on the next computation.
                    string text = nodes[0].InnerText;
                    if (text.IndexOf(' ') >= 0)
                    {
                        // "[IN USE] [REQUEST] ..." > delete current nodes, and append ...
                        string[] tokens = text.Split(' ');
                        // This rewrites the live configuration XML from inside a getter path; any
                        // other children of "tags" are discarded along with the old node.
                        tagsNode.InnerXml = String.Empty;
                        foreach (string token in tokens)
                        {
                            // <tag>IN USE</tag> ...
                            if (!String.IsNullOrWhiteSpace(token)) tagsNode.AddNode("tag", token);
                        }
                        // the next time, we should be able to skip it directly ...
                        tagsNode.SetAttribute("upgraded", true);

                        // update nodes with the new list
                        nodes = tagsNode.SelectNodes("tag");
                    }
                }

                // apply overrides
                foreach (XmlNode node in nodes)
                {
                    string localTag = node.InnerText;
                    // Blank local tags are ignored instead of being overlaid.
                    if (String.IsNullOrWhiteSpace(localTag)) continue;

                    TagEvaluator.Overlay(tags, localTag, deltaTags);
                }
            }

            // Returned as a pair and cached together by `GetTagsCore`.
            return (tags, deltaTags.ToArray());
        }

        /// <summary>Returns the list of all the known tags for this queue</summary>
        /// <remarks>
        /// <para>The returned list is the union of all tags from the geosite + the queue. For example, [ "geotag_xxx", "geotag_yyy", "tag1", "tag2" ]</para>
        /// <para>This list is cached locally</para>
        /// </remarks>
        public ISet<string> Tags => m_cache.Tags.All ?? this.GetTagsCore().All;

        /// <summary>Returns the list of all the tags that have been added to the geosite to get the list of all tags</summary>
        public string[] TagsDelta => m_cache.Tags.Delta ?? this.GetTagsCore().Delta;

        /// <summary>
        /// With the base `ComputeTagsCore`, the set uses `OrdinalIgnoreCase`, so "VIP" and "vip"
        /// match the same tag. A null tag is rejected by the contract check.
        /// </summary>
        public bool HasTag(string tag)
        {
            Contract.NotNull(tag, nameof(tag));
            return this.Tags.Contains(tag);
        }

        /// <summary>
        /// The combined string form is cached separately from the set. `ResetGeositeCache` clears
        /// both, so they are rebuilt together.
        /// </summary>
        public string TagsRaw => m_cache.AllTags ?? this.ComputeCachedAllTags();

        public string TagsDeltaRaw => m_cache.DeltaTags ?? this.ComputeCachedDeltaTags();

        private string ComputeCachedAllTags()
        {
            Debugger.NotifyOfCrossThreadDependency();
            lock (this)
            {
                var l = m_cache.AllTags;
                if (l == null)
                {
                    // Building this string reads `Tags`, which may itself take the same lock. This
                    // works because `lock` on the same object is re-entrant for the owning thread.
                    m_cache.AllTags = l = TagEvaluator.CombineTags(this.Tags);
                }
                return l;
            }
        }

        /// <summary>
        /// Same double-checked pattern as `ComputeCachedAllTags`, applied to the delta list.
        /// </summary>
        public string ComputeCachedDeltaTags()
        {
            Debugger.NotifyOfCrossThreadDependency();
            lock (this)
            {
                var tags = m_cache.DeltaTags;
                if (tags == null)
                {
                    m_cache.DeltaTags = tags = TagEvaluator.CombineTags(this.TagsDelta);
                }
                return tags;
            }
        }

        /// <summary>
        /// Cached after the first read; a change to "vip" is only seen after `ResetInternalCache`.
        /// </summary>
        public bool IsVip => m_cache.IsVip ?? (m_cache.IsVip = ComputeIsVip()).Value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ComputeIsVip() => m_config.GetBoolean("vip", false);

        public bool IsAccountingErrorDelete => m_config.GetBoolean("accounting-error-delete", false);

        public bool IsForcedToBlack => m_config.GetBoolean("queue-force-to-black", false);

        /// <summary>
        /// The base queue reports no blocked or pending work; subclasses that hold jobs override
        /// these counters.
        /// </summary>
        public virtual int PagesBlocked => 0;

        public virtual int PagesBlockedColor => 0;

        public virtual int JobsBlocked => 0;

        public virtual int PagesToPrint => 0;

        public virtual int PagesToPrintColor => 0;

        public virtual int JobsToPrint => 0;

        public virtual TimeSpan Delay => TimeSpan.Zero;

        /// <summary>
        /// Default estimate is zero for any job; overriding queues compute a real wait.
        /// </summary>
        public virtual TimeSpan EstimateDelay(IJob job) => TimeSpan.Zero;

        /// <summary>
        /// Example: with no queue setting and a group level of 25, the result is 25. With no queue
        /// setting and no group, it is 10.
        /// </summary>
        public int SupplyWarningLevel => m_config.GetInt("supply-warning-level", this.Group?.SupplyWarningLevel ?? 10);

        /// <summary>
        /// Both the spooler and the spool editor must be present in the context; either one missing
        /// disables custom spooling.
        /// </summary>
        public bool IsCustomSpoolerEnabled => this.Context.Spooler != null && this.Context.SpoolEditor != null;

        public bool IsSpoolTransformationEnabled
        {
            get
            {
                // Is the system enabled ?
                if (this.IsCustomSpoolerEnabled)
                {
                    // The mode strings are matched case-sensitively. A missing mode means
                    // "USEGROUP", "ENABLED" forces it on, and any other value, such as "enabled",
                    // turns it off.
                    switch (this.m_config.GetString("spool-transformation/mode", "USEGROUP"))
                    {
                        case "USEGROUP":
                            var g = this.Group;
                            // With no group, or a group lacking the setting, "USEGROUP" resolves
                            // to enabled.
                            return g is null || g.ConfigNode.GetBoolean("spool-transformation/enabled", true);
                        case "ENABLED":
                            return true;
                        default:
                            return false;
                    }
                }
                return false;
            }
        }
        #endregion

        #region Public Methods ...

        /// <summary>
        /// Runs under the same lock as the cache builders, so no lazy value can be half-written
        /// while the cache is swapped. `deep` is passed through to each configuration view's
        /// `Update`.
        /// </summary>
        public virtual void ResetInternalCache(bool deep = false)
        {
            lock (this)
            {
                this.m_config.Update(deep);
                this.m_configAnalysis.Update(deep);
                this.m_configProfile.Update(deep);

                // A new cache object, rather than a cleared one, makes every lazily computed
                // property above recompute on its next access.
                this.m_cache = new();

                this.m_platformTags = null;

                this.m_cacheAcls.Clear();

                // Only the IPP attribute computer is reset when a finishing editor exists; the
                // null-conditionals skip it otherwise.
                this.FinishingEditor?.IppAttributeComputer?.ResetInternalCache();
                this.m_cacheDeviceDescriptors.Clear();
            }
        }

        /// <summary>
        /// Clears only the geosite-related entries of the current cache and keeps the other values.
        /// It runs without taking the lock.
        /// </summary>
        public virtual void ResetGeositeCache()
        {
            var cache = m_cache;
            if (cache != null)
            {
                // `default` sets both tuple members to null, which `GetTagsCore` treats as "not
                // computed".
                cache.Tags = default;
                cache.AllTags = null;
                cache.DeltaTags = null;
                cache.Geosite = null;
                cache.Location = null;
            }
        }

        /// <summary>
        /// Contacts, tags and settings fall back to group values, so a group change drops the whole
        /// queue cache, doing a shallow reset without a deep configuration update.
        /// </summary>
        public virtual void OnGroupUpdated()
        {
            ResetInternalCache(false);
        }

        /// <summary>
        /// Null or empty ids are skipped, which also protects `AddExpandedSourceIds` from indexing
        /// an empty string. Duplicates collapse because `map` is a set.
        /// </summary>
        protected void AppendRedirectionSourceIds(HashSet<string> map, List<string> ids, bool expand)
        {
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                map.Add(id);

                if (expand)
                {
                    AddExpandedSourceIds(map, id);
                }
            }
        }

        protected void AddExpandedSourceIds(HashSet<string> map, string id)
        {
            switch (id[0])
            {
                case '@':
                {
                    // if the group exist, adds all queues that are jobs queues
                    var group = Context.GetGroup(id.Substring(1), false);
                    // A missing group adds nothing beyond the raw id already in the map.
                    if (group is not null)
                    {
                        foreach (var mb in group.GetMembers())
                        {
                            // Only members that are `JobQueue` instances are added; other group
                            // members are skipped.
                            if (mb is not JobQueue) continue;
                            map.Add(mb.Id);
                        }
                    }
                    break;
                }
                case '#':
                {
                    // if the job pool exist, adds all the queues
                    var jobPool = Context.GetJobPool(id.Substring(1), false);
                    if (jobPool is not null)
                    {
                        foreach (var jq in jobPool.GetMembers())
                        {
                            map.Add(jq.Id);
                        }
                    }
                    break;
                }
                case '%':
                {
                    // every queues tagged with this tag
                    var queueMatches = Context.IndexQueuesByTag.Lookup(id.Substring(1));
                    foreach (var qid in queueMatches)
                    {
                        map.Add(qid);
                    }
                    break;
                }
                case '$':
                {
                    // The "$" prefix adds no expansion.
                    break;
                }
            }
        }

        /// <summary>
        /// Empty hooks called by the public handlers after `m_previousStatus` is updated;
        /// subclasses override them to react to each state.
        /// </summary>
        protected virtual void OnPrinterErrorCore(IPrinter printer, HALDeviceStatus status)
        {
        }

        protected virtual void OnPrinterOfflineCore(IPrinter printer)
        {
        }

        protected virtual void OnPrinterPausedCore(IPrinter printer)
        {
        }

        protected virtual void OnPrinterReadyCore(IPrinter printer)
        {
        }

        protected virtual void OnPrinterWarmingUpCore(IPrinter printer)
        {
        }

        protected virtual void OnPrinterPowerSaveCore(IPrinter printer)
        {
        }

        protected virtual void OnPrinterProcessingCore(IPrinter printer)
        {
        }

        protected virtual void OnPrinterUnreachableCore(IPrinter printer)
        {
        }

        protected virtual void OnPrinterConfigurationChangedCore(
            IPrinter printer,
            PrinterConfigurationChangedItem changedItem,
            object newValue
        )
        {
        }

        /// <summary>Configuration on the printer changed</summary>
        public void OnPrinterConfigurationChanged(
            IPrinter printer,
            PrinterConfigurationEventArgs args
        )
        {
            // Arguments are checked before logging, because the debug message reads
            // `printer.Name`.
            Contract.NotNull(printer, nameof(printer));
            Contract.NotNull(args, nameof(args));
            if (Sioux.IsDebug)
                Sioux.Debug("PrinterQueue.ConfigurationChanged('" + printer.Name + "', " + args.ChangedItem + ")");
            this.OnPrinterConfigurationChangedCore(printer, args.ChangedItem, args.NewValue);
        }

        /// <summary>Update supplies infos of the printer</summary>
        public void OnPrinterSuppliesChanged(object sender, PrinterSuppliesEventArgs psargs)
        {
            Contract.NotNull(sender, nameof(sender));
            Contract.NotNull(psargs, nameof(psargs));
        }


        /// <summary>Enabled to full supervision?...</summary>
        public virtual void OnPrinterError(IPrinter printer, HALDeviceStatus status)
        {
            Contract.NotNull(printer, nameof(printer));

            // For a `CustomSplrPrinter`, the check uses the queue's own `Status`, not the `status`
            // argument. When the queue is already in Error, Offline or Unreachable, the event is
            // dropped with no log, hook, statistic or notification.
            if (printer is CustomSplrPrinter)
            {
                switch (Status)
                {
                    case HALDeviceStatus.Error:
                    case HALDeviceStatus.Offline:
                    case HALDeviceStatus.Unreachable:
                        return;
                }
            }

            // Only a change of state is logged, but unlike `OnPrinterPaused` there is no early
            // return: every call records a failure and sends a notification.
            if (m_previousStatus != status && Sioux.IsWarning)
            {
                Sioux.Warning($"Switching from {m_previousStatus} to {status} on {this.IpAddress} for {this.Id} ('{this.Name}')");
            }

            m_previousStatus = status;

            this.OnPrinterErrorCore(printer, status);

            // Without a device, only the hook runs; no statistics or customer notification are
            // produced.
            if (printer.Device == null) return;

            // update stats & notify
            this.Context.Statistics.FailureSafeAddPrinter(
                this,
                FailureCode.PrinterError,
                FailureType.Undefined,
                printer.GetStatusMessage(WmlMessages.CurrentApplication.GetLanguagePack()),
                printer.Queue.GetExtendedErrorMessage(WmlMessages.CurrentApplication.GetLanguagePack())
            );

            // notify customer
            this.Context.Notifications.SendPrinterErrorEvent(this);
        }

        /// <summary>Switch to offline mode...</summary>
        public void OnPrinterOffline(IPrinter printer)
        {
            // Logged at info level on a change. The state is updated on every call, including
            // repeats.
            if (m_previousStatus != HALDeviceStatus.Offline && Sioux.IsInfo)
            {
                Sioux.Info($"Switching from {m_previousStatus} to {HALDeviceStatus.Offline} on {this.IpAddress} for {this.Id} ('{this.Name}')");
            }

            m_previousStatus = HALDeviceStatus.Offline;

            this.OnPrinterOfflineCore(printer);

            if (printer.Device == null) return;

            // The cause is picked in priority order: paper jam, then toner out, then paper out,
            // then door open. Example: a jam with toner also out is reported as `PaperJam`. When
            // no flag is set, it stays `DoorOpenned`.
            FailureType detail = FailureType.DoorOpenned;
            if (printer.Device.IsPaperJam)
            {
                detail = FailureType.PaperJam;
            }
            else if (printer.Device.IsTonerOut)
            {
                detail = FailureType.TonerOut;
            }
            else if (printer.Device.IsPaperOut)
            {
                detail = FailureType.PaperOut;
            }
            else if (printer.Device.IsDoorOpen)
            {
                detail = FailureType.DoorOpenned;
            }

            // update stats & notify
            this.Context.Statistics.FailureSafeAddPrinter(
                this,
                FailureCode.PrinterError,
                detail, // probable cause
                printer.GetStatusMessage(WmlMessages.CurrentApplication.GetLanguagePack()),
                printer.GetExtendedErrorMessage(WmlMessages.CurrentApplication.GetLanguagePack())
            );

            // notify customer
            if (printer.Device.IsPaperJam || printer.Device.IsTonerOut || printer.Device.IsPaperOut)
            {
                this.Context.Notifications.SendPrinterErrorEvent(this);
            }
        }

        public void OnPrinterPaused(IPrinter printer)
        {
            // A repeated Paused event returns here, so each pause is logged and recorded once
            // until another state is reported.
            if (m_previousStatus != HALDeviceStatus.Paused)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning($"Switching from {m_previousStatus} to {HALDeviceStatus.Paused} on {this.IpAddress} for {this.Id} ('{this.Name}')");
                }
            }
            else
            {
                return;
            }

            m_previousStatus = HALDeviceStatus.Paused;

            this.OnPrinterPausedCore(printer);

            if (printer.Device == null) return;

            // The failure is recorded only when `printer.IsPaused` is false.
            if (!printer.IsPaused)
            {
                // Falls back from hard faults to low-supply flags. Example: with only `IsPaperLow`
                // set, the cause is reported as `PaperOut`, and with only `IsTonerLow` set, as
                // `TonerOut`. With no flag set, it stays `PrinterPaused`.
                var detail = FailureType.PrinterPaused;
                if (printer.Device.IsPaperJam)
                {
                    detail = FailureType.PaperJam;
                }
                else if (printer.Device.IsTonerOut)
                {
                    detail = FailureType.TonerOut;
                }
                else if (printer.Device.IsPaperOut)
                {
                    detail = FailureType.PaperOut;
                }
                else if (printer.Device.IsDoorOpen)
                {
                    detail = FailureType.DoorOpenned;
                }
                else if (printer.Device.IsPaperOut)
                {
                    detail = FailureType.PaperOut;
                }
                else if (printer.Device.IsTonerOut)
                {
                    detail = FailureType.TonerOut;
                }
                else if (printer.Device.IsPaperLow)
                {
                    detail = FailureType.PaperOut;
                }
                else if (printer.Device.IsTonerLow)
                {
                    detail = FailureType.TonerOut;
                }
                this.Context.Statistics.FailureSafeAddPrinter(
                    this,
                    FailureCode.PrinterError,
                    detail,
                    printer.GetStatusMessage(WmlMessages.CurrentApplication.GetLanguagePack()),
                    printer.GetExtendedErrorMessage(WmlMessages.CurrentApplication.GetLanguagePack())
                );
            }
        }

        public void OnPrinterReady(IPrinter printer)
        {
            if (m_previousStatus != HALDeviceStatus.Ready)
            {
                // Recovery from Unreachable, Error or Offline is logged at info level; other
                // transitions only at debug level.
                if (m_previousStatus == HALDeviceStatus.Unreachable || m_previousStatus == HALDeviceStatus.Error || m_previousStatus == HALDeviceStatus.Offline)
                {
                    if (Sioux.IsInfo)
                    {
                        Sioux.Info($"Switching from {m_previousStatus} to {HALDeviceStatus.Ready} on {this.IpAddress} for {this.Id} ('{this.Name}')");
                    }
                }
                else
                {
                    if (Sioux.IsDebug)
                        Sioux.Debug($"Switching from {m_previousStatus} to {HALDeviceStatus.Ready} on {this.IpAddress} for {this.Id} ('{this.Name}')");
                }
            }

            m_previousStatus = HALDeviceStatus.Ready;

            this.OnPrinterReadyCore(printer);

            // Applies only while this queue is enabled and not paused, and only to a non-shadow
            // `JobPrinter`. Such a device is re-paused as soon as it reports ready, after the
            // failure is recorded.
            if (this.IsEnabled && !this.IsPaused && printer is JobPrinter jp)
            {
                //This code should never be hit, but just to be sure
                if (!jp.IsShadow)
                {
                    //We automatically pause the device when it becomes ready (like for boot printers).
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning($"An attempt was made to un-pause the input device '{jp.Name}' on queue {this.Id} ! Re-pausing it.");
                    }
                    this.Context.Statistics.FailureSafeAddPrinter(
                        this,
                        FailureCode.PrinterError,
                        FailureType.PrinterPaused,
                        jp.GetStatusMessage(WmlMessages.CurrentApplication.GetLanguagePack()),
                        "Manual attempt to un-pause '" + jp.Name + "' intercepted!"
                    );
                    jp.Pause();
                }
            }
        }

        public void OnPrinterWarmingUp(IPrinter printer)
        {
            if (m_previousStatus != HALDeviceStatus.WarmingUp)
            {
                // Same logging rule as `OnPrinterReady`: recovery from a failure state is logged
                // at info level, other transitions at a lower level.
                if (m_previousStatus == HALDeviceStatus.Unreachable || m_previousStatus == HALDeviceStatus.Error || m_previousStatus == HALDeviceStatus.Offline)
                {
                    if (Sioux.IsInfo)
                    {
                        Sioux.Info($"Switching from {m_previousStatus} to {HALDeviceStatus.WarmingUp} on {this.IpAddress} for {this.Id} ('{this.Name}')");
                    }
                }
                else
                {
                    if (Sioux.IsVerbose)
                        Sioux.Debug($"Switching from {m_previousStatus} to {HALDeviceStatus.WarmingUp} on {this.IpAddress} for {this.Id} ('{this.Name}')");
                }
            }

            m_previousStatus = HALDeviceStatus.WarmingUp;

            this.OnPrinterWarmingUpCore(printer);
        }

        public void OnPrinterPowerSave(IPrinter printer)
        {
            // Every transition into power save is logged at info level, whatever the previous
            // state.
            if (m_previousStatus != HALDeviceStatus.PowerSave)
            {
                if (Sioux.IsInfo)
                {
                    Sioux.Info($"Switching from {m_previousStatus} to {HALDeviceStatus.PowerSave} on {this.IpAddress} for {this.Id} ('{this.Name}')");
                }
            }

            m_previousStatus = HALDeviceStatus.PowerSave;

            this.OnPrinterPowerSaveCore(printer);
        }

        public void OnPrinterProcessing(IPrinter printer)
        {
            if (m_previousStatus != HALDeviceStatus.Processing)
            {
                // Recovery from a failure state is logged at info level; ordinary transitions such
                // as Ready to Processing are verbose only.
                if (m_previousStatus == HALDeviceStatus.Unreachable || m_previousStatus == HALDeviceStatus.Error || m_previousStatus == HALDeviceStatus.Offline)
                {
                    if (Sioux.IsInfo)
                    {
                        Sioux.Info($"Switching from {m_previousStatus} to {HALDeviceStatus.Processing} on {this.IpAddress} for {this.Id} ('{this.Name}')");
                    }
                }
                else
                {
                    if (Sioux.IsVerbose)
                        Sioux.Verbose($"Switching from {m_previousStatus} to {HALDeviceStatus.Processing} on {this.IpAddress} for {this.Id} ('{this.Name}')");
                }
            }

            m_previousStatus = HALDeviceStatus.Processing;

            this.OnPrinterProcessingCore(printer);
        }

        public void OnPrinterUnreachable(IPrinter printer, PrinterEventArgs args)
        {
            // No device check and no early return: every call sends an unreachable notification,
            // even when the state was already Unreachable.
            if (m_previousStatus != HALDeviceStatus.Unreachable && Sioux.IsWarning)
            {
                Sioux.Warning($"Switching from {m_previousStatus} to {HALDeviceStatus.Unreachable} on {this.IpAddress} for {this.Id} ('{this.Name}')");
            }

            m_previousStatus = HALDeviceStatus.Unreachable;

            this.OnPrinterUnreachableCore(printer);

            this.Context.Notifications.SendPrinterUnreachableEvent(this);
        }

        public void OnPaymentError(IJob job, Token token, IPmvAccount account, TransactionErrorCode code, Exception? error = null)
        {
            // Reads `account.Name` before any try block, so it runs outside the protected sections
            // below.
            if (Sioux.IsDebug) Sioux.Debug(string.Format("OnPaymentError({0},{1}): {2}", code, account.Name, job));

            // update stats & notify
            if (this.Context.Statistics.IsReady)
            {
                try
                {
                    string message;
                    // Example: `OverQuota` on account "A" with id 5 gives "Limits exceeded on
                    // quota 'A' (#5)". Codes without a case fall to the generic message, which
                    // includes the code.
                    switch (code)
                    {
                        case TransactionErrorCode.SystemFailure:
                            message = $"An internal server error occurred while performing an operation on quota '{account.Name}' (#{account.Id})";
                            break;
                        case TransactionErrorCode.OperationNotAllowed:
                            message = $"The quota '{account.Name}' (#{account.Id}) does not allow this operation";
                            break;
                        case TransactionErrorCode.NotEnoughCredits:
                            message = $"Not enough credits on quota '{account.Name}' (#{account.Id}) to perform this operation";
                            break;
                        case TransactionErrorCode.OverQuota:
                            message = $"Limits exceeded on quota '{account.Name}' (#{account.Id})";
                            break;
                        case TransactionErrorCode.AccountLocked:
                            message = $"Quota '{account.Name}' (#{account.Id}) is locked and cannot be used";
                            break;
                        default:
                            message = $"Unexpected error {code} encountered on quota '{account.Name}' (#{account.Id})";
                            break;
                    }

                    this.Context.Statistics.FailureAddDocument(
                        job,
                        FailureCode.JobError,
                        FailureType.Accounting,
                        message,
                        (error == null ? account.ToString() : error.GetType().Name + ": " + error.Message)
                    );
                }
                catch (Exception x)
                {
                    // A statistics failure is logged as a warning and does not prevent the
                    // customer notification.
                    Sioux.Warning("Impossible de mettre à jour les statistiques pour le Job[" + job.JobId + "] : " + x.Message);
                }
            }

            // notify customer
            try
            {
                // Runs in its own try block, so a notification failure is logged as an error and
                // never propagates to the caller.
                this.Context.Notifications.SendJobAccountingErrorEvent(job, token, account);
            }
            catch (Exception e)
            {
                Sioux.Error("Error while performing OnPaymentError event on queue " + this.Id + ": [" + e.GetType().Name + "] " + e.Message);
            }
        }

        public void OnPaymentWarning(IJob job, Token token, IPmvAccount account)
        {
            // Example: `Value` 12 and `Quota` 100 on an accounting account log "12/100"; a
            // non-accounting account logs "12 remaining".
            if (Sioux.IsDebug) Sioux.Debug(String.Format("OnPaymentWarning({0}{1},{2}): {3}", account.Value, account.IsAccounting ? "/" + account.Quota : " remaining", account.Name, job));

            // notify customer
            try
            {
                // Only a customer notification is sent for warnings; no statistics entry is
                // recorded, and failures are logged rather than thrown.
                this.Context.Notifications.SendJobAccountingWarningEvent(job, token, account);
            }
            catch (Exception x)
            {
                Sioux.Error($"Error while performing OnPaymentWarning event for {job}", x);
            }
        }
        #endregion
    }

}
