/*
 * Combines several capability providers, one per AlterFinishingMode, and answers each finishing
 * question by trying the modes in a preferred order. A feature counts as supported when any
 * preferred mode that has a registered provider supports it. AfftectMode uses the same ordering to
 * give each requested modification to the first mode that can carry it out, and leaves the rest
 * unassigned.
 */
using Renvolia.Watchdoc.PDL;
using System;
using System.Collections.Generic;

using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition;

namespace Renvolia.SpoolEditing
{
    public class FinishingCapabilities : IFinishingCapabilities
    {
        /// <summary>
        /// Providers per mode; a mode with no entry here is skipped during the search even if it is
        /// listed as preferred.
        /// </summary>
        public Dictionary<AlterFinishingMode, IFinishingCapabilities> Capabilities { get; set; }
        /// <summary>
        /// Search order: earlier modes win when more than one can handle a request.
        /// </summary>
        public List<AlterFinishingMode> PreferedFinishingAlterMode { get; set; }

        /// <summary>
        /// Both collections are kept by reference, so later changes made by the caller affect the
        /// results.
        /// </summary>
        public FinishingCapabilities(Dictionary<AlterFinishingMode, IFinishingCapabilities> capas, List<AlterFinishingMode> preferedModes)
        {
            Contract.NotNull(capas, nameof(capas));
            Contract.NotNull(preferedModes, nameof(preferedModes));

            Capabilities = capas;
            PreferedFinishingAlterMode = preferedModes;
        }

