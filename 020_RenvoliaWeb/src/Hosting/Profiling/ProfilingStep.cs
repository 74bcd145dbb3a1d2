/*
 * Represents one timed node in a session's step tree. Its start is an offset from the session
 * start, and its duration is set once, when it ends. Disposing it ends it against the session
 * clock and tells the session, so the current-step stack can pop. Until then, Elapsed reports the
 * running time.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Time;

namespace Renvolia.Web.Hosting.Profiling
{
	[DebuggerDisplay("Id={this.Session.Id}:{this.Id}, Label={this.Label}, Started={this.Start}, Elapsed={this.Elapsed}")]
	public sealed class ProfilingStep : System.IDisposable
	{
		internal ProfilingStep(ProfilingSession session, int id, string label, ProfiledAction action, object data, Timestamp start, Timestamp? duration)
		{
			this.Session = session;
			this.Id = id;
			this.Label = label;
			this.Action = action;
			this.Data = data;
			this.Start = start;
			this.Duration = duration;
		}

		public ProfilingSession Session { get; }
		public int Id { get; }
		public string Label { get; }

		public ProfiledAction Action { get; }

		public object Data { get; }

		public Timestamp Start { get; }

		private Timestamp? Duration { get; set; }

		/// <summary>
		/// An open step reports live time: started at 200 with the session at 700, it reports 500.
		/// </summary>
		public Timestamp Elapsed => this.Duration ?? (this.Session.Elapsed - this.Start);

		public bool Completed => this.Duration != null;

		public IList<ProfilingStep> Children { get; private set; }

		internal bool Leaf => this.Children == null;

		internal ITimeProvider Clock => this.Session.Clock;

		internal ProfilingStep AddChild(ProfilingStep step)
		{
			// The list is created with the first child, so Leaf stays true for steps that never
			// get one.
			var children = this.Children ?? (this.Children = new List<ProfilingStep>(4));
			children.Add(step);
			return step;
		}

		internal void EndStep(Timestamp end, bool notifySession)
		{
			// Only the first end counts, so a later Dispose or session End leaves the duration
			// unchanged.
			if (this.Duration == null)
			{
				this.Duration = (end - this.Start);
				if (notifySession) this.Session.EndStep(this);
			}
		}

		void System.IDisposable.Dispose()
		{
			this.EndStep(this.Session.Elapsed, notifySession: true);
		}
	}

}
