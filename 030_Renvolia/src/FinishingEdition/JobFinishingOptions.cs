/*
 * Holds the finishing settings wanted for one print job: color, duplex, copies, pages to delete,
 * and the user name, job token, billing code, computer name and job name strings, plus a
 * dictionary of enforced modifications keyed by option. MergeWesTicketResult combines this
 * instance with a second one, gated by the target queue's capabilities, and returns a new instance
 * together with a record of what kind of change each category got. AddTransformations writes a
 * list of modifications back into the properties. HasTransformation fills the enforced dictionary
 * on demand and tells whether anything would change, and GetFinishingOptions turns the whole state
 * into a list of modifications, with enforced ones taking precedence per category. ToAppliableOnly
 * and Clear derive a queue-filtered copy or reset the settings, and CopiesMode pairs a copy count
 * with its mode under value equality.
 */
using System;
using System.Collections.Generic;

using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.SpoolEditing;
using Renvolia.SpoolEditing.EditionCapabilities;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.PDL;

namespace Renvolia.FinishingEdition
{
    /// <summary>
    /// Rassemble les options de finishing calculées en fonction des droits et préférences de l'utilisateur. 
    /// </summary>
    public sealed class JobFinishingOptions
    {
        private static readonly SiouxSink Sioux = new SiouxSink("SpoolEdition", "JobFinishingOptions");

        /// <summary>
        /// Get ou set the color expected for the printed spool
        /// </summary>
        public TargetColorMode ColorMode { get; set; }

        /// <summary>
        /// Get ou set the duplex mode expected for the printed spool
        /// </summary>
        public DuplexMode DuplexMode { get; set; }

        /// <summary>
        /// Get ou set the number for copies expected for the printed spool
        /// </summary>
        public CopiesMode CopiesMode { get; set; }

        /// <summary>
        /// The numbers of the pages (1 based index) of the page to delete
        /// </summary>
        public List<int> PagesToDelete { get; set; }

        /// <summary>
        /// Get ou set the user name expected for the printed spool
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Get ou set the job token expected for the printed spool
        /// </summary>
        public string JobToken { get; set; }

        /// <summary>
        /// Get ou set the billing code expected for the printed spool
        /// </summary>
        public string BillingCode { get; set; }

        /// <summary>
        /// Get ou set the computer name expected for the printed spool 
        /// </summary>
        public string ComputerName { get; set; }

        /// <summary>
        /// Get ou set the job name expected for the printed spool
        /// </summary>
        public string JobName { get; set; }

