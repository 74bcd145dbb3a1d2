using System;
using System.Text.RegularExpressions;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Represents transformation parameters
    /// </summary>
    public sealed class XpsTransformationParams
    {
        /// <summary>
        /// The constructor is private, so instances come only from the two factory methods.
        /// </summary>
        XpsTransformationParams()
        {
        }

        /// <summary>
        /// gets of sets if the transformer must keep all pages of the original document
        /// </summary>
        public bool? KeepAllPages
        {
            // Never set to true here: it stays null until some deletion clears a page, then
            // becomes false.
            get;
            set;
        }

        /// <summary>
        /// gets or sets flag for pages keep or deletion
        /// </summary>
        public bool[] PageKeepFlags
        {
            // One entry per page of the job document, true to keep; null for params built by
            // ForXAMLLoading.
            get;
            set;
        }

        /// <summary>
        /// gets or sets flag for force duplex
        /// </summary>
        public bool? ForceDuplex
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets flag for black and white
        /// </summary>
        public bool? ForceBlack
        {
            get;
            set;
        }

        public int? ForceCopyNumber
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets flag for removing pictures
        /// </summary>
        public bool? RemovePictures
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets how to deal with ressources
        /// </summary>
        public XpsRessourceRewriter.RessourceRewritingModes? RessourceRewriting
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets flag for deobfuscating fonts
        /// </summary>
        public bool? FontDeobfuscation
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the package id
        /// </summary>
        public Guid? PackageId
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets flag for converting to Microsoft implementation
        /// </summary>
        public bool? ForceMicrosoftNamespaces
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets flag for forcing toner saving
        /// </summary>
        public bool? ForceTonerSave
        {
            get;
            set;
        }

        /// <summary>
        /// Matches one entry of a page list: a single number or a start-end range, with optional
        /// spaces, ended by a semicolon or the end of input. For "4-6" the single-number branch
        /// matches 4 but fails at the dash, so the regex falls back to the range branch.
        /// </summary>
        static readonly Regex m_humanDeletePageStringRegex = new Regex(
@"\s*((?<singlePage>\d+)|(?<slicePages>(?<slicePagesStart>\d+)\s*-\s*(?<slicePagesEnd>\d+)))\s*(;|$)",
RegexOptions.IgnoreCase |
    RegexOptions.ExplicitCapture |
    RegexOptions.Singleline);

        /// <summary>
        /// creates transformation params from processing program
        /// </summary>
        /// <param name="jobDocument"></param>
        /// <param name="jobProcessingProgram"></param>
        /// <returns></returns>
        public static XpsTransformationParams FromJobProcessingProgram(JobDocument jobDocument, JobProcessingProgram jobProcessingProgram)
        {
            var xpsTransformationParams = new XpsTransformationParams();
            // Flags are sized from the job document's page count, and all start as kept.
            var pageCount = jobDocument.Pages.Count;

            xpsTransformationParams.PageKeepFlags = new bool[pageCount];
            for (int i = 0; i < pageCount; i++)
                xpsTransformationParams.PageKeepFlags[i] = true;

            // Steps are applied in order: a later CopyNumber replaces an earlier one, while
            // deletions accumulate because they only ever clear flags. Commands not listed here
            // are ignored.
            foreach (var processingInstruction in jobProcessingProgram.Steps)
            {
                switch (processingInstruction.Command)
                {
                    case JobProcessingCommand.ToDuplex:
                        xpsTransformationParams.ForceDuplex = true;
                        break;
                    case JobProcessingCommand.ToBlack:
                        xpsTransformationParams.ForceBlack = true;
                        break;
                    case JobProcessingCommand.RemovePictures:
                        xpsTransformationParams.RemovePictures = true;
                        break;
                    case JobProcessingCommand.CopyNumber:
                        // Convert.ToInt32 throws for a value it cannot convert and gives 0 for
                        // null.
                        xpsTransformationParams.ForceCopyNumber = Convert.ToInt32(processingInstruction.Param);
                        break;
                    case JobProcessingCommand.DeletePages:
                        ComputeDeletePages(xpsTransformationParams, processingInstruction.Param);
                        break;
                    case JobProcessingCommand.DeletePagesAfter:
                        ComputeDeletePagesAfter(xpsTransformationParams, processingInstruction.Param);
                        break;
                    case JobProcessingCommand.EconoMode:
                        xpsTransformationParams.ForceTonerSave = true;
                        break;
                }
            }

            return xpsTransformationParams;
        }

        /// <summary>
        /// Builds params for loading a package's XAML. PackageId comes from the package, which the
        /// resource rewriting rule requires. Page flags stay null, so no page deletion applies.
        /// </summary>
        public static XpsTransformationParams ForXAMLLoading(XpsPackage xpsPackage, XpsRessourceRewriter.RessourceRewritingModes ressourceRewritingMode)
        {
            var xpsTransformationParams = new XpsTransformationParams
            {
                RessourceRewriting = ressourceRewritingMode,
                FontDeobfuscation = true,
                ForceMicrosoftNamespaces = true,
                PackageId = xpsPackage.Id,
            };

            return xpsTransformationParams;

        }
        static void ComputeDeletePages(XpsTransformationParams xpsTransformationParams, object param)
        {
            // A null parameter leaves all flags as they are.
            if (param == null)
                return;

            var pageCount = xpsTransformationParams.PageKeepFlags.Length;
            // An array is combined index by index with AND. With 3 pages and flags {true, false},
            // page 2 is cleared and page 3 keeps its flag; entries beyond the page count are
            // ignored.
            if (param is bool[])
            {
                var flags = ((bool[])param);
                var length = flags.Length;
                for (int fromIndex = 0, toIndex = 0;
                    fromIndex < length && /*params may be bigger than current document*/ toIndex < pageCount;
                    fromIndex++, toIndex++)
                {
                    xpsTransformationParams.PageKeepFlags[toIndex] &= flags[fromIndex];
                    if (!xpsTransformationParams.PageKeepFlags[toIndex])
                        xpsTransformationParams.KeepAllPages = false;
                }
            }
            else if (param is string)
            {
                // Entries are one-based page numbers; on 8 pages, "2; 4-6" clears index 1 and
                // indices 3 to 5.
                var paramString = (string)param;
                var matches = m_humanDeletePageStringRegex.Matches(paramString);
                // A string with no valid entry changes nothing, and text between entries that does
                // not match is skipped without error.
                if (matches.Count == 0)
                    return;

                foreach (Match match in matches)
                {
                    var singlePageGroup = match.Groups["singlePage"];
                    var slicePageGroup = match.Groups["slicePages"];

                    if (singlePageGroup != null && singlePageGroup.Success)
                    {
                        int singlePageIndex;
                        // Page numbers below 1 or above the page count are ignored.
                        if (int.TryParse(singlePageGroup.Value, out singlePageIndex) && singlePageIndex > 0 && singlePageIndex <= pageCount)
                        {
                            xpsTransformationParams.PageKeepFlags[singlePageIndex - 1] = false;
                            xpsTransformationParams.KeepAllPages = false;
                        }
                    }
                    else if (slicePageGroup != null && slicePageGroup.Success)
                    {
                        var slicePageStartGroup = match.Groups["slicePagesStart"];
                        var slicePageEndGroup = match.Groups["slicePagesEnd"];

                        int slicePageStart, slicePageEnd;
                        // A range needs a start of at least 1, a start strictly below the end and
                        // an end within the page count, so "3-3" or "6-4" is ignored.
                        if (int.TryParse(slicePageStartGroup.Value, out slicePageStart) && int.TryParse(slicePageEndGroup.Value, out slicePageEnd) &&
                            slicePageStart > 0 && slicePageStart < slicePageEnd && slicePageEnd <= pageCount)
                        {
                            // Both ends are shifted to zero-based indices, and the loop includes
                            // the end.
                            slicePageStart--;
                            slicePageEnd--;
                            for (int pageNumber = slicePageStart; pageNumber <= slicePageEnd; pageNumber++)
                            {
                                xpsTransformationParams.PageKeepFlags[pageNumber] = false;
                                xpsTransformationParams.KeepAllPages = false;
                            }
                        }
                    }
                }
            }
        }

        static void ComputeDeletePagesAfter(XpsTransformationParams xpsTransformationParams, object param)
        {
            if (param == null)
                return;
            // Only a string parameter is read; any other type is ignored.
            if (param is string)
            {
                var pageCount = xpsTransformationParams.PageKeepFlags.Length;
                var paramString = (string)param;

                int pageNumber;
                // The loop starts at pageNumber on 0-based flags. With 5 pages, "2" clears
                // indices 2 to 4 and keeps the first two pages. A number at or above the page
                // count changes nothing.
                if (int.TryParse(paramString, out pageNumber) && pageNumber < pageCount)
                {
                    for (int i = pageNumber; i < pageCount; i++)
                    {
                        xpsTransformationParams.PageKeepFlags[i] = false;
                        xpsTransformationParams.KeepAllPages = false;
                    }
                }
            }
        }

    }
}
