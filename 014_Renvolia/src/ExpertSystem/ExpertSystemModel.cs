/*
 * RuleExecutionInfos records one execution: id, result key, detected value, parent ids and start
 * and end instants. DumpDotString writes that record as a GraphViz DOT record node, followed by
 * one edge from each parent. DetectedValue pairs a JSON value with a reliability score, and its
 * factories fix that score: -1 invalid, 0 unknown, 0.3 unsure, 0.5 probable, 0.8 pretty good, and
 * 1 good. A sure value also scores 1 but sets Verified. ToGraphViz escapes the value into a braced
 * label group, which DumpDotString embeds as an extra field of the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NodaTime;
using Renvolia.Serialization.Json;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Text;

namespace Renvolia.ExpertSystem
{
	using System.Diagnostics;

	[DebuggerDisplay("Id={Id}, Key={Key}, Value={Value}")]
	public sealed class RuleExecutionInfos
	{
		public string Id { get; set; }
		public string Key { get; set; }
		public bool IsPrincipalForKey { get; set; }
		public DetectedValue Value { get; set; }
		public List<string> Parents { get; set; }
		public Instant StartDate { get; set; }
		public Instant EndDate { get; set; }

		/// <summary>
		///     Dumps this instance string.
		/// </summary>
		public void DumpDotString(StringBuilder sb, bool flagged = false)
		{
			// Flagged wins and gives gold; with no value the node is black; Reliability above zero
			// is green, and zero or below is red, so MakeUnknownValue's 0 draws red.
			var mColor = flagged ? "gold" : (Value == null ? "black" : (Value.Reliability > 0 ? "green" : "red"));
			// Doubled braces are literal, so the label reads "{{id : X} | {ResultKey : K} |
			// {Execution Duration : D}", where D is the NodaTime Duration EndDate - StartDate; the
			// outer brace is left open so the branches below can add a field before closing it.
			sb.Append($"\"{Id}\" [shape=record label=\"{{{{id : {Id}}} | {{ResultKey : {Key}}} | {{Execution Duration : {EndDate - StartDate}}}");
			if (Value == null)
			{
				// Closes the outer label brace, the quoted label, the colour attribute and the
				// node statement.
				sb.Append("}\" color=\"" + mColor + "\"]\n\t");
			}
			else
			{
				// ToGraphViz returns its own braced group, so it becomes one more field before the
				// closing brace.
				sb.Append(" | " + Value.ToGraphViz() + " }\" color=\"" + mColor + "\"]\n\t");
			}
			if (Parents != null)
			{
				// One DOT edge from each parent id into this node; a null Parents list adds no
				// edges.
				foreach (string source in this.Parents)
				{
					sb.Append("\"" + source + "\" -> \"" + this.Id + "\"\n\t");
				}
			}
		}

	}

	[DebuggerDisplay("Rule={RuleId}, Value={Value}, R={Reliability}")]
	public sealed class DetectedValue
	{
		public JsonValue Value { get; set; }
		public double Reliability { get; set; }
		public bool Verified { get; set; }
		public double RuleReliability { get; set; }
		public Instant Date { get; set; }
		public string RuleId { get; set; }

		/// <summary>
		/// Shared by all callers: a null value with Reliability -1; since every property has a
		/// setter, changing it affects every use.
		/// </summary>
		public static readonly DetectedValue Invalid = MakeInvalidValue(null);

		/// <summary>
		/// Omitting now leaves Date at default(Instant), which is the Unix epoch in NodaTime;
		/// RuleReliability and RuleId stay 0 and null.
		/// </summary>
		public static DetectedValue Create(JsonValue value, double reliability = 1, bool verified = false, Instant now = default(Instant))
		{
			return new DetectedValue { Value = value, Reliability = reliability, Verified = verified, Date = now };
		}

		public static DetectedValue Create<T>(T value, double reliability, bool verified = false, Instant now = default(Instant))
		{
			// The generic form wraps the value with JsonValue.FromValue before storing it.
			return new DetectedValue { Value = JsonValue.FromValue<T>(value), Reliability = reliability, Verified = verified, Date = now };
		}

		public static DetectedValue MakeInvalidValue(JsonValue value, Instant now = default(Instant))
		{
			return Create(value, -1, now: now);
		}

		public static DetectedValue MakeInvalidValue<T>(T value, Instant now = default(Instant))
		{
			return Create(value, -1, now: now);
		}

		public static DetectedValue MakeGoodValue(JsonValue value, Instant now = default(Instant))
		{
			return Create(value, 1, now: now);
		}

		public static DetectedValue MakeGoodValue<T>(T value, Instant now = default(Instant))
		{
			return Create(value, 1, now: now);
		}

		public static DetectedValue MakePrettyGoodValue(JsonValue value, Instant now = default(Instant))
		{
			return Create(value, 0.8, now: now);
		}

		public static DetectedValue MakePrettyGoodValue<T>(T value, Instant now = default(Instant))
		{
			return Create(value, 0.8, now: now);
		}

		public static DetectedValue MakeUnknownValue(JsonValue value, Instant now = default(Instant))
		{
			return Create(value, 0, now: now);
		}

		public static DetectedValue MakeUnknownValue<T>(T value, Instant now = default(Instant))
		{
			return Create(value, 0, now: now);
		}

		public static DetectedValue MakeUnsureValue(JsonValue value, Instant now = default(Instant))
		{
			return Create(value, 0.3, now: now);
		}

		public static DetectedValue MakeUnsureValue<T>(T value, Instant now = default(Instant))
		{
			return Create(value, 0.3, now: now);
		}

		public static DetectedValue MakeProbableValue(JsonValue value, Instant now = default(Instant))
		{
			return Create(value, 0.5, now: now);
		}

		public static DetectedValue MakeProbableValue<T>(T value, Instant now = default(Instant))
		{
			return Create(value, 0.5, now: now);
		}

		public static DetectedValue MakeSureValue(JsonValue value, Instant now = default(Instant))
		{
			// MakeSureValue is the only factory that sets Verified; MakeGoodValue has the same
			// reliability but leaves it false.
			return Create(value, 1, verified: true, now: now);
		}

		public static DetectedValue MakeSureValue<T>(T value, Instant now = default(Instant))
		{
			return Create(value, 1, verified: true, now: now);
		}

		public string ToGraphViz()
		{
			var strValue = String.Empty;
			if (this.Value != null)
			{
				strValue = Value.ToString();
				// When the JsonValue itself is enumerable, such as an array, its element count is
				// appended.
				if (Value is System.Collections.IEnumerable)
					strValue += " Count = " + ((System.Collections.IEnumerable)Value).Cast<object>().Count().ToString();
				// GraphViz n'aime pas les sauts de lignes...
				strValue = strValue.Replace('\r', ' ');
				strValue = strValue.Replace('\n', ' ');
				// The backslash is escaped first so the backslashes added for the other characters
				// are not doubled; quotes, braces, pipes and angle brackets are all DOT
				// record-label syntax.
				strValue = strValue.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("{", "\\{").Replace("}", "\\}").Replace("|", "\\|").Replace("<", "\\<").Replace(">", "\\>");
			}
			
			// Produces "{ Result : V|fiability : R}", then "| Verified" if set, then "|
			// RuleReliability R"; N2 here uses the current culture, unlike ToString.
			return Renvolia.Text.StringBuilderCache.Acquire(64)
				  .Append("{ Result : ").Append(strValue)
				  .Append("|")
				  .Append("fiability : ").Append(this.Reliability.ToString("N2"))
				  .Append("}")
				  .Append(this.Verified ? "| Verified" : String.Empty)
				  .Append("| RuleReliability ").Append(this.RuleReliability.ToString("N2"))
				  .GetStringAndRelease();
		}

		public override string ToString()
		{
			// A null Value prints "<null>"; e.g. a Reliability of 0.8 with Verified set appends "
			// [R=0.80; VERIFIED]", always with an invariant decimal point.
			string json = Value?.ToJson() ?? "<null>";
			return Renvolia.Text.StringBuilderCache.Acquire(Math.Max(json.Length, 16) + 32)
				   .Append(json)
				   .Append(" [R=")
				   .Append(Reliability.ToString("N2", System.Globalization.CultureInfo.InvariantCulture))
				   .Append(Verified ? "; VERIFIED" : String.Empty)
				   .Append(']')
				   .GetStringAndRelease();
		}

	}
}
