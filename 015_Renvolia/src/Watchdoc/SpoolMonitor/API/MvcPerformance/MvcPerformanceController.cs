/*
 * Captures per-request timing and size data for MVC actions and hands it to the performance
 * manager once the response has been written. OnBeforeAction builds a tracker through the
 * overridable InitializePerformanceTracker and fills in the controller, action, caller address,
 * request size, HTTP method and start instant. It stores the tracker in HttpContext.Items under
 * "PerformanceTracker" and registers a completion handler on the context. OnAfterAction looks the
 * tracker up again, stamps the end instant and status code, and calls the overridable
 * FinalizePerformanceTracker. The completion handler adds the response size and passes the tracker
 * to Watchdoc.MvcPerformanceManager. Each stage catches its own exceptions and only logs them at
 * profile level, so a monitoring failure does not change what the action returns.
 */
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using NodaTime;
using System;

namespace Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance
{
	public class MvcPerformanceController : MvcController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("MVC", nameof(MvcPerformanceController));

		protected WatchdocContext Watchdoc { get; }
		protected IClock Clock { get; }

		public MvcPerformanceController(WatchdocContext watchdoc, IClock clock)
		{
			this.Watchdoc = watchdoc;
			// A null clock falls back to the system clock.
			this.Clock = clock ?? SystemClock.Instance;
		}

		protected virtual PerformanceTrackerBase InitializePerformanceTracker()
		{
			return new PerformanceTrackerBase();
		}

		protected virtual void FinalizePerformanceTracker(PerformanceTrackerBase tracker)
		{
			
		}
		
		protected override DspResult OnBeforeAction(object[] args)
		{
			try
			{
				this.HttpContext.OnExecutionCompleteItemHandling = OnExecutionCompleteContextItemHandling;
				var performanceTracker = InitializePerformanceTracker();
				
				performanceTracker.Controller = ControllerContext.Action.Controller;
				performanceTracker.Action = ControllerContext.Action.Name;
				performanceTracker.RequestIpAddress = this.Request.RemoteAddress;
				performanceTracker.RequestContentLength = this.Request.ContentLength;
				performanceTracker.RequestMethod = this.Request.HttpMethod;
				performanceTracker.RequestStart = SystemClock.Instance.GetCurrentInstant();
				
				HttpContext.Items.Add("PerformanceTracker", performanceTracker);
			}
			catch (Exception e)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile($"Error while executing OnBeforeAction for MVC Performance monitoring : {e.Message}");
				}
			}
			return base.OnBeforeAction(args);
		}
		
		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			try
			{
				if (HttpContext.Items.TryGetValue("PerformanceTracker", out var o))
				{
					var performanceTracker = (PerformanceTrackerBase)o;
					// A stored value that is not a tracker makes the cast throw, and the catch
					// below only logs it; a stored null is skipped.
					if (performanceTracker != null)
					{
						performanceTracker.ResponseEnd = SystemClock.Instance.GetCurrentInstant();
						performanceTracker.StatusCode = (int)result.StatusCode;
						FinalizePerformanceTracker(performanceTracker);
					}
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile($"Error while executing OnAfterAction for MVC Performance monitoring : {e.Message}");
				}
			}
			
			return base.OnAfterAction(result, wasAborted);
		}
		
		private void OnExecutionCompleteContextItemHandling(IDspWebContext context, object item)
		{
			try
			{
				// Context items of any other type are ignored, so only trackers reach the manager.
				if (item is PerformanceTrackerBase performanceTracker)
				{
					performanceTracker.ResponseContentLength = context.Response.ContentLength;
					Watchdoc.MvcPerformanceManager.AddPerformanceTracker(performanceTracker);
				}
				
			}
			catch (Exception e)
			{ 
				if (Sioux.IsProfile)
				{
					Sioux.Profile($"Error while handling IDspWebContext Item for MVC Performance monitoring : {e.Message}");
				}
			}
		}
	}
}
