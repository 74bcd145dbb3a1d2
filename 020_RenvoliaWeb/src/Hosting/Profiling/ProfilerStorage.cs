/*
 * Holds one shared in-memory profiling store and converts ProfilingReport to and from JSON.
 * ProfilingReport is the data model that ProfilingSession.ProcessResults fills when a request is
 * finished: a session with its tree of timed steps, plus a snapshot of the connection, request and
 * response.
 */
using System;

namespace Renvolia.Web.Hosting.Profiling
{
	using Renvolia.Serialization.Json;
	
	public static class ProfilerStorage
	{
		/// <summary>
		/// A single store shared by all callers, created once with a one-hour window.
		/// </summary>
		public static readonly MemoryProfilingStore Memory = new MemoryProfilingStore(TimeSpan.FromHours(1));

		public static string ToJson(this ProfilingReport report, bool compact = false)
		{
			// A null report gives null instead of JSON text. compact selects JsonCompact over
			// indented output.
			return report == null ? null : CrystalJson.Serialize(report, compact ? CrystalJsonSettings.JsonCompact : CrystalJsonSettings.JsonIndented);
		}

		public static ProfilingReport FromJson(string json)
		{
			// Null or empty input gives null.
			return string.IsNullOrEmpty(json) ? default(ProfilingReport) : CrystalJson.Deserialize<ProfilingReport>(json);
		}
		
	}

	public sealed class ProfilingReport
	{
		public SessionModel Session { get; set; }

		public ContextModel Context { get; set; }

		public sealed class SessionModel
		{
			public string Id { get; set; }
			public DateTime Date { get; set; }
			public long Duration { get; set; } // 10 M x per second
			/// <summary>
			/// Set to TimeSpan.TicksPerSecond, so Duration / TicksPerSecond gives seconds:
			/// 25,000,000 / 10,000,000 = 2.5 s.
			/// </summary>
			public long TicksPerSecond { get; set; }
			public StepModel Data { get; set; }
		}

		public sealed class StepModel
		{
			public int Id { get; set; }
			public string Label { get; set; }
			public string Action { get; set; }
			/// <summary>
			/// Time since the session started, in the same ticks as Duration.
			/// </summary>
			public long Start { get; set; }
			/// <summary>
			/// Start relative to the parent's Start, set by the parent. It stays 0 for the root.
			/// </summary>
			public long Offset { get; set; }
			public long Duration { get; set; }
			/// <summary>
			/// Duration minus the sum of the direct children's durations.
			/// </summary>
			public long DurationExclusive { get; set; }
			/// <summary>
			/// 0 for the root, plus one for each level below it.
			/// </summary>
			public int Depth { get; set; }
			/// <summary>
			/// Null for a step with no children, not an empty array.
			/// </summary>
			public StepModel[] Children { get; set; }
		}

		public sealed class ContextModel
		{
			public string User { get; set; }
			public string VirtualPath { get; set; }
			public string Application { get; set; }
			public string AppPath { get; set; }
			public ConnectionModel Connection { get; set; }
			public RequestModel Request { get; set; }
			public ResponseModel Response { get; set; }
		}

		public sealed class ConnectionModel
		{
			public string Id { get; set; }
			public string RemoteHost { get; set; }
			public int RemotePort { get; set; }
			public string LocalHost { get; set; }
			public int LocalPort { get; set; }
			public bool Secure { get; set; }
			public long BytesSent { get; set; }
			public long BytesReceived { get; set; }
		}

		public sealed class RequestModel
		{
			public string Method { get; set; }
			public string Uri { get; set; }
			public string Query { get; set; }
			public string ContentType { get; set; }
			public long? ContentLength { get; set; }
			public string UserAgent { get; set; }
			public string SoapAction { get; set; }
			public string Accept { get; set; }
			public string AcceptLanguage { get; set; }
		}

		public sealed class ResponseModel
		{
			public int Status { get; set; }
			public string Message { get; set; }
			public string ContentType { get; set; }
			public long? ContentLength { get; set; }
			public string Connection { get; set; }
		}
	}

}