        /// <summary>
        /// At most one modification per option, because the option is the key. HasTransformation
        /// fills it through EnforceTransformations only while it is empty. GetFinishingOptions
        /// emits its values first and then skips every category that has a key here.
        /// ToAppliableOnly does not carry it over.
        /// </summary>
        public Dictionary<FinishingOption, FinishingModification> EnforcedTransformations { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="JobFinishingOptions"/> class.
        /// </summary>
        public JobFinishingOptions()
        {
            // Created empty so the Count checks in HasTransformation and the ContainsKey checks in
            // GetFinishingOptions never meet null. Every other property keeps its type default:
            // strings and PagesToDelete are null, and CopiesMode is the zeroed struct.
            this.EnforcedTransformations = new Dictionary<FinishingOption, FinishingModification>();
        }

        /// <summary>
        /// Merge this options with those reduced from a wes ticket result.
        /// </summary>
        /// <param name="other">Options from WES.</param>
        /// <param name="applySuggestions">If true, suggestions are always applied.</param>
        /// <param name="targetQueueCapa">Instance providing the capabilities for finishing transformations of the target queue.</param>
        /// <param name="job">The job for which the finishing will be performed.</param>
        /// <param name="spoolFormat">The spool format of the job.</param>
        /// <param name="billingCode">The billing code to use.</param>
        /// <returns>A tuple containing the merged options and the details of finishing transformations.</returns>
        public (JobFinishingOptions Options, TransformationsPerformed Performed) MergeWesTicketResult(JobFinishingOptions other, bool applySuggestions, IFinishingCapabilities targetQueueCapa, JobDocument job, string spoolFormat, string billingCode = null)
        {
            // With no second instance the merge compares this instance against itself. For
            // example, a SuggestMono color mode then becomes ForceMono only when applySuggestions
            // is true, and AsIs otherwise.
            if (other == null)
            {
                other = this;
            }

            // Starts zeroed; each category below ORs in a Forced, Suggested or UserDefined flag,
            // and the page loop increments the color and mono deletion counters.
            TransformationsPerformed performed = default;

            // The result is built fresh, so neither input instance is modified. Any string
            // property whose capability check fails stays null in it.
            var mergedFinishingOptions = new JobFinishingOptions();

            if (targetQueueCapa == null)
            {
                // Without queue capabilities, a default SpoolEditionCapabilities instance answers
                // every Can* gate below.
                targetQueueCapa = new SpoolEditionCapabilities();
            }

            // This instance's color mode is examined first; the second instance's mode matters
            // only for suggestions, conversions, or when this side does not force anything.
            if (targetQueueCapa.CanForceMono(job, spoolFormat))
            {
                // Suggested mono is accepted when the other side forces it, converts it, or also
                // suggests it while applySuggestions is true. Any other value on the other side
                // (AsIs, or SuggestMono without applySuggestions) yields AsIs.
                if (this.ColorMode == TargetColorMode.SuggestMono)
                {
                    if (other.ColorMode == TargetColorMode.ForceMono
                       || other.ColorMode == TargetColorMode.SuggestMono && applySuggestions
                       || other.ColorMode == TargetColorMode.ConvertToMono)
                    {
                        mergedFinishingOptions.ColorMode = TargetColorMode.ForceMono;
                        performed.ColorTransformation |= FinishingModificationType.Suggested;
                    }
                    else if (other.ColorMode == TargetColorMode.AsIs || other.ColorMode == TargetColorMode.SuggestMono)
                    {
                        mergedFinishingOptions.ColorMode = TargetColorMode.AsIs;
                    }
                }
                else if (this.ColorMode == TargetColorMode.ConvertToMono)
                {
                    // A conversion request becomes ForceMono when the other side forces, converts
                    // or merely suggests mono; applySuggestions is not consulted here, unlike the
                    // SuggestMono case above.
                    if (other.ColorMode == TargetColorMode.ForceMono
                       || other.ColorMode == TargetColorMode.ConvertToMono
                       || other.ColorMode == TargetColorMode.SuggestMono)
                    {
                        mergedFinishingOptions.ColorMode = TargetColorMode.ForceMono;
                        performed.ColorTransformation |= FinishingModificationType.Suggested;
                    }
                    else if (other.ColorMode == TargetColorMode.AsIs || other.ColorMode == TargetColorMode.ConvertToMono)
                    {
                        mergedFinishingOptions.ColorMode = TargetColorMode.AsIs;
                    }
                }
                else if (this.ColorMode == TargetColorMode.ForceMono)
                {
                    // Forced mono on this side wins whatever the other side holds.
                    mergedFinishingOptions.ColorMode = TargetColorMode.ForceMono;
                    performed.ColorTransformation |= FinishingModificationType.Forced;
                }
                else if (other.ColorMode == TargetColorMode.ForceMono)
                {
                    // Only the other side asks for mono, so the change is recorded as
                    // user-defined.
                    mergedFinishingOptions.ColorMode = TargetColorMode.ForceMono;
                    performed.ColorTransformation |= FinishingModificationType.UserDefined;
                }
                else
                {
                    mergedFinishingOptions.ColorMode = TargetColorMode.AsIs;
                }
            }
            else
            {
                // The queue cannot force mono for this job and format, so color is left as is and
                // no flag is recorded.
                mergedFinishingOptions.ColorMode = TargetColorMode.AsIs;
            }

            // Force modes on this side win outright. Suggest and convert modes accept a matching
            // request from the other side, while an opposite force from the other side overrides
            // them as user-defined.
            if (targetQueueCapa.CanChangeDuplexMode(job, spoolFormat, null))
            {
                if (this.DuplexMode == DuplexMode.ForceDuplex || this.DuplexMode == DuplexMode.ForceSimplex)
                {
                    mergedFinishingOptions.DuplexMode = this.DuplexMode;
                    performed.DuplexTransformation |= FinishingModificationType.Forced;
                }
                else if (this.DuplexMode == DuplexMode.SuggestSimplex)
                {
                    // Example: this side SuggestSimplex and the other side SuggestSimplex give
                    // ForceSimplex flagged Suggested when applySuggestions is true, and AsIs when
                    // it is false.
                    if (other.DuplexMode == DuplexMode.ForceSimplex
                       || other.DuplexMode == DuplexMode.SuggestSimplex && applySuggestions
                       || other.DuplexMode == DuplexMode.ConvertToSimplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.ForceSimplex;
                        performed.DuplexTransformation |= FinishingModificationType.Suggested;
                    }
                    else if (other.DuplexMode == DuplexMode.ForceDuplex)
                    {
                        // The other side's opposite force beats this side's suggestion and is
                        // recorded as user-defined.
                        mergedFinishingOptions.DuplexMode = DuplexMode.ForceDuplex;
                        performed.DuplexTransformation |= FinishingModificationType.UserDefined;
                    }
                    else if (other.DuplexMode == DuplexMode.AsIs || other.DuplexMode == DuplexMode.SuggestSimplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.AsIs;
                    }
                }
                else if (this.DuplexMode == DuplexMode.SuggestDuplex)
                {
                    if (other.DuplexMode == DuplexMode.ForceDuplex
                       || other.DuplexMode == DuplexMode.SuggestDuplex && applySuggestions
                       || other.DuplexMode == DuplexMode.ConvertToDuplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.ForceDuplex;
                        performed.DuplexTransformation |= FinishingModificationType.Suggested;
                    }
                    else if (other.DuplexMode == DuplexMode.ForceSimplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.ForceSimplex;
                        performed.DuplexTransformation |= FinishingModificationType.UserDefined;
                    }
                    else if (other.DuplexMode == DuplexMode.AsIs || other.DuplexMode == DuplexMode.SuggestDuplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.AsIs;
                    }
                }
                else if (this.DuplexMode == DuplexMode.ConvertToDuplex)
                {
                    // Unlike SuggestDuplex, a conversion accepts the other side's ConvertToDuplex
                    // without applySuggestions, but still needs applySuggestions to accept a plain
                    // SuggestDuplex.
                    if (other.DuplexMode == DuplexMode.ForceDuplex
                       || other.DuplexMode == DuplexMode.ConvertToDuplex
                       || other.DuplexMode == DuplexMode.SuggestDuplex && applySuggestions)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.ForceDuplex;
                        performed.DuplexTransformation |= FinishingModificationType.Suggested;
                    }
                    else if (other.DuplexMode == DuplexMode.ForceSimplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.ForceSimplex;
                        performed.DuplexTransformation |= FinishingModificationType.UserDefined;
                    }
                    else if (other.DuplexMode == DuplexMode.AsIs || other.DuplexMode == DuplexMode.ConvertToDuplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.AsIs;
                    }
                }
                else if (this.DuplexMode == DuplexMode.ConvertToSimplex)
                {
                    // Mirror of the ConvertToDuplex case for simplex.
                    if (other.DuplexMode == DuplexMode.ForceSimplex
                       || other.DuplexMode == DuplexMode.ConvertToSimplex
                       || other.DuplexMode == DuplexMode.SuggestSimplex && applySuggestions)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.ForceSimplex;
                        performed.DuplexTransformation |= FinishingModificationType.Suggested;
                    }
                    else if (other.DuplexMode == DuplexMode.ForceDuplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.ForceDuplex;
                        performed.DuplexTransformation |= FinishingModificationType.UserDefined;
                    }
                    else if (other.DuplexMode == DuplexMode.AsIs || other.DuplexMode == DuplexMode.ConvertToSimplex)
                    {
                        mergedFinishingOptions.DuplexMode = DuplexMode.AsIs;
                    }
                }
                else if (other.DuplexMode == DuplexMode.ForceDuplex)
                {
                    mergedFinishingOptions.DuplexMode = DuplexMode.ForceDuplex;
                    performed.DuplexTransformation |= FinishingModificationType.UserDefined;
                }
                else if (other.DuplexMode == DuplexMode.ForceSimplex)
                {
                    mergedFinishingOptions.DuplexMode = DuplexMode.ForceSimplex;
                    performed.DuplexTransformation |= FinishingModificationType.UserDefined;
                }
                else
                {
                    mergedFinishingOptions.DuplexMode = DuplexMode.AsIs;
                }
            }
            else
            {
                // The queue cannot change plexing, so duplex is left as is and no flag is
                // recorded.
                mergedFinishingOptions.DuplexMode = DuplexMode.AsIs;
            }

