/*
 * Administrative operations on quotas: their codes, their rules, and the user accounts built from
 * them. Every public method follows the same sequence: it validates the admin session for the
 * TAKEAWAY product, logs the call, checks its arguments, does the work, and passes any exception
 * to ReportError, whose result is rethrown. Read methods build an XML reply between
 * s_builder.OpenResponse and CloseResponse, using the shared Output* helpers. Configuration writes
 * go through Context.Bank or Context.Quotas and are recorded with AuditConfigChanged. Credit,
 * debit and reset also record a statistics transaction, which is committed or aborted depending on
 * the account's returned TransactionErrorCode.
 */
using System;
using System.Xml;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvolia.Configuration;
using Renvolia.Authentication;
using Renvolia.Globalization;
using Renvolia.Globalization.Wml;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Networking;
using Renvolia.Payment.Pmv;
using Renvolia.Serialization;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.HAL;
using Renvolia.Payment;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
    public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
    {

        #region AdminPMVOperations...

        /// <summary>
        /// Returns the description of all elements necessary to create a new quota code
        /// </summary>
        public string AdminPMVGetCodeCreateInfo(string session_id)
        {
            try
            {
                // The session check comes before any lookup, logging or argument check, so a bad
                // or non-admin session fails first. The returned token supplies the culture,
                // instance, account, IP and full name used below.
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                // The IsVerbose guard means the interpolated message is only built when verbose
                // logging is enabled.
                if (Sioux.IsVerbose) Sioux.Verbose($"AdminPMVGetCodeCreateInfo() by {token}");

                // The language pack for the caller's culture is used to localize the filter list
                // output below.
                var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                var xml = s_builder.OpenResponse();
                // An empty pmv-code element is written here. AdminPMVGetCodeInfo writes the
                // existing code's configuration at this same point, followed by the same filter
                // list.
                s_builder.WriteLine(xml, "<pmv-code/>");

                OutputRolesInfo(xml, token);
                OutputSessionInfo(xml, token);
                OutputServerInfo(xml);
                OutputLicenseInfo(xml);
                // These are the same flag values that AdminPMVGetCodeInfo passes, so the create
                // and edit views list the same filters.
                this.Filters.OutputListFiltersInfo(xml, true, true, true, false, false, lp);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                // ReportError takes a context string and the caught exception, and returns the
                // exception that is thrown. Every failure, including the session check, leaves the
                // method this way.
                throw ReportError(nameof(AdminPMVGetCodeCreateInfo), e);
            }
        }

        /// <summary>
        /// Delete a voucher code
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        public void AdminPMVCodeDelete(string session_id, string id, bool deletePMV)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPmvCodeDelete({id},{deletePMV}) by {token}");

                // An unknown code and a code that exists but is not valid are rejected in the same
                // way, before any account is touched.
                var pmvCode = this.Context.Quotas.GetPmvCode(id, false);
                if (pmvCode == null || !pmvCode.IsValid) throw new ArgumentException($"Quota code '{id}' is unknown.", nameof(id));

                // For the accounts tied to this code, the flag chooses between deleting them and
                // locking them. In both cases the code itself is removed afterwards.
                if (deletePMV)
                    Context.Bank.Manager.DeletePmvByCode(id);
                else
                    Context.Bank.Manager.LockPmvByCode(id);

                // The code is removed only after the account step. If deleting or locking the
                // accounts throws, the code stays in place and no audit entry is written.
                Context.Bank.DeletePmvCode(pmvCode);

                this.Context.AuditConfigChanged($"Quota code '{id}' deleted", token);
            }
            catch (Exception e)
            {
                // The context string includes the deletePMV flag, so the error report shows which
                // branch was requested.
                throw ReportError($"AdminPMVCodeDelete,{id},{deletePMV}", e);
            }
        }

        /// <summary>
        /// Delete a rule
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        public void AdminPMVRuleDelete(string session_id, string id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPmvRuleDelete({id}) by {token}");

                // The id check runs before the id is concatenated into the XPath expressions
                // below.
                KTL.CheckIsValidXmlId(id);

                var rule = Context.Quotas.GetPmvRule(id, false);
                if (rule == null || !rule.IsValid) throw new ArgumentException("Quota rule '" + id + "' was not found", nameof(id));

                // check if used by any voucher
                var nl = this.Context.ConfigCheckout.SelectNodes("pmv-codes/pmv-code/conditions[@default=\"" + id + "\"]");
                // A rule is in use when some code names it as the default attribute of its
                // conditions element. The first matching code's code-name is reported, or "?" if
                // the tag is absent. The matched node is conditions, so one ParentNode step
                // reaches pmv-code.
                if (nl.Count > 0) throw new ArgumentException("The quota rule " + id + " is still used by quota code " + KTL.GetTag(nl[0].ParentNode, "code-name", "?"), nameof(id));
                nl = this.Context.ConfigCheckout.SelectNodes("pmv-codes/pmv-code/conditions/condition[@type=\"" + id + "\"]");
                // The second form of reference is a condition whose type attribute is the rule id.
                // Here the match is the condition element, so two ParentNode steps are needed to
                // reach pmv-code.
                if (nl.Count > 0) throw new ArgumentException("The quota rule " + id + " is still used by quota code " + KTL.GetTag(nl[0].ParentNode.ParentNode, "code-name", "?"), nameof(id));

                // delete it
                this.Context.Bank.DeletePmvRule(rule);
                // The configuration is saved after the rule is removed, and the audit entry is
                // written only once the save has returned.
                Config.Save();

                this.Context.AuditConfigChanged("Quota rule '" + id + "' deleted", token);
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVRuleDelete," + id, e);
            }
        }

        /// <summary>
        /// Update the next reset time of all users that use a specific quota rule
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        public void AdminPMVRuleUpdateNextReset(string session_id, string id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVRuleUpdateNextReset({id}) by {token}");

                KTL.CheckIsValidXmlId(id);

                var rule = this.Context.Quotas.GetPmvRule(id, false);
                if (rule == null || !rule.IsValid) throw new ArgumentException("Quota rule '" + id + "' is unknown", nameof(id));

                // The next reset instant is computed once, from the server's local current time,
                // and the same value is passed for every account using this rule.
                var when = rule.NextReset(DateTime.Now);

                // Only the rule id and the computed time are supplied; the first two arguments are
                // null.
                this.Context.Bank.Manager.UpdateNextReset(null, null, id, when);

                this.Context.AuditConfigChanged("Next reset date of all accounts updated for quota rule '" + rule.Id + "' ('" + rule.Name + "')", token);
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVRuleUpdateNextReset," + id, e);
            }
        }

        /// <summary>
        /// Returns the description of all payment elements necessary to create a new PMV rule
        /// </summary>
        /// <param name="session_id"></param>
        /// <returns></returns>
        public string AdminPMVGetRuleCreateInfo(string session_id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsVerbose) Sioux.Verbose($"AdminPMVGetRuleCreateInfo() by {token}");

                var xml = s_builder.OpenResponse();
                // Unlike the code template, the rule template includes cost information for the
                // token's instance and no filter list.
                s_builder.WriteLine(xml, "<pmv-rule/>");

                OutputRolesInfo(xml, token);
                OutputCostInfo(xml, token.Instance);
                OutputSessionInfo(xml, token);
                OutputServerInfo(xml);
                OutputLicenseInfo(xml);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVGetRuleCreateInfo)}", e);
            }
        }

        /// <summary>
        /// Returns information for a specific voucher usage transaction
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string AdminPMVGetTransactionInfo(string session_id, string id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsVerbose) Sioux.Verbose($"AdminPMVGetTransactionInfo({id}) by {token}");
                // The null check runs after the log line, so a null id is logged as empty before
                // the call is rejected.
                if (id == null) throw new ArgumentNullException(nameof(id));

                var transactionId = id.ToInt64();
                // Ids that convert to zero or a negative number are rejected, for example "0" or
                // "-5".
                if (transactionId <= 0) throw new ArgumentException("Invalid transaction id", nameof(id));

                var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                var xml = s_builder.OpenResponse();

                OutputServerInfo(xml);
                OutputRolesInfo(xml, token);
                OutputSessionInfo(xml, token);
                OutputLicenseInfo(xml);
                OutputCostInfo(xml, token.Instance);
                // When statistics are not ready, the transaction and its job list are left out
                // without error, and the rest of the reply is still produced.
                if (Context.Statistics.IsReady)
                {
                    s_builder.WriteLine(xml, Context.Statistics.TransactionGetByIdAsXML(transactionId), 0);
                    s_builder.WriteLine(xml, Context.Statistics.ListJobsByTransactionAsXML(transactionId), 0);
                }
                OutputPmvCodesInfo(xml, false, lp);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVGetTransactionInfo," + id, e);
            }
        }

        /// <summary>
        /// Returns information for a specific voucher (and also user info)
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public string AdminPMVGetInfo(string session_id, string id, int start, int count)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsVerbose) Sioux.Verbose($"AdminPMVGetInfo({id},{start},{count}) by {token}");
                if (id == null) throw new ArgumentNullException(nameof(id));

                // Accounts are looked up by id through Context.Quotas. Lock, unlock, reset, credit
                // and debit use the same lookup.
                var pmv = Context.Quotas.GetAccount(id);
                if (pmv == null) throw new ArgumentException("Quota #" + id + " was not found", nameof(id));

                var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                var xml = s_builder.OpenResponse();

                OutputServerInfo(xml);
                OutputRolesInfo(xml, token);
                OutputSessionInfo(xml, token);
                OutputLicenseInfo(xml);
                OutputCostInfo(xml, token.Instance);
                OutputPmvInfo(xml, pmv, lp, true);

                // These branches are exclusive: an account with a master shows only its master,
                // and only an account without one is checked for being a group with slaves.
                if (pmv.HasMaster)
                {
                    s_builder.WriteLine(xml, "<awd:account-master>");
                    IPmvAccount pmvMaster = null;
                    // The empty catch treats any failure to read Master the same as a null master.
                    // The reply then carries a MASTERNOTFOUND error node instead of failing as a
                    // whole.
                    try { pmvMaster = pmv.Master; }
                    catch { }
                    if (pmvMaster == null)
                        s_builder.WriteTextNode(xml, "error", "MASTERNOTFOUND", 2);
                    else
                        OutputPmvInfo(xml, pmvMaster, lp, true);
                    s_builder.WriteLine(xml, "</awd:account-master>");
                }
                else if (pmv.IsGroup)
                {
                    // A failure while listing slaves only logs a warning and drops the slaves
                    // block. Errors that IsFatalError reports as fatal are not caught here and
                    // reach the outer handler.
                    try
                    {
                        var pmvSlaves = pmv.Slaves;
                        // A null or empty slave list writes no account-slaves element at all.
                        if (pmvSlaves != null && pmvSlaves.Length > 0)
                        {
                            s_builder.WriteLine(xml, "<awd:account-slaves>");
                            for (int i = 0; i < pmvSlaves.Length; i++)
                                OutputPmvInfo(xml, pmvSlaves[i], lp, true);
                            s_builder.WriteLine(xml, "</awd:account-slaves>");
                        }
                    }
                    catch (Exception e) when (!e.IsFatalError())
                    {
                        Sioux.Warning($"Failed to list slave quotas for {pmv}: [{e.GetType().Name}] {e.Message}");
                    }
                }
                OutputPmvCodesInfo(xml, false, lp);
                OutputPmvRulesInfo(xml, false, lp);

                // Transactions are selected by the account's domain, user name and the service
                // string "PMV"+code, over the full DateTime range, with the sort key "-DATE". The
                // start and count arguments page the results, for example start 0 and count 50.
                if (Context.Statistics.IsReady)
                    s_builder.WriteLine(xml, Context.Statistics.TransactionGetByUserAsXML(pmv.UserDomain, pmv.UserName, $"PMV{pmv.Code}", DateTime.MinValue, DateTime.MaxValue, "-DATE", start, count));

                // Role accounts take their user details from the role's token. Any other domain is
                // resolved through its directory.
                if (pmv.UserDomain == FilterManager.RoleDomain)
                { // dans le cas d'un role user : on relie
                    var role = this.Context.Filters[pmv.UserName];
                    // A role name that no filter matches adds no user information to the reply.
                    if (role != null)
                    {
                        var userInfo = default(UserInfo);
                        userInfo.ReadFrom(role.GetToken());
                        this.Directories.OutputUserInfo(xml, userInfo, true);
                    }
                }
                else
                {
                    var d = this.Context.Directories[pmv.UserDomain];
                    // When no directory exists for the account's domain, the user section is left
                    // out. A failed lookup in an existing directory is logged as a warning only.
                    if (d != null)
                    {
                        try
                        {
                            var userInfo = d.GetUserInfo(pmv.UserName, LoginOptions.None);
                            this.Directories.OutputUserInfo(xml, userInfo, true);
                        }
                        catch (Exception e) when (!e.IsFatalError())
                        {
                            Sioux.Warning($"Could not get user infos for {pmv.UserDomain}\\{pmv.UserName}: [{e.GetType().Name}] {e.Message}");
                        }
                    }
                }

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVGetInfo)},{id},{start},{count}", e);
            }
        }

        /// <summary>
        /// Returns information config info for a specific voucher
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string AdminPMVGetCodeInfo(string session_id, string id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsVerbose) Sioux.Verbose($"AdminPMVGetCodeInfo({id}) by {token}");
                if (id == null) throw new ArgumentNullException(nameof(id));

                var pmvCode = this.Context.Quotas.GetPmvCode(id, false);
                if (pmvCode == null) throw new ArgumentException("Quota #" + id + " was not found", nameof(id));

                var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                var xml = s_builder.OpenResponse();

                // The stored configuration of the code is written first, followed by the filter
                // and rule lists used to edit it.
                s_builder.WriteLine(xml, pmvCode.GetConfig(), 0);
                this.Filters.OutputListFiltersInfo(xml, true, true, true, false, false, lp);
                OutputPmvRulesInfo(xml, false, lp);

                // Queues depend on the code when their checkout payments element names it as the
                // default attribute, or when one of its payment elements has a pmv attribute equal
                // to the code id. The two conditions are combined with an XPath union.
                var nl = this.Context.ConfigQueues.SelectNodes("queue[checkout/payments/@default=\"" + pmvCode.Id + "\"]" + "|queue[checkout/payments/payment/@pmv=\"" + pmvCode.Id + "\"]");

                // The dependencies element is always written, and stays empty when no queue refers
                // to the code.
                s_builder.WriteLine(xml, "<awd:dependencies>");
                foreach (XmlNode node in nl)
                {
                    // A queue id that Context.GetQueue cannot resolve is skipped silently.
                    var printerQueue = Context.GetQueue(KTL.GetAttribute(node, "id"), false);
                    if (printerQueue != null)
                    {
                        this.Queues.OutputQueueInfo(xml, printerQueue, true, false, null, lp, CrystalQueueDetails.All);
                    }
                }
                s_builder.WriteLine(xml, "</awd:dependencies>");

                OutputRolesInfo(xml, token);
                OutputSessionInfo(xml, token);
                OutputServerInfo(xml);
                OutputLicenseInfo(xml);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVGetCodeInfo)},{id}", e);
            }
        }

        /// <summary>
        /// Returns information config info for a specific rule
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string AdminPMVGetRuleInfo(string session_id, string id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsVerbose) Sioux.Verbose($"AdminPMVGetRuleInfo({id}) by {token}");
                if (id == null) throw new ArgumentNullException(nameof(id));

                var rule = this.Context.Quotas.GetPmvRule(id, false);
                if (rule == null) throw new ArgumentException("Quota rule '" + id + "' was not found", nameof(id));

                var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                var xml = s_builder.OpenResponse();
                s_builder.WriteLine(xml, rule.GetConfig());

                // Dependent codes are found through the same two kinds of reference that
                // AdminPMVRuleDelete checks: the default attribute on conditions, and the type
                // attribute on a condition.
                var nl = this.Context.ConfigCheckout.SelectNodes("pmv-codes/pmv-code[conditions/@default=\"" + rule.Id + "\"]" + "|pmv-codes/pmv-code[conditions/condition/@type=\"" + rule.Id + "\"]");

                s_builder.WriteLine(xml, "<awd:dependencies>");
                foreach (XmlNode node in nl)
                {
                    // Matching nodes are resolved by their id attribute, and codes that cannot be
                    // loaded are skipped.
                    var pmvCode = this.Context.Quotas.GetPmvCode(KTL.GetAttribute(node, "id"), false);
                    if (pmvCode != null)
                        OutputPmvCodeInfo(xml, pmvCode, false, lp);
                }
                s_builder.WriteLine(xml, "</awd:dependencies>");

                OutputRolesInfo(xml, token);
                OutputCostInfo(xml, token.Instance);
                OutputSessionInfo(xml, token);
                OutputServerInfo(xml);
                OutputLicenseInfo(xml);

                return s_builder.CloseResponse(xml);
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVGetRuleInfo)},{id}", e);
            }
        }

        /// <summary>
        /// Update a voucher code configuration
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        public string AdminPMVUpdateCodeInfo(string session_id, string id, string xml)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVUpdateCodeInfo({id}) by {token}");
                // Here the session is checked before xml. AdminPMVUpdateRuleInfo checks xml first,
                // so a null xml fails there even when the session is bad.
                if (xml == null) throw new ArgumentNullException(nameof(xml));

                // A null or empty id means creation. The bank assigns the new id, and that id is
                // what the method returns.
                if (string.IsNullOrEmpty(id))
                {
                    id = this.Context.Bank.CreatePmvCode(xml);

                    // The new code is read back only to put its Id and Name in the audit text.
                    var pmvCode = this.Context.Quotas.GetPmvCode(id, false);
                    this.Context.AuditConfigChanged("New quota code '" + pmvCode.Id + "' ('" + pmvCode.Name + "') created", token);
                }
                else
                {
                    var pmvCode = this.Context.Quotas.GetPmvCode(id, false);
                    if (pmvCode == null) throw new ArgumentException("Quota code '" + id + "' was not found", nameof(id));

                    // Each update passes the local and UTC times of the change along with a newly
                    // generated Guid string.
                    pmvCode.SetConfig(
                        xml,
                        null, 0, null,
                        DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString()
                    );
                    this.Context.AuditConfigChanged("Configuration for Quota code '" + pmvCode.Id + "' ('" + pmvCode.Name + "') changed", token);
                }

                // Both the create and update paths reach this notification, so it is sent once for
                // each successful call.
                this.Context.Quotas.NotifyPmvCodesConfigChange();

                return id;
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVUpdateCodeInfo)},{id}", e);
            }
        }

        /// <summary>
        /// Update a rule configuration
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="id"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        public string AdminPMVUpdateRuleInfo(string session_id, string id, string xml)
        {
            try
            {
                // This check comes before the session check, so a null xml is rejected whatever
                // the session.
                if (xml == null) throw new ArgumentNullException(nameof(xml));

                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVUpdateRuleInfo({id}) by {token}");

                if (string.IsNullOrEmpty(id))
                {
                    // As with codes, an empty id creates a rule, and the id assigned by the bank
                    // is returned.
                    id = Context.Bank.CreatePmvRule(xml);

                    var pmvRule = this.Context.Quotas.GetPmvRule(id, false);
                    this.Context.AuditConfigChanged("New Quota rule '" + pmvRule.Id + "' ('" + pmvRule.Name + "') created", token);
                }
                else
                {
                    var rule = this.Context.Quotas.GetPmvRule(id, false);
                    if (rule == null) throw new ArgumentException("Quota rule '" + id + "' was not found", nameof(id));

                    rule.SetConfig(
                        xml,
                        null, 0, null,
                        DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString()
                    );
                    this.Context.AuditConfigChanged("Configuration for Quota rule '" + rule.Id + "' ('" + rule.Name + "') changed", token);
                }

                // The rules notification runs after both branches, mirroring the code notification
                // in AdminPMVUpdateCodeInfo.
                this.Context.Quotas.NotifyPmvRulesConfigChange();

                return id;
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVUpdateRuleInfo)},{id}", e);
            }
        }

        /// <summary>
        /// Credit an user voucher
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="pmv_id"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string AdminPMVAccountCredit(string session_id, string pmv_id, double value, string payment_key)
        {
            try
            {
                var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                // The value is logged with the invariant culture, so 2.5 always appears as "2.5".
                // The debit log line uses default formatting instead.
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVAccountCredit({pmv_id},{value.ToString(System.Globalization.CultureInfo.InvariantCulture)}) by {token}");

                if (pmv_id == null) throw new ArgumentNullException(nameof(pmv_id));
                // Only positive amounts are accepted; 0 and negative values are rejected before
                // the account lookup.
                if (value <= 0) throw new ArgumentException("value cannot be <= 0", nameof(value));

                var pmv = this.Context.Quotas.GetAccount(pmv_id);
                if (pmv == null) throw new ArgumentException("Quota #" + pmv_id + "' was not found", nameof(pmv_id));

                var op = "ADMIN";
                var account = token.Account;
                // The service string "PMV"+code is the same one AdminPMVGetInfo queries, so admin
                // credits show up in that account's history.
                var service = "PMV" + pmv.Code;

                var transaction = default(IPaymentTransaction);
                // The transaction is recorded only when statistics are ready and writable.
                // Otherwise it stays null, the ?. calls below do nothing, and the balance still
                // changes.
                if (Context.Statistics.IsReady && !Context.Statistics.IsReadOnly)
                {
                    // A credit is recorded with a negated amount and the expected before and after
                    // balances. For example, a balance of 10 credited with 5 records -5, 10 and
                    // 15, with the Gift operation code.
                    transaction = Context.Statistics.TransactionStart(
                        pmv.UserDomain,
                        pmv.UserName,
                        token.FullName,
                        op,
                        account,
                        -value, pmv.Value, pmv.Value + value,
                        service, TransactionOperationCode.Gift, token.IP, Oem.Misc.UserAgent);
                }

                // On failure the transaction is aborted with the error code's name and the method
                // throws, so the transaction is never committed.
                var errorCode = pmv.Credit(value, true);
                if (errorCode != TransactionErrorCode.Success)
                {
                    transaction?.Abort(errorCode.ToString());
                    throw new InvalidOperationException($"An error occured while creditting {value} units on quota #{pmv.Id} of user {pmv.UserDomain}\\{pmv.UserName}: {errorCode.ToString()} ! Transaction has been canceled.");
                }

                // The commit comes only after Credit has returned Success.
                transaction?.Commit();

                // The reply is "OKEYDOKEY|" followed by the value in invariant form, for example
                // "OKEYDOKEY|5".
                return "OKEYDOKEY|" + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVAccountCredit)},{pmv_id},{value.ToString(System.Globalization.CultureInfo.InvariantCulture)},{payment_key}", e);
            }
        }

        /// <summary>
        /// Debit an user voucher
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="pmv_id"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string AdminPMVAccountDebit(string session_id, string pmv_id, double value, string payment_key)
        {
            try
            {
                var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVAccountDebit({pmv_id},{value}) by {token}");

                if (pmv_id == null) throw new ArgumentNullException(nameof(pmv_id));
                if (value <= 0) throw new ArgumentException("value cannot be <= 0", nameof(value));

                var pmv = this.Context.Quotas.GetAccount(pmv_id);
                if (pmv == null) throw new ArgumentException("Quota #" + pmv_id + " was not found", nameof(pmv_id));

                var op = "ADMIN";
                var account = token.Account;
                var service = "PMV" + pmv.Code;

                var transaction = default(IPaymentTransaction);
                if (Context.Statistics.IsReady && !Context.Statistics.IsReadOnly)
                {
                    // A debit is recorded with a positive amount. For example, a balance of 10
                    // debited by 3 records 3, 10 and 7, with the Error operation code.
                    transaction = Context.Statistics.TransactionStart(
                        pmv.UserDomain,
                        pmv.UserName,
                        token.FullName,
                        op,
                        account,
                        value, pmv.Value, pmv.Value - value,
                        service, TransactionOperationCode.Error, token.IP, Oem.Misc.UserAgent);
                }

                // Debit is called after the transaction starts. A non-success code aborts the
                // transaction before the exception is thrown.
                var errorCode = pmv.Debit(value);
                if (errorCode != TransactionErrorCode.Success)
                {
                    transaction?.Abort(errorCode.ToString());
                    // Unlike the credit path, this failure is thrown as a plain Exception, which
                    // then goes through ReportError like any other.
                    throw new Exception($"An error occurred while debitting {value} units from quota #{pmv.Id} of user {pmv.UserDomain}\\{pmv.UserName}: {errorCode.ToString()} ! Transaction has been canceled");
                }

                transaction?.Commit();

                return "OKEYDOKEY|" + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVAccountDebit)},{pmv_id},{value.ToString(System.Globalization.CultureInfo.InvariantCulture)},{payment_key}", e);
            }
        }

        /// <summary>
        /// Razs an account
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="pmv_id"></param>
        public void AdminPMVAccountRaZ(string session_id, string pmv_id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVAccountRaZ({pmv_id}) by {token}");
                if (string.IsNullOrEmpty(pmv_id)) throw new ArgumentNullException(nameof(pmv_id));

                var pmv = this.Context.Quotas.GetAccount(pmv_id);
                if (pmv == null) throw new ArgumentException("Quota #" + pmv_id + " was not found", nameof(pmv_id));

                // The reset runs before any transaction is started. The out value, together with
                // PreviousValue and Value, describes what happened. The periodic-check setting is
                // read from Context.Quotas and passed through.
                var errorCode = pmv.Reset(true, this.Context.Quotas.DoPmvPeriodicCheckOnlyOnceIfMissed, out double resetValue);

                if (Context.Statistics.IsReady && !Context.Statistics.IsReadOnly)
                {
                    // The transaction is started even if the reset has already failed, so that the
                    // failure can be recorded as an aborted transaction. The IP is given as the
                    // loopback address, not token.IP.
                    var transaction = Context.Statistics.TransactionStart(
                        pmv.UserDomain,
                        pmv.UserName,
                        token.FullName,
                        "ADMIN",
                        token.Account,
                        resetValue,
                        pmv.PreviousValue,
                        pmv.Value,
                        $"PMV{pmv.Code}",
                        TransactionOperationCode.Gift,
                        "127.0.0.1",
                        Oem.Misc.UserAgent);

                    // The error code is checked only after the transaction exists. A failed reset
                    // aborts it and throws; a successful one commits.
                    if (errorCode != TransactionErrorCode.Success)
                    {
                        transaction?.Abort(errorCode.ToString());
                        throw new Exception($"Failed to reset Quota '{pmv_id}': {errorCode}");
                    }

                    transaction?.Commit();
                }
                else if (errorCode != TransactionErrorCode.Success)
                {
                    // Without writable statistics, a failed reset throws the same message without
                    // recording anything.
                    throw new Exception($"Failed to reset Quota '{pmv_id}': {errorCode}");
                }
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVAccountRaZ)},{pmv_id}", e);
            }
        }

        /// <summary>
        /// Remove a voucher account
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="pmv_id"></param>
        public void AdminPMVAccountDelete(string session_id, string pmv_id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVAccountDelete({pmv_id}) by {token}");
                if (string.IsNullOrEmpty(pmv_id)) throw new ArgumentNullException(nameof(pmv_id));

                var pmv = this.Context.Quotas.GetAccount(pmv_id);
                // An unknown account is not an error here: the method simply returns, so repeating
                // a delete does nothing.
                if (pmv == null)
                {
                    return;
                }

                if (Sioux.IsInfo) Sioux.Info($"Deleting quota #{pmv.Id} ('{pmv.Name}') of user {pmv.FullName} with value {pmv.Value}, by {token}");

                try
                {
                    // Transactions are removed only when the checkout setting
                    // alwayskeeptransactions is false; it defaults to true when absent.
                    if (!this.Context.ConfigCheckout.GetBoolean("alwayskeeptransactions", true))
                    {
                        this.Context.Statistics.TransactionDeleteByAccount(pmv.UserDomain, pmv.UserName, "PMV" + pmv.Code);
                    }
                }
                catch (Exception e)
                {
                    // A failure to remove transactions is logged and does not stop the account
                    // from being deleted below.
                    if (Sioux.IsError) Sioux.Error("Error while deleting transactions of user " + pmv.UserDomain + "\\" + pmv.UserName + " for quota code " + pmv.Code, e);
                }

                // The account is deleted by the id passed in, after its transactions have been
                // handled.
                this.Context.Bank.Manager.DeletePmvById(pmv_id);

            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVAccountDelete)},{pmv_id}", e);
            }

        }

        /// <summary>
        /// Remove an account pre-authorization
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="preauth_id"></param>
        /// <param name="pmv_id"></param>
        public void AdminPreAuthorizationDelete(string session_id, string preauth_id, string pmv_id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPreAuthorizationDelete({pmv_id}) by {token}");

                // Both ids must be non-empty. These checks run after the log line, which shows
                // only pmv_id.
                Contract.NotNullOrEmpty(preauth_id, nameof(preauth_id));
                Contract.NotNullOrEmpty(pmv_id, nameof(pmv_id));

                // The account is read through Bank.Manager.GetPmv, not Quotas.GetAccount. An
                // unknown account returns silently, with no error.
                var pmv = this.Context.Bank.Manager.GetPmv(pmv_id);
                if (pmv == null)
                {
                    return;
                }

                if (Sioux.IsInfo) Sioux.Info($"Deleting Pre-Authorization #{preauth_id} of user {pmv.FullName} by {token}");
                this.Context.Bank.Manager.DeletePreAuthorization(preauth_id, pmv_id);
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPreAuthorizationDelete)},{preauth_id},{pmv_id}", e);
            }
        }

        /// <summary>
        /// Lock an account
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="pmv_id"></param>
        public void AdminPMVAccountLock(string session_id, string pmv_id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVAccountLock({pmv_id}) by {token}");
                if (string.IsNullOrEmpty(pmv_id)) throw new ArgumentNullException(nameof(pmv_id));

                var pmv = this.Context.Quotas.GetAccount(pmv_id);
                if (pmv == null) throw new ArgumentException("Quota #" + pmv_id + " was not found", nameof(pmv_id));

                // A non-success result from Lock is raised as InvalidOperationException together
                // with the error code.
                var errorCode = pmv.Lock();
                if (errorCode != TransactionErrorCode.Success)
                {
                    throw new InvalidOperationException($"Failed to lock quota #{pmv_id} of user {pmv.UserDomain}\\{pmv.UserName}: {errorCode}");
                }

                // The success message is logged without checking IsInfo, and includes the
                // account's value at the time it was locked.
                Sioux.Info($"Quota #{pmv.Id} of user {pmv.UserDomain}\\{pmv.UserName} with value {pmv.Value} has been LOCKED by {token}");
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVAccountLock)},{pmv_id}", e);
            }
        }

        /// <summary>
        /// Unlock an account
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="pmv_id"></param>
        public void AdminPMVAccountUnLock(string session_id, string pmv_id)
        {
            try
            {
                var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo) Sioux.Info($"AdminPMVAccountUnLock({pmv_id}) by {token}");
                if (string.IsNullOrEmpty(pmv_id)) throw new ArgumentNullException(nameof(pmv_id));

                var pmv = this.Context.Quotas.GetAccount(pmv_id);
                if (pmv == null) throw new ArgumentException("Quota #" + pmv_id + " was not found", nameof(pmv_id));

                // Unlocking mirrors locking: only Success continues, and the success line is
                // logged without the IsInfo guard.
                var errorCode = pmv.UnLock();
                if (errorCode != TransactionErrorCode.Success)
                {
                    throw new InvalidOperationException($"Failed to unlock quota #{pmv_id} of user {pmv.UserDomain}\\{pmv.UserName}: {errorCode}");
                }

                Sioux.Info($"Quota #{pmv.Id} of user {pmv.UserDomain}\\{pmv.UserName} with value {pmv.Value} has been UNLOCKED by {token}");
            }
            catch (Exception e)
            {
                throw ReportError($"{nameof(AdminPMVAccountUnLock)},{pmv_id}", e);
            }
        }
        #endregion //AdminPMVOperations

    }
}
