/*
 * Answers finishing-capability questions from a map of feature names to flags, built either from
 * the "IppAttrCapabilities" object of an IPP model or from boolean config entries under a path.
 * Each query reduces to a lookup of one Tokens key, where a missing key means false. The job-aware
 * overloads first pass the CanProcessSpool gate and then do the same lookup as the parameterless
 * ones.
 */
using System;
using System.Collections.Generic;

using Renvolia.SpoolEditing;
using Renvolia.Watchdoc.PDL;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Configuration;

namespace Renvolia.FinishingEdition.IppAttributes
{
    public class IppAttributeCapabilities : IFinishingCapabilities
    {
        /// <summary>
        /// Feature name to enabled flag, keyed by Tokens values; never null after construction.
        /// </summary>
        private readonly Dictionary<string, bool> m_capas;
        public IppAttributeCapabilities(Dictionary<string, bool> capas)
        {
            // A null map becomes empty, so every query answers false instead of failing.
            m_capas = capas ?? new Dictionary<string, bool>();
        }
        public IReadOnlyDictionary<string, bool> GetCapabilities()
        {
            return m_capas;
        }

        /// <summary>
        /// A null model or a model without "IppAttrCapabilities" gives an empty map, so all
        /// features report false.
        /// </summary>
        public static IppAttributeCapabilities FromIppModel(JsonObject ippModel)
        {
            var dictionary = ippModel?.Get<Dictionary<string, bool>>("IppAttrCapabilities");
            return new IppAttributeCapabilities(dictionary);
        }

        /// <summary>
        /// Each key is read from path plus "/" plus the lowercased token: with the default path,
        /// Tokens.Copies is read from "ipp-capabilities/copies", and an absent entry defaults to
        /// false. The stored key keeps the token's original casing, so lookups through Tokens still
        /// match.
        /// </summary>
        public static IppAttributeCapabilities FromIppConfig(ConfigNode config, string path = "ipp-capabilities")
        {
            return new IppAttributeCapabilities(new Dictionary<string, bool>
            {
                [Tokens.Mono] = config.GetBoolean(path + "/" + Tokens.Mono.ToLowerInvariant(), false),
                [Tokens.Copies] = config.GetBoolean(path + "/" + Tokens.Copies.ToLowerInvariant(), false),
                [Tokens.Duplex] = config.GetBoolean(path + "/" + Tokens.Duplex.ToLowerInvariant(), false),
                [Tokens.Tray] = config.GetBoolean(path + "/" + Tokens.Tray.ToLowerInvariant(), false),
                [Tokens.ComputerName] = config.GetBoolean(path + "/" + Tokens.ComputerName.ToLowerInvariant(), false),
                [Tokens.UserName] = config.GetBoolean(path + "/" + Tokens.UserName.ToLowerInvariant(), false),
                [Tokens.JobToken] = config.GetBoolean(path + "/" + Tokens.JobToken.ToLowerInvariant(), false),
                [Tokens.BillingCode] = config.GetBoolean(path + "/" + Tokens.BillingCode.ToLowerInvariant(), false),
                [Tokens.DeletePages] = config.GetBoolean(path + "/" + Tokens.DeletePages.ToLowerInvariant(), false),
                [Tokens.ChangeJobName] = config.GetBoolean(path + "/" + Tokens.ChangeJobName.ToLowerInvariant(), false),
            });
        }

        /// <summary>
        /// Job-aware overloads: the job and spool language only reach CanProcessSpool, and once
        /// that passes the result is the stored flag of the named token.
        /// </summary>
        public bool CanForceMono(JobDocument job, string spoolLanguage)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.Mono);
        }

        public bool CanForceColor(JobDocument job, string spoolLanguage)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.Mono);
        }

        /// <summary>
        /// The requested copy count is passed in but the result depends only on the Copies flag.
        /// </summary>
        public bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.Copies);
        }

        /// <summary>
        /// The requested plexing mode is not consulted; one Duplex flag covers every mode.
        /// </summary>
        public bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.Duplex);
        }

        public bool CanChangeTray(JobDocument job, string spoolLanguage, string tray)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.Tray);
        }

        public bool CanChangeComputerName(JobDocument job, string spoolLanguage, string computerName)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.ComputerName);
        }

        public bool CanChangeUserName(JobDocument job, string spoolLanguage, string userName)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.UserName);
        }

        public bool CanAddJobToken(JobDocument job, string spoolLanguage)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.JobToken);
        }

        public bool CanChangeBillingCode(JobDocument job, string spoolLanguage, string code)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.BillingCode);
        }

        public bool CanDeletePages(JobDocument job, string spoolLanguage)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.DeletePages);
        }

        public bool CanChangeJobName(JobDocument job, string spoolLanguage, string jobName)
        {
            if (!CanProcessSpool(job, spoolLanguage)) return false;
            return CanProcessFeature(Tokens.ChangeJobName);
        }

        /// <summary>
        /// Parameterless overloads skip the spool gate and read the flag directly.
        /// </summary>
        public bool CanForceMono()
        {
            return CanProcessFeature(Tokens.Mono);
        }

        public bool CanChangeMediaSize()
        {
            return CanProcessFeature(Tokens.MediaSize);
        }

        public bool CanChangeCopies()
        {
            return CanProcessFeature(Tokens.Copies);
        }

        public bool CanChangeDuplexMode()
        {
            return CanProcessFeature(Tokens.Duplex);
        }

        public bool CanChangeTray()
        {
            return CanProcessFeature(Tokens.Tray);
        }

        public bool CanChangeComputerName()
        {
            return CanProcessFeature(Tokens.ComputerName);
        }

        public bool CanChangeUserName()
        {
            return CanProcessFeature(Tokens.UserName);
        }

        public bool CanAddJobToken()
        {
            return CanProcessFeature(Tokens.JobToken);
        }

        public bool CanChangeBillingCode()
        {
            return CanProcessFeature(Tokens.BillingCode);
        }

        public bool CanDeletePages()
        {
            return CanProcessFeature(Tokens.DeletePages);
        }

        public bool CanChangeJobName()
        {
            return CanProcessFeature(Tokens.ChangeJobName);
        }

        /// <summary>
        /// A null or empty key is rejected by the contract check; a key absent from the map answers
        /// false. Example: with the map {"Copies": true, "Tray": false}, CanChangeCopies gives
        /// true, CanChangeTray gives false, and CanChangeUserName gives false because its key is
        /// missing.
        /// </summary>
        private bool CanProcessFeature(string featureKey)
        {
            Contract.NotNullOrEmpty(featureKey, nameof(featureKey));
            if (m_capas.TryGetValue(featureKey, out bool capaFeature))
            {
                return capaFeature;
            }
            return false;
        }

        private bool CanProcessSpool(JobDocument job, string spoolLanguage)
        {
            return true;
        }

        /// <summary>
        /// Shared feature names used as map keys; FromIppConfig also lowercases them to build
        /// config paths.
        /// </summary>
        public static class Tokens
        {
            public static readonly string Mono = "Mono";
            public static readonly string MediaSize = "MediaSize";
            public static readonly string Copies = "Copies";
            public static readonly string Duplex = "Duplex";
            public static readonly string Tray = "Tray";
            public static readonly string ComputerName = "ComputerName";
            public static readonly string UserName = "UserName";
            public static readonly string JobToken = "JobToken";
            public static readonly string BillingCode = "BillingCode";
            public static readonly string DeletePages = "DeletePages";
            public static readonly string ChangeJobName = "ChangeJobName";
        }
    }
}
