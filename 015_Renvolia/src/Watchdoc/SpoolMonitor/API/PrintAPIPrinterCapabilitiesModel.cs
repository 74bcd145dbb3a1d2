/*
 * JSON model of printer capabilities, with helpers that turn IPP supported/default keyword sets
 * into its lists. Each FromIppKeywords helper returns null when no attribute is given. Otherwise
 * it walks the supported keywords in order and marks an entry as default when its keyword equals
 * the IPP default by case-sensitive string equality. Media sizes pass through unchanged, while
 * color and plexing keywords are translated to PrintAPI names and unknown ones are dropped. Trays
 * are built from a single keyword each, with the id reused for every text field.
 */
using System.Collections.Generic;
using Renvolia.SpoolEditing.IppAttributes.Models;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor.API
{
    public class PrinterCapabilitiesModel
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("supportedDocumentTypes")]
        public List<string> SupportedDocumentTypes { get; set; }

        [JsonProperty("inputTrays")]
        public List<Tray> InputTrays { get; set; }

        [JsonProperty("mediaSizes")]
        public List<SupportedMediaSize> MediaSizes { get; set; }

        [JsonProperty("plexingModes")]
        public List<SupportedPlexingMode> PlexingModes { get; set; }

        [JsonProperty("colorModes")]
        public List<SupportedColorMode> ColorMode { get; set; }

        [JsonProperty("copies")]
        public CopiesSupported Copies { get; set; }
    }

    public sealed class CopiesSupported
    {
        [JsonProperty("min")]
        public int Min { get; set; }

        [JsonProperty("max")]
        public int Max { get; set; }

        [JsonProperty("default")]
        public int Default { get; set; }
    }

    public sealed class SupportedMediaSize
    {
        [JsonProperty("mediaType")]
        public string MediaType { get; set; }

        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        public static List<SupportedMediaSize> FromIppKeywords(SupportedWithDefault<string>? ippKeywords)
        {
            // A missing attribute gives null rather than an empty list; an attribute with no
            // supported keywords gives an empty list.
            if (ippKeywords == null) return null;

            var result = new List<SupportedMediaSize>();
            // The attribute is a nullable struct, so after the null check .Value exposes its
            // Supported and Default members.
            foreach (var value in ippKeywords.Value.Supported)
            {
                result.Add(
                    new SupportedMediaSize
                    {
                        IsDefault = value == ippKeywords.Value.Default,
                        MediaType = value
                    });
            }
            return result;
        }
    }

    public sealed class SupportedColorMode
    {
        [JsonProperty("colorMode")]
        public string ColorMode { get; set; }

        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        public static List<SupportedColorMode> FromIppKeywords(SupportedWithDefault<string>? ippKeywords)
        {
            if (ippKeywords == null) return null;

            var result = new List<SupportedColorMode>();
            foreach (var value in ippKeywords.Value.Supported)
            {
                string colorModeAsPrintAPIKeyword;
                // Example: supported auto, color, process-monochrome with default color gives Auto
                // (not default) and Color (default); process-monochrome has no mapping and is
                // skipped.
                switch (value)
                {
                    case "auto": //Auto detect
                        {
                            colorModeAsPrintAPIKeyword = "Auto";
                            break;
                        }
                    case "monochrome": //Print as grey scale
                        {
                            colorModeAsPrintAPIKeyword = "Monochrome";
                            break;
                        }
                    case "color": //Print as color
                        {
                            colorModeAsPrintAPIKeyword = "Color";
                            break;
                        }
                    default: //Ignore not known color mode
                        colorModeAsPrintAPIKeyword = null;
                        break;
                }
                // Null from the default branch marks a keyword to drop, so only the three known
                // modes are added.
                if (!string.IsNullOrEmpty(colorModeAsPrintAPIKeyword))
                {
                    result.Add(
                    new SupportedColorMode
                    {
                        IsDefault = value == ippKeywords.Value.Default,
                        ColorMode = colorModeAsPrintAPIKeyword
                    });
                }
            }
            return result;
        }
    }

    public sealed class SupportedPlexingMode
    {
        [JsonProperty("plexingMode")]
        public string PlexingMode { get; set; }

        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        public static List<SupportedPlexingMode> FromIppKeywords(SupportedWithDefault<string>? ippKeywords)
        {
            if (ippKeywords == null) return null;

            var result = new List<SupportedPlexingMode>();
            foreach (var value in ippKeywords.Value.Supported)
            {
                // one-sided becomes Simplex, two-sided-long-edge becomes DuplexLongEdge and
                // two-sided-short-edge becomes DuplexShortEdge. There is no default branch, so any
                // other keyword adds nothing.
                switch (value)
                {
                    case "one-sided":
                        {
                            result.Add(new SupportedPlexingMode
                            {
                                IsDefault = value == ippKeywords.Value.Default,
                                PlexingMode = "Simplex"
                            });
                            break;
                        }
                    case "two-sided-long-edge":
                        {
                            result.Add(new SupportedPlexingMode
                            {
                                IsDefault = value == ippKeywords.Value.Default,
                                PlexingMode = "DuplexLongEdge"
                            });
                            break;
                        }
                    case "two-sided-short-edge":
                        {
                            result.Add(new SupportedPlexingMode
                            {
                                IsDefault = value == ippKeywords.Value.Default,
                                PlexingMode = "DuplexShortEdge"
                            });
                            break;
                        }
                }
            }
            return result;
        }
    }

    public sealed class Tray
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("localizedName")]
        public string LocalizedName { get; set; }

        [JsonProperty("localizedDescription")]
        public string LocalizedDescription { get; set; }

        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// The raw IPP keyword is used as both the localized name and the description. IsDefault
        /// stays false because no default is known here.
        /// </summary>
        public static Tray FromIppKeyword(string trayId)
        {
            return new Tray
            {
                Id = trayId,
                LocalizedName = trayId,
                LocalizedDescription = trayId
            };
        }
    }

}
