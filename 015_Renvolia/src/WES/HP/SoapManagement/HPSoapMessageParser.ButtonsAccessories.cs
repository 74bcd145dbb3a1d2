/*
 * Reads two kinds of device record over SOAP: top-level (quick set) buttons and owned accessories.
 * For each kind, an async overload sends the builder's request through the device and hands the
 * reply to a synchronous overload. That overload walks the reply body through dynamic member
 * access and maps each record onto a builder type. A missing element or a value of the wrong type
 * surfaces as a runtime binder exception, not a compile error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Web.Soap;

namespace Renvolia.WES.HP.SoapManagement
{
	public static partial class HPSoapMessageParser
	{
		#region Top Level Button (Quick Set)...

		public static async Task<List<HPSoapMessageBuilder.TopLevelButton>> GetTopLevelButtonRecords(HPDevice device, CancellationToken ct)
		{
			// The request is passed to SendSoapCommand as a delegate, and the reply it returns
			// goes to the parsing overload below.
			var response = await device.SendSoapCommand(() => HPSoapMessageBuilder.GetTopLevelButtonRecords(), ct);
			return GetTopLevelButtonRecords(response);
		}

		public static List<HPSoapMessageBuilder.TopLevelButton> GetTopLevelButtonRecords(SoapRequest getTopLevelButtonRecordsRequest)
		{
			dynamic parsedResult = getTopLevelButtonRecordsRequest.ResultMessage.Body.GetTopLevelButtonRecordsResponse;

			var records = new List<HPSoapMessageBuilder.TopLevelButton>();

			// Each TopLevelButtonRecord element becomes one button, and the list keeps the order
			// of the reply.
			foreach (dynamic topLevelButtonRecord in parsedResult.GetTopLevelButtonRecordsResult.TopLevelButtonRecord)
			{
				dynamic browserTarget = topLevelButtonRecord.browserTarget;
				dynamic webApplication = browserTarget.webApplication;
				string bindingAsBase64String = webApplication.binding;
				string iconAsBase64String = topLevelButtonRecord.icon;
				// A null or empty icon string gives an empty array, so Icon is never null. A
				// string that is not valid base64 makes Convert throw FormatException.
				byte[] icon = !String.IsNullOrEmpty(iconAsBase64String) ? Convert.FromBase64String(iconAsBase64String) : Array.Empty<byte>();
				// The return value of TryParse is not checked, so Binding takes whatever value it
				// outputs.
				HPSoapMessageBuilder.TryParse(bindingAsBase64String, out HPSoapMessageBuilder.WebApplicationBinding binding);

				var button = new HPSoapMessageBuilder.TopLevelButton()
				{
					Id = topLevelButtonRecord.id,
					Title = BuildLocalizedPropertyFromSoap(topLevelButtonRecord.title),
					Description = BuildLocalizedPropertyFromSoap(topLevelButtonRecord.description),
					RequestedPosition = topLevelButtonRecord.requestedPosition,
					BrowserTarget = new HPSoapMessageBuilder.BrowserTarget()
					{
						InitialPostQueryFormatString = browserTarget.initialPostQueryFormatString,
						WebApplication = new HPSoapMessageBuilder.WebResource()
						{
							Uri = ToUri(webApplication.uri),
							Binding = binding
						},
					},
					Icon = icon
				};

				records.Add(button);
			}

			return records;
		}

		#endregion

		#region System Supply Item (Accessory)...

		#region Owned Accessory Enumeration...

		public static async Task<List<HPSoapMessageBuilder.OwnedAccessoryRecord>> EnumerateOwnedAccessoryRecords(HPDevice device, CancellationToken ct)
		{
			// This works the same way as the button overload: it sends through the device, then
			// parses the returned request.
			var response = await device.SendSoapCommand(() => HPSoapMessageBuilder.GetOwnedAccessoryRecords(), ct);
			return EnumerateOwnedAccessoryRecords(response);
		}

		/// <summary>
		/// Parses the reply of GetOwnedAccessoryRecords, one record per OwnedAccessoryRecord in
		/// reply order; a record gets a callback only when it names one.
		/// </summary>
		public static List<HPSoapMessageBuilder.OwnedAccessoryRecord> EnumerateOwnedAccessoryRecords(SoapRequest getOwnedAccessoryRecordsRequest)
		{
			dynamic parsedResult = getOwnedAccessoryRecordsRequest.ResultMessage.Body.GetOwnedAccessoryRecordsResponse;

			var records = new List<HPSoapMessageBuilder.OwnedAccessoryRecord>();

			foreach (dynamic ownedAccessoryRecord in parsedResult.GetOwnedAccessoryRecordsResult.OwnedAccessoryRecord)
			{
				var record = new HPSoapMessageBuilder.OwnedAccessoryRecord()
				{
					VendorId = ownedAccessoryRecord.vendorId,
					ProductId = ownedAccessoryRecord.productId,
					SerialNumber = ownedAccessoryRecord.serialNumber,
					ServerContextId = ownedAccessoryRecord.serverContextId
				};

				dynamic callback = ownedAccessoryRecord.callback;
				Uri callbackUri = ToUri(callback.uri);
				if (callbackUri != null)
				{
					// The cast to string makes this call bind at compile time rather than through
					// the dynamic binder.
					HPSoapMessageBuilder.TryParse((string) callback.binding, out HPSoapMessageBuilder.WebApplicationBinding binding);
					record.Callback = new HPSoapMessageBuilder.WebResourceWithTimeout()
					{
						Uri = callbackUri,
						Binding = binding,
						ConnectionTimeout = callback.connectionTimeout,
						ResponseTimeout = callback.responseTimeout
					};
				}

				records.Add(record);
			}

			return records;
		}

		#endregion

		#endregion
	}
}
