/*
 * Turns HP date strings into nullable DateTime values and pulls a supply model code out of a
 * description, first from groups matched by the shared ExtractParentheses pattern, otherwise from
 * the text after "HP"; empty or unusable input gives null.
 */
using System;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
    /// <summary>
    /// HP Helper Functions
    /// </summary>
    public static partial class HpHelpers
    {

        /// <summary>
        /// Convert HP date string to datetime.
        /// </summary>
        public static DateTime? ConvertHpStringToDateTime(string date)
        {
            if (string.IsNullOrEmpty(date) == false)
            {
                try
                {
                    return Renvolia.Serialization.StringConverters.ParseDateTime(date);
                }
                catch (Exception)
                {
                    // Any parse exception becomes null, so callers never see it.
                    return null;
                }
            }
            return null;
        }


        public static string GetSupplyModelFromDesc(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return null;

            var m = ExtractParentheses.Matches(desc);
            // A single match is returned even if it contains spaces.
            if (m.Count == 1)
            {
                return m[0].Groups["model"].Value.Trim();
            }
            else if (m.Count > 0)
            {
                // With several matches, the first model without a space wins; if every one has a
                // space, the search falls through to the "HP" text.
                for (int i = 0; i < m.Count; i++)
                {
                    string model = m[i].Groups["model"].Value.Trim();
                    if (model.IndexOf(' ') == -1)
                    {
                        return model;
                    }
                }
            }

            int hpIndex = desc.IndexOf("HP", StringComparison.Ordinal);
            if (hpIndex == -1) return null;
            // Skips the two letters; the ordinal search is case sensitive, so "hp" is not found.
            hpIndex += 2;

            string r = desc.Substring(hpIndex).Trim();
            if (r == "ink" || r == "cartridge") return null;

            // For example "HP 12A\00" gives "12A\00" after trimming, then "12A".
            if (r.EndsWith("\\00", StringComparison.Ordinal))
            {
                return r.Substring(0, r.Length - 3);
            }
            return r;
        }

    }
}
