/*
 * Adds a second snapshot to the create model. The base constructor copies the new PrinterModel,
 * then each Original property is filled from the earlier model, using the same exact "COLOR" and
 * "DUPLEX" string tests. The four-argument constructor runs both copies, then sets OperationId and
 * decides IsOriginal.
 */
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

using System;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.ScriptModels
{
	public class UpdateQueueScriptModel : CreateQueueScriptModel
	{
		public UpdateQueueScriptModel()
		{
		}

		/// <summary>
		/// Both models are dereferenced, so neither may be null.
		/// </summary>
		public UpdateQueueScriptModel(PrinterModel model, PrinterModel originalModel) : base(model)
		{
			// Id and WatchdocQueueId come from the new model, not from the original one.
			Id = model.Id;
			WatchdocQueueId = model.WatchdocQueueId;
			OriginalFqdn = originalModel.Fqdn;
			OriginalComment = originalModel.Comment;
			OriginalDriverId = originalModel.DriverId;
			OriginalIsColor = originalModel.ColorType == "COLOR";
			OriginalIsDuplex = originalModel.DuplexMode == "DUPLEX";
			OriginalPrinterName = originalModel.Name;
			OriginalIsWatchdoc = originalModel.WatchdocAccountingEnabled;
			OriginalWesId = originalModel.WatchdocAuthentication;
			OriginalLocation = originalModel.Location;
			OriginalPrintingMode = originalModel.PrintMode;
			OriginalQualityMode = originalModel.PrintQuality;
			OriginalSecurityMode = originalModel.SecurityType;
			OriginalModelId = originalModel.ModelId;
			OriginalServerFqdn = originalModel.ServerFqdn;
			// OriginalServerId is what the four-argument constructor compares with ServerId to set
			// IsOriginal.
			OriginalServerId = originalModel.ServerId;
			OriginalDriverName = originalModel.DriverName;
			OriginalDriverInfPathV3 = originalModel.DriverInfPathV3;
			OriginalDriverInfPathV4 = originalModel.DriverInfPathV4;
		}

		/// <summary>
		/// Chaining means every current and Original field is filled before OperationId and
		/// IsOriginal are set.
		/// </summary>
		public UpdateQueueScriptModel(Guid operationId, PrinterModel model, PrinterModel originalModel, bool isTransfertFirstPart) : this(model, originalModel)
		{
			OperationId = operationId.ToString();
			// True when the flag is set or both models name the same server (ordinal string
			// compare). Example: flag false with servers "A" and "B" gives false; flag false with
			// "A" and "A" gives true.
			IsOriginal = isTransfertFirstPart || model.ServerId == originalModel.ServerId; 
		}

		public string Id { get; set; }
		public string WatchdocQueueId { get; set; }
		public string OriginalFqdn { get; set; }
		public string OriginalServerId { get; set; }
		public string OriginalServerFqdn { get; set; }
		public int OriginalModelId { get; set; }
		public string OriginalLocation { get; set; }
		public int OriginalDriverId { get; set; }
		public string OriginalDriverName { get; set; }
		public string OriginalDriverInfPathV3 { get; set; }
		public string OriginalDriverInfPathV4 { get; set; }
		public string OriginalComment { get; set; }

		/// <summary>
		/// No constructor sets OriginalQueueName; it stays null unless assigned.
		/// </summary>
		public string OriginalQueueName { get; set; }
		public string OriginalPrintingMode { get; set; }
		public string OriginalQualityMode { get; set; }
		public bool OriginalIsColor { get; set; }
		public bool OriginalIsDuplex { get; set; }
		public string OriginalWesId { get; set; }
		public string OriginalPrinterName { get; set; }
		public bool OriginalIsWatchdoc { get; set; }
		public PrintSecurityMode OriginalSecurityMode { get; set; }
		public bool IsOriginal { get; set; }
	}
}
