/*
 * Records a tree of timed steps for one web request, storing every time as an offset from the
 * session start on a single clock. BeginStep pushes a step on a stack and makes it Current, so
 * steps created after it become its children. Disposing a step ends it and pops it if it is
 * Current. AddStep attaches an already measured step without touching the stack. End closes
 * whatever is still open, and ProcessResults turns the step tree and the request context into a
 * ProfilingReport in TimeSpan ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Time;
using Renvolia.Web;

namespace Renvolia.Web.Hosting.Profiling
{
	/// <summary>Session d'enregistrement des statistiques de performance pour une requête web en cours d'exécution</summary>
	[DebuggerDisplay("Start={this.Start}, Current={m_current==null?\"-\":m_current.Label}, Root={this.Root.Label}")]
	public sealed class ProfilingSession
	{
		private string m_id;

		/// <summary>
		/// Open steps, innermost on top; the top is always Current.
		/// </summary>
		private Stack<ProfilingStep> Steps { get; } = new Stack<ProfilingStep>();

		internal ProfilingSession(ITimeProvider clock, ProfilingStep parent, string rootLabel, ProfiledAction action, object data, Timestamp? start)
		{
			// A null clock falls back to GlobalTime.Default.
			clock = clock ?? GlobalTime.Default;
			this.Start = start ?? clock.Ticks;
			this.Clock = clock;
			// A given parent receives the root as its child, but the parent is not pushed on
			// Steps, so once the root ends Current becomes null instead of returning to the
			// parent.
			this.Current = parent;

			// The root gets id 0 and offset 0, because it starts at Start.
			this.Root = BeginStep(rootLabel, action, data, this.Start);
		}

		internal ITimeProvider Clock { get; }

		internal ProfilingStep Current { get; private set; }

		internal ProfilingStep Root { get; }

		/// <summary>
		/// Clock units, not TimeSpan ticks; Clock.ElapsedTime converts them.
		/// </summary>
		internal Timestamp Elapsed => this.Clock.Ticks - this.Start;

		internal Timestamp Offset(Timestamp absolute)
		{
			return absolute - this.Start;
		}

		/// <summary>
		/// Created on first read and kept afterwards.
		/// </summary>
		public string Id => m_id ?? (m_id = Guid.NewGuid().ToString());

		private int Counter { get; set; }


		public Timestamp Start { get; }

		/// <summary>
		/// While the root is open this keeps growing; after the root ends it is fixed.
		/// </summary>
		public Timestamp Duration => this.Root.Elapsed;

		public TimeSpan GetElapsedTime()
		{
			return this.Clock.ElapsedTime(this.Elapsed);
		}

		internal ProfilingStep BeginStep(string label, ProfiledAction action, object data, Timestamp? start = null)
		{
			// Stored relative to the session: a session started at clock tick 1,000 and a step
			// begun at 1,250 give offset 250.
			var offset = Offset(start ?? this.Clock.Ticks);
			// Ids grow in creation order, starting at 0 for the root.
			int id = this.Counter++;
			var step = new ProfilingStep(this, id, label, action, data, offset, null);
			this.Current?.AddChild(step);
			this.Steps.Push(step);
			this.Current = step;
			return step;
		}

		internal void EndStep(ProfilingStep step)
		{
			// Ending a step that is not Current leaves the stack unchanged, though ProfilingStep
			// still records that step's duration.
			if (object.ReferenceEquals(this.Current, step))
			{
				this.Steps.Pop();
				this.Current = this.Steps.Count > 0 ? this.Steps.Peek() : null;
			}
		}

		/// <summary>
		/// The duration is set at creation and the step is never pushed, so it never becomes
		/// Current.
		/// </summary>
		internal ProfilingStep AddStep(string label, ProfiledAction action, object data, Timestamp start, Timestamp duration)
		{
			int id = this.Counter++;
			var step = new ProfilingStep(this, id, label, action, data, Offset(start), duration);
			this.Current?.AddChild(step);
			return step;
		}

		internal void End()
		{
			if (this.Current != null)
			{
				// notifySession is false because popping Steps while the foreach enumerates it
				// would throw. Steps that are already complete ignore the call.
				var now = this.Clock.Ticks - this.Start;
				foreach (var step in this.Steps)
				{
					step.EndStep(now, notifySession: false);
				}
			}
		}

		/// <summary>
		/// context.User.Identity is read directly, while the connection, request, response and
		/// application may each be null and then appear as null in the report.
		/// </summary>
		internal ProfilingReport ProcessResults(IDspWebContext context)
		{
			var conn = context.Connection;
			var req = context.Request;
			var res = context.Response;
			var app = context.ApplicationInstance;

			var report = new ProfilingReport
			{
				Session = new ProfilingReport.SessionModel
				{
					Id = this.Id,
					Date = this.Clock.ToTime(this.Start),
					Duration = this.Clock.ElapsedTime(this.Root.Elapsed).Ticks,
					TicksPerSecond = TimeSpan.TicksPerSecond,
					Data = ProcessResult(this.Root, 0),
				},
				Context = new ProfilingReport.ContextModel
				{
					User = context.User.Identity.Name,
					VirtualPath = context.VirtualUri,
					Application = app?.Id,
					AppPath = app?.ApplicationPath,
					Connection = conn != null ? new ProfilingReport.ConnectionModel
					{
						Id = conn.Id,
						RemoteHost = conn.RemoteEndPoint.Address.ToString(),
						RemotePort = conn.RemoteEndPoint.Port,
						LocalHost = conn.LocalEndPoint.Address.ToString(),
						LocalPort = conn.LocalEndPoint.Port,
						Secure = conn.IsSecure,
						BytesSent = conn.Metrics.SentBytesLast,
						BytesReceived = conn.Metrics.RecvBytesLast,
					} : null,
					Request = req != null ? new ProfilingReport.RequestModel
					{
						Method = req.HttpMethod,
						Uri = req.Uri,
						Query = req.QueryString.IsEmpty ? null : req.QueryString.ToString(),
						ContentType = req.Headers.GetAsString("Content-Type"),
						ContentLength = req.ContentLength,
						UserAgent = req.Headers.GetAsString("User-Agent"),
						SoapAction = req.Headers.GetAsString("SOAPAction"),
						Accept = req.Headers.GetAsString("Accept"),
						AcceptLanguage = req.Headers.GetAsString("Accept-Language"),
					} : null,
					Response = res != null ? new ProfilingReport.ResponseModel
					{
						Status = (int) res.StatusCode,
						Message = res.StatusDescription,
						ContentType = res.ContentType,
						ContentLength = res.ContentLength,
						Connection = res.ConnectionMode.ToString(),
					} : null
				}
			};

			return report;
		}

		private ProfilingReport.StepModel ProcessResult(ProfilingStep step, int depth)
		{
			// Converts clock units to TimeSpan ticks, so every report value uses TicksPerSecond.
			var start = this.Clock.ElapsedTime(step.Start).Ticks;
			var duration = this.Clock.ElapsedTime(step.Elapsed).Ticks;

			ProfilingReport.StepModel[] children = null;
			long durationChildren = 0;
			if (!step.Leaf)
			{
				children = new ProfilingReport.StepModel[step.Children.Count];
				int p = 0;
				foreach (var child in step.Children)
				{
					var t = ProcessResult(child, depth + 1);
					// For a parent starting at 1,000 ticks and a child at 1,300, the child's
					// Offset is 300.
					t.Offset = (t.Start - start);
					durationChildren += t.Duration;
					children[p++] = t;
				}
			}

			return new ProfilingReport.StepModel()
			{
				Id = step.Id,
				Label = step.Label,
				Action = step.Action.ToString(),
				Start = start,
				Duration = duration,
				DurationExclusive = duration - durationChildren,
				Depth = depth,
				Children = children
			};
		}

	}

}