            // Each case below assigns a new CopiesMode with both fields set. A forced count on
            // this side wins; a suggested count is accepted or overridden depending on the other
            // side; otherwise the other side decides.
            if (targetQueueCapa.CanChangeCopies(job, spoolFormat, null))
            {
                CopiesMode thisCopies = this.CopiesMode;
                CopiesMode otherCopies = other.CopiesMode;

                // Example: this side forces 3 copies, so the result is 3 forced whatever the other
                // side holds.
                if (thisCopies.Mode == NbCopiesMode.ForceNbCopies)
                {
                    mergedFinishingOptions.CopiesMode = new CopiesMode { NbCopies = thisCopies.NbCopies, Mode = NbCopiesMode.ForceNbCopies };
                    performed.CopiesTransformation |= FinishingModificationType.Forced;
                }
                else if (thisCopies.Mode == NbCopiesMode.SuggestNbCopies)
                {
                    // Example: this side suggests 2. If the other side forces 2, the result is 2
                    // flagged Suggested. If the other side forces 4, the next branch gives 4
                    // flagged UserDefined. If the other side is AsIs, the result is AsIs.
                    if (otherCopies.Mode == NbCopiesMode.SuggestNbCopies && applySuggestions
                        || otherCopies.Mode == NbCopiesMode.ForceNbCopies && otherCopies.NbCopies == thisCopies.NbCopies)
                    {
                        mergedFinishingOptions.CopiesMode = new CopiesMode { Mode = NbCopiesMode.ForceNbCopies, NbCopies = thisCopies.NbCopies };
                        performed.CopiesTransformation |= FinishingModificationType.Suggested;
                    }
                    else if (otherCopies.Mode == NbCopiesMode.ForceNbCopies && thisCopies.NbCopies != otherCopies.NbCopies)
                    {
                        mergedFinishingOptions.CopiesMode = new CopiesMode { Mode = NbCopiesMode.ForceNbCopies, NbCopies = otherCopies.NbCopies };
                        performed.CopiesTransformation |= FinishingModificationType.UserDefined;
                    }
                    else if (otherCopies.Mode == NbCopiesMode.AsIs || otherCopies.Mode == NbCopiesMode.SuggestNbCopies)
                    {
                        mergedFinishingOptions.CopiesMode = new CopiesMode { Mode = NbCopiesMode.AsIs };
                    }
                }
                else if (otherCopies.Mode == NbCopiesMode.AsIs || otherCopies.Mode == NbCopiesMode.SuggestNbCopies)
                {
                    mergedFinishingOptions.CopiesMode = new CopiesMode { Mode = NbCopiesMode.AsIs };
                }
                else
                {
                    // Any other mode on the other side, in practice a forced count, is taken with
                    // its count and recorded as user-defined.
                    mergedFinishingOptions.CopiesMode = new CopiesMode { Mode = NbCopiesMode.ForceNbCopies, NbCopies = otherCopies.NbCopies };
                    performed.CopiesTransformation |= FinishingModificationType.UserDefined;
                }
            }
            else
            {
                // The queue cannot change copies; the count stays zero with AsIs.
                mergedFinishingOptions.CopiesMode = new CopiesMode { Mode = NbCopiesMode.AsIs };
            }

