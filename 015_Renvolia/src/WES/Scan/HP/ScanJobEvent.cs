/*
 * Turns a scan job event SOAP message into a flat snapshot of the job's result, cancel flag,
 * per-stage states and image and retry counters. ParseFrom first locates the status node and reads
 * every field relative to it. The event code is the exception: it comes from a sibling branch of
 * the event data.
 */
using Renvolia.WES.HP.SoapManagement;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Soap;
using Renvolia.Tools;

namespace Renvolia.WES.Scan.HP
{
	public class ScanJobEvent
	{

		public string EventCode { get; set; }
		public ScanJobResult ResultCode { get; set; }
		public string ResultReason { get; set; }
		public bool IsCancelable { get; set; }
		/// <summary>
		/// Each stage of the job has its own state, read from its own tag: scanning, processing,
		/// transmitting and cancelling.
		/// </summary>
		public ScanStatus ScanningState { get; set; }
		public ScanStatus ProcessingState { get; set; }
		public ScanStatus TransmittingState { get; set; }
		public ScanStatus CancellingState { get; set; }
		public int TotalImagesScanned { get; set; }
		public int TotalImagesProcessed { get; set; }
		public int TotalImagesTransmitted { get; set; }
		public int ProcessRestartCount { get; set; }
		public int TransmissionConsecutiveRetryCount { get; set; }
		public int TransmissionRetryCount { get; set; }

		public static ScanJobEvent ParseFrom(SoapMessage message, bool required = false)
		{
			Contract.NotNull(message);

			// The status node anchors every field except EventCode; without it no event is built.
			var resultNode = message.BodyNode.SelectSingleNode("scan:ScanJobEvent/scan:scanJobEventData/scan:status", HPSoapMessageBuilder.OXPdNamespaces );
			if (resultNode == null)
			{
				if (required)
				{
					throw new System.InvalidOperationException("Cannot parse BasicOptionsSupported, result node not found...");
				}
				return null;
			}
			// EventCode uses a path from the body because eventCodesWithTimestamps sits beside
			// status, not inside it. The third argument to GetTagEnum is the fallback: Pending for
			// the result code, NotStarted for the four stage states. The XML tag for
			// CancellingState is spelled cancelingState.
			return new ScanJobEvent()
			{
				EventCode = message.BodyNode.GetTag(HPSoapMessageBuilder.OXPdNamespaces, "scan:ScanJobEvent/scan:scanJobEventData/scan:eventCodesWithTimestamps/scan:ScanJobEventCodeWithTimestamp/scan:eventCode"),
				ResultCode = resultNode.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, "scan:resultCode", ScanJobResult.Pending),
				ResultReason = resultNode.GetTag(HPSoapMessageBuilder.OXPdNamespaces, "scan:resultReason"),
				IsCancelable = resultNode.GetTagBool(HPSoapMessageBuilder.OXPdNamespaces, "scan:isCancelable"),
				ScanningState = resultNode.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, "scan:scanningState", ScanStatus.NotStarted),
				ProcessingState = resultNode.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, "scan:processingState", ScanStatus.NotStarted),
				TransmittingState = resultNode.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, "scan:transmittingState", ScanStatus.NotStarted),
				CancellingState = resultNode.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, "scan:cancelingState", ScanStatus.NotStarted),
				TotalImagesScanned = resultNode.GetTagInt(HPSoapMessageBuilder.OXPdNamespaces, "scan:totalImagesScanned"),
				TotalImagesProcessed = resultNode.GetTagInt(HPSoapMessageBuilder.OXPdNamespaces, "scan:totalImagesProcessed"),
				TotalImagesTransmitted = resultNode.GetTagInt(HPSoapMessageBuilder.OXPdNamespaces, "scan:totalImagesTransmitted"),
				ProcessRestartCount = resultNode.GetTagInt(HPSoapMessageBuilder.OXPdNamespaces, "scan:processRestartCount"),
				TransmissionConsecutiveRetryCount = resultNode.GetTagInt(HPSoapMessageBuilder.OXPdNamespaces, "scan:transmissionConsecutiveRetryCount"),
				TransmissionRetryCount = resultNode.GetTagInt(HPSoapMessageBuilder.OXPdNamespaces, "scan:transmissionRetryCount"),
			};
		}
	}
}
