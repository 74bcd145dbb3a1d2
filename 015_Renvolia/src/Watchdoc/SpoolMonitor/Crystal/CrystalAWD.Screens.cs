/*
 * Builds the XML screens that the Crystal front end requests: printer status for an instance, a
 * user's archives, account, statistics and checkout pages, and a single printer page. It also
 * returns a PNG station picture. Each XML screen opens a response from the shared s_builder,
 * passes that same buffer through the Output helpers and the Queues, Jobs, Filters and Directories
 * writers in document order, and returns the text from CloseResponse. Screens that receive a
 * session id validate it first, then load its token, whose culture, instance, domain and login
 * scope the queries that follow. Any exception is handed to ReportError with the method name and
 * arguments, and the exception it returns is thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security;
using System.Text;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring.Reporting;
using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Archiving.Local;
using Renvolia.Watchdoc.DSP.Rest;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Statistics;
using ImageType = System.Drawing.Imaging.ImageFormat;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{

    public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
    {

        #region Crystal API Methods

        /// <summary>Raw status screen</summary>
        public string ScreenStatus(string instance, string ip)
        {
            try
            {
                // Only the TAKEAWAY product family may call this screen; other families get a
                // SecurityException, which the outer catch still passes through ReportError.
                if (!CheckProductFamily(CrystalProducts.TAKEAWAY)) throw new SecurityException("Invalid Product Family");

                var inst = Context.Instances[instance];
                // If the indexer yields null, inst?.LanguageCode passes null to GetLanguagePack
                // instead of throwing a NullReferenceException.
                var lang = WmlMessages.CurrentApplication.GetLanguagePack(inst?.LanguageCode);

                var xml = s_builder.OpenResponse();

                OutputInstanceInfo(xml, instance);
                OutputLicenseInfo(xml, false);

                //------------
                // queues

                var queues = Context.SelectPrinterQueues<JobQueue>(q => q.IsVisibleByInstance(instance));
                // The count attribute is the number of visible queues selected above, and every
                // one of them is written in the loop.
                s_builder.WriteLine(xml, "<awd:queues count=\"" + queues.Count + "\">");
                // Stations are keyed by IP, so a station with blocked jobs in several queues is
                // listed once; the first Station object seen for an IP is the one kept.
                var stations = new Dictionary<string, Station>();
                foreach (var queue in SortQueuesBy(queues, "name", "default"))
                {
                    Queues.OutputQueueInfo(xml, queue, true, false, null, lang, CrystalQueueDetails.All);

                    // refresh stations : get jobs that are currently blocked
                    var jobs = new List<Job>();
                    // The predicate keeps jobs that are still held: not deleted, not yet released,
                    // already analyzed, and without a password on their token, so
                    // password-protected jobs never bring their station into the list.
                    queue.ListJobs(null, jobs, true,
                        j => (!j.IsDeleted && !j.IsUnblocked && j.IsAnalyzed && j.Token.Password == null), null); // on recupere tous les jobs, c'est pas cher
                    foreach (var job in jobs)
                    {
                        var station = job.Station;
                        // A job whose Station is null is skipped, and a station is added only
                        // while it still reports at least one blocked job.
                        if (station != null && station.JobsBlocked > 0 && !stations.ContainsKey(station.IP))
                        {
                            stations.Add(station.IP, station);
                        }
                    }
                }
                s_builder.WriteLine(xml, "</awd:queues>");

                //------
                // stations

                var sortedStations = SortStationsBy(stations.Values, "name");
                // The stations element is opened in three writes so a count attribute can be
                // placed between the element name and the closing '>'.
                s_builder.Write(xml, "<awd:stations");
                s_builder.WriteAttribute(xml, "count", sortedStations.Count);
                s_builder.WriteLine(xml, ">", 0);
                foreach (var s in sortedStations)
                {
                    // Stations come out sorted by name, whichever queue first surfaced them.
                    OutputStationInfo(xml, s, instance);
                }
                s_builder.WriteLine(xml, "</awd:stations>");

                //------
                // directories

                Directories.OutputListDirectoriesInfo(xml, false);

                //------
                // oauth

                try
                {
                    // The endpoint is resolved before anything is written, so if this lookup
                    // throws, no half-open awd:oauth element is left in the response.
                    var endpoint = WatchdocRestApi.GetEndpointExternalUrl(this.Context, "RestServices", "StartOAuthProcess");

                    s_builder.WriteLine(xml, "<awd:oauth>");
                    s_builder.WriteTextNode(xml, "oauth-endpoint", endpoint, 2);
                    s_builder.WriteLine(xml, "</awd:oauth>");
                }
                catch (Exception ex)
                {
                    // A lookup failure is only logged: the screen is still returned, just without
                    // the oauth element.
                    if (Sioux.IsError) Sioux.Error("Failed to get the OAuth endpoint. No external authentication will be available. Error is: ", ex);
                }

                //------

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                // The context string carries the instance and caller IP; the ip argument is used
                // only here.
                throw ReportError("ScreenStatus," + instance + "," + ip, e);
            }
        }

        /// <summary>
        /// Lists one page of the session user's archived documents matching the title, type and
        /// code filters and the date range, followed by the user's viewable accounts, account codes
        /// and cost info. start and count select the page.
        /// </summary>
        public string ScreenMyArchive(string session_id, string filter_title, string filter_type, string filter_code,
            string date_from, string date_to, string sort, int start, int count)
        {
            try
            {
                // The session id is checked before the token is fetched; an invalid or expired id
                // ends here with a SecurityException.
                if (!CheckTokenIsValid(session_id)) throw new SecurityException("Identifiant de session invalide ou expiré.");

                var token = GetToken(session_id);
                if(Sioux.IsVerbose) Sioux.Verbose($"ScreenMyArchive({filter_title},{filter_type},{filter_code},{date_from},{date_to},{sort},{start},{count}) by {token}");
                // Anonymous sessions are rejected here, before any response is built, since the
                // archive search is keyed on the token's domain and login.
                if (token.IsAnonymous) throw new SecurityException($"Anonymous access denied for {token}");

                // Both date strings are turned into a range relative to now; dateTo is then moved
                // to 23:59 so documents from the last day of the range are included.
                KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out var dateFrom, out var dateTo);
                dateTo = KTL.Time2359(dateTo);

                var lang = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                var xml = s_builder.OpenResponse();

                OutputSessionInfo(xml, token);
                OutputInstanceInfo(xml, token.Instance);
                OutputLicenseInfo(xml, false);

                //---------

                var archiver = Context.Archives;
                // With no archiver, or an inactive one, the archives element is omitted entirely.
                if (archiver != null && archiver.IsActive)
                {
                    // total receives the full number of matches, while ids holds only the
                    // requested page.
                    var ids = archiver.SearchIDs(token.Domain, token.Name, null, filter_title, filter_type, filter_code, null, null, dateFrom, dateTo, sort, start, count, out long total);

                    if (total > 0 && ids != null)
                    {
                        s_builder.Write(xml, "<awd:archives", 1);
                        // The count attribute is the total match count, not the number of children
                        // written, so a page can hold fewer archive elements than it announces.
                        s_builder.WriteAttribute(xml, "count", total);
                        s_builder.WriteLine(xml, ">", 0);

                        foreach (var id in ids)
                        {
                            var info = archiver.GetInfo(id);

                            // An id whose info cannot be loaded is skipped without error.
                            if (info != null)
                            {
                                OutputArchiveInfo(xml, info, token);
                            }
                        }
                        s_builder.WriteLine(xml, "</awd:archives>", 1);
                    }
                }

                //-----------
                // accounts

                if (Context.Bank.IsReady)
                {
                    // Accounts are listed only when the bank is ready; otherwise the accounts
                    // element is absent.
                    var list = Context.Quotas.GetUserAccountList(token);

                    s_builder.WriteLine(xml, "<awd:accounts>", 1);
                    foreach (var account in list)
                    {
                        // An account is shown only if the token's instance may view its code;
                        // false leaves transactions out on this screen.
                        if (WebInstance.InstanceCanViewAccount(token.Instance, account.Code))
                        {
                            OutputPmvInfo(xml, account, lang, false);
                        }
                    }
                    s_builder.WriteLine(xml, "</awd:accounts>", 1);
                }

                // Account codes and cost info are written even when the bank is not ready.
                OutputPmvCodesInfo(xml, false, lang);

                OutputCostInfo(xml, token.Instance);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError("ScreenMyArchive", e);
            }
        }

        /// <summary>
        /// Builds the user's account page. transactions adds each account's transactions and a
        /// last-transactions list; logs adds recent documents and filters; when both are false, top
        /// stations, queues and job types are shown instead.
        /// </summary>
        public string ScreenMyAccount(string session_id, bool transactions, bool logs)
        {
            try
            {
                if (!CheckTokenIsValid(session_id)) throw new SecurityException("Identifiant de session invalide ou expiré.");

                var token = GetToken(session_id);

                if(Sioux.IsVerbose) Sioux.Verbose($"ScreenMyAccount({transactions},{logs}) by {token}");
                if (token.IsAnonymous) throw new SecurityException($"Anonymous access denied for {token}");

                var lang = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                var xml = s_builder.OpenResponse();

                OutputSessionInfo(xml, token);
                OutputInstanceInfo(xml, token.Instance);
                OutputLicenseInfo(xml, false);

                bool showTransactions = transactions;

                //-----------
                // accounts

                if (Context.Bank.IsReady)
                {
                    var list = Context.Quotas.GetUserAccountList(token);

                    s_builder.WriteLine(xml, "<awd:accounts>", 1);
                    foreach (var account in list)
                    {
                        if (WebInstance.InstanceCanViewAccount(token.Instance, account.Code))
                        {
                            // showTransactions is the transactions flag, so accounts include their
                            // transactions only when requested.
                            OutputPmvInfo(xml, account, lang, showTransactions);
                        }
                    }
                    s_builder.WriteLine(xml, "</awd:accounts>", 1);
                }

                OutputPmvCodesInfo(xml, false, lang);

                //----------

                if (logs)
                {
                    if (Context.Statistics.IsReady)
                    {
                        // The statistics store returns a ready-made XML fragment that is written
                        // as-is between the lastjobs tags.
                        var str = Context.Statistics.ListUserLastDocumentsAsXML(token, 0, 50, null);
                        s_builder.WriteLine(xml, "<awd:lastjobs>", 1);
                        s_builder.WriteLine(xml, str, 2);
                        s_builder.WriteLine(xml, "</awd:lastjobs>", 1);
                    }

                    // Filters are listed whenever logs is set, even if statistics are not ready.
                    Filters.OutputListFiltersInfo(xml, false, false, true, false, true, lang);
                }

                if (transactions)
                {
                    // on affiche aussi les dernieres transactions
                    if (Context.Statistics.IsReady)
                    {
                        s_builder.WriteLine(xml, "<awd:lasttransactions>", 1);
                        // The range spans DateTime.MinValue to DateTime.MaxValue, so no date limit
                        // applies; the "-DATE" sort and the 0 and 50 arguments are passed straight
                        // to the statistics store.
                        s_builder.WriteLine(xml, Context.Statistics.TransactionGetByUserAsXML(token.Domain, token.Name, "", DateTime.MinValue, DateTime.MaxValue, "-DATE", 0, 50), 0);
                        s_builder.WriteLine(xml, "</awd:lasttransactions>", 1);
                    }
                }

                //--------
                // queues

                s_builder.WriteLine(xml, "<awd:queues>", 1);
                foreach (var queue in Context.EnumPrinterQueues<PrinterQueue>(false))
                {
                    // Every printer queue is enumerated and only those IsMatch accepts for the
                    // token are written; this screen applies no instance visibility check, unlike
                    // ScreenMyAccountStats.
                    if (queue.IsMatch(token))
                    {
                        Queues.OutputQueueInfo(xml, queue, true, false, token.Instance, lang, CrystalQueueDetails.All);
                    }
                }
                s_builder.WriteLine(xml, "</awd:queues>", 1);

                var archiver = Context.Archives;
                if (archiver != null && archiver.IsActive)
                {
                    // Only total is used here: the search has no text or date filters and count
                    // -1, and just a count attribute is written.
                    var ids = archiver.SearchIDs(token.Domain, token.Name, null, null, null, null, null, null, DateTime.MinValue, DateTime.MaxValue, "-DATE", 0, -1, out var total);
                    if (total > 0 && ids != null)
                    {
                        s_builder.Write(xml, "<awd:archives", 1);
                        s_builder.WriteAttribute(xml, "count", total);
                        // The archives element carries only the count attribute, with no archive
                        // children.
                        s_builder.CloseTag(xml);
                    }
                }

                if (Context.Statistics.IsReady && !transactions && !logs)
                {
                    // on n'affiche les stats que si pas demande transactions ou logs

                    var filter = new SearchFiltersQuery
                    {
                        UserDomain = token.Domain,
                        UserLogin = token.Name,
                    };

                    KTL.Date2FromTo("last", "1M", DateTime.Now, true, out var dateFrom, out var dateTo);

                    // Each top list is fetched with the same user-only filter and wrapped in its
                    // own element.
                    var str = Context.Statistics.ListUserTopStationsAsXML(filter);
                    s_builder.WriteLine(xml, "<awd:topstations>");
                    s_builder.WriteLine(xml, str, 2);
                    s_builder.WriteLine(xml, "</awd:topstations>");

                    str = Context.Statistics.ListUserTopQueuesAsXML(filter);
                    s_builder.WriteLine(xml, "<awd:topqueues>");
                    s_builder.WriteLine(xml, str, 2);
                    s_builder.WriteLine(xml, "</awd:topqueues>");

                    str = Context.Statistics.ListUserTopJobTypesAsXML(filter);
                    s_builder.WriteLine(xml, "<awd:topjobtypes>");
                    s_builder.WriteLine(xml, str, 2);
                    s_builder.WriteLine(xml, "</awd:topjobtypes>");
                }

                OutputCostInfo(xml, token.Instance);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError("ScreenMyAccount", e);
            }
        }

        /// <summary>
        /// Builds the user's statistics page for a named period. items is a '|'-separated list
        /// choosing which statistic blocks to emit, and in what order; the queue, station and job
        /// type filters narrow every block.
        /// </summary>
        public string ScreenMyAccountStats(string session_id, string period, string items, string filter_queue, string filter_station, string filter_jobtype)
        {
            try
            {
                if (!CheckTokenIsValid(session_id)) throw new SecurityException("Identifiant de session invalide ou expiré.");

                var token = GetToken(session_id);

                if(Sioux.IsVerbose) Sioux.Verbose($"ScreenMyAccountStats({period}, {items}, {filter_queue}, {filter_station},{filter_jobtype}) by {token}");
                if (token.IsAnonymous) throw new SecurityException($"Anonymous access denied for {token}");

                // The web instance supplies both the default period and queue visibility, so a
                // missing one aborts the screen.
                var inst = Context.Instances.GetWebInstance(token.Instance);
                if (inst == null)
                   throw new InvalidOperationException("Specified instance was not found");

                if (string.IsNullOrEmpty(period))
                {
                   // An empty period falls back to the instance's user-page/stats/period setting,
                   // and to "thisweek" when that is absent.
                   period = inst.ConfigNode.GetString("user-page/stats/period", "thisweek");
                }
                // Lower-casing lets the Contains checks and the realtime comparison below match
                // whatever casing the caller used.
                period = period.ToLowerInvariant();
                // An unknown period name raises an ArgumentException, which the catch still wraps
                // through ReportError.
                if (!KTL.DatePeriod2FromTo(period, DateTime.Now, true, out var fromDate, out var toDate)) throw new ArgumentException("Invalid date period '" + period + "'", nameof(period));
                // Except for realtime, the range is widened to whole days: fromDate to 00:00 and
                // toDate to 23:59.
                if (period != "realtime")
                {
                   fromDate = KTL.Time0000(fromDate);
                   toDate = KTL.Time2359(toDate);
                }

                // The view is the first of week, month or year found in the period name, else day;
                // for example "lastmonth" gives month, while "today" and "realtime" give day.
                var view = period.Contains("week") ? "week" : period.Contains("month") ? "month" : period.Contains("year") ? "year" : "day";

                var lang = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                var xml = s_builder.OpenResponse();

                OutputSessionInfo(xml, token);
                OutputInstanceInfo(xml, token.Instance);
                OutputLicenseInfo(xml, false);

                //----------
                // accounts

                if (Context.Bank.IsReady)
                {
                    var list = Context.Quotas.GetUserAccountList(token);
                    s_builder.WriteLine(xml, "<awd:accounts>", 1);
                    foreach (var account in list)
                    {
                        if (WebInstance.InstanceCanViewAccount(token.Instance, account.Code))
                        {
                            OutputPmvInfo(xml, account, lang, false);
                        }
                    }
                    s_builder.WriteLine(xml, "</awd:accounts>", 1);
                }

                //---------
                // <queues>

                s_builder.WriteLine(xml, "<awd:queues>", 1);
                // When the instance may see all queues, the per-queue visibility test is skipped;
                // either way a queue must also match the token.
                var canSeeQueuesViaAD = inst.CanSeeAllQueues;
                foreach (var queue in Context.EnumPrinterQueues<PrinterQueue>(false))
                {
                    if (canSeeQueuesViaAD || inst.IsQueueVisible(queue))
                    {
                        if (queue.IsMatch(token))
                        {
                            Queues.OutputQueueInfo(xml, queue, true, false, token.Instance, lang, CrystalQueueDetails.All);
                        }
                    }
                }
                s_builder.WriteLine(xml, "</awd:queues>", 1);

                //----------

                if (string.IsNullOrEmpty(items))
                {
                   // Default items when none are given: global volumetry, top stations and top job
                   // types.
                   items = "global|top_stations|top_jobtypes";
                }

                var itemList = items.Split('|');

                // The collector status is written before, and independently of, the IsReady check,
                // so it appears even when the stats element does not.
                OutputStatCollectorStatus(xml, false, token.Culture);

                if (Context.Statistics.IsReady)
                {
                    var filter = new SearchFiltersQuery();

                    // The user and date range are always applied; the optional filters below are
                    // set only when non-empty, so an empty string never narrows the results.
                    filter
                        .WhereUserIs(token)
                        .WhereDateInRange(fromDate, toDate);
                    if (!string.IsNullOrEmpty(filter_queue))
                    {
                        filter.Queue = filter_queue;
                    }
                    if (!string.IsNullOrEmpty(filter_station))
                    {
                        filter.Station = filter_station;
                    }
                    if (!string.IsNullOrEmpty(filter_jobtype))
                    {
                        filter.Type = filter_jobtype;
                    }

                    // Cache lifetime grows with the age of the data: a range ending after now is
                    // cached 2 minutes, one that ended more than a day ago 4 hours, and one that
                    // ended within the last day 15 minutes. For example, a range that closed at
                    // 23:59 yesterday, queried at 10:00 today, ended about 10 hours ago and gets
                    // 15 minutes.
                    filter.CachingLifeTime =
                       (view == "today" || view == "realtime")
                          ? TimeSpan.FromSeconds(30)
                          : (toDate > DateTime.Now
                             ? TimeSpan.FromMinutes(2)
                             : (toDate < DateTime.Now.AddDays(-1)
                                ? TimeSpan.FromHours(4)
                                : TimeSpan.FromMinutes(15)));

                    s_builder.Write(xml, "<awd:stats", 1);
                    s_builder.WriteAttribute(xml, "period", period);
                    // The from and to attributes are written only when the filter reports that it
                    // holds those dates.
                    if (filter.HasDateFrom)
                    {
                        s_builder.WriteAttribute(xml, "from", filter.DateFrom);
                    }
                    if (filter.HasDateTo)
                    {
                        s_builder.WriteAttribute(xml, "to", filter.DateTo);
                    }
                    s_builder.WriteAttribute(xml, "view", view);
                    s_builder.WriteAttribute(xml, "items", items);
                    s_builder.WriteLine(xml, ">", 0);

                    // Items are handled in the order given, and a repeated name emits its block
                    // again.
                    foreach (string p in itemList)
                    {
                       switch (p)
                       {
                          case "global":
                             {
                                s_builder.WriteLine(xml, Context.Statistics.VolumetryGetByQueuesAsXML(filter, false), 2);
                                break;
                             }
                          case "top_queues":
                             {
                                s_builder.WriteLine(xml, Context.Statistics.ListUserTopQueuesAsXML(filter), 2);
                                break;
                             }
                          case "top_stations":
                             {
                                s_builder.WriteLine(xml, Context.Statistics.ListUserTopStationsAsXML(filter), 2);
                                break;
                             }
                          case "top_jobtypes":
                             {
                                s_builder.WriteLine(xml, Context.Statistics.ListUserTopJobTypesAsXML(filter), 2);
                                break;
                             }
                          default:
                             {
                                // An unrecognized item does not abort the screen; it becomes an
                                // awd:error element with code INVALID_ITEM that carries the item
                                // text.
                                s_builder.WriteTextAttributeNode(xml, "awd:error", "code", "INVALID_ITEM", p, 2);
                                break;
                             }
                       }
                    }

                    s_builder.WriteLine(xml, "</awd:stats>", 1);
                }

                OutputCostInfo(xml, token.Instance);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError("ScreenMyAccountStats," + period + "," + items + "," + filter_queue + "," + filter_station + "," + filter_jobtype, e);
            }
        }

        /// <summary>
        /// Shows the jobs selected in idlist, then their queues with each queue's redirection
        /// targets and jobs, then cost info and the user's accounts.
        /// </summary>
        public string ScreenCheckout(string session_id, string idlist)
        {
            try
            {
                if (!CheckTokenIsValid(session_id)) throw new SecurityException("Identifiant de session invalide ou expiré.");

                var token = GetToken(session_id);
                // A null idlist is treated as empty, so GetSelectedJobs and the debug log receive
                // a string.
                if (idlist == null)
                    idlist = "";

                if (Sioux.IsDebug) Sioux.Debug($"ScreenCheckout(\"{idlist}\") by {token}");

                ///////////////////////////////
                // recuperer les JOBS

                // la, on filtre : on ne peut acceder qu'aux jobs de sa propre instance !

                var jobs = Jobs.GetSelectedJobs(token, idlist);
                var lang = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);
                //---------

                var xml = s_builder.OpenResponse();

                OutputSessionInfo(xml, token);
                OutputInstanceInfo(xml, token.Instance);
                OutputLicenseInfo(xml, false);

                //////////
                // on recupere les QUEUES

                var queues = new List<JobQueue>();

                s_builder.Write(xml, "<awd:jobs");
                s_builder.WriteAttribute(xml, "count", jobs.Count);
                s_builder.WriteLine(xml, ">", 0);

                double cost = 0;
                foreach (Job job in jobs)
                {
                    Jobs.OutputJobInfo(xml, job, token, lang);

                    // Queues are collected in order of first appearance among the selected jobs,
                    // each only once.
                    if (!queues.Contains(job.Queue))
                        queues.Add(job.Queue);

                    //---
                    // update cost 
                    cost += job.Cost(token, job.Queue);
                }

                s_builder.WriteLine(xml, "</awd:jobs>", 1);

                /////////////
                // on met les QUEUES

                s_builder.Write(xml, "<awd:queues");
                s_builder.WriteAttribute(xml, "count", queues.Count);
                s_builder.WriteLine(xml, ">", 0);

                foreach (var queue in queues)
                {
                    // A collected queue is written only if the token's instance may view it.
                    if (WebInstance.InstanceCanViewQueue(this.Context, token.Instance, queue.Id))
                    {
                        // Passing false here goes with the explicit </awd:queue> written after the
                        // targets and jobs, which places them inside this queue element.
                        Queues.OutputQueueInfo(xml, queue, false, false, token.Instance, lang, CrystalQueueDetails.All);

                        // The awd:targets element is written only when the target list is not
                        // null; each target is written with true as the second argument, so no
                        // closing tag is added for it here.
                        var targets = queue.GetAllRedirectionTargets(false);
                        if (targets != null)
                        {
                            s_builder.WriteLine(xml, "<awd:targets>", 3);
                            foreach (var p in targets)
                            {
                                Queues.OutputQueueInfo(xml, p, true, false, null, lang, CrystalQueueDetails.All);
                            }
                            s_builder.WriteLine(xml, "</awd:targets>", 3);
                        }

                        // Jobs returned by queue.Jobs are listed under the queue, independently of
                        // the selection written above.
                        foreach (Job job in queue.Jobs(false, true))
                        {
                            Jobs.OutputJobInfo(xml, job, token, lang);
                        }
                        s_builder.WriteLine(xml, "</awd:queue>", 2);

                    }
                }

                s_builder.WriteLine(xml, "</awd:queues>", 1);

                //--------
                // on affiche le COUT
                OutputCostInfo(xml, token.Instance);

                // comptes
                OutputUserAccounts(xml, token, false, lang);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                // The context string includes the session id and the raw id list.
                throw ReportError("ScreenCheckout," + session_id + "," + idlist, e);
            }
        }

        /// <summary>
        /// Obsolete with error set to true, so any compiled call fails to build; the body throws
        /// NotSupportedException for callers that reach it by other means, such as reflection or
        /// remoting.
        /// </summary>
        [Obsolete("This feature is not supported anymore.", true)]
        public string PopupListCodes(string popup, string filter, string queue, string user, string station, string ip)
        {
            throw new NotSupportedException("This feature is not supported anymore.");
        }

        /// <summary>
        /// Like PopupListCodes: a compile-time error for callers, and NotSupportedException at run
        /// time.
        /// </summary>
        [Obsolete("This feature is not supported anymore.", true)]
        public string ScreenPopup(string popup, string queue, string user, string sessionLogin, string sessionCrc, string station, string ip)
        {
            throw new NotSupportedException("This feature is not supported anymore.");
        }

        /// <summary>
        /// Shows one queue with its jobs, device info and the pricing list. The session id is
        /// optional and is validated only when given.
        /// </summary>
        public string ScreenPrinter(string session_id, string instance, string id)
        {
            try
            {
                if (Sioux.IsDebug) Sioux.Debug($"ScreenPrinter(\"{id}\");");
                // An empty queue id is rejected with ArgumentNullException as well.
                if (string.IsNullOrEmpty(id)) throw new ArgumentNullException(nameof(id));

                Token token = null;

                var xml = s_builder.OpenResponse();

                // si un session_id est passé, on fait un AUTH STRONG avec !

                if (!string.IsNullOrEmpty(session_id))
                {
                    // A session id, when given, must be valid; its token's instance then drives
                    // the instance info, while without one the instance argument is used.
                    if (!CheckTokenIsValid(session_id)) throw new SecurityException("Identifiant de session invalide ou expiré.");

                    token = GetToken(session_id);

                    OutputSessionInfo(xml, token);
                    OutputInstanceInfo(xml, token.Instance);
                }
                else
                {
                    OutputInstanceInfo(xml, instance);
                }

                OutputLicenseInfo(xml, false);

                // The language comes from the instance argument's language code, falling back to
                // the token's culture when no instance is found or it has no code; without a
                // session, that fallback is null.
                var lang = WmlMessages.CurrentApplication.GetLanguagePack(Context.Instances.GetInstance(instance, false)?.LanguageCode ?? token?.Culture);

                var queue = Context.GetQueue(id, false);

                // The instance argument, not the token's instance, is passed here even when a
                // session is present.
                Queues.OutputQueueInfo(xml, queue, false, false, instance, lang, CrystalQueueDetails.All);

                // Jobs and device info are added only for physical job queues; other queues still
                // get the closing tag below.
                if (queue is JobQueue jq)
                {
                    if (jq.IsPhysicalQueue)
                    {
                        s_builder.WriteLine(xml, "<awd:jobs>", 2);
                        Job[] jobs = jq.Jobs(false, true);
                        foreach (Job job in jobs)
                        {
                            Jobs.OutputJobInfo(xml, job, null, lang);
                        }
                        s_builder.WriteLine(xml, "</awd:jobs>", 2);

                        // ajoute les infos associées à la queue !!!!
                        if (jq.Shared != null)
                        {
                            Queues.OutputDeviceInfo(xml, jq.Shared.Device, false, true, lang);
                        }
                        if (jq.Shadow != null)
                        {
                            Queues.OutputDeviceInfo(xml, jq.Shadow.Device, true, true, lang);
                        }
                    }
                }

                // Closes the queue element left open by OutputQueueInfo, which was called with
                // false as its second argument.
                s_builder.WriteLine(xml, "</awd:queue>");

                // pricings
                OutputListPricingsInfo(xml, false, false, lang);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError("ScreenPrinter," + session_id + "," + instance + "," + id, e);
            }
        }

        /// <summary>
        /// Returns a PNG of a station picture at the pixel size named by size, resized when needed
        /// and overlaid for demo licenses. session_id and filters appear only in log and error
        /// text.
        /// </summary>
        public byte[] StationPicture(string session_id, string dns, string size, string filters)
        {
            // These checks sit outside the try, so null arguments throw directly without going
            // through ReportError.
            if (dns == null) throw new ArgumentNullException(nameof(dns));
            if (size == null) throw new ArgumentNullException(nameof(size));

            try
            {
                string basePath = GetImageBasePath();
                var stationsPath = Path.Combine(basePath, "stations");

                // Lookup order: dns.png, then the station's name, then its IP, then
                // default_station.png.
                string path = Path.Combine(stationsPath, dns + ".png");
                if (!File.Exists(path))
                {
                    // path is cleared so that a station the context does not know goes straight to
                    // the default picture.
                    path = null;

                    // checker un alias de nom !

                    var station = this.Context.GetStation(dns);
                    if (station != null)
                    {
                        path = Path.Combine(stationsPath, station.Name + ".png");
                        if (!File.Exists(path)) // nom de hote competement different (???)
                        {
                            // If the IP file is missing too, the existence check below sends this
                            // to the default picture.
                            path = Path.Combine(stationsPath, station.IP + ".png");
                        }
                    }
                }

                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    // si pas trouve, on affiche un logo par defaut
                    path = Path.Combine(basePath, "default_station.png");
                }
                else if (Path.GetFullPath(path).IndexOf(basePath, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // le path est en dehors du basePath => acces malveillant
                    Sioux.Warning("Attempt to access a station image that is outside the base folder: dns='" + dns + "'; path=" + path + "; session_id=" + session_id);
                    // A found file whose full path does not start with basePath is refused with an
                    // ArgumentException after a warning; the default picture path is built
                    // directly and skips this check.
                    throw new ArgumentException("Invalid path detected", nameof(dns));
                }

                // quelle est la dim
                int required = 32;
                // Size names map to square pixel sides; an unrecognized name keeps the 32-pixel
                // default, the same as tiny.
                switch (size)
                {
                    case "tiny": required = 32; break;
                    case "small": required = 64; break;
                    case "normal": required = 96; break;
                    case "large": required = 192; break;
                    case "huge": required = 256; break;
                }

                Image img = null;
                try
                {
                    // Load failures are not thrown to the caller: an error image of the requested
                    // size is returned instead.
                    img = new Bitmap(path);
                }
                catch (Exception ex)
                {
                    Sioux.Error("Could not load station image '" + path + "' : " + ex.Message);
                    // si une erreur se produit, alors on retourne une image d'erreur
                    return GraphHelper.RenderERROR("Cannot load" + Environment.NewLine + path, required, required, ImageType.Png);
                }

                // The finally disposes the loaded bitmap on every path, including the early return
                // of an exact-size image.
                try
                {
                    // si la taille correspond
                    if (img.Width == required && img.Height == required)
                    {
                        // An image already at the exact size is re-encoded as PNG without
                        // resizing, with the demo overlay drawn on it for demo licenses.
                        if (Context.License.IsDemoVersion)
                        {
                            GraphHelper.RenderDEMO(img);
                        }

                        // 128 KB is only the stream's initial capacity; it grows if the PNG is
                        // larger.
                        using (var writer = new MemoryStream(128 * 1024))
                        {
                            img.Save(writer, ImageType.Png);
                            return writer.ToArray();
                        }
                    }

                    // sinon, redimensionner !
                    using (Image target = new Bitmap(required, required))
                    {
                        using (var g = Graphics.FromImage(target))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            // The source is stretched to required + 1 pixels on each side onto the
                            // required-sized target, so the result is always square, whatever the
                            // source's aspect ratio.
                            g.DrawImage(img, 0, 0, required + 1, required + 1);
                        }

                        if (Context.License.IsDemoVersion)
                        {
                            // The demo overlay is applied to the resized copy, not to the loaded
                            // source.
                            GraphHelper.RenderDEMO(target);
                        }

                        using (var writer = new MemoryStream(128 * 1024))
                        {
                            target.Save(writer, ImageType.Png);
                            return writer.ToArray();
                        }
                    }
                }
                finally
                {
                    img?.Dispose();
                }
            }
            catch (Exception e)
            {
                // The context string includes the session id, dns, size and filters, so any
                // failure is reported with the full request.
                throw ReportError("StationPicture," + session_id + "," + dns + "," + size + "," + filters, e);
            }
        }

        #endregion

    }
}
