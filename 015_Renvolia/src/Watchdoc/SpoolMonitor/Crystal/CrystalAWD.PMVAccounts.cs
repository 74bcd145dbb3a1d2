using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia .Data;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Messaging;
using Renvolia.Networking.Snmp;
using Renvolia.Payment.Pmv;
using Renvolia.Printing.Ipp;
using Renvolia.Security;
using Renvolia.Serialization;
using Renvolia.Spooling;
using Renvolia.Tools.Crystal;
using Renvolia.Web.Soap;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.NetMon;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Web;
using System.Windows.Markup;
using Renvolia.Globalization;
using Renvolia.Monitoring;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
    public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
    {
        #region Public Methods ...

        /// <summary>
        /// Credit un ou plusieurs comptes PMV à partir d'une PaymentKey donnée
        /// chaque compte à sa propre clé de payment (répartition par quotas)
        /// </summary>
        /// <param name="session_id">ID d'une session valide</param>
        /// <param name="code_list">Liste de codes de comptes</param>
        /// <param name="value_list">Liste de valeurs</param>
        /// <param name="payment_key">clé de paiement contenant les clé de paiements individuelles</param>
        public string PMVAccountCredit(string session_id, string code_list, string value_list, string payment_key)
        {
            try
            {
                if (string.IsNullOrEmpty(code_list))
                {
                    throw new ArgumentNullException(nameof(code_list));
                }
                if (string.IsNullOrEmpty(value_list))
                {
                    throw new ArgumentNullException(nameof(value_list));
                }
                if (payment_key == null)
                {
                    payment_key = "";
                }

                if (Sioux.IsInfo)
                {//construction conditionnelle car StringBuilder (trop) lourd
                    Sioux.Info("PMVAccountCredit(code_list=\"" + code_list + "\",value_list=\"" + value_list + "\",payment_key=" + payment_key + ")");
                }

                // vérification de l'ID

                if (!CheckTokenIsValid(session_id))
                {
                    throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
                }

                Token t = GetToken(session_id);

                if (t.IsAnonymous)
                {
                    throw new System.Security.SecurityException("Les utilisateurs anonymes ne disposent pas de PMV!");
                }

                // est-ce que la PaymentKey a été fournie ?
                var hasPaymentKey = !string.IsNullOrEmpty(payment_key);

                // décodage de la paymentKey
                string previousKeys = null;
                List<string> resultPayementKeys = new List<string>();

                if (payment_key.Length > 0)
                {
                    // décodage de la clé de paiement
                    try
                    {
                        previousKeys = Bank.DecodePaymentKey(payment_key);
                        if (previousKeys != null)
                        {
                            foreach (var key in previousKeys.Split('#'))
                            {
                                resultPayementKeys.Add(key);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new System.Security.SecurityException("Clé de paiement invalide. " + e.Message, e);
                    }
                }

                // extraire tous les codes et valeurs présents dans les listes (séparées par '|')

                var codes = code_list.Split('|');
                var values = value_list.Split('|');

                // vérifier que chaque code à bien une valeur associée
                if (codes.Length != values.Length)
                {
                    throw new ArgumentException($"The number of quota codes ({codes.Length}) and values ({values.Length}) does not match!", nameof(value_list));
                }

                // verifier que le nombres de valeurs est identique au nombre de clé de paiement (si fournis)
                hasPaymentKey = hasPaymentKey && (values.Length == resultPayementKeys.Count);

                // convertir les valeurs
                var amounts = new double[values.Length];
                try
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        double? v = null;

                        // si on a la payment key, on utilise son montant de débit au lieu de celui passé en paramètre
                        if (hasPaymentKey)
                        {
                            // essayer d'avoir le montant associé à la paymentKey
                            v = Bank.GetCreditAmountFromKey(resultPayementKeys[i]);
                        }

                        amounts[i] = (v != null && v.HasValue)
                            // utiliser la valeur de la clé de paiement
                            ? v.Value
                            // utiliser la valeur fournie en paramètre
                            : StringConverters.ToDouble(values[i], 0);
                    }
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Erreur de conversion des valeurs '{value_list}' : {e.Message}", e);
                }

                // on verifie que tous les comptes existent
                var accounts = new IPmvAccount[codes.Length];
                for (int i = 0; i < codes.Length; i++)
                {
                    IPmvAccount pmvAccount = null;
                    try
                    {
                        pmvAccount = this.Context.Quotas.GetUserAccount(t, codes[i]);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("Failed to get quota #" + codes[i] + " of user " + t.Account + ": " + e.Message, e);
                    }
                    if (pmvAccount is null)
                    {
                        throw new InvalidOperationException("The quota #" + codes[i] + " of user " + t.Account + " was not found!");
                    }

                    accounts[i] = pmvAccount;
                }

                // on simule d'abord l'ensemble des transactions pour savoir si elle est possible
                for (int i = 0; i < accounts.Length; i++)
                {
                    TransactionErrorCode r = accounts[i].SimulateCredit(amounts[i]);
                    if (r != TransactionErrorCode.Success)
                    {
                        throw new InvalidOperationException(string.Format("Credit of {0} units on quota #{1} of user {2} has been denied: {3}", amounts[i], codes[i], t.Account, r.ToString()));
                    }
                }

                // on effectue maintenant les creditations

                double totalCredittedValue = 0;

                for (var i = 0; i < accounts.Length; i++)
                {
                    // on sauvegarde la valeur actuelle, au cas ou on restaure
                    double savedValue = accounts[i].Value;
                    TransactionErrorCode r = accounts[i].Credit(amounts[i]);
                    if (r != TransactionErrorCode.Success)
                    {
                        //new clé avec error
                        resultPayementKeys.Add(Bank.BuildPaymentKey(Oem.Misc.UserAgent, "PMV" + accounts[i].Code, t.Domain + Path.DirectorySeparatorChar + t.Name, -amounts[i], savedValue, "ERR"));

                        // ATTENTION!! ICI, si une deuxieme transaction echoue, le rollback de la premiere echoue aussi!

                        var errorMessage = string.Format("An error occurred while crediting {0} units on quota #{1} of user {2}: {3} ! The transaction has been canceled.", amounts[i], codes[i], t.Account, r.ToString());

                        var ex = new InvalidOperationException(errorMessage);
                        Sioux.Fatal($"WARNING: Rollback of failed quota transaction is NOT SUPPORTED! pmv_id={codes[i]}, token={t}; previouskeys={previousKeys}");

                        // on log les quotas impactés
                        for (int j = 0; j < i; j++)
                        {
                            Sioux.Fatal(string.Format("Manual quota rollback needed: #{0}; {1}\\{2}; value = {3} + {4}", accounts[j].Id,
                                                              accounts[j].UserDomain, accounts[j].UserName, accounts[j].Value , amounts[j]));
                        }

                        throw ex;
                    }

                    // le débit à réussit, on note la PaymentKey associée
                    resultPayementKeys.Add(Bank.BuildPaymentKey(Oem.Misc.UserAgent, "PMV" + accounts[i].Code, t.Account, amounts[i], savedValue, "OK"));

                    // total
                    totalCredittedValue += amounts[i];
                }

                Sioux.Audit(string.Format("Successfully creditted {0} units on quota #{1} of user {2}", totalCredittedValue, code_list, t.Account), false);

                // construction de la paymentKey 'shrinkée'
                var result = Bank.ShrinkWrapPaymentKey(resultPayementKeys);

                return result;
            }
            catch (Exception e)
            {
                throw ReportError("PMVAccountCredit," + session_id.ToString() + "," + code_list + "," + value_list + "," + payment_key, e);
            }
        }

        /// <summary>Débite un ou plusieurs comptes PMV d'un même utilisateur. La répartion des débits se fait via les clé de paiement passées en paramètre.</summary>
        public string PMVAccountDebit(string session_id, string code_list, string value_list, string payment_key)
        {
            try
            {
                if (string.IsNullOrEmpty(code_list))
                {
                    throw new ArgumentNullException(nameof(code_list));
                }
                if (string.IsNullOrEmpty(value_list))
                {
                    throw new ArgumentNullException(nameof(value_list));
                }
                if (payment_key == null)
                {
                    payment_key = "";
                }

                if (Sioux.IsInfo)
                {//construction conditionnelle car StringBuilder (trop) lourd
                    Sioux.Info("PMVAccountDebit(code_list=\"" + code_list + "\",value_list=\"" + value_list + "\",payment_key=" + payment_key + ")");
                }

                // vérification de l'ID

                if (!CheckTokenIsValid(session_id))
                {
                    throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
                }

                Token t = GetToken(session_id);

                if (t.IsAnonymous)
                {
                    throw new System.Security.SecurityException("Anonymous users do not have quota accounts!");
                }

                // décodage de la paymentKey
                string previousKeys = null;

                if (payment_key.Length > 0)
                {
                    // décodage de la clé de paiement
                    try
                    {
                        previousKeys = Bank.DecodePaymentKey(payment_key);
                    }
                    catch (Exception e)
                    {
                        throw new System.Security.SecurityException("Paymend key is invalid. " + e.Message, e);
                    }
                }

                // extraire tous les codes et valeurs présents dans les listes (séparées par '|')

                var codes = code_list.Split('|');
                var values = value_list.Split('|');

                // vérifier que chaque code à bien une valeur associée
                if (codes.Length != values.Length)
                {
                    throw new ArgumentException($"The number of quota codes ({codes.Length}) and values ({values.Length}) does not match!", nameof(value_list));
                }

                // convertir les valeurs
                var amounts = new double[values.Length];
                try
                {
                    for (var i = 0; i < values.Length; i++)
                    {
                        amounts[i] = StringConverters.ToDouble(values[i], 0);
                    }
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Unable to convert values '{value_list}': {e.Message}", e);
                }

                // on verifie que tous les comptes existent
                var accounts = new IPmvAccount[codes.Length];

                for (int i = 0; i < codes.Length; i++)
                {
                    IPmvAccount account = null;
                    try
                    {
                        account = this.Context.Quotas.GetUserAccount(t, codes[i]);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("Could find quota #" + codes[i] + " for user " + t.Account + ": " + e.Message, e);
                    }
                    if (account is null)
                    {
                        throw new InvalidOperationException("Quota #" + codes[i] + " of user " + t.Account + " was not found!");
                    }

                    accounts[i] = account;
                }

                // on simule d'abord l'ensemble des transactions pour savoir si elle est possible
                for (int i = 0; i < accounts.Length; i++)
                {
                    TransactionErrorCode r = accounts[i].SimulateDebit(amounts[i]);
                    if (r != TransactionErrorCode.Success)
                    {
                        throw new InvalidOperationException($"Debit of {amounts[i]} units on quota #{codes[i]} of user {t.FullName} has been denied: {r.ToString()}");
                    }
                }

                // on effectue maintenant les debitations

                var resultPayementKeys = new List<string>();
                if (previousKeys != null)
                {
                    foreach (var key in previousKeys.Split('#'))
                    {
                        resultPayementKeys.Add(key);
                    }
                }

                double totalDebittedValue = 0;

                for (int i = 0; i < accounts.Length; i++)
                {
                    //on sauvegarde la valeur actuelle du compte, au cas on restaure la transaction
                    var savedValue = accounts[i].Value;

                    TransactionErrorCode r = accounts[i].Debit(amounts[i]);
                    if (r != TransactionErrorCode.Success)
                    {
                        //new clé avec error
                        resultPayementKeys.Add(Bank.BuildPaymentKey(Oem.Misc.UserAgent, "PMV" + accounts[i].Code, t.Account, -amounts[i], savedValue, "ERR"));

                        // ATTENTION!! ICI, si une deuxieme transaction echoue, le rollback de la premiere echoue aussi!

                        var errorMessage = $"An error occured while debitting {amounts[i]} units from quota #{codes[i]} of user {t.Account}: {r.ToString()} ! Transaction has been canceled.";

                        var ex = new InvalidOperationException(errorMessage);

                        // on log les quotas impactés
                        var b = new StringBuilder();
                        b.AppendLine($"WARNING: Quota rollback is NOT IMPLEMENTED! pmv_id={accounts[i].Id}, token={t}; previouskeys={previousKeys}");
                        for (var j = 0; j < i; j++)
                        {
                            b.AppendLine(string.Format("Manual rollback needed: #{0}; {1}\\{2}; value = {3} + {4}", accounts[j].Id,
                                accounts[j].UserDomain, accounts[j].UserName, accounts[j].Value, amounts[j]));
                        }
                        Sioux.Fatal(b.ToString());

                        throw ex;
                    }

                    // le débit à réussit, on note la PaymentKey associée
                    resultPayementKeys.Add(Bank.BuildPaymentKey(Oem.Misc.UserAgent, "PMV" + accounts[i].Code, t.Domain + Path.DirectorySeparatorChar + t.Name, -amounts[i], savedValue, "OK"));

                    // cumul valeur débitée
                    totalDebittedValue += amounts[i];
                }

                if (Sioux.IsAudit)
                {
                    Sioux.Audit(string.Format("Successfully debitted {0} units from quota(s) #{1} of user {2}", totalDebittedValue, code_list, t.Account), false);
                }

                // construction de la paymentKey 'shrinkée'
                var result = Bank.ShrinkWrapPaymentKey(resultPayementKeys);

                return result;
            }
            catch (Exception e)
            {
                throw ReportError("PMVAccountDebit," + session_id.ToString() + "," + code_list + "," + value_list + "," + payment_key, e);
            }
        }

        /// <summary>Transfère une valeur du compte d'un utilisateur vers un autre. Cela revient à debiter un compte pour en credit un autre.</summary>
        public string PMVAccountTransfert(string session_id, string from, string to, string amount)
        {
            try
            {
                if (string.IsNullOrEmpty(from))
                {
                    throw new ArgumentNullException(nameof(from));
                }
                if (string.IsNullOrEmpty(to))
                {
                    throw new ArgumentNullException(nameof(to));
                }
                if (string.IsNullOrEmpty(amount))
                {
                    throw new ArgumentNullException(nameof(amount));
                }

                var value = StringConverters.ToDouble(amount, double.NaN);
                if (double.IsNaN(value))
                {
                    throw new ArgumentException("Invalid amount " + amount, nameof(amount));
                }
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(amount), value, "value cannot be negative");
                }

                if (Sioux.IsInfo)
                {
                    Sioux.Info(string.Format("PMVAccountTransfert(from=\"{0}\",to=\"{1}\",value={2})", from, to, value));
                }

                // vérification de l'id

                if (!CheckTokenIsValid(session_id))
                {
                    throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
                }

                Token t = GetToken(session_id);

                if (t.IsAnonymous)
                {
                    throw new System.Security.SecurityException("Anonymous users do not have quota accounts!");
                }

                // on recupère le quota source
                IPmvAccount source = Context.Quotas.GetUserAccount(t, from);
                if (source is null)
                {
                    throw new ArgumentException("The source quota #" + from + " was not found for user " + t.Account);
                }

                // on recupère le quota cible
                IPmvAccount target = Context.Quotas.GetUserAccount(t, to);
                if (target is null)
                {
                    throw new ArgumentException("The target quota #" + to + " was not found for user " + t.Account);
                }

                // on simule d'abord les transactions pour savoir si c'est possible
                var r = source.SimulateDebit(value);
                if (r != TransactionErrorCode.Success)
                {
                    throw new InvalidOperationException(string.Format("Debit of {0} units from quota #{1} of user {2} has been denied: {3}", value, from, t.Account, r.ToString()));
                }
                r = target.SimulateCredit(value);
                if (r != TransactionErrorCode.Success)
                {
                    throw new InvalidOperationException(string.Format("Credit of {0} unités on quota #{1} of user {2} has been denied: {3}", value, to, t.Account, r.ToString()));
                }

                // préparer de multiple clé de payment
                var resultPayementKeys = new List<string>();

                // on effectue maintenant la transaction

                // debit 'from'
                var savedValue = source.Value;
                r = source.Debit(value);
                if (r != TransactionErrorCode.Success)
                {
                    throw new InvalidOperationException(string.Format("An error occured while debitting {0} units from quota #{1} of user {2}: {3} ! Transaction has been canceled.", value, from, t.FullName, r.ToString()));
                }

                // debit ok
                resultPayementKeys.Add(Bank.BuildPaymentKey(Oem.Misc.UserAgent, "PMV" + source.Code, t.Domain + Path.DirectorySeparatorChar + t.Name, -value, savedValue, "OK"));

                // credit 'to'
                var targetSavedValue = target.Value;
                r = target.Credit(value);
                if (r != TransactionErrorCode.Success)
                {
                    // credit ko
                    // on tente un rollback (mais ca peut aussi echouer)
                    if (source.Credit(value) != TransactionErrorCode.Success)
                    {
                        Sioux.Error($"An error occured while transfering {value} unit(s) from quota accounts {source.Name} to {target.Name} of user {t.Account} ('{t.FullName}'). Transaction cancellation has failed on the account {source.Name} !");
                    }

                    throw new InvalidOperationException($"The transfer of {value} unit(s) from quota #{from} of user {t.Account} has been denied: {r.ToString()} ! The transaction has been canceled.");
                }

                // credit ok
                resultPayementKeys.Add(Bank.BuildPaymentKey(Oem.Misc.UserAgent, "PMV" + target.Code, t.Domain + Path.DirectorySeparatorChar + t.Name, value, targetSavedValue, "OK"));

                // sauvegarde du transfert dans la base de stats
                {
                    // RECORD PAYMENT TRANSACTION IN STATS DB

                    if (Context.Statistics.IsReady && ! Context.Statistics.IsReadOnly)
                    {
                        var paymentTransaction = Context.Statistics.TransactionStart(t.Domain, t.Name, t.FullName, "PMV" + source.Code, t.Domain + Path.DirectorySeparatorChar + t.Name, value, savedValue, source.Value, "PMV" + target.Code, Renvolia.Watchdoc.Statistics.TransactionOperationCode.Transfert, t.IP, Oem.Misc.UserAgent);
                        if (paymentTransaction != null)
                        {
                            paymentTransaction.Commit();
                        }
                    }
                }

                if (Sioux.IsAudit)
                {
                    Sioux.Audit($"Successfully transfered {value} units from quota #{source.Id} ({source.PreviousValue} -> {source.Value}) to quota #{target.Id} ({target.PreviousValue} -> {target.Value}) for user {t.Account}", false);
                }

                return Bank.ShrinkWrapPaymentKey(resultPayementKeys);
            }
            catch (Exception e)
            {
                throw ReportError("PMVAccountTransfert," + session_id.ToString() + "," + from + "," + to + "," + amount, e);
            }
        }

        /// <summary>Liste des comptes de quotas pour cet utilisateur</summary>
        public string PMVAccountList(string session_id)
        {
            try
            {
                if (!CheckTokenIsValid(session_id))
                {
                    throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
                }

                Token token = GetToken(session_id);

                if (token.IsAnonymous)
                {
                    throw new System.Security.SecurityException("Anonymous users do not have quota accounts!");
                }

                if (Sioux.IsVerbose)
                {
                    Sioux.Verbose($"PMVAccountList() by {token}");
                }

                WmlLanguagePack wml = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                //On initialise la StringBuilder
                var sb = s_builder.OpenResponse();

                //Ecriture du status
                OutputSessionInfo(sb, token);
                OutputInstanceInfo(sb, token.Instance, null);

                var pmvAccounts = Context.Quotas.GetUserAccountList(token);

                s_builder.WriteLine(sb, "<awd:accounts>", 3);
                foreach (var pmv in pmvAccounts)
                {
                    OutputPmvInfo(sb, pmv, wml, false);
                }
                s_builder.WriteLine(sb, "</awd:accounts>", 3);

                OutputPmvCodesInfo(sb, false, wml);
                OutputPmvRulesInfo(sb, false, wml);

                // Les couts des actions
                OutputCostInfo(sb, token.Instance);

                var result = s_builder.CloseResponse(sb);

                return result;
            }
            catch (Exception e)
            {
                throw ReportError("PMVAccountList," + session_id.ToString(), e);
            }
        }

        /// <summary>Supprime les comptes des utilisateurs. <b>ATTENTION!</b> Ne pas utiliser de manière automatique!</summary>
        public void AdminPMVDeleteUsersAccounts(string domain, string login, string pseudoKey, string ip)
        {
            try
            {
                if (Sioux.IsInfo)
                    Sioux.Info("AdminPMVDeleteUsersAccounts(" + domain + "," + login + ",...) from " + ip);

                // vérifier que le login est valide
                if (string.IsNullOrEmpty(login))
                {
                    throw new ArgumentNullException(nameof(login));
                }

                // si le domaine n'a pas été spécifié, on travaille avec celui par défaut
                if (string.IsNullOrEmpty(domain))
                {
                    domain = Context.Directories.DefaultDirectory;
                }

                // vérification de sécurité basique: interdire d'appeller cette méthode par l'appli WEB car certaines données sensibles peuvetnt être retournées
                bool bSecurityCheck = false;

                if (!string.IsNullOrEmpty(pseudoKey))
                {
                    if (pseudoKey == Context.ConfigGeneral.GetEncryptedString(Context.SecureConfig, "maintenance-password"))
                    {
                        // la fonction a été appellée de la ligne de commande, on autorise l'opération
                        bSecurityCheck = true;
                    }
                }

                if (!bSecurityCheck)
                {
                    throw new System.Security.SecurityException("Access Denied");
                }

                // verifier que l'IP de l'appellant est valide
                if (string.IsNullOrEmpty(ip) || !Renvolia.Networking.IPAddressHelpers.IsValidIP(ip))
                {
                    throw new System.Security.SecurityException("Access Denied");
                }

                var dir = this.Context.Directories[domain];
                if (dir is null)
                {
                    throw new ArgumentException("Directory '" + domain + "' does not exists", nameof(domain));
                }

                //Suppression des comptes sans se préoccuper des valeurs quotas, soldes
                var codes = Context.Quotas.EnumPmvCodes();

                foreach (var c in codes)
                {
                    var pmvAccount = Context.Quotas.GetUserAccount(domain, login, c.Id);
                    if (pmvAccount != null)
                    {
                        if (Sioux.IsInfo)
                            Sioux.Info(string.Format("Deleting quota #{0} ('{1}') with value {2} of user {3}\\{4}, requested by {5}",
                                                     pmvAccount.Id, pmvAccount.Name, pmvAccount.Value, domain, login, ip));

                        try
                        {
                            this.Context.Bank.Manager.DeletePmvById(pmvAccount.Id);
                        }
                        catch (Exception e)
                        {
                            Sioux.Warning("Failed to delete quota #" + pmvAccount.Id + " ('" + pmvAccount.Name + "') for user " + domain + "\\" + login + ": [" + e.GetType().Name + "] " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVDeleteUsersAccounts," + domain + "," + login + ",...," + ip, e);
            }
        }

        /// <summary>Vérifie que l'utilisateur existe dans l'annuaire et charge ses comptes de quotas</summary>
        public void AdminPMVUpdateUsersAccounts(string domain, string login, string pseudoKey, string ip)
        {
            try
            {
                if (Sioux.IsVerbose)
                    Sioux.Verbose("AdminPMVUpdateUsersAccounts(" + domain + "," + login + ",...) from " + ip);

                // on doit préciser un username
                if (string.IsNullOrEmpty(login))
                {
                    throw new ArgumentNullException(nameof(login));
                }

                // si le domaine n'a pas été spécifier, on travaille avec celui par défaut
                if (string.IsNullOrEmpty(domain))
                {
                    domain = Context.Directories.DefaultDirectory;
                }

                var directory = this.Context.Directories[domain];
                if (directory is null)
                {
                    throw new ArgumentException("Directory '" + domain + "' does not exists", nameof(domain));
                }

                Token token = Token.Create(null);

                if (!Context.Authentication.Login(token, LoginOptions.None, login, domain, ""))
                {
                    if (token.ErrorOccured)
                    {
                        throw new InvalidOperationException("An error occurred while trying to authenticate user " + login + " in directory '" + domain + "'");
                    }
                    throw new ArgumentException("User '" + login + "' does not exists in directory '" + domain + "'", nameof(login));
                }

                var pmvAccounts = Context.Quotas.GetUserAccountList(token);
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVUpdateUsersAccounts," + domain + "," + login + ",...," + ip, e);
            }
        }

        /// <summary>
        /// [Admin] Récupère la configuration associée à PMV2
        /// </summary>
        /// <remarks>
        /// Tout le monde peut appeller cette méthode, mais les mots de passe
        /// sont masqués sauf si l'appellant est le compte outil du système.
        /// </remarks>
        public string AdminPMVGetConfig(string session_id)
        {
            try
            {
                // verification du droit d'accès?
                Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

                if (Sioux.IsVerbose)
                {
                    Sioux.Verbose($"AdminPMVGetConfig() by {token}");
                }

                var root = Context.GetConfigNode("pmv", true).Node;

                StringBuilder buffer = s_builder.OpenResponse();

                // renvoyer les infos
                // seul l'administrateur obtient des informations confidentielles
                if (token.Account == SystemAuthority.ToolAccount)
                {
                    buffer.Append(root.OuterXml);
                }
                else
                {
                    buffer.Append(Context.SecureConfig.GetDescendantsPasswordCensoredNode(root).OuterXml);
                }

                OutputPmvStatus(buffer);
                OutputRolesInfo(buffer, token);
                OutputSessionInfo(buffer, token);
                OutputServerInfo(buffer, false);
                OutputLicenseInfo(buffer, false);

                var result = s_builder.CloseResponse(buffer);

                return result;
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVGetConfig", e);
            }
        }

        internal void OutputPmvStatus(StringBuilder sb)
        {
            var bank = Context.Bank;
            s_builder
               .WriteLine(sb, "<awd:status id=\"pmv\">", 2)
               .WriteTextNode(sb, "pmv-enabled", bank.IsEnabled, 3)
               .WriteTextNode(sb, "pmv-active", bank.IsReady, 3)
               .WriteTextNode(sb, "server-type", bank.Manager.ServerType, 3);
            if (bank.Manager.ServerVersion != null)
                s_builder.WriteTextNode(sb, "server-version", bank.Manager.ServerVersion, 3);

            if (bank.Manager.LastErrorMessage != null)
                s_builder.WriteTextNode(sb, "last-error", bank.Manager.LastErrorMessage, 3);

            if (bank.Manager.IsReadOnly)
            {
                s_builder.WriteTextNode(sb, "db-readonly", true, 3);
            }

              s_builder.WriteTextNode(sb, "queries-count", bank.Manager.RequestsCount, 3)
               .WriteTextNode(sb, "failures-count", bank.Manager.FailuresCount, 3)
               .WriteTextNode(sb, "freezes-count", bank.Manager.FreezesCount, 3)
               .WriteTextNode(sb, "freezes-duration", Math.Round(bank.Manager.FreezesDuration.TotalSeconds, 3, MidpointRounding.AwayFromZero), 3)
               .WriteTextNode(sb, "total-duration", Math.Round(bank.Manager.TotalDuration.TotalSeconds, 3, MidpointRounding.AwayFromZero), 3)
               .WriteLine(sb, "</awd:status>", 0);
        }

        /// <summary>[Admin] Importe la section d'un fichier de configuration dans la configuration WEB2</summary>
        public bool AdminPMVSetConfig(string session_id, string xml)
        {

            try
            {
                // verification du droit d'accès
                Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

                if (Sioux.IsInfo)
                {
                    Sioux.Info($"AdminPMVSetConfig(..) by {token}");
                }

                // vérifier que le XML est valide et qu'il contient le bon élément
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(xml);
                    Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);
                }
                catch (Exception e)
                {
                    throw new ArgumentException(string.Format("Données xml invalides: {0}", e.Message), nameof(xml), e);
                }

                if (doc.DocumentElement == null || doc.DocumentElement.Name != "pmv")
                {
                    throw new ArgumentException("root node 'pmv' expected", nameof(xml));
                }

                var root = Context.GetConfigNode("pmv", true).Node;
                root.InnerXml = doc.DocumentElement.InnerXml;

                Config.Save();

                Context.AuditConfigChanged("PMV configuration changed", token);

                try
                {
                    Context.Bank.Reboot();
                }
                catch (Exception e)
                {
                    Sioux.Warning("Failed to reconnect to the Quota Database: [" + e.GetType().Name + "] " + e.Message);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVSetConfig", e);
            }
        }

        /// <summary>[Admin] Liste les comptes et répartitions par quotas / PMV pour un utilisateur</summary>
        /// <param name="session_id">Id de la session du technicien</param>
        /// <param name="domain">Domaine (optionel)</param>
        /// <param name="login">Login (optionel)</param>
        /// <param name="fullname">Nom complet du compte (optionel)</param>
        /// <param name="pmv_code">ID du code PMV spécifique (optionel)</param>
        /// <param name="pmv_status">État des comptes: tous, normaux, en erreur, en alerte (optionel)</param>
        /// <param name="start">Index du premier compte à retourner (pagination)</param>
        /// <param name="count">Nombre de comptes à retourner</param>
        /// <param name="sort">Critère de tri</param>
        /// <returns>Document XML contenant la liste des comptes les détails pour les codes et règles PMV</returns>
        public string AdminPMVListAccounts(string session_id, string domain, string login, string fullname, string pmv_code, string pmv_status, int start, int count, string sort)
        {
            try
            {
                Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

                if (Sioux.IsVerbose)
                {
                    Sioux.Verbose($"AdminPMVListAccounts({domain},{login},{fullname},{pmv_code},{pmv_status},{start},{count},{sort}) by {token}");
                }

                WmlLanguagePack wml = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                //Construction de la reponse: status
                StringBuilder sb = s_builder.OpenResponse();

                //Liste des comptes
                OutputServerInfo(sb, false);
                OutputSessionInfo(sb, token);
                OutputRolesInfo(sb, token);
                OutputCostInfo(sb, token.Instance);
                OutputLicenseInfo(sb, false);
                OutputPmvStatus(sb);
                this.Directories.OutputListDirectoriesInfo(sb, false);

                if (!Context.Bank.IsReady)
                {
                    s_builder.WriteLine(sb, "<awd:error result=\"DISABLED\"/>", 1);
                    return s_builder.CloseResponse(sb);
                }

                // si un domain nom une login spécifié, verifier que l'utilisateur existe
                if (!string.IsNullOrEmpty(login))
                {
                    Token t = Token.Create(token.Culture);
                    bool ok = false;
                    try
                    {
                        ok = Context.Authentication.Login(t, LoginOptions.None, login, domain, null);
                    }
                    catch (Exception e) when (!Renvolia.Tools.ExceptionExtensions.IsFatalError(e))
                    {
                    }
                    if (ok && !t.ErrorOccured)
                    {
                        Context.Quotas.GetUserAccountList(t);
                        login = t.Name;
                        domain = t.Domain;
                    }
                }

                // obtenir la liste des comptes

                long count_found = 0;
                List<IPmvAccount> pmvs = null;
                try
                {
                    pmvs = Context.Bank.Manager.ListAccounts(domain, login, fullname, pmv_code, pmv_status, start, count, sort, out count_found);
                    if (pmvs is null)
                    {
                        throw new InvalidOperationException("ListAccounts returned null");
                    }
                }
                catch (Exception e)
                {
                    s_builder.WriteTextNode(sb, "awd:error", SqlHelper.GetErrorMessage(e), 1);
                    return s_builder.CloseResponse(sb);
                }

                s_builder.Write(sb, "<awd:accounts", 3);
                s_builder.WriteAttribute(sb, "count", count_found);
                s_builder.WriteLine(sb, ">", 3);

                foreach (IPmvAccount pmv in pmvs)
                {
                    OutputPmvInfo(sb, pmv, wml, false);
                }

                s_builder.WriteLine(sb, "</awd:accounts>", 3);

                OutputPmvCodesInfo(sb, false, wml);
                OutputPmvRulesInfo(sb, false, wml);

                var result = s_builder.CloseResponse(sb);

                return result;
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVListAccounts," + domain + "," + login + "," + fullname + "," + pmv_code + "," + pmv_status + "," + start + "," + count + "," + sort, e);
            }
        }

        /// <summary>[Admin] Liste les règles PMV3</summary>
        /// <param name="session_id">ID de la session 'administrateur'</param>
        /// <returns>Le document XML contenant toutes les informations</returns>
        public string AdminPMVListRules(string session_id)
        {
            try
            {
                Token token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

                if (Sioux.IsVerbose)
                {
                    Sioux.Verbose($"AdminPMVListRules() by {token}");
                }

                WmlLanguagePack wml = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                StringBuilder sb = s_builder.OpenResponse();

                OutputPmvRulesInfo(sb, true, wml);
                OutputCostInfo(sb, token.Instance);

                OutputRolesInfo(sb, token);
                OutputSessionInfo(sb, token);
                OutputServerInfo(sb, false);
                OutputLicenseInfo(sb, false);

                if (Context.Bank.IsReady)
                {
                    s_builder.WriteLine(sb, Context.Bank.Manager.GetVolumetryByRule(), 0);
                }

                string result = s_builder.CloseResponse(sb);

                return result;
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVListRules", e);
            }
        }

        /// <summary>[Admin] Liste les codes PMV2 </summary>
        /// <param name="session_id">ID de la session 'administrateur'</param>
        /// <returns>Le document XML contenant toutes les informations</returns>
        public string AdminPMVListCodes(string session_id)
        {
            try
            {
                Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

                if (Sioux.IsVerbose)
                {
                    Sioux.Verbose($"AdminPMVListCodes() by {token}");
                }

                WmlLanguagePack wml = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

                StringBuilder sb = s_builder.OpenResponse();

                OutputPmvCodesInfo(sb, true, wml);
                OutputPmvRulesInfo(sb, true, wml); // requière cette fonction car la liste contient les rulex IDs
                OutputRolesInfo(sb, token);
                OutputCostInfo(sb, token.Instance);
                OutputSessionInfo(sb, token);
                OutputServerInfo(sb, false);
                OutputLicenseInfo(sb, false);
                OutputPmvStatus(sb);

                if (Context.Bank.IsReady)
                {
                    s_builder.WriteLine(sb, Context.Bank.Manager.GetVolumetryByCode(), 0);
                }
                string result = s_builder.CloseResponse(sb);
                return result;
            }
            catch (Exception e)
            {
                throw ReportError("AdminPMVListCodes", e);
            }
        }
        #endregion
    }
}
