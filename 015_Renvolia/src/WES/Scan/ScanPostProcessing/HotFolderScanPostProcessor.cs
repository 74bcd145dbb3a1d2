/*
 * Hands scanned files to an external hot-folder tool and collects what it returns. The user's
 * choice is stored as an encoded type/lang string in the profile setting that
 * AppendCommandSettingsToProfile adds, and GetCommand decodes it. TriggerPostProcessing resolves
 * that choice to a folder under InputBasePath through GetInputPath, then writes the file there as
 * serverId_fileId plus its extension. Watcher monitors the output path, and ErrorWatcher monitors
 * the error path when one is configured. Both use ExtractIds to get the two ids back from returned
 * file names and report to PostProcessingFinished or PostProcessingError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Scan.HotFolderWatcher;

namespace Renvolia.WES.Scan.ScanPostProcessing
{
    /// <summary>
    /// The command is a (type, lang) pair, and each entry of Commands binds one such pair to a
    /// display label and a subfolder of InputBasePath.
    /// </summary>
    public class HotFolderScanPostProcessor : ScanPostProcessor<(string type, string lang)>
    {

        private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "HotFolderScanPostProcessor");

        public override string Type { get; } = "HotFolder";

        public string ServerId { get; }

        public string InputBasePath { get; }

        public string Label { get; }

        public List<((string type, string lang) cmd, string label, string folder)> Commands { get; }

        public HotFolderWatcher.HotFolderWatcher Watcher { get; }

        public HotFolderWatcher.HotFolderWatcher ErrorWatcher { get; }

        public HotFolderScanPostProcessor(string id, string name, XmlNode config, string serverId, string label,
            List<((string type, string lang) cmd, string label, string folder)> commands,
            string inputPath, string outputPath, string errorPath, string workingFolder, JsonDatabase jsonDb,
            Func<string, string, Stream, bool, string, CancellationToken, Task> onAfterPostProcessing)
            : base(id, name, config, jsonDb, onAfterPostProcessing)
        {
            ServerId = serverId;
            InputBasePath = inputPath;
            Label = label;
            Commands = commands;
            // Both watchers share the working folder, the 500 argument and ExtractIds. They differ
            // in watched path, boolean flag and callback, so finished and failed outputs reach
            // different base handlers.
            Watcher = new HotFolderWatcher.HotFolderWatcher(serverId, outputPath, true, workingFolder, 500, PostProcessingFinished, ExtractIds);
            // With no error path, ErrorWatcher stays null, which is why Init and Stop call it with
            // the null-conditional operator.
            if (string.IsNullOrEmpty(errorPath)) return;
            ErrorWatcher = new HotFolderWatcher.HotFolderWatcher(serverId, errorPath, false, workingFolder, 500, PostProcessingError, ExtractIds);
        }

        public override void Init(CancellationToken? linkedToken = null)
        {
            this.Watcher.Start(linkedToken);
            this.ErrorWatcher?.Start(linkedToken);
            base.Init(linkedToken);
        }

        public override void Stop()
        {
            this.Watcher.Stop();
            this.ErrorWatcher?.Stop();
            base.Stop();
        }

        /// <summary>
        /// Decodes the value offered by the setting from AppendCommandSettingsToProfile. Example: a
        /// stored value of PostProcessingPrefix + "pdf" + CommandSeparatorChar + "fr" passes the
        /// prefix check, is stripped and split into two parts, and gives ("pdf", "fr"). A missing
        /// or unprefixed value gives (null, null).
        /// </summary>
        public override (string type, string lang) GetCommand(JsonObject userSelectedValue)
        {
            string postProcessingValue = userSelectedValue.Get<string>(Tokens.PostProcessingPrefix + Id);
            if (string.IsNullOrEmpty(postProcessingValue))
            {
                if (Sioux.IsWarning) Sioux.Warning("PostProcessing[" + Id + "] Cannot find command in user selected values...");
                return (null, null);
            }
            if (!postProcessingValue.StartsWith(Tokens.PostProcessingPrefix, StringComparison.Ordinal))
            {
                if (Sioux.IsWarning) Sioux.Warning("PostProcessing[" + Id + "] command does not have the expected format, value is " + postProcessingValue);
                return (null, null);
            }
            string postProcessingCommand = postProcessingValue.Substring(Tokens.PostProcessingPrefix.Length);
            string[] tmpSplit = postProcessingCommand.Split(new[] {Tokens.CommandSeparatorChar});

            // A single part returns (type, null). More than two parts fall through after the
            // warning, and the first two are used.
            if (tmpSplit.Length != 2)
            {
                if (Sioux.IsWarning) Sioux.Warning($"PosProcessing[{Id}] command does not have the expected format, after split found {tmpSplit.Length} items, value is {postProcessingValue}");
                if (tmpSplit.Length == 0) return (null, null);
                if (tmpSplit.Length == 1) return (tmpSplit[0], null);
            }

            string type = tmpSplit[0];
            string lang = tmpSplit[1];

            return (type, lang);
        }


        /// <summary>
        /// Adds one to every existing display position. It then adds a setting keyed
        /// PostProcessingPrefix + Id whose choices encode each command as prefix + type + separator
        /// + lang, the exact form GetCommand parses back.
        /// </summary>
        protected override void AppendCommandSettingsToProfile(ProfileDetails profile)
        {

            foreach (KeyValuePair<string, ScanSettingValues> settings in profile.AvailableSettings)
            {
                if (settings.Value.DisplayPosition.HasValue) settings.Value.DisplayPosition = settings.Value.DisplayPosition.Value + 1;
            }

            profile.AvailableSettings.Add(Tokens.PostProcessingPrefix + Id, ScanSettingValues.FromValues(Commands.Select(c => $"{Tokens.PostProcessingPrefix}{c.cmd.type}{Tokens.CommandSeparatorChar}{c.cmd.lang}").ToList(), true, 0, 0));
        }

        /// <summary>
        /// Throws InvalidOperationException when no folder resolves for the command. Otherwise the
        /// folder is created on demand and the scan is copied into it.
        /// </summary>
        protected override async Task TriggerPostProcessing(string id, string extension, (string type, string lang) command, Stream fileContent, CancellationToken ct)
        {
            Contract.NotNull(id, nameof(id));
            Contract.NotNull(fileContent, nameof(fileContent));

            string destPath = GetInputPath(command);

            if (!string.IsNullOrEmpty(destPath) && !Directory.Exists(destPath))
                Directory.CreateDirectory(destPath);

            if (string.IsNullOrEmpty(destPath))
            {
                if (Sioux.IsWarning) Sioux.Warning($"Scan[{id}] cannot process file, unable to retreive path for command={command}");
                throw new InvalidOperationException("unable to process file[" + id + "]");
            }

            // Example: ServerId "S1", id "42" and extension ".pdf" give S1_42.pdf, which
            // ExtractIds turns back into ("S1", "42") when a watcher sees the result.
            string destFile = Path.Combine(destPath, MakeFileName(this.ServerId, id) + extension);
            using (FileStream file = File.OpenWrite(destFile))
            {
                // Seekable streams are rewound so the whole content is copied even if it was read
                // before. Non-seekable streams are copied from their current position.
                if (fileContent.CanSeek) fileContent.Seek(0, SeekOrigin.Begin);
                await fileContent.CopyToAsync(file);
            }
        }

        private string MakeFileName(string serverId, string fileId)
        {
            return serverId + "_" + fileId;
        }

        /// <summary>
        /// Drops the extension, splits on underscores while skipping empty parts, and takes the
        /// first two parts. The round trip with MakeFileName holds only while neither id contains
        /// an underscore.
        /// </summary>
        private (string serverId, string fileId) ExtractIds(string fileName)
        {
            fileName = Path.GetFileNameWithoutExtension(fileName);
            string[] splits = fileName.Split(new[] { "_" }, StringSplitOptions.RemoveEmptyEntries);

            string serverId = splits[0];
            string fileId = splits[1];

            return (serverId, fileId);
        }

        /// <summary>
        /// An exact type-and-lang match wins. Otherwise, entries sharing either field become
        /// candidates: a single candidate is used directly, and among several the first with the
        /// same type is preferred, then the first with the same lang, then the first candidate.
        /// Returns null when no entry shares either field.
        /// </summary>
        private string GetInputPath((string type, string lang) command)
        {

            List<((string type, string lang) cmd, string label, string folder)> availables = new List<((string type, string lang) cmd, string label, string folder)>();

            string destFolder = null;
            foreach (((string type, string lang) cmd, string label, string folder) in Commands)
            {

                if (cmd.type == command.type && cmd.lang == command.lang)
                {
                    destFolder = folder;
                    break;
                }

                // Only entries before an exact match are collected, because the loop breaks on
                // that match.
                if (cmd.type == command.type || cmd.lang == command.lang)
                {
                    //accept only type or lang match
                    availables.Add((cmd, label, folder));
                }
            }

            if (string.IsNullOrEmpty(destFolder) && availables.Count == 0)
            {
                if (Sioux.IsWarning) Sioux.Warning($"PostProcessor[{Id}] Unknown path for command {command}...");
                return null;
            }

            if (string.IsNullOrEmpty(destFolder))
            {
                if (availables.Count == 1)
                {
                    destFolder = availables[0].folder;
                }
                else if (availables.Count > 1)
                {
                    if (Sioux.IsWarning) Sioux.Warning($"PostProcessor[{Id}] Found {availables.Count} distinct potential matches for command {command}, candidates are {string.Join("|", availables.Select(c => c.cmd))} choosing best match");

                    //we at least have a match on type
                    List<((string type, string lang) cmd, string label, string folder)> matchingTypes = availables.Where(c => c.cmd.type == command.type).ToList();

                    // Example: Commands (pdf,fr)->a and (docx,en)->b with command (pdf,en) give no
                    // exact match and two candidates. The type filter keeps (pdf,fr), so folder a
                    // is used.
                    if (matchingTypes.Count > 0)
                    {
                        var destination = matchingTypes[0];
                        if (Sioux.IsInfo) Sioux.Info($"PostProcessor[{Id}] using {destination.cmd} to match {command}, seems to be best match");
                        destFolder = destination.folder;
                    }
                    else
                    {
                        if (Sioux.IsWarning) Sioux.Warning($"PostProcessor[{Id}] could not find any type match, trying to match lang...");

                        ((string type, string lang) cmd, string label, string folder) destination = availables.FirstOrDefault(c => c.cmd.lang == command.lang);
                        // FirstOrDefault on a tuple returns all-null fields when no candidate
                        // shares the lang, so this test catches that case and falls back to the
                        // first candidate.
                        if (destination.cmd.type == null && destination.cmd.lang == null && destination.label == null && destination.folder == null) destination = availables[0];
                        if (Sioux.IsInfo) Sioux.Info($"PostProcessor[{Id}] using {destination.cmd} to match {command}, seems to be best match");
                        destFolder = destination.folder;
                    }
                }

            }

            return Path.Combine(InputBasePath, destFolder);
        }

        /// <summary>
        /// Keys and values mirror what AppendCommandSettingsToProfile adds: each encoded command
        /// maps to its label, and the setting key maps to Label. Dictionary.Add throws if two
        /// commands share both type and lang.
        /// </summary>
        public override Dictionary<string, string> GetLabels()
        {
            var result = new Dictionary<string, string>(Commands.Count + 1);
            foreach (((string type, string lang) cmd, string label, string folder) in Commands)
            {
                result.Add($"{Tokens.PostProcessingPrefix}{cmd.type}{Tokens.CommandSeparatorChar}{cmd.lang}", label);
            }

            result.Add(Tokens.PostProcessingPrefix + Id, Label);
            return result;
        }

        public override void Dispose()
        {
            this.Watcher.Dispose();
        }
    }
}
