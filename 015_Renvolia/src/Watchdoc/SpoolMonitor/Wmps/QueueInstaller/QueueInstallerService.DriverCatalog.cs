/*
 * Unpacks a driver archive from the driver store into a new GUID-named folder under a ".reserved"
 * subfolder of the driver store path. It then checks the archive's catalog file, installs the
 * driver package from its .inf file and deletes the folder. Progress is reported through
 * SendFeedback messages, each tagged with the operation id and the shared feedback counter. One
 * "Driver" progress entry is also sent, marked either Success or Failed. Each validation failure
 * throws InvalidOperationException, and a finally block removes the temporary folder whether
 * installation succeeded or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.IO.Compression;
using Renvolia.Runtime;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	public partial class QueueInstallerService
	{
		/// <summary>
		/// Requires Driver.ModelDescription to supply PackageId, CatPath and PathToInf, and
		/// Driver.ModelInfos to supply the name and version used in feedback and installation.
		/// </summary>
		private async Task CheckCatAndInstallDriver(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			await this.SendFeedback("Preparing target directory for driver unzip...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			string driverStorePath = this.GetDriverStorePath();

			Guid guid = Guid.NewGuid();
			string directoryName = guid.ToString();
			// The shared ".reserved" parent is created only when missing; each call adds its own
			// GUID child beneath it.
			driverStorePath = Path.Combine(driverStorePath, ".reserved");

			if (!Directory.Exists(driverStorePath))
			{
				Directory.CreateDirectory(driverStorePath);
			}

			driverStorePath = Path.Combine(driverStorePath, directoryName);
			// This check runs before the try/finally, so a folder that already exists is reported
			// as an error and is never deleted by the cleanup below.
			if (Directory.Exists(driverStorePath))
			{
				throw new InvalidOperationException($"Unexpected error while preparing target directory to unzip Driver: The directory '{driverStorePath}' already exists.");
			}

			await this.SendFeedback("Creating target directory for driver unzip...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			try
			{
				try
				{
					Directory.CreateDirectory(driverStorePath);
					await this.SendFeedback($"Successfully created target directory for driver unzip: '{driverStorePath}'. Starting unzip operation...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

					// The archive is disposed as soon as it has been extracted, before any of the
					// checks on its contents.
					using (var archiveFile = this.Watchdoc.DriverStore.GetArchiveFileByPackageId(createQueueParameters.Driver.ModelDescription?.PackageId))
					{
						ZipHelpers.Unzip(archiveFile, driverStorePath);
					}

					await this.SendFeedback($"Successfully unzipped driver archive into '{driverStorePath}'. Starting driver installation...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
					
					// CatPath and PathToInf are checked only after unzipping and are combined with
					// the extraction folder, so they are relative to the archive root.
					if (string.IsNullOrEmpty(createQueueParameters.Driver.ModelDescription?.CatPath))
					{
						throw new InvalidOperationException($"No cat file provided in driver, consider reuploading driver in driver store!");
					}

					var fileLocation = Path.Combine(driverStorePath, createQueueParameters.Driver.ModelDescription.CatPath);

					// A separate GUID serves only as the verifier's temporary id and in the log
					// line, and is independent of the folder name.
					var guidString = Guid.NewGuid().ToString();
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Checking driver integrity with tempId = {guidString}");
					}

					VerifierResult catResponse = WHQLVerifier.CheckDriver(guidString, fileLocation, true);

					// Both flags must hold; for example, a signed catalog that fails validation is
					// still rejected.
					if (!catResponse.IsSigned || !catResponse.IsValid)
					{
						throw new InvalidOperationException("Cannot install driver, did not pass WHQL validation.");
					}
					
					if (string.IsNullOrEmpty(createQueueParameters.Driver.ModelDescription?.PathToInf))
					{
						throw new InvalidOperationException($"Invalid driver configuration (infos.json in Watchdoc Driver Store): path to inf is null...");
					}

					string filepathToInf = Path.Combine(driverStorePath, createQueueParameters.Driver.ModelDescription?.PathToInf);
					// PathToInf being non-empty is not enough; the file must also be present in
					// the extracted content.
					if (!File.Exists(filepathToInf))
					{
						throw new InvalidOperationException($"Wrong Driver configuration (infos.json in Watchdoc Driver Store): After unzipping driver to '{driverStorePath}', the .inf file was not found in '{filepathToInf}'");
					}

					this.WinApi.InstallDriverPackage(
						createQueueParameters.Driver.ModelInfos.DriverName,
						filepathToInf,
						null
					);

					await this.SendProgressFeedback(new ProgressDetailsKvp()
					{
						Key = "Driver",
						Advancement = ItemProgress.Success,
						Value = $"{createQueueParameters.Driver.ModelInfos.DriverName} ({createQueueParameters.Driver.ModelInfos.DriverVersion})",
					}, 0, createQueueParameters.OperationId, feedbackCounter, ct);

					await this.SendFeedback($"Successfully installed driver '{createQueueParameters.Driver.ModelInfos.DriverName}' from .inf file '{filepathToInf}'.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				}
				catch (Exception ex)
				{
					// The failure entry carries the exception message, and the bare rethrow keeps
					// the original stack while letting the finally block run.
					await this.SendProgressFeedback(new ProgressDetailsKvp()
					{
						Key = "Driver",
						Advancement = ItemProgress.Failed,
						Value = $"{createQueueParameters.Driver.ModelInfos.DriverName} ({createQueueParameters.Driver.ModelInfos.DriverVersion})",
						Reason = $"An unexpected exception occured while trying to install driver. Error was: '{ex.Message}'",
					}, 0, createQueueParameters.OperationId, feedbackCounter, ct);
					throw;
				}
			}
			finally
			{
				await this.SendFeedback("Cleaning temporary files created...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

				// The folder may be absent if CreateDirectory itself threw, so deletion is
				// attempted only when it exists.
				if (!Directory.Exists(driverStorePath))
				{
					await this.SendFeedback($"Nothing to clean. '{driverStorePath}' does not exists.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				}
				else
				{
					try
					{
						Directory.Delete(driverStorePath, true);
						await this.SendFeedback($"Successfully cleaned temporary files created. Directory '{driverStorePath}' has been removed.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
					}
					catch (Exception deleteDirectoryException)
					{
						// A delete failure is reported as CreateQueueError but is not rethrown, so
						// the installation's own success or exception is what the caller sees.
						await this.SendFeedback($"Unable to cleanup temporary folder: '{driverStorePath}'. Error was: {deleteDirectoryException.Message}", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
					}
				}
			}
		}
	}
}