            // Only the other side's page list is used; this instance's own PagesToDelete is
            // ignored. A null list yields null, and an empty list yields an empty list.
            if (targetQueueCapa.CanDeletePages(job, spoolFormat))
            {
                // Pre-sized to the incoming count, since at most that many numbers survive the
                // range filter below.
                mergedFinishingOptions.PagesToDelete = (other.PagesToDelete != null) ? new List<int>(other.PagesToDelete.Count) : null;
                if (other.PagesToDelete != null && other.PagesToDelete.Count > 0)
                {
                    foreach (int pageNumber in other.PagesToDelete)
                    {
                        // Numbers from 0 to job.Pages.Count inclusive are kept; others are dropped
                        // silently. Example: a 10-page job with [3, 12] keeps 3 and drops 12.
                        // Duplicates are kept and counted once per occurrence.
                        if (pageNumber >= 0 && pageNumber <= job.Pages.Count)
                        {
                            // Each kept page is looked up on the job so the deletion is counted as
                            // color or mono in the result.
                            if (job.GetPage(pageNumber).ColorFound)
                            {
                                performed.ColorPagesDeleted++;
                            }
                            else
                            {
                                performed.MonoPagesDeleted++;
                            }

                            mergedFinishingOptions.PagesToDelete.Add(pageNumber);
                        }
                    }
                }
            }
            else
            {
                mergedFinishingOptions.PagesToDelete = null;
            }

            // For each string field below, the other side's value wins when it is neither null nor
            // empty; otherwise this side's value is used. A field whose capability check fails
            // stays null.
            if (targetQueueCapa.CanChangeUserName(job, spoolFormat, null))
            {
                mergedFinishingOptions.UserName = string.IsNullOrEmpty(other.UserName) ? this.UserName : other.UserName;
            }

            if (targetQueueCapa.CanAddJobToken(job, spoolFormat))
            {
                mergedFinishingOptions.JobToken = string.IsNullOrEmpty(other.JobToken) ? this.JobToken : other.JobToken;
            }

            if (targetQueueCapa.CanChangeBillingCode(job, spoolFormat, null))
            {
                // The explicit billingCode argument takes precedence over both instances. Example:
                // argument null, other "" and this "A1" give "A1"; argument "B2" gives "B2"
                // regardless.
                mergedFinishingOptions.BillingCode = !string.IsNullOrEmpty(billingCode) ? billingCode : (string.IsNullOrEmpty(other.BillingCode) ? this.BillingCode : other.BillingCode);
            }

            if (targetQueueCapa.CanChangeComputerName(job, spoolFormat, null))
            {
                mergedFinishingOptions.ComputerName = string.IsNullOrEmpty(other.ComputerName) ? this.ComputerName : other.ComputerName;
            }

            if (targetQueueCapa.CanChangeJobName(job, spoolFormat, null))
            {
                mergedFinishingOptions.JobName = string.IsNullOrEmpty(other.JobName) ? this.JobName : other.JobName;
            }

            return (mergedFinishingOptions, performed);
        }


        /// <summary>
        /// Adds the transformations.
        /// </summary>
        /// <param name="transformations">The transformations.</param>
        public void AddTransformations(List<FinishingModification> transformations)
        {
            // A null or empty list leaves every property unchanged.
            if (transformations == null || transformations.Count == 0)
            {
                return;
            }

            // Entries are applied in list order, so a later entry for the same field overwrites an
            // earlier one. Options not listed in the switch, such as tray or media size, are
            // ignored.
            foreach (var transformation in transformations)
            {
                switch (transformation.Type)
                {
                    // Both duplex edges collapse to ForceDuplex. The edge itself is not stored and
                    // is chosen again by GetFinishingOptions from the job configuration or page
                    // orientation.
                    case FinishingOption.ToDuplexLongEdge:
                    case FinishingOption.ToDuplexShortEdge:
                        this.DuplexMode = DuplexMode.ForceDuplex;
                        break;
                    case FinishingOption.ToSimplex:
                        this.DuplexMode = DuplexMode.ForceSimplex;
                        break;
                    case FinishingOption.ToMono:
                        this.ColorMode = TargetColorMode.ForceMono;
                        break;
                    case FinishingOption.ChangeCopies:
                        // A copy count of zero or less is ignored, and the previous CopiesMode is
                        // kept.
                        if (transformation.NbCopies > 0)
                        {
                            this.CopiesMode = new CopiesMode { NbCopies = transformation.NbCopies, Mode = NbCopiesMode.ForceNbCopies };
                        }
                        break;
                    case FinishingOption.ChangeUserName:
                        this.UserName = transformation.UserName;
                        break;
                    case FinishingOption.AddJobToken:
                        this.JobToken = transformation.JobToken;
                        break;
                    case FinishingOption.ChangeBillingCode:
                        this.BillingCode = transformation.BillingCode;
                        break;
                    case FinishingOption.DeletePages:
                        // PagesToDelete takes whatever list the modification carries, including
                        // null, which clears any earlier selection.
                        this.PagesToDelete = transformation.PageNumbers;
                        break;
                    case FinishingOption.ChangeComputerName:
                        this.ComputerName = transformation.ComputerName;
                        break;
                    case FinishingOption.ChangeJobName:
                        this.JobName = transformation.JobName;
                        break;
                }
            }
        }

