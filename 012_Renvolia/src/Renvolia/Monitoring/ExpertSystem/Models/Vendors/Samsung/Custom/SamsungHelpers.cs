/*
 * Turns Samsung supply data into common forms: a Samsung color code becomes a MarkerColor, and
 * part and serial numbers are cut out of free-text descriptions. The two extract methods follow
 * the same steps. They find a marker without regard to case, accept a spaced form of it when the
 * compact form is absent, and return the text after the marker up to the first space.
 */
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia.Monitoring.ExpertSystem.Rules;
using System;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Samsung.Supplies;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Samsung.Custom
{
    public static class SamsungHelpers
    {
        /// <summary>
        /// Null gives Unknown. So does SamsungColor.Unknown, and so does any integer cast to
        /// SamsungColor that has no named member, since these reach the final return.
        /// </summary>
        public static MarkerColor ConvertSamsungColorToInkColor(SamsungSupplies.SamsungColor? value)
        {
            if (!value.HasValue)
            {
                return MarkerColor.Unknown;
            }

            switch (value.Value)
            {
                case SamsungSupplies.SamsungColor.Cyan:
                    return MarkerColor.Cyan;

                case SamsungSupplies.SamsungColor.Magenta:
                    return MarkerColor.Magenta;

                case SamsungSupplies.SamsungColor.Yellow:
                    return MarkerColor.Yellow;

                case SamsungSupplies.SamsungColor.Black:
                    return MarkerColor.Black;
            }

            return MarkerColor.Unknown;
        }

        /// <summary>
        /// For "Toner S/N:AB12 OK" the marker is found at 6 and skipped by 4 characters, and the
        /// cut at the next space returns "AB12". Null, empty or marker-free text returns null.
        /// </summary>
        public static string ExtractSamsungSerialFromDescription(string description)
        {
            if (string.IsNullOrEmpty(description))
            {
                return null;
            }

            var jumpOfSNChars = "S/N:".Length;
            var index = description.IndexOf("S/N:", StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                // No syntax difference support
                jumpOfSNChars = "S/N :".Length;
                index = description.IndexOf("S/N :", StringComparison.OrdinalIgnoreCase);
            }

            if (index >= 0)
            {
                var sn = description.Substring(index + jumpOfSNChars);

                // A space straight after the marker gives an empty string, since the cut then
                // happens at position 0. A marker at the very end also gives an empty string. A
                // value with no following space runs to the end of the text.
                var lastIndex = sn.IndexOf(' ');
                if (lastIndex >= 0)
                {
                    sn = sn.Substring(0, lastIndex);
                }

                return sn;
            }

            return null;
        }

        /// <summary>
        /// For "P/N:XY9 S/N:AB12" this returns "XY9". If both marker spellings occur, the compact
        /// "P/N:" form wins wherever it sits.
        /// </summary>
        public static string ExtractSamsungModelFromDescription(string description)
        {
            if (string.IsNullOrEmpty(description))
            {
                return null;
            }

            var jumpOfSNChars = "P/N:".Length;
            var index = description.IndexOf("P/N:", StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                // No syntax difference support
                jumpOfSNChars = "P/N :".Length;
                index = description.IndexOf("P/N :", StringComparison.OrdinalIgnoreCase);
            }

            if (index >= 0)
            {
                var sn = description.Substring(index + jumpOfSNChars);

                var lastIndex = sn.IndexOf(' ');
                if (lastIndex >= 0)
                {
                    sn = sn.Substring(0, lastIndex);
                }

                return sn;
            }

            return null;
        }
    }
}
