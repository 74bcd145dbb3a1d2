/*
 * Provides profiling helpers over IProfiler and ProfilingSession that accept a null profiler or
 * session, so call sites can profile without first checking whether profiling is on. Step, Report
 * and Inline reduce to doing nothing or just running the work when there is no profiler. The
 * remaining methods serialize sessions and steps as indented JSON and write the web context, with
 * its request and response nested inside, through one shared writer.
 */
using System;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.Web.Hosting.Profiling
{
	public static class ProfilerExtensions
	{

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IDisposable Step(this IProfiler profiler, bool condition, string label, ProfiledAction action = ProfiledAction.Info, object data = null)
		{
			// Returns null when off. A using statement accepts a null resource, so callers can
			// wrap code in using either way.
			return profiler != null && condition ? profiler.Step(label, action, data) : null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Report(this IProfiler profiler, string label, Time.Timestamp started, Time.Timestamp duration, ProfiledAction action = ProfiledAction.Info, object data = null)
		{
			// Records a span that was measured elsewhere as a completed child of the current step.
			// AddStep turns the absolute start into an offset from the session start.
			profiler?.Session?.AddStep(label, action, data, started, duration);
		}

		/// <summary>
		/// func runs exactly once in both branches. The step is disposed even if func throws, so
		/// its timing still ends.
		/// </summary>
		public static T Inline<T>(this IProfiler profiler, string label, Func<T> func, ProfiledAction action = ProfiledAction.Info, object data = null)
		{
			if (profiler == null)
			{
				return func();
			}
			using (var step = profiler.Step(label, action, data))
			{
				return func();
			}
		}

		public static TimeSpan GetElapsedTime(this IProfiler profiler)
		{
			return GetElapsedTime(profiler?.Session);
		}

		public static TimeSpan GetElapsedTime(this ProfilingSession session)
		{
			// Zero when there is no session.
			return session?.GetElapsedTime() ?? TimeSpan.Zero;
		}

		public static bool HasProfilingData(this IProfiler profiler)
		{
			return profiler?.Session != null;
		}

		public static string ToJson(this ProfilingSession session)
		{
			Contract.NotNull(session, nameof(session));
			// Indented output, meant for reading. A null session is rejected by the contract
			// check.
			return CrystalJson.Serialize(session, CrystalJsonSettings.JsonIndented);
		}

		public static string ToJson(this ProfilingStep step)
		{
			Contract.NotNull(step, nameof(step));
			return CrystalJson.Serialize(step, CrystalJsonSettings.JsonIndented);
		}

		internal static void JsonSerialize(DspWebContext context, CrystalJsonWriter writer)
		{
			// Each BeginObject state must be passed to its matching EndObject, so the nested
			// Request and Response objects close before the outer one.
			var state = writer.BeginObject();
			{
				writer.WriteField("Path", context.VirtualUri);
				writer.WriteField("App", context.ApplicationInstance.Id);

				writer.WriteName("Request");
				JsonSerialize(context.Request, writer);

				writer.WriteName("Response");
				JsonSerialize(context.Response, writer);
			}
			writer.EndObject(state);
		}

		internal static void JsonSerialize(DspWebRequest request, CrystalJsonWriter writer)
		{
			var state = writer.BeginObject();
			{
				writer.WriteField("Method", request.HttpMethod);
				writer.WriteField("Uri", request.Uri);
				// The query is written through ToString even when it is empty.
				writer.WriteField("Query", request.QueryString.ToString());
				writer.WriteField("ContentType", request.ContentType);
				writer.WriteField("ContentLength", request.ContentLength);
				writer.WriteField("UserAgent", request.UserAgent);
			}
			writer.EndObject(state);

		}
		internal static void JsonSerialize(DspWebResponse response, CrystalJsonWriter writer)
		{
			var state = writer.BeginObject();
			{
				writer.WriteField("Status", response.StatusCode);
				writer.WriteField("Message", response.StatusDescription);
				writer.WriteField("ContentType", response.ContentType);
				writer.WriteField("ContentLength", response.ContentLength);
				writer.WriteField("Connection", response.ConnectionMode.ToString());
			}
			writer.EndObject(state);
		}
	}

}
