using System;
using System.IO;
using System.Text;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot {
    /// <summary>
    /// Turns part names into memory or file resource paths with their own scheme prefixes, or
    /// returns them unchanged.
    /// </summary>
    public static class XpsRessourceRewriter {
        public enum RessourceRewritingModes {
            /// <summary>
            ///   no rewriting
            /// </summary>
            None,

            /// <summary>
            ///   rewrite ressource path to memory
            /// </summary>
            Memory,

            /// <summary>
            ///   rewrite ressource path to file
            /// </summary>
            File,

            /// <summary>
            ///   rewrite ressource path as it was originally
            /// </summary>
            Undo
        }

        public const string PrefixFile = "wdf://";
        public const string PrefixMemory = "wdm://";

        /// <summary>
        /// A null or empty part name is returned as it is in every mode. None, and any value
        /// outside the enum, also pass the name through unchanged.
        /// </summary>
        public static string Rewrite(RessourceRewritingModes rewritingMode, string partName, Guid? xpsPackageId = null, DirectoryInfo directory = null) {
            if (string.IsNullOrEmpty(partName))
                return partName;

            switch (rewritingMode) {
            case RessourceRewritingModes.Memory:
                return RewriteMemory(partName, xpsPackageId.GetValueOrDefault());
            case RessourceRewritingModes.File:
                return RewriteFile(partName, directory);
            case RessourceRewritingModes.Undo:
                return RewriteUndo(partName);
            default:
                return partName;
            }
        }

        private static string RewriteFile(string partName, DirectoryInfo directory) {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(PrefixFile).Append('/');

            var directoryNameLen = directory.FullName.Length;
            for (int i = 0; i < directoryNameLen; i++) {
                var c = directory.FullName[i];

                if (i == directoryNameLen - 1 && (c == '\\' || c == '/'))
                    break;

                stringBuilder.Append(c == '\\' ? '/' : c);
            }

            stringBuilder.Append(partName);

            return stringBuilder.ToString();
        }

        private static string RewriteMemory(string partName, Guid xpsPackageId) {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(PrefixMemory).Append('/').Append(xpsPackageId.ToString("N")).Append(partName);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the part name as it is.
        /// </summary>
        private static string RewriteUndo(string partName) {
            return partName;
        }
    }
}