        /// <summary>
        /// Walks the preferred modes in order and stops at the first registered provider for which
        /// the predicate returns true. With preferences [A, B], no provider for A and B supporting
        /// the feature, the result is true; an empty preference list always gives false.
        /// </summary>
        private bool IsFeatureSupported(Func<IFinishingCapabilities, bool> feature)
        {
            foreach (var option in PreferedFinishingAlterMode)
            {
                if (Capabilities.TryGetValue(option, out var capa))
                {
                    if (feature(capa))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each interface method forwards to the providers with the same arguments and is true if
        /// any preferred provider agrees.
        /// </summary>
        public bool CanAddJobToken(JobDocument job, string spoolLanguage)
        {
            return IsFeatureSupported(c => c.CanAddJobToken(job, spoolLanguage));
        }

        public bool CanChangeBillingCode(JobDocument job, string spoolLanguage, string billingCode)
        {
            return IsFeatureSupported(c => c.CanChangeBillingCode(job, spoolLanguage, billingCode));
        }

        public bool CanChangeComputerName(JobDocument job, string spoolLanguage, string computerName)
        {
            return IsFeatureSupported(c => c.CanChangeComputerName(job, spoolLanguage, computerName));
        }

        public bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
        {
            return IsFeatureSupported(c => c.CanChangeCopies(job, spoolLanguage, nbCopies));
        }

        public bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
        {
            return IsFeatureSupported(c => c.CanChangeDuplexMode(job, spoolLanguage, mode));
        }

        public bool CanChangeTray(JobDocument job, string spoolLanguage, string tray)
        {
            return IsFeatureSupported(c => c.CanChangeTray(job, spoolLanguage, tray));
        }

        public bool CanChangeUserName(JobDocument job, string spoolLanguage, string userName)
        {
            return IsFeatureSupported(c => c.CanChangeUserName(job, spoolLanguage, userName));
        }

        public bool CanDeletePages(JobDocument job, string spoolLanguage)
        {
            return IsFeatureSupported(c => c.CanDeletePages(job, spoolLanguage));
        }

        public bool CanForceMono(JobDocument job, string spoolLanguage)
        {
            return IsFeatureSupported(c => c.CanForceMono(job, spoolLanguage));
        }

        public bool CanForceColor(JobDocument job, string spoolLanguage)
        {
            return IsFeatureSupported(c => c.CanForceColor(job, spoolLanguage));
        }

        public bool CanChangeJobName(JobDocument job, string spoolLanguage, string jobName)
        {
            return IsFeatureSupported(c => c.CanChangeJobName(job, spoolLanguage, jobName));
        }

        /// <summary>
        /// Splits the requested modifications into those a mode can handle, grouped by that mode,
        /// and those none can handle. Example: with preferences [A, B], where A supports only
        /// DeletePages and B supports DeletePages and ChangeTray, the input [DeletePages,
        /// ChangeTray] gives A → [DeletePages], B → [ChangeTray] and an empty remaining list.
        /// Within each list the input order is kept.
        /// </summary>
        public (Dictionary<AlterFinishingMode, List<FinishingModification>> afftectedTransfo, List<FinishingModification> remainingTransfo) AfftectMode(
            List<FinishingModification> transfos, JobDocument job, string spoolLanguage)
        {
            var afftectedTransfo = new Dictionary<AlterFinishingMode, List<FinishingModification>>();
            var remainingTransfo = new List<FinishingModification>();

            foreach (var transfo in transfos)
            {
                // Maps the modification type to the capability question to ask, passing along the
                // type's own value (billing code, copies, tray, names) or the target plexing mode.
                Func<IFinishingCapabilities, bool> predicat = null;
                switch (transfo.Type)
                {
                    case FinishingOption.AddJobToken:
                        predicat = c => c.CanAddJobToken(job, spoolLanguage);
                        break;
                    case FinishingOption.DeletePages:
                        predicat = c => c.CanDeletePages(job, spoolLanguage);
                        break;
                    case FinishingOption.ChangeBillingCode:
                        predicat = c => c.CanChangeBillingCode(job, spoolLanguage, transfo.BillingCode);
                        break;
                    case FinishingOption.ChangeComputerName:
                        predicat = c => c.CanChangeComputerName(job, spoolLanguage, transfo.ComputerName);
                        break;
                    case FinishingOption.ChangeCopies:
                        predicat = c => c.CanChangeCopies(job, spoolLanguage, transfo.NbCopies);
                        break;
                    case FinishingOption.ChangeTray:
                        predicat = c => c.CanChangeTray(job, spoolLanguage, transfo.Tray);
                        break;
                    case FinishingOption.ToMono:
                        predicat = c => c.CanForceMono(job, spoolLanguage);
                        break;
                    case FinishingOption.Color:
                        predicat = c => c.CanForceColor(job, spoolLanguage);
                        break;
                    case FinishingOption.ToDuplexShortEdge:
                        predicat = c => c.CanChangeDuplexMode(job, spoolLanguage, PlexingMode.DuplexShortEdge);
                        break;
                    case FinishingOption.ToSimplex:
                        predicat = c => c.CanChangeDuplexMode(job, spoolLanguage, PlexingMode.Simplex);
                        break;
                    case FinishingOption.ToDuplexLongEdge:
                        predicat = c => c.CanChangeDuplexMode(job, spoolLanguage, PlexingMode.DuplexLongEdge);
                        break;
                    case FinishingOption.ChangeJobName:
                        predicat = c => c.CanChangeJobName(job, spoolLanguage, transfo.JobName);
                        break;
                    case FinishingOption.ChangeUserName:
                        predicat = c => c.CanChangeUserName(job, spoolLanguage, transfo.UserName);
                        break;
                    // Types with no matching question go straight to the remaining list; continue
                    // skips the mode search for them.
                    default:
                        remainingTransfo.Add(transfo);
                        continue;
                }
                var find = false;
                // Same first-match order as IsFeatureSupported, so a modification is assigned
                // exactly where that method would find support.
                foreach (var option in PreferedFinishingAlterMode)
                {
                    if(Capabilities.TryGetValue(option, out var capa))
                    {
                        if(predicat(capa))
                        {
                            // The list for a mode is created on first use, so modes that receive
                            // nothing have no key in the result.
                            if(!afftectedTransfo.TryGetValue(option, out var ltf))
                            {
                                ltf = new List<FinishingModification>();
                                afftectedTransfo[option] = ltf;
                            }
                            ltf.Add(transfo);
                            find = true;
                            // Stopping here keeps each modification in at most one mode's list.
                            break;
                        }
                    }
                }
                // Covers an empty preference list, modes without providers, and providers that all
                // refuse.
                if(!find)
                {
                    remainingTransfo.Add(transfo);
                }
            }

            return (afftectedTransfo, remainingTransfo);
        }
    }
}
