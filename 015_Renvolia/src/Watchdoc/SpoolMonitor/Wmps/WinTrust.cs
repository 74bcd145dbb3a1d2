/*
 * Checks a driver catalog and the files it covers. CheckDriver asks Windows to verify the catalog
 * signature, then reads the catalog's name/hash entries. For each entry it hashes every same-named
 * file under the catalog folder and files the entry as matched, missing or invalid, optionally
 * also listing files the catalog does not cover. The outcome lands in a VerifierResult whose
 * InfFiles is emptied unless the package is both valid and signed. BuildNewArchive then uses the
 * matched files to prune a folder and zip what remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
    public class WHQLVerifier
    {
        private static readonly SiouxSink Sioux = new SiouxSink("Driver", nameof(WHQLVerifier));

        /// <summary>
        /// Missing files do not lower IsValid. Only hash mismatches, hashing errors, unknown
        /// algorithms and, with failOnAddedFiles, extra files do. When the catalog yields no
        /// entries, the method returns early with IsValid false and only the signature result set.
        /// </summary>
        public static VerifierResult CheckDriver(string actionId, string catPath, bool failOnAddedFiles)
        {
            var result = new VerifierResult();
            result.WinVerifyTrustResult = CheckCatSignature(actionId, catPath);

            var checksumsContent = CATManager.ListSecureCatalogFileChecksums(catPath);
            if (checksumsContent == null || checksumsContent.Count == 0)
            {
                if (Sioux.IsWarning) Sioux.Warning($"Driver[{actionId}] cannot check cat file, could not decode it...");
                return result;
            }

            var directoryPath = Path.GetDirectoryName(catPath);
            // Seeded with the catalog itself so it is never reported as added. Every hash-matched
            // file and every cab it references joins it.
            var alreadyProcessedPath = new HashSet<string> { catPath };
            foreach (var checksum in checksumsContent)
            {
                (string fileName, string fileHash, HashAlgorithmName? hashAlgo) cc = checksum;
                // A name can match files in several subfolders. Each candidate is hashed, and
                // every one that matches is recorded.
                var fileInDir = Directory.EnumerateFiles(directoryPath, cc.fileName, SearchOption.AllDirectories).ToList();
                if (fileInDir.Count == 0)
                {
                    result.MissingFiles.Add(cc.fileName);
                    if (Sioux.IsWarning) Sioux.Warning($"Driver[{actionId}] is invalid, file {cc.fileName} is missing");
                    continue;
                }
                if (!cc.hashAlgo.HasValue)
                {
                    result.InvalidFiles.Add(cc.fileName);
                    if (Sioux.IsWarning) Sioux.Warning($"Driver[{actionId}] is invalid, unable to determin hashAlgo for {cc.fileName}");
                    continue;
                }
                try
                {
                    string? fileInDirWithHash = null;
                    foreach (var filePath in fileInDir)
                    {
                        var fileHash = CATManager.GetFileHash(filePath, cc.hashAlgo.Value);
                        if (!string.Equals(fileHash, cc.fileHash, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // The +1 drops the separator, so with directoryPath C:\t\drv, the path
                        // C:\t\drv\x\a.inf becomes x\a.inf.
                        fileInDirWithHash = filePath.Substring(directoryPath.Length + 1);
                        if (!string.IsNullOrEmpty(fileInDirWithHash))
                        {
                            result.AllFiles.Add(fileInDirWithHash);
                            alreadyProcessedPath.Add(filePath);
                            // 16 is the length of the begin marker. Example: for
                            // sub\__BeginCabFile__data.cab__EndCabFile__a.dll, the begin index is
                            // 4, the name starts at 20, the end marker is at 28, and the length
                            // 28-4-16=8 gives data.cab.
                            var cabFile = fileInDirWithHash.IndexOf("__BeginCabFile__", StringComparison.Ordinal);
                            if (cabFile >= 0) //this is a cab file
                            {
                                var cabName = fileInDirWithHash.Substring(cabFile + 16, fileInDirWithHash.IndexOf("__EndCabFile__", StringComparison.Ordinal) - cabFile-16);
                                var cabPath = Directory.EnumerateFiles(directoryPath, cabName, SearchOption.AllDirectories).FirstOrDefault();
                                if (!string.IsNullOrEmpty(cabPath))
                                {
                                    result.AllFiles.Add(cabPath.Substring(directoryPath.Length + 1));
                                    alreadyProcessedPath.Add(cabPath);
                                }
                            }
                            // Only entries whose catalog name ends in .inf feed InfFiles, and
                            // every matching copy is added.
                            if (cc.fileName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                                result.InfFiles.Add(fileInDirWithHash);
                        }
                    }
                    // Still null means no candidate's hash matched this catalog entry.
                    if (string.IsNullOrEmpty(fileInDirWithHash))
                    {
                        result.InvalidFiles.Add(cc.fileName);
                        if (Sioux.IsWarning) Sioux.Warning($"Driver[{actionId}] is invalid, invalid hash for {cc.fileName}");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    result.InvalidFiles.Add(cc.fileName);
                    if (Sioux.IsWarning) Sioux.Warning($"Driver[{actionId}] is invalid, Failed to calculate hash for {cc.fileName}. Error was: '{ex.Message}'");
                    continue;
                }
            }
            // Every file under the catalog folder that was not matched above is recorded relative
            // to that folder.
            if (failOnAddedFiles)
            {
                //now need to check we had not added new files
                foreach (var file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
                    if (!alreadyProcessedPath.Contains(file))
                        result.AddedFiles.Add(file.Substring(directoryPath.Length + 1));
            }
            result.IsValid = result.InvalidFiles.Count == 0 && result.AddedFiles.Count == 0;
            // With InfFiles empty, callers get no .inf to install from an invalid or unsigned
            // package.
            if (!result.IsValid || !result.IsSigned) result.InfFiles = new List<string>();//empty the list so we won't allow the driver usage - fail fast
            return result;
        }

        private static Win32API.WinVerifyTrustResult CheckCatSignature(string actionId, string catPath)
        {
            Win32API.WinTrustData winTrustData = null;
            // The same action GUID is passed to the verify call and to the close call in finally.
            var verifyActionId = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            try
            {
                var fileInfo = new Win32API.WinTrustFileInfo(catPath);
                winTrustData = new Win32API.WinTrustData(fileInfo);

                var result = Win32API.WinVerifyTrust(Win32API.INVALID_HANDLE_VALUE, verifyActionId, winTrustData);
                if (Sioux.IsInfo) Sioux.Info($"Driver[{actionId}] catFile[{Path.GetFileName(catPath)}] WinVerifyTrustReturned {result}");
                return result;
            }
            finally
            {
                //lets cleanup
                if (winTrustData != null)
                {
                    // The second call, with StateAction Close, releases the state WinVerifyTrust
                    // keeps for this data. It runs even if verification threw, and its return
                    // value is ignored.
                    winTrustData.StateAction = Win32API.WinTrustDataStateAction.Close;
                    Win32API.WinVerifyTrust(Win32API.INVALID_HANDLE_VALUE, verifyActionId, winTrustData);
                }
            }
        }
    }

    /// <summary>
    /// As a struct, copies share the same list objects but not scalar fields.
    /// default(VerifierResult) bypasses the constructor and leaves every list null.
    /// </summary>
    public struct VerifierResult
    {
        /// <summary>
        /// False both when no check ran (null) and for any result other than Success.
        /// </summary>
        public bool IsSigned => WinVerifyTrustResult.HasValue && WinVerifyTrustResult.Value == Win32API.WinVerifyTrustResult.Success;
        public Win32API.WinVerifyTrustResult? WinVerifyTrustResult { get; set; }
        public bool IsValid { get; set; }
        public List<string> InfFiles { get; set; }
        public List<string> AllFiles { get; set; }
        public List<string> InvalidFiles { get; set; }
        public List<string> MissingFiles { get; set; }
        public List<string> AddedFiles { get; set; }
        
        public VerifierResult()
        {
            AllFiles = new List<string>();
            InvalidFiles = new List<string>();
            MissingFiles = new List<string>();
            AddedFiles = new List<String>();
            IsValid = false;
            WinVerifyTrustResult = null;
            InfFiles = new List<string>();
        }

        /// <summary>
        /// Deletes under rootPath every file whose path relative to the catalog folder is not in
        /// AllFiles, keeping the catalog itself, then zips all of rootPath. AllFiles holds paths
        /// relative to the catalog folder as CheckDriver built them, so pass the same catalog path.
        /// </summary>
        public byte[] BuildNewArchive(string catPath, string rootPath)
        {
            //first delete files we don't need
            var listFiles = AllFiles.ToHashSet();
            var catDir = Path.GetDirectoryName(catPath);
            foreach (var file in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
            {
                // Strips the catalog folder and its separator. When catDir is empty or the path is
                // too short, the full path is compared instead.
                var fileMinusPath = file.Substring(!string.IsNullOrEmpty(catDir) && file.Length > catDir.Length + 1
                    ? catDir.Length + 1
                    : 0);
                // ToHashSet uses the default case-sensitive comparer, while the catalog path check
                // ignores case.
                if (!listFiles.Contains(fileMinusPath) && !string.Equals(file,catPath, StringComparison.OrdinalIgnoreCase))
                    File.Delete(file);
            }
            //lets make the zip archive of whats left
            byte[] result;
            // The whole archive is built in memory and returned as one byte array.
            using (var ms = new MemoryStream())
            {
                Renvolia.IO.Compression.ZipHelpers.ZipFolderContent(new DirectoryInfo(rootPath), ms, System.IO.Compression.CompressionLevel.Optimal);
                result = ms.ToArray();
            }
            return result;
        }
    }
}
