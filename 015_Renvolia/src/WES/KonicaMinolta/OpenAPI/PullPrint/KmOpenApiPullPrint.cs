using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web;
using Renvolia.Diagnostics;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.PullPrint
{
	/// <summary>
	/// Handling Konica Minolta OpenAPI Pull Print Server requests
	/// </summary>
	public static class KmOpenApiPullPrint
	{
        private static readonly SiouxSink Sioux = new SiouxSink("WES", "KmOpenApiPullPrint");
		private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		#region Specific Pull print directory and file list type

		const int DIRECTORYLISTTYPE_LARGE = 1;
		const int DIRECTORYLISTTYPE_MEDIUM = 2;
		const int DIRECTORYLISTTYPE_SMALL = 3;

		const int FILELISTTYPE_LARGE = 1;

		const int BUTTON_HIDE = 1;
		const int BUTTON_DIPLAY = 2;

		/// <summary>
		/// Build a job list from a DeleteObject or StartJob OpenAPI message document
		/// </summary>
		/// <param name="message">DeleteObject or StartJob OpenAPI message</param>
		/// <param name="session">The session</param>
		/// <returns>Job array</returns>
		static Job[] GetJobsList(KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// Empty IDs are skipped, and IDs that resolve to nothing or to a non-Job are dropped
			// silently, so the result can be shorter than the request.
			string[] jobIds = Tools.KTL.XmlNodeListToArray(message.Result.SelectNodes("PrintObjectSetting/PrintObjectList/PrintObject/ID"));
			List<Job> result = new List<Job>(jobIds.Length);
			foreach (string jobId in jobIds)
			{
				if(String.IsNullOrEmpty(jobId)) continue;
				var job = session.Context.GetJob(jobId) as Job;
				if(job!=null) result.Add(job);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Keep only the requested jobs that are part of the user's own job list
		/// </summary>
		/// <param name="requested">Requested jobs</param>
		/// <param name="userJobs">Jobs of the connected user</param>
		/// <returns>Job array</returns>
		private static Job[] KeepUserJobs(Job[] requested, Job[] userJobs)
		{
			// Matching is done on the JobId text. The requested order is kept, and a duplicate in
			// the request is kept as many times as it appears.
			var userJobIds = new HashSet<string>();
			foreach (Job job in userJobs) userJobIds.Add(job.JobId.ToString());
			List<Job> result = new List<Job>(requested.Length);
			foreach (Job job in requested)
			{
				if (userJobIds.Contains(job.JobId.ToString())) result.Add(job);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Build a job details string
		/// </summary>
		/// <param name="session">The session</param>
		/// <param name="job">The Job</param>
		/// <returns>The job details string</returns>
		static StringBuilder CreateJobDetails(KmOpenApiSessionHandler session, Job job)
		{
			StringBuilder details = new StringBuilder();
             // In this text a backslash separates lines, so backslashes in the title become '/' to
             // avoid splitting it. The mono page count is the logical pages minus the color pages,
             // e.g. 10 - 4 = 6.
             details.Append(@"\ ").Append(session.WMLMessage("openapi/pullprint/jobdetailstitle")).Append(job.OriginalTitle.Replace('\\', '/'));
			details.Append(@"\");
            details.Append(@"\ ").Append(session.WMLMessage("openapi/pullprint/jobdetailstotalpages")).Append(Tools.KTL.Pad(job.LogicalPages, 3, ' ')).Append(" p");
            details.Append(@"\  ").Append(session.WMLMessage("openapi/pullprint/jobdetailscolorpages")).Append(Tools.KTL.Pad(job.ColorPages, 3, ' ')).Append(" p");
            details.Append(@"\  ").Append(session.WMLMessage("openapi/pullprint/jobdetailsmonopages")).Append(Tools.KTL.Pad(job.LogicalPages - job.ColorPages, 3, ' ')).Append(" p");
			details.Append(@"\");
            details.Append(@"\ ").Append(session.WMLMessage("openapi/pullprint/jobdetailssheets")).Append(Tools.KTL.Pad(job.Sheets, 3, ' ')).Append(" p");
			details.Append(@"\");
            details.Append(@"\ ").Append(session.WMLMessage("openapi/pullprint/jobdetailsdate")).Append(job.Date);
			// "PRICE" shows the user's price and "COST" shows the queue's real cost; any other
			// setting adds no money line.
			if (session.WesInstance.MonetaryDisplay == "PRICE")
			{
				details.Append(@"\\ ").Append(session.WMLMessage("openapi/pullprint/jobdetailsprice")).Append(session.Context.Pricings.FormatPrice(job.Cost(session.UserToken, session.Queue), session.Culture));
			}
			else if (session.WesInstance.MonetaryDisplay == "COST")
			{
				details.Append(@"\\ ").Append(session.WMLMessage("openapi/pullprint/jobdetailscost")).Append(session.Context.Pricings.FormatCost(session.Queue.ComputeRealCost(job), session.Culture));
			}
			return details;
		}

		static void AddMessageTag(StringBuilder sb, string msg)
		{
			sb.Append("<Message>");
			KmOpenApiHelper.AppendField(sb, "Value", msg);
			sb.Append("</Message>");
		}

		#endregion

		/// <summary>
		/// Process a OpenAPI document
		/// </summary>
		/// <param name="handler">dsp handler</param>
		/// <param name="context">request context</param>
		/// <param name="message">parsed input message</param>
		/// <returns>HTTP response to use to answer the request</returns>
		internal static async Task<DspResult> ProcessOpenApiRequest(KmOpenApiDspHandler handler, IDspWebContext context, KmOpenApiMessage message)
		{
			context.Response.Headers.Add("X-Watchdoc-Module", nameof(KmOpenApiPullPrint));

			context.Response.Label = message.MethodName;

			string queueId = message.DeviceNode;

			// Without a device node there is no queue to look up, so the request fails before any
			// session is touched.
			if (string.IsNullOrEmpty(queueId))
			{
				if (Sioux.IsWarning) Sioux.Warning("cannot process incoming request from[" + context.Request.RemoteAddress + "], no queueId provided...");
				throw new InvalidOperationException("cannot process incoming request from[" + context.Request.RemoteAddress + "], no queueId provided...");
			}

			var (handlerInstance, reason) = await KMHelper.TryGetSessionHandler(handler.Watchdoc, queueId, context.Cancellation);

			if (!(handlerInstance is KmOpenApiSessionHandler session))
			{
				// The lookup may give no reason. In that case the reason is built here, and
				// handlerInstance may be null, hence the ?. on Type.
				if (string.IsNullOrEmpty(reason)) reason = $"cannot proccess incoming request from {queueId}, session is of type {handlerInstance?.Type}";

				if (Sioux.IsWarning) Sioux.Warning(reason);

				throw new InvalidOperationException(reason);
			}

			session.NotifyDeviceActivity(message.MethodName, context.Request.RemoteAddress, context.Request.UserAgent);

			session.Logger.DumpKmRequest(WesTraceLevel.API, $"WDPP", session.Queue.IpAddress, context.Request);

			// Exactly one device notification is sent per request: the catch reports the error and
			// rethrows, and the finally reports success only when nothing was thrown. The
			// disconnect case returns from inside the try, so the finally still reports success
			// for it.
			bool failed = false;

			KmOpenApiRequest response = null;

			try
			{
				switch (message.MethodName)
				{
					case "m:DevReqExtConnect":
						response = ExtConnect(context, message, session);
						break;
					case "m:DevReqExtAuthenticate":
						response = ExtAuthenticate(context, message, session);
						break;
					case "m:DevReqExtGetApplicationConfiguration":
						response = ExtGetApplicationConfiguration(context, message, session);
						break;
					case "m:DevReqExtSetPrintLimitation":
						response = ExtSetPrintLimitation(context, message, session);
						break;
					case "m:DevReqExtGetScreen":
						response = await ExtGetScreen(context, message, session);
						break;
					case "m:DevReqExtGetData":
						response = await ExtGetData(context, message, session);
						break;
					case "m:DevReqExtStartJob":
						response = await ExtStartJob(context, message, session);
						break;
					case "m:DevReqExtDeleteObject":
						response = await ExtDeleteObject(context, message, session);
						break;
					case "m:DevRptExtDisconnect":
						return DspResult.Success;
					default:
						// The reply name drops the "m:" prefix, e.g. "m:DevReqExtFoo" gives
						// "DevReqExtFoo".
						response = new KmOpenApiRequest(message.MethodName.Replace("m:", ""), message.Version);
						response.AddResultError(7, "Method " + message.MethodName + " is unknown.");
						break;
				}
			}
			catch (Exception ex)
			{
				failed = true;
				session.NotifyDeviceError(ex.Message);
				throw;
			}
			finally
			{
				if (!failed) session.NotifyDeviceSuccess();
			}

			// This dump is skipped for disconnect, which has already returned, and when a handler
			// throws.
			session.Logger.DumpKmRequest(WesTraceLevel.API, $"WDPP", session.Queue.IpAddress, response);

			return response.AsResult();
		}

		/// <summary>
		/// Pull print ExtConnect method
		/// </summary>
		/// <param name="context">The DSP context</param>
		/// <param name="message"> the client DevReqExtConnect message</param>
		/// <param name="session">Session handler</param>
		/// <returns>DevResExtConnect message</returns>
		internal static KmOpenApiRequest ExtConnect(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// log
			if (Sioux.IsDebug) Sioux.Debug("Starting Pull print for session n°" + session.PanelSessionId.ToString());

			// initialization : identify the user language using MFP one
			if (session.WesInstance.LanguageCode == "AUTO")
			{
				// A missing Langcode reads as 0. That code, like any code not listed, sets Culture
				// to null.
				switch ((KmLanguageCode)Tools.KTL.GetTagInt(message.Result, "Langcode", 0))
				{
					case KmLanguageCode.French:
						session.Culture = "fr-FR";
						break;
					case KmLanguageCode.English:
						session.Culture = "en-GB";
						break;
					case KmLanguageCode.German:
						session.Culture = "de-DE";
						break;
					case KmLanguageCode.Spanish:
						session.Culture = "es-ES";
						break;
					case KmLanguageCode.Bulgarian:
						session.Culture = "bg-BG";
						break;
					default:
						session.Culture = null;
						break;
				}
			}

			// response
			KmOpenApiRequest succeedResp = new KmOpenApiRequest("DevResExtConnect", message.Version);
			succeedResp.AddResultSuccess();
			StringBuilder body = succeedResp.Body;
			body.Append("<Session>");
			KmOpenApiHelper.AppendField(body, "ID", session.PanelSessionId);
			body.Append("</Session>");
			return succeedResp;
		}

		/// <summary>
		/// Pull print ExtAuthenticate method
		/// </summary>
		/// <param name="context">The DSP context</param>
		/// <param name="message"> the client DevReqExtAuthenticate message</param>
		/// <param name="session">Session handler</param>
		/// <returns>DevResExtAuthenticate message</returns>
		internal static KmOpenApiRequest ExtAuthenticate(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// response
			KmOpenApiRequest response = new KmOpenApiRequest("DevResExtAuthenticate", message.Version);

			if (!session.IsUserConnected)
			{
				if (Sioux.IsWarning) Sioux.Warning("No user connected for pull print session n°" + session.PanelSessionId.ToString());
				var msg = new StringBuilder();
				msg.Append(session.WMLMessage("openapi/authentication/loginerror/failure") + "\n\n");
				msg.Append(session.WMLMessage("openapi/authentication/loginerror/usernotfound") + "\n\n");
				msg.Append(session.WMLMessage("openapi/authentication/loginerror/contactadmin"));
				response.AddResultError(1, msg.ToString());
			}
			else
			{
				response.AddResultSuccess();
				response.Body.Append("<User><ID>EXTERNAL</ID>");
				KmOpenApiHelper.AppendField(response.Body, "Name", session.UserToken.Name);
				response.Body.Append("</User>");
			}

			return response;
		}

		/// <summary>
		/// Pull print ExtGetApplicationConfiguration method
		/// </summary>
		/// <param name="context">The DSP context</param>
		/// <param name="message"> the client DevReqExtGetApplicationConfiguration message</param>
		/// <param name="session">Session handler</param>
		/// <returns>DevResExtGetApplicationConfiguration message</returns>
		internal static KmOpenApiRequest ExtGetApplicationConfiguration(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// response
			KmOpenApiRequest response = new KmOpenApiRequest("DevResExtGetApplicationConfiguration", message.Version);
			response.AddResultSuccess();

			// default
			response.Body.Append("<PrintSetting><Entry>2</Entry></PrintSetting>");

			return response;
		}

		/// <summary>
		/// Pull print DevReqExtSetPrintLimitation method
		/// </summary>
		/// <param name="context">The DSP context</param>
		/// <param name="message"> the client DevReqExtSetPrintLimitation message</param>
		/// <param name="session">Session handler</param>
		/// <returns>DevResExtSetPrintLimitation message</returns>
		internal static KmOpenApiRequest ExtSetPrintLimitation(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// response
			KmOpenApiRequest response = new KmOpenApiRequest("DevResExtSetPrintLimitation", message.Version);
			// Always succeeds; nothing in the incoming limitation message is read.
			response.AddResultSuccess();

			return response;
		}

		/// <summary>
		/// Pull print DevReqExtGetScreen message
		/// </summary>
		/// <param name="context">The DSP context</param>
		/// <param name="message"> the client DevReqExtGetScreen message</param>
		/// <param name="session">Session handler</param>
		/// <returns>DevResExtGetScreen message</returns>
		internal static async Task<KmOpenApiRequest> ExtGetScreen(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			KmOpenApiRequest res = new KmOpenApiRequest("DevResExtGetScreen", message.Version);
			StringBuilder sb = res.Body;

			// return an error code if user is not loggued in
			if (!session.IsUserConnected)
			{
				res.AddResultError(1, session.WMLMessage("openapi/pullprint/userlogouterror"));
				return res;
			}

			XmlNode eventNode = message.Result.SelectSingleNode("EventInfo");
			int eventType = Tools.KTL.GetTagInt(eventNode, "Type", -1);
			// A missing Type reads as -1 and ends in the "No such screen" error.
			switch ((KMEventType)eventType)
			{
				case KMEventType.ButtonPress:
				{
					// top screen selected : display the waiting job list
					res.AddResultSuccess();
					sb.Append("<Screen><ID>FILELIST</ID>");

					// display waiting jobs list
					var userJobsResult = await session.GetUserJobsSorted(string.Empty, 0, 0, context.Cancellation);
					var userJobs = userJobsResult.jobs;
					
					// the selected screen is the root one : display the document list and the window title (session used as user name)
					double docPrice = 0;
					// The total cost covers every waiting job, including those beyond the 100
					// shown in the list.
					foreach (Job job in userJobs)
					{
						docPrice += job.Cost(session.UserToken, session.Queue);
					}

					StringBuilder title = new StringBuilder();
					title.Append(session.UserToken.FullName).Append("\n");
					// Above 100 jobs the title uses the second message, which also carries the cap
					// of 100 that ExtGetData applies.
					if (userJobs.Length <= 100)
					{
						title.Append(WmlMessages.CurrentApplication.GetLanguagePack(session.Culture).FormatMessage("openapi/pullprint/waitingjobstitle", userJobs.Length.ToString()));
					}
					else
					{
						title.Append(WmlMessages.CurrentApplication.GetLanguagePack(session.Culture).FormatMessage("openapi/pullprint/waitingjobstitle2", userJobs.Length.ToString(), "100"));
					}

					if (session.QuotaEnabled)
					{
						// The account is refreshed just before its balance is formatted into the
						// title.
						session.PrintAccount.Refresh();
						title.Append("\n").
							Append(WmlMessages.CurrentApplication.GetLanguagePack(session.Culture).FormatMessage("openapi/pullprint/waitingjobstitlequota",
								session.Context.Pricings.FormatPrice(docPrice, session.Culture),
								session.Context.Pricings.FormatPrice(session.PrintAccount.Value, session.Culture)));
					}
					else
					{
						title.Append("\n").Append(session.Queue.Name);
					}

					KmOpenApiHelper.AppendField(sb, "Message", title.ToString());
					KmOpenApiHelper.AppendField(sb, "Type", 8);

					// file list in Large mode
					sb.Append("<FileList>");
					KmOpenApiHelper.AppendField(sb, "ListType", FILELISTTYPE_LARGE);
					// list of custom buttons
					sb.Append("<CustomSetting><ID>CustomSettings</ID><Type>1</Type><Name>Settings</Name></CustomSetting>");
					// delete button activated
					sb.Append("<DeleteButton><Entry>" + BUTTON_DIPLAY + "</Entry></DeleteButton>");
					// display the select/unselect all button
					sb.Append("<SelectAllButton><Entry>" + BUTTON_DIPLAY + "</Entry></SelectAllButton>");
					sb.Append("</FileList></Screen>");
					break;
				}

				case KMEventType.ItemSelect:
				{
					// display LCD msg screen
					res.AddResultSuccess();
					// Detail link IDs are "D" followed by the job ID (see the LinkButton below),
					// so the first character is dropped, e.g. "D123" gives "123". An empty ID
					// leaves no job, which falls to the non-preview screen.
					string screenId = Tools.KTL.GetTag(message.Result, "EventInfo/Source/ID", "");
					
					string strJobId = null;
					if (!string.IsNullOrEmpty(screenId)) strJobId = screenId.Substring(1);
					
					res.Body.Append("<Screen><ID>").Append(screenId).Append("</ID><Message>");
					res.Body.Append(session.UserToken.FullName + "\n" +session.WMLMessage("openapi/pullprint/jobdetailswindowtitle"));

					var job = !string.IsNullOrEmpty(strJobId) ? ((Job)session.Context.GetJob(strJobId)) : null;
					
					if (job is { IsPreviewable: true })
					{
						res.Body.Append("</Message><Type>9</Type></Screen>");
						break;
					}
					else
					{
						res.Body.Append("</Message><Type>3</Type></Screen>");
						break;
					}
				}

				default:
				{
					if (Sioux.IsError) Sioux.Error("Pull print app request an unknown screen id : " + eventType.ToString());
					res.AddResultError(1, "No such screen");
					break;
				}
			}

			return res;
		}

		/// <summary>
		/// Pull print DevReqExtGetData method
		/// </summary>
		/// <param name="context">The DSP context</param>
		/// <param name="message"> the client DevReqExtGetData message</param>
		/// <param name="session">Session handler</param>
		/// <returns>DevResExtGetData message</returns>
		internal static async Task<KmOpenApiRequest> ExtGetData(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			KmOpenApiRequest res = new KmOpenApiRequest("DevResExtGetData", message.Version);
			StringBuilder sb = res.Body;

			// return an error code if user is not loggued in
			if (!session.IsUserConnected)
			{
				res.AddResultError(1, session.WMLMessage("openapi/pullprint/userlogouterror"));
				return res;
			}

			// A missing Screen/Type reads as 0. Like any unlisted type, it leaves the reply with
			// no result added.
			KMScreenType subScreenType = (KMScreenType)Tools.KTL.GetTagInt(message.Result, "Screen/Type", 0);
			switch (subScreenType)
			{
				case KMScreenType.FileList:
				{
					// Fetch documents in the desired order and prepare response
					var userJobsResult = await session.GetUserJobsSorted("DATE", 0, 0, context.Cancellation);
					var userJobs = userJobsResult.jobs;
					// At most 100 jobs are listed. The loop breaks at 100, so TotalItem and
					// ArraySize match the number of PrintObject elements written. EndFlag 1 means
					// the whole list goes in this one reply.
					int numJobs = userJobs.Length <= 100 ? userJobs.Length : 100;

					res.AddResultSuccess();
					// all data display in list mode
					KmOpenApiHelper.AppendField(sb, "Type", 7);
					// data are one page respond
					sb.Append("<PrintObjectData>");
					KmOpenApiHelper.AppendField(sb, "EndFlag", 1);
					// Total job number we will display should be up to 100
					KmOpenApiHelper.AppendField(sb, "TotalItem", numJobs);
					// list each job
					sb.Append("<PrintObjectList>");
					KmOpenApiHelper.AppendField(sb, "ArraySize", numJobs);
					int nb=0;
					foreach (Job job in userJobs)
					{
						sb.Append("<PrintObject>");
						// job name
						string jobName = job.OriginalTitle.Replace('\\', '/');
						// limit to 64 char because this KM protocol limitation
						if (jobName.Length > 64) jobName = jobName.Substring(0, 64);

						// Encode jobname in case of a comma
						jobName = XmlEncoder.Encode(jobName);
						KmOpenApiHelper.AppendField(sb, "Name", jobName);
						// file id
						KmOpenApiHelper.AppendField(sb, "ID", job.JobId);
						// icon no
						sb.Append("<Icon>");
						// The icon number is the job-type enum value plus one, e.g. value 0 gives
						// icon 1.
						KmOpenApiHelper.AppendField(sb, "No", (int)JobTitleFilter.JobTypeFromKeyword(job.Type) + 1);
						sb.Append("</Icon>");
						// link button
						sb.Append("<LinkButton>");
						KmOpenApiHelper.AppendField(sb,"Name", session.WMLMessage("openapi/pullprint/detail"));
						// The "D" prefix is stripped with Substring(1) by ExtGetScreen and by the
						// Message and Bitmap branches of ExtGetData. Changing it breaks every
						// detail lookup.
						KmOpenApiHelper.AppendField(sb, "ID", "D" + job.JobId);
						sb.Append("</LinkButton>");
						// end of a job item
						sb.Append("</PrintObject>");
						nb += 1;
						if (nb == 100) break;
					}

					res.Body.Append("</PrintObjectList></PrintObjectData>");
					break;
				}

				case KMScreenType.Message:
				{
					// get the job id
					string screenID = Tools.KTL.GetTag(message.Result, "Screen/ID", "");
					
					string jobId = null;
					if (!string.IsNullOrEmpty(screenID)) jobId = screenID.Substring(1);
					
					var job = !string.IsNullOrEmpty(jobId) ? ((Job)session.Context.GetJob(jobId)) : null;
					// A job that is not in the connected user's list is treated as not found, so
					// the details of another user's job are never shown.
					if (job != null && KeepUserJobs(new[] { job }, (await session.GetUserJobsSorted(string.Empty, 0, 0, context.Cancellation)).jobs).Length == 0) job = null;

					// response
					res.AddResultSuccess();
					if (job == null)
					{
						KmOpenApiHelper.AppendField(sb, "Type", 3);
						AddMessageTag(sb, session.WMLMessage("openapi/pullprint/jobdetailsnotfound"));
					}
					else
					{
						KmOpenApiHelper.AppendField(sb, "Type", 3);
						AddMessageTag(sb, CreateJobDetails(session, job).ToString());
					}
					break;
				}

				case KMScreenType.Bitmap:
				{
					// get the job id
					string screenID = Tools.KTL.GetTag(message.Result, "Screen/ID", "");
					
					string strSelectedJobId = null;
					if (!string.IsNullOrEmpty(screenID)) strSelectedJobId = screenID.Substring(1);
					
					if (string.IsNullOrEmpty(strSelectedJobId))
					{
						res.AddResultError(21, "Invalid job id");
						return res;
					}

					var job = session.Context.GetJob(strSelectedJobId);
					// Same ownership rule as the Message branch. A foreign job, or a result that
					// is not a Job, ends in the "Invalid job id" error.
					if (job is Job requestedJob && KeepUserJobs(new[] { requestedJob }, (await session.GetUserJobsSorted(string.Empty, 0, 0, context.Cancellation)).jobs).Length == 0) job = null;

					if (!(job is Job selectedJob))
					{
						res.AddResultError(21, "Invalid job id");
						return res;
					}

					// Request a 280x280 preview... at least on one side!
					PreviewParams previewParams = session.Context.PreviewCache.LargeParams(selectedJob.IsLandscape);
					previewParams.Page = 0;
					if (selectedJob.IsLandscape)
					{
						previewParams.SetWidthKeepRatio(280, selectedJob.PageFormat.Width, selectedJob.PageFormat.Height);
					}
					else
					{
						previewParams.SetHeightKeepRatio(280, selectedJob.PageFormat.Width, selectedJob.PageFormat.Height);
					}

					if (previewParams.Width < 280 || previewParams.Height < 280)
					{
						previewParams.AddFilters("canvas:280x280,505050");
					}

					Image? image = null;
					byte[] bmp;

					// The preview is disposed even when filtering or conversion throws. A null
					// preview returns an error without building the bitmap.
					try
					{
						image = selectedJob.Preview(previewParams);
						if (image == null)
						{
							res.AddResultError(21, "No preview available");
							return res;
						}

						if (previewParams.HasFilters)
						{
							image = previewParams.ProcessFilters(image, selectedJob);
						}

						bmp = KmBitmapConverter.ConvertToBitmap(image);
					}
					finally
					{
						image?.Dispose();
					}

					string filename = "preview.bmp";
					// The attachment is added first because its returned name is written into
					// theSignedForm below.
					string theSignedForm = res.AddAttachment(filename, "application/octet-stream", bmp);

					// Preview 280*280
					res.AddResultSuccess();
					KmOpenApiHelper.AppendField(sb, "Type", 5);
					AddMessageTag(sb, CreateJobDetails(session, selectedJob).ToString());
					sb.Append("<BitmapInfo>");
					KmOpenApiHelper.AppendField(sb, "Width", 280);
					KmOpenApiHelper.AppendField(sb, "Height", 280);
					// The declared size is always 280x280, which relies on the canvas padding
					// above whenever either side is shorter.
					KmOpenApiHelper.AppendField(sb, "ColorTone", 24);
					KmOpenApiHelper.AppendField(sb, "PaletteNo", 1);
					sb.Append("</BitmapInfo>");
					XmlEncoder.AppendXmlEncoded(sb.Append("<FileName>"), filename).Append("</FileName>");
					XmlEncoder.AppendXmlEncoded(sb.Append("<theSignedForm>"), theSignedForm).Append("</theSignedForm>");

					break;
				}

				default:
					break;
			}
			return res;
		}

		/// <summary>
		/// Pull print DevReqExtStartJob method
		/// </summary>
		/// <param name="context">The DSP context</param>
		/// <param name="message"> the client DevReqExtStartJob message</param>
		/// <param name="session">Session handler</param>
		/// <returns>DevResExtStartJob message</returns>
		internal static async Task<KmOpenApiRequest> ExtStartJob(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			KmOpenApiRequest res = new KmOpenApiRequest("DevResExtStartJob", message.Version);
			
			Job[] jobs;

			// get "Select All" flag
			if (Tools.KTL.GetTag(message.Result, "PrintObjectSetting/PrintObjectType", "2") == "1")
			{
				// "Select All" flag is set : get all the user document
				var userJobsResult = await session.GetUserJobsSorted("DATE", 0, 0, context.Cancellation);
				// Select-all takes every job of the user, with no 100-job cap like the one on the
				// displayed list.
				jobs = userJobsResult.jobs;
			}
			else
			{
				// process only requested document list, among the user's own documents
				var userJobsResult = await session.GetUserJobsSorted("DATE", 0, 0, context.Cancellation);
				jobs = KeepUserJobs(GetJobsList(message, session), userJobsResult.jobs);
			}

			var report = await session.PayAndUnblock(jobs, context.Cancellation, false);

			if (!report.HasErrors)
			{
				res.AddResultSuccess();
				// The count is the number of jobs kept after filtering. It can be zero, which
				// still reports success.
				AddMessageTag(res.Body, WmlMessages.CurrentApplication.GetLanguagePack(session.Culture).FormatMessage("openapi/pullprint/unblockingdocuments", jobs.Length.ToString()));
			}
			else
			{
				string msg;
				switch (report.PaymentResult)
				{
					case Payment.Pmv.TransactionErrorCode.AccountLocked:
						msg = session.WMLMessage("openapi/payment/accountlockedmsg");
						break;
					// Both credit and quota failures show the same message. Every other code,
					// including unlisted ones, gets the generic error.
					case Payment.Pmv.TransactionErrorCode.NotEnoughCredits:
					case Payment.Pmv.TransactionErrorCode.OverQuota:
						msg = session.WMLMessage("openapi/payment/notenoughcreditmsg");
						break;
					case Payment.Pmv.TransactionErrorCode.OperationNotAllowed:
					case Payment.Pmv.TransactionErrorCode.SystemFailure:
					default:
						msg = session.WMLMessage("openapi/payment/errormsg");
						break;
				}

				// The same text goes in both the result error and a Message tag.
				res.AddResultError(1, msg);
				AddMessageTag(res.Body, msg);
			}

			return res;
		}

		/// <summary>
		/// Pull print DevReqExtDeleteObject method
		/// </summary>
		/// <param name="context">The DSP context</param>
		/// <param name="message"> the client DevReqExtDeleteObject message</param>
		/// <param name="session">Session handler</param>
		/// <returns>DevResExtDeleteObject message</returns>
		internal static async Task<KmOpenApiRequest> ExtDeleteObject(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			KmOpenApiRequest res = new KmOpenApiRequest("DevResExtDeleteObject", message.Version);

			Job[] jobs;

			// get "Select All" flag
			if (Tools.KTL.GetTag(message.Result, "PrintObjectSetting/PrintObjectType", "2") == "1")
			{
				// "Select All" flag is set : get all the user document
				var userJobsResult = await session.GetUserJobsSorted(string.Empty, 0, 0, context.Cancellation);
				jobs = userJobsResult.jobs;
			}
			else
			{
				// process only requested document list, among the user's own documents
				var userJobsResult = await session.GetUserJobsSorted(string.Empty, 0, 0, context.Cancellation);
				jobs = KeepUserJobs(GetJobsList(message, session), userJobsResult.jobs);
			}

			// Jobs are deleted one at a time. If a deletion throws, the earlier ones stay deleted,
			// and the exception reaches ProcessOpenApiRequest, which reports a device error.
			foreach (var job in jobs)
			{
				job.Delete(JobDeletionReason.Cancelled);
			}

			res.AddResultSuccess();
			AddMessageTag(res.Body, WmlMessages.CurrentApplication.GetLanguagePack(session.Culture).FormatMessage("openapi/pullprint/deletingdocuments", jobs.Length.ToString()));

			return res;
		}

	}
}
