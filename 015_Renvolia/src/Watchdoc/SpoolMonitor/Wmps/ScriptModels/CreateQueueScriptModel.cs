/*
 * Flattens a PrinterModel into settable properties, turning its color and duplex strings into
 * booleans and copying the other fields as they are. The constructor that takes an operation id
 * first runs the model constructor, then stores the Guid as a string in OperationId.
 */
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using System;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.ScriptModels
{
	public class CreateQueueScriptModel : ScriptModelBase
	{
		/// <summary>
		/// Leaves every property at its default, for callers that fill the model themselves.
		/// </summary>
		public CreateQueueScriptModel()
		{
		}

		/// <summary>
		/// The model is dereferenced straight away, so it must not be null.
		/// </summary>
		public CreateQueueScriptModel(PrinterModel model)
		{
			ServerId = model.ServerId;
			Fqdn = model.Fqdn;
			Comment = model.Comment;
			DriverId = model.DriverId;
			// Ordinal, case-sensitive match: only exactly "COLOR" gives true, so "Color" or null
			// gives false.
			IsColor = model.ColorType == "COLOR";
			// Same rule as IsColor: only the exact string "DUPLEX" sets the flag.
			IsDuplex = model.DuplexMode == "DUPLEX";
			PrinterName = model.Name;
			IsWatchdoc = model.WatchdocAccountingEnabled;
			WesId = model.WatchdocAuthentication;
			Location = model.Location;
			PrintingMode = model.PrintMode;
			QualityMode = model.PrintQuality;
			SecurityMode = model.SecurityType;
			ModelId = model.ModelId;
			ServerFqdn = model.ServerFqdn;
			DriverName = model.DriverName;
			DriverInfPathV3 = model.DriverInfPathV3;
			DriverInfPathV4 = model.DriverInfPathV4;
			MasterFqdn = model.MasterFqdn;
		}

		/// <summary>
		/// Chaining runs every copy from the model before OperationId is set.
		/// </summary>
		public CreateQueueScriptModel(Guid operationId, PrinterModel model) : this(model)
		{
			OperationId = operationId.ToString();
		}

		public string Fqdn { get; set; }
		public string ServerId { get; set; }
		public string ServerFqdn { get; set; }
		public int ModelId { get; set; }
		public string Location { get; set; }
		public int DriverId { get; set; }
		public string DriverName { get; set; }
		public string DriverInfPathV3 { get; set; }
		public string DriverInfPathV4 { get; set; }
		public string Comment { get; set; }

		/// <summary>
		/// No constructor here sets QueueName, so the caller must fill it.
		/// </summary>
		public string QueueName { get; set; }
		public string PrintingMode { get; set; }
		public string QualityMode { get; set; }
		public bool IsColor { get; set; }
		public bool IsDuplex { get; set; }
		public string WesId { get; set; }
		public string PrinterName { get; set; }
		public bool IsWatchdoc { get; set; }
		public PrintSecurityMode SecurityMode { get; set; }
	}
}
