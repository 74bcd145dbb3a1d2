/*
 * Performs the individual steps of setting up a Windows print queue: detecting an already
 * installed driver, choosing a print processor, making sure the port exists, adding the printer,
 * and applying a vendor XML or a saved settings file to it. Every step reports progress through
 * SendFeedback or SendProgressFeedback, tagged with the operation id and sharing one feedback
 * counter, so messages from all steps form one stream for the same operation. Port, printer and
 * settings steps all go through the WinApi wrapper or external tools rather than touching the
 * spooler directly. InstallPrinter requires a print processor to be set already and uses the same
 * port-name rule as InstallPortIfNecessary, so the port step is meant to run before it.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using CliWrap;
	using CliWrap.Builders;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;
	using Microsoft.Win32;

	public partial class QueueInstallerService
	{

		/// <summary>
		/// Returns true as soon as any installed driver has the requested name, compared
		/// case-insensitively, whether or not its version matches; the version only decides whether
		/// the "Driver" progress item is reported as Success or Failed. It returns false only when
		/// no driver of that name is installed.
		/// </summary>
		private async Task<bool> IsDriverAlreadyInstalled(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			await this.SendFeedback("Checking if driver is already installed...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			// Enumerates drivers at info level 6, the level that carries the dwlDriverVersion
			// field used below.
			Win32API.DRIVER_INFO_6[] installedDrivers = this.WinApi.EnumPrinterDrivers6();

			var sameNameDrivers = installedDrivers.Where(d => string.Equals(d.pName, createQueueParameters.Driver.ModelInfos.DriverName, StringComparison.OrdinalIgnoreCase)).ToList();
			if (sameNameDrivers.Any())
			{
				await this.SendFeedback($"Found {sameNameDrivers.Count} drivers already installed with name '{createQueueParameters.Driver.ModelInfos.DriverName}'. Checking version...",
					0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				// Installed versions come packed in dwlDriverVersion and are parsed into a version
				// object first; the null-conditional keeps an unparseable value as null for the
				// comparison instead of throwing.
				var driversWithSameVersion = sameNameDrivers.Where(
					d => DriverHelper.AreEqual(
						DriverHelper.ParseVersion(d.dwlDriverVersion)?.ToString(), 
						createQueueParameters.Driver.ModelInfos.DriverVersion)).ToList();
				if (driversWithSameVersion.Any())
				{
					await this.SendFeedback($"Driver '{createQueueParameters.Driver.ModelInfos.DriverName}' is already installed in version " +
					                        $"'{createQueueParameters.Driver.ModelInfos.DriverVersion}'. We will use it, no driver installation needed.",
						0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
					await this.SendProgressFeedback(new ProgressDetailsKvp
					{
						Key = "Driver", 
						Advancement = ItemProgress.Success,
						Value = $"{createQueueParameters.Driver.ModelInfos.DriverName} ({createQueueParameters.Driver.ModelInfos.DriverVersion})"
					}, 0, createQueueParameters.OperationId, feedbackCounter, ct);
					return true;
				}

				// A same-name driver with another version is reported as a failed driver item,
				// quoting only the first match's version, but the method still returns true below.
				await this.SendProgressFeedback(new ProgressDetailsKvp
				{
					Key = "Driver",
					Advancement = ItemProgress.Failed,
					Value = $"{createQueueParameters.Driver.ModelInfos.DriverName} ({createQueueParameters.Driver.ModelInfos.DriverVersion})",
					Reason = $"Detected already installed driver '{createQueueParameters.Driver.ModelInfos.DriverName}' in version: '{DriverHelper.ParseVersion(sameNameDrivers[0].dwlDriverVersion)}'. " +
					         $"Targeted version was: '{createQueueParameters.Driver.ModelInfos.DriverVersion}'."
				}, 0, createQueueParameters.OperationId, feedbackCounter, ct);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Reads the "driver-store-path" setting and expands it with PathEnv.MapPath; when the
		/// setting is absent it falls back to a "DriverStore" folder under the mapped "%data%"
		/// folder. For example, if "%data%" maps to C:\Data and no setting exists, the result is
		/// C:\Data\DriverStore. Path.GetFullPath turns a relative setting into an absolute path.
		/// </summary>
		private string GetDriverStorePath()
		{
			string driverStorePath = this.Watchdoc.ConfigGeneral.GetString("driver-store-path");
			if (driverStorePath != null) driverStorePath = PathEnv.MapPath(driverStorePath);
			return Path.GetFullPath(driverStorePath ?? Path.Combine(PathEnv.MapPath("%data%"), "DriverStore"));
		}

		/// <summary>
		/// Must only be called when the printer has no print processor yet; otherwise it throws
		/// InvalidOperationException. The returned name is reported as feedback and comes from
		/// PRINT_PROCESSOR_DEFAULT on the path that sets it below.
		/// </summary>
		private async Task<string> GetPrintProcessor(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			Contract.NotNull(createQueueParameters, nameof(createQueueParameters));
			Contract.NotNull(createQueueParameters.Printer, "createQueueParameters.Printer");
			if (!string.IsNullOrEmpty(createQueueParameters.Printer.PrintProcessor))
			{
				throw new InvalidOperationException("Unexpected call of 'GetPrintProcessor'. A print processor has already been specified.");
			}

			string printProcessor = null;
			if (!string.IsNullOrEmpty(printProcessor))
			{
				await this.SendFeedback($"Successfully retrieved print processor from inf file: '{printProcessor}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId,
					feedbackCounter, ct);
			}
			else
			{
				printProcessor = PRINT_PROCESSOR_DEFAULT;
				await this.SendFeedback($"Using default print processor: '{printProcessor}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}

			return printProcessor;
		}

		/// <summary>
		/// Virtual printers always use the port "NUL"; other printers use their configured
		/// PortName, which must not be null. The port is created only when no existing port has
		/// that name, compared case-insensitively.
		/// </summary>
		private async Task InstallPortIfNecessary(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			string portName = createQueueParameters.Printer.IsVirtual ? "NUL" : createQueueParameters.Printer.PortName;
			Contract.NotNull(portName, nameof(portName));

			var existingPorts = this.WinApi.EnumPorts();
			bool hasPort = existingPorts.Any(p => string.Equals(p.pPortName, portName, StringComparison.OrdinalIgnoreCase));
			if (hasPort)
			{
				await this.SendFeedback($"Port '{portName}' already exists. We will use it.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
			else
			{
				await this.SendFeedback($"Port '{portName}' doesnt exist. Creating Port '{portName}' Port number: {9100}, PrinterHostAddress: '{createQueueParameters.Printer.Fqdn}' " +
				                        $"PortNumber: '{9100}', SNMP: {true}...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				// Only the port name is passed to the WinApi wrapper here, so the feedback text
				// above reflects the message, not arguments of this call.
				this.WinApi.AddTcpIpPort(portName);
				await this.SendFeedback($"Successfully created TCP/IP port '{portName}':9100", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
		}

		/// <summary>
		/// Builds a slash-separated path of geo site names by walking from the given site up
		/// through its parents, leaving out the root. For example, for the chain root &gt; Europe
		/// &gt; Paris &gt; Floor2, starting at Floor2, the loop yields "Floor2", then
		/// "Paris/Floor2", then "Europe/Paris/Floor2" and stops at the root. Returns null when the
		/// site is not found or is itself the root.
		/// </summary>
		private string GetLocations(string geoSiteId)
		{
			string locations = null;

			var geoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(geoSiteId, false);
			while (geoSite != null && !geoSite.IsRoot)
			{
				// Each parent's name is prepended, so the final string reads from the top-level
				// site down to the starting one.
				locations = locations == null ? geoSite.Name : geoSite.Name + "/" + locations;
				geoSite = geoSite.Parent;
			}

			return locations;
		}

		/// <summary>
		/// Validates that printer name, port name, print processor and driver name are all
		/// non-empty, then asks the WinApi wrapper to add the printer; an empty or null error
		/// string from AddPrinter means success. If every attempt fails, it throws
		/// InvalidOperationException carrying the last error.
		/// </summary>
		private async Task InstallPrinter(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(createQueueParameters.Printer.PrinterName, "createQueueParameters.Printer.PrinterName");
			string portName = createQueueParameters.Printer.IsVirtual ? "NUL" : createQueueParameters.Printer.PortName;
			Contract.NotNullOrEmpty(portName, nameof(portName));
			Contract.NotNullOrEmpty(createQueueParameters.Printer.PrintProcessor, "createQueueParameters.Printer.PrintProcessor");
			Contract.NotNullOrEmpty(createQueueParameters.Driver.ModelInfos.DriverName, "createQueueParameters.Driver.ModelInfos.DriverName");

			await this.SendFeedback($"Installing printer '{createQueueParameters.Printer.PrinterName}', Processor: '{createQueueParameters.Printer.PrintProcessor}' on port: '{portName}' " +
			                        $"using driver '{createQueueParameters.Driver.ModelInfos.DriverName}'...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			// With maxTry at 1 the loop below makes a single attempt; raising it gives more
			// attempts, each one reported with its try number.
			const int maxTry = 1;

			int iteration = 0;
			bool printerInstalled = false;
			string error = null;
			// An explicit WindowsLocation wins; otherwise the Location value is treated as a geo
			// site id and expanded to its site path, and with neither set the printer gets a null
			// location.
			string locations = createQueueParameters.Printer.WindowsLocation ?? (createQueueParameters.Printer.Location != null ? this.GetLocations(createQueueParameters.Printer.Location) : null);
			while (!printerInstalled && iteration < maxTry)
			{
				iteration++;
				error = this.WinApi.AddPrinter(
					createQueueParameters.Printer.PrinterName,
					createQueueParameters.Printer.PrintProcessor,
					portName,
					createQueueParameters.Driver.ModelInfos.DriverName,
					locations,
					createQueueParameters.Printer.Comment,
					createQueueParameters.Printer.IsShared,
					createQueueParameters.Printer.IsPublished);
				printerInstalled = string.IsNullOrEmpty(error);

				if (!printerInstalled)
				{
					await this.SendFeedback($"Try[{iteration}]: Failed to install printer '{createQueueParameters.Printer.PrinterName}'. Processor: '{createQueueParameters.Printer.PrintProcessor}' on port: '{portName}' using driver '{createQueueParameters.Driver.ModelInfos.DriverName}'. Error was: '{error}'",
						0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
				}
			}


			if (printerInstalled)
			{
				await this.SendFeedback($"Successfully installed printer '{createQueueParameters.Printer.PrinterName}'. Processor: '{createQueueParameters.Printer.PrintProcessor}' on port: '{portName}' using driver '{createQueueParameters.Driver.ModelInfos.DriverName}'",
					0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
			else
			{
				throw new InvalidOperationException($"Failed to install printer '{createQueueParameters.Printer.PrinterName}'. Error was: '{error}'");
			}
		}

		/// <summary>
		/// Reports, for color and for duplex separately, whether the nullable flag leaves the
		/// property unchanged (null) or which override value was requested (true or false).
		/// </summary>
		private async Task ApplyColorAndDuplex(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			if (createQueueParameters.Printer.IsColor == null)
			{
				await this.SendFeedback("Color printer property unchanged.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
			else
			{
				await this.SendFeedback($"Overriding Color capabilities on queue: [{(createQueueParameters.Printer.IsColor == true ? "Color capable" : "Black and white")}]", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}

			if (createQueueParameters.Printer.IsDuplex == null)
			{
				await this.SendFeedback("Duplex printer property unchanged.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
			else
			{
				await this.SendFeedback($"Overriding Duplex capabilities on queue: [{(createQueueParameters.Printer.IsDuplex == true ? "Duplex capable" : "Simplex")}]", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
		}

		/// <summary>
		/// Stores the model's config XML from the driver store as CommonConfiguration.xml under
		/// ".reserved/xerox_configs" in the driver store folder, then points the vendor driver's
		/// registry configuration at that folder. Each failure is reported as a Failed
		/// "ApplyConfig" progress item and ends the method without throwing.
		/// </summary>
		private async Task ApplyXml(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			await this.SendFeedback("Applying config file... of type Xerox xml (.xml)", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			// The model description id is the key used to fetch the XML from the driver store, so
			// without it there is nothing to copy.
			if (createQueueParameters.Driver.ModelDescription?.Id == null)
			{
				await this.SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "ApplyConfig",
					Advancement = ItemProgress.Failed,
					Value = "Config xml",
					Reason = "Could not find the Config file to apply. (ModelDescription Id is null.)"
				}, 0, createQueueParameters.OperationId, feedbackCounter, ct);

				await this.SendFeedback($"No config file to apply. Model Description: (Id(of config.xml)= null);PackageId='{createQueueParameters.Driver.ModelDescription?.PackageId}'", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);

				return;
			}

			await this.SendFeedback($"Looking for temporary folder to store config file... Looking for Config parameter driver-store-path...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			string basePath = this.GetDriverStorePath();

			// The fixed folder name means every queue shares one CommonConfiguration.xml, which
			// each call overwrites with the current model's file.
			basePath = Path.Combine(basePath, ".reserved/xerox_configs");

			if (!Directory.Exists(basePath))
			{
				Directory.CreateDirectory(basePath);
			}

			var configPath = Path.Combine(basePath, "CommonConfiguration.xml");

			if (File.Exists(configPath))
			{
				await this.SendFeedback($"Config file '{configPath}' was already here. Overwriting it with most recent version...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
			else
			{
				await this.SendFeedback($"'{configPath}' does not exists yet. Downloading from DriverStore...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}

			// The stream is disposed when the using block ends, after the copy finishes or the
			// catch returns.
			using (Stream configStream = this.Watchdoc.DriverStore.GetModelFile(createQueueParameters.Driver.ModelDescription.Id, "config_xml"))
			{
				try
				{
					using FileStream fileStream = File.Create(configPath);
					// Rewinds the stream before copying so the whole file is written even if the
					// stream was read before; this requires a seekable stream.
					configStream.Seek(0, SeekOrigin.Begin);
					await configStream.CopyToAsync(fileStream);
				}
				catch (Exception ex)
				{
					await this.SendProgressFeedback(new ProgressDetailsKvp()
					{
						Key = "ApplyConfig",
						Advancement = ItemProgress.Failed,
						Value = $"{createQueueParameters.Driver.ModelDescription.Id} (Xerox xml)",
						Reason = $"An error occured while trying to copy DriverStore config data to '{configPath}'. Xerox config xml will not be updated. Error was: '{ex.Message}'"
					}, 0, createQueueParameters.OperationId, feedbackCounter, ct);
					return;
				}
			}

			await this.SendFeedback($"Successfully copied config file from driver store to '{configPath}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			const string xeroxKey = @"Software\Xerox\PrinterDriver\V5.0";

			try
			{
				await this.SendFeedback($"Now updating Registry Key '{xeroxKey}' -> Subkey: Configuration -> String Value: [RepositoryUNCPath: '{configPath}'] ", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				using RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(xeroxKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (rootKey == null)
				{
					throw new InvalidOperationException($"Unable to find the xerox driver key in registry : HKLM\\{xeroxKey}");
				}
				using RegistryKey cfgKey = rootKey.CreateSubKey("Configuration", RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (cfgKey == null)
				{
					throw new InvalidOperationException($"Unable to create registry key 'Configuration'...");
				}

				await this.SendFeedback($"Setting RegistryKey 'RepositoryUNCPath' under 'HKLM\\{xeroxKey}' with value '{basePath}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				// The value is the folder containing the file, not the file path itself.
				cfgKey.SetValue("RepositoryUNCPath", basePath);

				await this.SendFeedback($"Setting RegistryKey 'CacheExpirationInMinutes' under 'HKLM\\{xeroxKey}' with value '0'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				// Sets the cache expiration to zero minutes.
				cfgKey.SetValue("CacheExpirationInMinutes", 0);

				await this.SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "ApplyConfig",
					Advancement = ItemProgress.Success,
					Value = $"{createQueueParameters.Driver.ModelDescription.Id} (Xerox xml)"
				}, 0, createQueueParameters.OperationId, feedbackCounter, ct);

				await this.SendFeedback($"Successfully updated registry key  '{xeroxKey}' -> Subkey: Configuration -> String Value: [RepositoryUNCPath: '{basePath}']", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
			catch (Exception ex)
			{
				await this.SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "ApplyConfig",
					Advancement = ItemProgress.Failed,
					Value = $"{createQueueParameters.Driver.ModelDescription.Id} (Xerox xml)",
					Reason = $"An error occured while trying to update registry key '{xeroxKey}'. Xerox config xml will not be applied. Error was: '{ex.Message}'"
				}, 0, createQueueParameters.OperationId, feedbackCounter, ct);
			}
		}

		/// <summary>
		/// Writes the caller-supplied OwnConfig bytes to a file in a fresh folder under
		/// ".reserved", runs printui.exe to apply that file to the printer, reports the outcome as
		/// the "ApplyConfig" progress item, then deletes the file and folder. A missing OwnConfig
		/// is reported as Failed without throwing.
		/// </summary>
		private async Task ApplyOwnDat(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			await this.SendFeedback($"Applying own config file... of type pnp util (.dat)", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			if (createQueueParameters.OwnConfig == null)
			{
				await this.SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "ApplyConfig",
					Advancement = ItemProgress.Failed,
					Value = "Own config",
					Reason = "Could not apply own config because the content is missing (Property: OwnConfig)"
				}, 0, createQueueParameters.OperationId, feedbackCounter, ct);
				return;
			}

			await this.SendFeedback($"Looking for temporary folder to store own config file... Looking for Config parameter driver-store-path...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			string basePath = this.GetDriverStorePath();

			// A new GUID gives each call its own folder, so concurrent or earlier runs cannot
			// share or clash over config.dat.
			string tempFolderName = Guid.NewGuid().ToString();
			basePath = Path.Combine(basePath, ".reserved");

			if (!Directory.Exists(basePath))
			{
				Directory.CreateDirectory(basePath);
			}

			basePath = Path.Combine(basePath, tempFolderName);

			// A folder with a freshly generated GUID name already existing is treated as an error:
			// it is reported and then thrown, unlike the other failures in this method.
			if (Directory.Exists(basePath))
			{
				await this.SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "ApplyConfig",
					Advancement = ItemProgress.Failed,
					Value = "Own config",
					Reason = $"Unexpected error while preparing target directory to apply .dat config: The directory '{basePath}' already exists."
				}, 0, createQueueParameters.OperationId, feedbackCounter, ct);
				
				throw new InvalidOperationException($"Unexpected error while preparing target directory to apply .dat config: The directory '{basePath}' already exists.");
			}

			Directory.CreateDirectory(basePath);

			await this.SendFeedback($"Temporary folder to store config file set to '{basePath}'. Writing own config to this file path.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			var tempFile = Path.Combine(basePath, "config.dat");
			File.WriteAllBytes(tempFile, createQueueParameters.OwnConfig);

			var stdOutBuffer = new System.Text.StringBuilder();
			var stdErrBuffer = new System.Text.StringBuilder();
			// Falls back to the model name when the printer name is null, so printui still gets a
			// target name.
			string printerName = createQueueParameters.Printer.PrinterName ?? createQueueParameters.ModelName;
			bool isSuccess;
			string error;
			try
			{
				// Runs printui.exe with the settings file passed after "/a" and the printer name
				// after "/n"; both output streams are captured into the buffers instead of being
				// discarded.
				var result = await Cli.Wrap("printui.exe").WithArguments(args =>
				{
					args.Add("/G")
						.Add("w")
						.Add("/Sr")
						.Add("/n")
						.Add(printerName)
						.Add("/a")
						.Add(tempFile)
						.Add("d")
						.Add("g")
						.Add("r");
				})
					.WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdOutBuffer))
					.WithStandardErrorPipe(PipeTarget.ToStringBuilder(stdErrBuffer))
					.ExecuteAsync(ct);

				// Success is judged only by an empty standard error; any text written there, even
				// alongside standard output, marks the step as failed and becomes the reported
				// error.
				isSuccess = stdErrBuffer.Length == 0;
				error = isSuccess ? null : stdErrBuffer.ToString();

				if (stdOutBuffer.Length > 0)
				{
					await this.SendFeedback(stdOutBuffer.ToString(), 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				}

				if (stdErrBuffer.Length > 0)
				{
					await this.SendFeedback(error, 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
				}
			}
			catch (Exception ex)
			{
				isSuccess = false;
				error = ex.Message;
				await this.SendFeedback(ex.Message, 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
			}

			await this.SendProgressFeedback(new ProgressDetailsKvp()
			{
				Key = "ApplyConfig",
				Advancement = isSuccess ? ItemProgress.Success : ItemProgress.Failed,
				Value = "Own config",
				Reason = error
			}, 0, createQueueParameters.OperationId, feedbackCounter, ct);

			// Cleanup runs for both success and failure of printui, because failures above are
			// caught rather than thrown.
			await this.SendFeedback($"Cleaning up temp directory and file '{tempFile}'... ", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			// The file is deleted first because Directory.Delete without the recursive flag only
			// removes an empty folder.
			File.Delete(tempFile);
			Directory.Delete(basePath);
			await this.SendFeedback("Successfully removed temp directory and file.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
		}
	}
}