        /// <summary>
        /// Checks if there is transformation needed according to the user's preferences.
        /// </summary>
        /// <param name="spoolFormat">Format of the spool.</param>
        /// <param name="job">The job.</param>
        /// <param name="user">The user.</param>
        /// <param name="jobConfig">The job configuration.</param>
        /// <param name="capas">The capabilities.</param>
        /// <param name="enforceTransformations">if set to <c>true</c> [enforce transformations].</param>
        /// <param name="enforcementConfig">The enforcement configuration.</param>
        /// <returns>
        ///   <c>true</c> if a transformation could be applied according to user's preferences, <c>false</c> otherwise.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">job;Cannot be null.</exception>
        public bool HasTransformation(string spoolFormat, JobDocument job, Token user, DesiredJobConfiguration jobConfig, FinishingCapabilities capas, bool enforceTransformations, JsonObject enforcementConfig = null)
        {
            // Both job and spoolFormat must be non-null; spoolFormat is upper-cased below.
            Contract.NotNull(job, nameof(job));
            Contract.NotNull(spoolFormat, nameof(spoolFormat));

            // Enforced modifications are computed only while the dictionary is empty. If the
            // computation returns nothing, it runs again on the next call with enforcement
            // requested. Besides filling the dictionary, EnforceTransformations may set DuplexMode
            // to ForceDuplex.
            if (enforceTransformations && this.EnforcedTransformations.Count == 0)
            {
                this.EnforcedTransformations = this.EnforceTransformations(job, user, enforcementConfig);
            }

            // The format test ignores case, so "pdf" and "PDF" take the same branch.
            if (spoolFormat.ToUpperInvariant() == "PDF")
            {
                // Any enforced modification makes the answer true without further checks; this is
                // handled at the end of the PDF branch.
                if (this.EnforcedTransformations.Count <= 0)
                {
                    // A mono change counts only for a job that has color, when mono is forced here
                    // or requested by the job configuration, and when the capabilities allow it. A
                    // null configuration counts as no request.
                    if (job.ColorFound &&
                      ((this.ColorMode == TargetColorMode.ForceMono ||
                        jobConfig?.Mono == true) &&
                       capas.CanForceMono(job, spoolFormat)))
                    {
                        return true;
                    }

                    // For PDF, the job's current plexing is not compared. Any forced duplex mode,
                    // or any plexing set in the configuration, counts as a change when the
                    // capability check with PlexingMode.Simplex passes.
                    if ((this.DuplexMode == DuplexMode.ForceSimplex ||
                        (jobConfig?.PlexingMode == PlexingMode.DuplexLongEdge || jobConfig?.PlexingMode == PlexingMode.DuplexShortEdge)) ||
                       (this.DuplexMode == DuplexMode.ForceDuplex ||
                        jobConfig?.PlexingMode == PlexingMode.Simplex))
                    {
                        if (capas.CanChangeDuplexMode(job, spoolFormat, PlexingMode.Simplex))
                        {
                            return true;
                        }
                    }

                    // For PDF, any forced non-zero count counts as a change, even if it equals the
                    // job's current count; no capability check is made.
                    if (this.CopiesMode.Mode == NbCopiesMode.ForceNbCopies && this.CopiesMode.NbCopies != 0)
                    {
                        return true;
                    }

                    // The configured count must differ from the job's count, and the capabilities
                    // are asked about a change to 2 copies.
                    if (jobConfig?.NbCopies.HasValue == true && jobConfig.NbCopies != job.NbCopies &&
                        capas.CanChangeCopies(job, spoolFormat, 2))
                    {
                        return true;
                    }

                    if (this.PagesToDelete != null && this.PagesToDelete.Count > 0 && capas.CanDeletePages(job, spoolFormat))
                    {
                        return true;
                    }

                    // A non-empty configured owner or stored user name triggers the check, but the
                    // capabilities are always asked about the stored user name, which may be null
                    // here.
                    if ((!string.IsNullOrEmpty(jobConfig?.Owner) || !string.IsNullOrEmpty(this.UserName)) && capas.CanChangeUserName(job, spoolFormat, this.UserName))
                    {
                        return true;
                    }

                    if (!string.IsNullOrEmpty(this.JobToken) && capas.CanAddJobToken(job, spoolFormat))
                    {
                        return true;
                    }

                    if (!string.IsNullOrEmpty(this.ComputerName) && capas.CanChangeComputerName(job, spoolFormat, this.ComputerName))
                    {
                        return true;
                    }

                    if (!string.IsNullOrEmpty(this.JobName) && capas.CanChangeJobName(job, spoolFormat, this.JobName))
                    {
                        return true;
                    }

                    // Billing code is the last candidate, so false means no category requested a
                    // change that the capabilities allow.
                    return !string.IsNullOrEmpty(this.BillingCode) && capas.CanChangeBillingCode(job, spoolFormat, this.BillingCode);
                }

                return true;
            }

            // Non-PDF formats follow the same sequence, but compare duplex and copies against the
            // job's current state.
            if (this.EnforcedTransformations.Count <= 0)
            {
                if (job.ColorFound &&
                   ((this.ColorMode == TargetColorMode.ForceMono ||
                     jobConfig?.Mono == true) &&
                    capas.CanForceMono(job, spoolFormat)))
                {
                    return true;
                }

                // A duplex job counts when simplex is forced here or the configuration names a
                // duplex edge; a simplex job counts when duplex is forced or the configuration
                // names Simplex. Both directions ask the capabilities with PlexingMode.Simplex.
                if (job.Duplex &&
                   (this.DuplexMode == DuplexMode.ForceSimplex ||
                    (jobConfig?.PlexingMode == PlexingMode.DuplexLongEdge || jobConfig?.PlexingMode == PlexingMode.DuplexShortEdge)))
                {
                    if (capas.CanChangeDuplexMode(job, spoolFormat, PlexingMode.Simplex))
                    {
                        return true;
                    }
                }
                else if (!job.Duplex &&
                        (this.DuplexMode == DuplexMode.ForceDuplex ||
                        jobConfig?.PlexingMode == PlexingMode.Simplex))
                {
                    if (capas.CanChangeDuplexMode(job, spoolFormat, PlexingMode.Simplex))
                    {
                        return true;
                    }
                }

                // Example: for a job printed once, forcing 3 copies returns true, while forcing 1
                // falls through. No capability check is made for copies in this branch.
                if (this.CopiesMode.Mode == NbCopiesMode.ForceNbCopies && this.CopiesMode.NbCopies != job.NbCopies)
                {
                    return true;
                }

                // Here a differing configured count alone returns true, without consulting the
                // capabilities.
                if (jobConfig?.NbCopies.HasValue == true && jobConfig.NbCopies != job.NbCopies)
                {
                    return true;
                }

                if (this.PagesToDelete != null && this.PagesToDelete.Count > 0 && capas.CanDeletePages(job, spoolFormat))
                {
                    return true;
                }

                if ((!string.IsNullOrEmpty(jobConfig?.Owner) || !string.IsNullOrEmpty(this.UserName)) && capas.CanChangeUserName(job, spoolFormat, this.UserName))
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(this.JobToken) && capas.CanAddJobToken(job, spoolFormat))
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(this.ComputerName) && capas.CanChangeComputerName(job, spoolFormat, this.ComputerName))
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(this.JobName) && capas.CanChangeJobName(job, spoolFormat, this.JobName))
                {
                    return true;
                }

                return !string.IsNullOrEmpty(this.BillingCode) && capas.CanChangeBillingCode(job, spoolFormat, this.BillingCode);
            }

            return true;
        }

        /// <summary>
        /// Enforces transformations for a job.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="user">The user.</param>
        /// <param name="enforcementConfig">The enforcement configuration.</param>
        /// <returns>The enforced transformations dictionary.</returns>
        public Dictionary<FinishingOption, FinishingModification> EnforceTransformations(JobDocument job, Token user, JsonObject enforcementConfig)
        {
            // A new dictionary is returned on each call. As a side effect, this instance's
            // DuplexMode can also change.
            Dictionary<FinishingOption, FinishingModification> transformations = new Dictionary<FinishingOption, FinishingModification>();

            // The presence of either metadata key triggers the duplex enforcement unless the
            // configuration sets DisableUniflowDuplexFix to true. A null configuration compares as
            // not true, so the enforcement still applies.
            if (job.MetaExists("fact.COMMENTDNT") || job.MetaExists("fact.COMMENTDT"))
            {
                if (enforcementConfig?.Get<bool?>("DisableUniflowDuplexFix", false) != true)
                {
                    // The edge follows the default page format: landscape pages bind on the short
                    // edge, others on the long edge.
                    if (job.DefaultFormat.IsLandscape)
                    {
                        transformations.Add(FinishingOption.ToDuplexShortEdge, FinishingModification.ToDuplexShortEdge());
                    }
                    else
                    {
                        transformations.Add(FinishingOption.ToDuplexLongEdge, FinishingModification.ToDuplexLongEdge());
                    }

                    // Keeps the preference in step with the enforced duplex entry, so
                    // HasTransformation and MergeWesTicketResult see ForceDuplex as well.
                    this.DuplexMode = DuplexMode.ForceDuplex;
                }
            }

            // The account of the given token replaces the job's user name only when a token is
            // present, the job carries the originating-user metadata, and the configuration
            // explicitly sets ForceChangeUserName to true; a null configuration skips it.
            if (user != null && job.MetaExists("fact.XCPTJOB-ORIGINATING-USER-NAME") && enforcementConfig?.Get<bool>("ForceChangeUserName") == true)
            {
                transformations.Add(FinishingOption.ChangeUserName, FinishingModification.ChangeUserName(user.Account, null));
            }

            return transformations;
        }

        /// <summary>
        /// Gets a list of finishing options that should be performed on a job given its own configuration and user preferences.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="jobConfig">The job configuration.</param>
        /// <returns>A list of finishing options that should be performed on a job during printing.</returns>
        public List<FinishingModification> GetFinishingOptions(JobDocument job, DesiredJobConfiguration jobConfig)
        {
            List<FinishingModification> finishingOptions = new List<FinishingModification>();

            // Enforced modifications come first. Each block below adds its own entry only when no
            // enforced entry exists for that category, so the list holds at most one entry per
            // category.
            finishingOptions.AddRange(this.EnforcedTransformations.Values);

            // Exactly one color entry is added when none is enforced. Mono is used when requested
            // by the configuration or forced here, or when the job has no color or has black
            // forced; otherwise color is kept.
            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ToMono) && !this.EnforcedTransformations.ContainsKey(FinishingOption.Color))
            {
                if (jobConfig?.Mono == true || this.ColorMode == TargetColorMode.ForceMono)
                {
                    finishingOptions.Add(FinishingModification.ToMono());
                }
                else if (!job.ColorFound || job.BlackForced)
                {
                    finishingOptions.Add(FinishingModification.ToMono());
                }
                else
                {
                    finishingOptions.Add(FinishingModification.ToColor());
                }
            }

            // Exactly one plexing entry is added when none is enforced. An edge named by the
            // configuration wins; ForceDuplex without a named edge uses orientation; simplex
            // requests give ToSimplex; otherwise the job's own plexing is reproduced.
            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ToDuplexLongEdge) &&
                !this.EnforcedTransformations.ContainsKey(FinishingOption.ToDuplexShortEdge) &&
                !this.EnforcedTransformations.ContainsKey(FinishingOption.ToSimplex))
            {
                // Example: ForceDuplex with a configuration saying Simplex takes this branch and,
                // on a portrait job, yields ToDuplexLongEdge, because the duplex test runs before
                // the simplex one.
                if (this.DuplexMode == DuplexMode.ForceDuplex || jobConfig?.PlexingMode == PlexingMode.DuplexLongEdge || jobConfig?.PlexingMode == PlexingMode.DuplexShortEdge)
                {
                    if (jobConfig?.PlexingMode == PlexingMode.DuplexLongEdge)
                    {
                        finishingOptions.Add(FinishingModification.ToDuplexLongEdge());
                    }
                    else if (jobConfig?.PlexingMode == PlexingMode.DuplexShortEdge)
                    {
                        finishingOptions.Add(FinishingModification.ToDuplexShortEdge());
                    }
                    else
                    {
                        if (job.DefaultFormat.IsLandscape)
                        {
                            finishingOptions.Add(FinishingModification.ToDuplexShortEdge());
                        }
                        else
                        {
                            finishingOptions.Add(FinishingModification.ToDuplexLongEdge());
                        }
                    }
                }
                else if (this.DuplexMode == DuplexMode.ForceSimplex || jobConfig?.PlexingMode == PlexingMode.Simplex)
                {
                    finishingOptions.Add(FinishingModification.ToSimplex());
                }
                else
                {
                    if (!job.Duplex)
                    {
                        finishingOptions.Add(FinishingModification.ToSimplex());
                    }
                    else
                    {
                        if (job.DefaultFormat.IsLandscape)
                        {
                            finishingOptions.Add(FinishingModification.ToDuplexShortEdge());
                        }
                        else
                        {
                            finishingOptions.Add(FinishingModification.ToDuplexLongEdge());
                        }
                    }
                }
            }

            // A copies entry is always added when none is enforced: the forced count, otherwise
            // the configured count, otherwise the job's own count.
            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ChangeCopies))
            {
                if (this.CopiesMode.Mode == NbCopiesMode.ForceNbCopies)
                {
                    finishingOptions.Add(FinishingModification.ChangeCopies(this.CopiesMode.NbCopies));
                }
                else
                {
                    if (jobConfig != null)
                    {
                        if (jobConfig.NbCopies.HasValue)
                        {
                            finishingOptions.Add(FinishingModification.ChangeCopies(jobConfig.NbCopies.Value));
                        }
                        else
                        {
                            finishingOptions.Add(FinishingModification.ChangeCopies(job.NbCopies));
                        }
                    }
                    else
                    {
                        finishingOptions.Add(FinishingModification.ChangeCopies(job.NbCopies));
                    }
                }
            }

            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ChangeUserName))
            {
                // Only null falls through this chain, so an empty owner or an empty stored name
                // (as left by Clear) is passed on rather than replaced by the job's user name.
                finishingOptions.Add(FinishingModification.ChangeUserName(jobConfig?.Owner ?? this.UserName ?? job.UserName, null));
            }

            // Unlike the identity fields around it, a job token is added only when one is set, so
            // no empty token entry is produced.
            if (!string.IsNullOrEmpty(this.JobToken) && !this.EnforcedTransformations.ContainsKey(FinishingOption.AddJobToken))
            {
                finishingOptions.Add(FinishingModification.AddJobToken(this.JobToken));
            }

            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ChangeBillingCode))
            {
                // After Clear the billing code is an empty string, not null, so the job's code is
                // not used and an empty code is emitted. The same holds for computer name and job
                // name below.
                finishingOptions.Add(
                                     FinishingModification.ChangeBillingCode(this.BillingCode ?? job.Code));
            }

            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ChangeComputerName))
            {
                finishingOptions.Add(FinishingModification.ChangeComputerName(this.ComputerName ?? job.Station));
            }

            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ChangeJobName))
            {
                finishingOptions.Add(FinishingModification.ChangeJobName(this.JobName ?? job.Title));
            }

            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.DeletePages))
            {
                // A deletion entry is added only for a non-empty page list.
                if (this.PagesToDelete != null && this.PagesToDelete.Count > 0)
                {
                    finishingOptions.Add(FinishingModification.DeletePages(this.PagesToDelete));
                }
            }

            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ChangeTray))
            {
                // Tray and media size come only from the job configuration or the enforced set;
                // this class stores neither, and empty values add nothing.
                if (jobConfig?.Tray != null && jobConfig?.Tray.Length > 0)
                {
                    finishingOptions.Add(FinishingModification.ChangeTray(jobConfig?.Tray));
                }
            }

            if (!this.EnforcedTransformations.ContainsKey(FinishingOption.ChangeMediaSize))
            {
                if (jobConfig?.MediaSize != null && jobConfig?.MediaSize.Length > 0)
                {
                    finishingOptions.Add(FinishingModification.ChangeMediaSize(jobConfig?.MediaSize));
                }
            }

            return finishingOptions;
        }

        /// <summary>
        /// Returns a copy of this options with options removed that the queue cannot apply.
        /// The <see cref="EnforcedTransformations"/> are not included in the returned object.
        /// </summary>
        /// <param name="queue">The queue.</param>
        /// <param name="jobId">An optional job id.</param>
        /// <returns>A copy of this options with options removed that the queue cannot apply.</returns>
        public JobFinishingOptions ToAppliableOnly(IPrinterQueue queue, string jobId)
        {
            // The copy starts from constructor defaults, so its enforced dictionary is empty, as
            // stated in the summary.
            var finishingOptions = new JobFinishingOptions();
            // When the queue does not allow spool transformation, the default instance is returned
            // and every setting is dropped.
            if (queue.IsSpoolTransformationEnabled)
            {
                if (this.ColorMode != TargetColorMode.AsIs)
                {
                    finishingOptions.ColorMode = this.ColorMode;
                }

                if (this.DuplexMode != DuplexMode.AsIs)
                {
                    finishingOptions.DuplexMode = this.DuplexMode;
                }

                if (this.CopiesMode.Mode != NbCopiesMode.AsIs)
                {
                    // An AsIs copies mode is not copied, so the result keeps the zeroed struct
                    // rather than this instance's count.
                    finishingOptions.CopiesMode = this.CopiesMode;
                }

                // Applied after the copy above, so a queue without color support always ends with
                // color left as is, even when this side forced mono.
                if (!queue.IsColorCapable)
                {
                    finishingOptions.ColorMode = TargetColorMode.AsIs;
                }

                // The page list is shared by reference with this instance, so later changes to it
                // are visible through both objects.
                finishingOptions.PagesToDelete = this.PagesToDelete;
                finishingOptions.UserName = this.UserName;
                finishingOptions.JobToken = this.JobToken;
                finishingOptions.BillingCode = this.BillingCode;
                finishingOptions.ComputerName = this.ComputerName;
                finishingOptions.JobName = this.JobName;
            }

            return finishingOptions;
        }

        /// <summary>
        /// Clears all options, resetting all to their default states.
        /// </summary>
        public void Clear()
        {
            // PagesToDelete and EnforcedTransformations are left untouched. The strings become
            // empty rather than null: the IsNullOrEmpty checks treat that like null, but the ??
            // fallbacks in GetFinishingOptions do not.
            this.ColorMode = TargetColorMode.AsIs;
            this.DuplexMode = DuplexMode.AsIs;
            this.CopiesMode = new CopiesMode { Mode = NbCopiesMode.AsIs };
            this.UserName = string.Empty;
            this.JobToken = string.Empty;
            this.BillingCode = string.Empty;
            this.ComputerName = string.Empty;
            this.JobName = string.Empty;
        }
    }

    /// <summary>
    /// Represents the number of copies and its mode.
    /// </summary>
    public struct CopiesMode : IEquatable<CopiesMode>
    {
        /// <summary>
        /// Represents the number of copies of a document.
        /// If there is no preselection it will be 0 (No copies change).
        /// </summary>
        public int NbCopies;

        /// <summary>
        /// mode for nb copies : no, suggest or force
        /// </summary>
        public NbCopiesMode Mode;

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Only a boxed CopiesMode can compare equal; null or any other type gives false.
            if (obj is CopiesMode)
            {
                var otherCopiesMode = (CopiesMode)obj;
                return this.Equals(otherCopiesMode);
            }

            return false;
        }

        /// <summary>
        /// Determines whether this instance is equal to other instance of <see cref="CopiesMode" />.
        /// </summary>
        /// <param name="other">The other instance.</param>
        /// <returns>
        ///   <c>true</c> if both object are equal; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(CopiesMode other)
        {
            // Both fields must match, so 2 copies suggested differs from 2 copies forced.
            return other.NbCopies == this.NbCopies && other.Mode == this.Mode;
        }

        /// <summary>
        /// Returns a hash code based on the object's fields.
        /// </summary>
        /// <returns>The object's hash code.</returns>
        public override int GetHashCode()
        {
            // Mixes the count with the mode's underlying value. Example: count 2 and a mode whose
            // value is 1 give 2 * 31 + 1 = 63. Equal instances always produce equal hashes.
            return (this.NbCopies * 31) + (int)this.Mode;
        }
    }
}
