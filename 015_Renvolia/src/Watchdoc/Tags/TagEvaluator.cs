using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Tags.Expressions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Renvolia.Watchdoc.Tags
{
	/// <summary>Execute a boolean expression over a set of tags</summary>
	[DebuggerDisplay("{Text,nq}")]
	public sealed class TagEvaluator : IEquatable<TagEvaluator>
	{
		/// <summary>Valeurs de tags reconnues comme des séparateurs</summary>
		public static char[] TagSeparators { get; } = new[] { ' ', '\t' };

		/// <summary>Arbre d'expression</summary>
		public TagExpression Root { get; }

		/// <summary>Texte source de l'expression (reformatté)</summary>
		public string Text { get; }

		public TagEvaluator(TagExpression root, string text)
		{
			Contract.NotNull(root, nameof(root));
			Contract.NotNull(text, nameof(text));
			this.Root = root;
			this.Text = text;
		}

		/// <summary>Return the text content of this expression</summary>
		/// <returns>Original text of the expression, normalized</returns>
		public override string ToString()
		{
			return this.Text;
		}

		public override int GetHashCode()
		{
			// The hash comes from Text to agree with Equals, which compares Text only.
			return this.Text.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TagEvaluator);
		}

		/// <summary>Compare two expressions</summary>
		/// <param name="other">Other expression to compare against</param>
		/// <returns>True if they are equivalent (same text); otherwise, false.</returns>
		/// <remarks>Note that "!nostapler and d0/h24" and "d0/h24 and !nostapler" have the same MEANING, but are NOT equal</remarks>
		public bool Equals(TagEvaluator other)
		{
			return other != null && other.Text == this.Text;
		}

		/// <summary>Execute this expression on a set of tags</summary>
		/// <param name="tags">Existing tags</param>
		/// <returns>True if the expression evaluates to TRUE when combined with the set of source tags.</returns>
		public bool Match(ISet<string> tags)
		{
			Contract.NotNull(tags, nameof(tags));
			return this.Root.Match(tags);
		}

		/// <summary>Execute this expression on a set of tags</summary>
		/// <param name="tags">Existing tags</param>
		/// <returns>True if the expression evaluates to TRUE when combined with the set of source tags.</returns>
		public bool Match(IEnumerable<string> tags)
		{
			Contract.NotNull(tags, nameof(tags));
			// An existing ISet is used as is, so its own comparer decides case. Any other sequence
			// is copied into a case-insensitive set.
			ISet<string> set = tags as ISet<string> ?? new HashSet<string>(tags, StringComparer.OrdinalIgnoreCase);
			return this.Root.Match(set);
		}

		/// <summary>Execute this expression on a set of tags</summary>
		/// <param name="tags">Tags existants, séparés par des espaces</param>
		/// <returns>True si l'expression peut être exécutée sur l'ensemble de tags fourni</returns>
		public bool Match(string tags)
		{
			Contract.NotNull(tags, nameof(tags));
			// Tags are split on spaces and tabs and matched ignoring case, e.g. "Color Duplex"
			// matches the expression "color".
			return this.Root.Match(new HashSet<string>(ParseTags(tags), StringComparer.OrdinalIgnoreCase));
		}

		/// <summary>Parse an expression, in "disjunctive normal form"</summary>
		/// <param name="expr">Expression text</param>
		/// <returns>Compiled evaluator</returns>
		public static TagEvaluator Parse(string expr)
		{
			expr = expr ?? string.Empty;
			// The raw text is kept as Text, so equality and hashing compare the exact input,
			// spacing included. Null is treated as empty and parses to the True constant.
			return new TagEvaluator(TagExpression.Parse(expr), expr);
		}

		/// <summary>Parse a field value containing a list of tags separated by spaces</summary>
		/// <param name="tags">Value of a field that contains tags</param>
		/// <returns>Array of tags, may be empty if the value is empty, all whitespace, or null</returns>
		public static string[] ParseTags(string tags)
		{
			if (string.IsNullOrWhiteSpace(tags))
			{
				return Array.Empty<string>();
			}

			// separator: espace ou tabulation
			string[] tokens = tags.Trim().Split(TagSeparators, StringSplitOptions.RemoveEmptyEntries);

			return tokens;
		}

		/// <summary>Combine a sequence of tags into the printable representation of a tag field value</summary>
		/// <param name="tags">List of tags (they should be normalized)</param>
		/// <param name="sorted">If true, tags will be sorted alphanumerically</param>
		/// <returns>Single string value that contains all tags, separated by spaces.</returns>
		/// <remarks>Note that this method will NOT filter any empty value, so you should certainly ensure beforehand that all array items are valid!</remarks>
		public static string CombineTags(IEnumerable<string> tags, bool sorted = false)
		{
			if (tags == null) return string.Empty;
			if (sorted)
			{
				// The sequence is copied before sorting so the caller's data is never reordered.
				// Ordinal order puts uppercase first, e.g. "B" sorts before "a".
				var arr = tags.ToArray();
				Array.Sort(arr, StringComparer.Ordinal);
				tags = arr;
			}
			return String.Join(" ", tags);
		}

		/// <summary>Normalizes a tag plus/minus mask into a reflected tag name</summary>
		/// <param name="tags">List of existing tags that will be updated to account for the new tag</param>
		/// <param name="tag">Normalized tag value (can be prefixed with + or - to add or remove it)</param>
		/// <param name="delta">List of delta (added tags without prefix, removed tags with their '-' prefix)</param>
		/// <returns>Value of the tag without its +/- prefix, or an empty string if the tag is empty</returns>
		public static string Overlay(HashSet<string> tags, string tag, List<string> delta = null)
		{
			// A null tag throws here, while an empty tag leaves the set and delta unchanged.
			if (tag.Length == 0)
			{ // empty tag should be ignored
				return String.Empty;
			}

			switch (tag[0])
			{
				// Delta records removals with their '-' and additions without '+'. So "-a" logs
				// "-a" and removes "a", and "+b" logs "b" and adds "b".
				case '-':
					{ // suppression d'un tag
						delta?.Add(tag);
						tag = tag.Substring(1);
						tags.Remove(tag);
						break;
					}
				case '+':
					{ // demande explicite d'ajout d'un tag
						tag = tag.Substring(1);
						delta?.Add(tag);
						tags.Add(tag);
						break;
					}
				default:
					{
						delta?.Add(tag);
						tags.Add(tag);
						break;
					}
			}
			return tag;
		}

		/// <summary>Overlay the set of tags with another set of tags, that can change the previous values</summary>
		public static void Overlay(HashSet<string> tags, IEnumerable<string> rawTags)
		{
			// Entries are applied in order, so later ones win: ["x", "-x"] leaves x absent, and
			// ["-x", "x"] leaves it present.
			if (rawTags != null)
			{
				foreach (var rawTag in rawTags)
				{
					Overlay(tags, rawTag, null);
				}
			}
		}

		/// <summary>Augment a list of tags with a system tag</summary>
		/// <param name="tags">List of existing tags, to update</param>
		/// <param name="tag">Value of the tag to add (can have a '-'/'+' prefix)</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void AddSystemTag(HashSet<string> tags, string tag) => tags.Add(tag);

		/// <summary>Augment a list of tags with a system tag with a value</summary>
		/// <param name="tags">List of existing tags, to update</param>
		/// <param name="key">system tag identifier</param>
		/// <param name="value">value of the system tag to add</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void AddSystemTag(HashSet<string> tags, string key, string value) => tags.Add(string.Concat(key, ":", value));

		/// <summary>Augment a list of tags with a system tag with a value, but only if the value is not empty(null, empty or whitespace)</summary>
		/// <param name="tags">List of existing tags, to update</param>
		/// <param name="key">Tag key</param>
		/// <param name="value">Value of the tag to add</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void AddSystemTagOptional(HashSet<string> tags, string key, string value)
		{
			// Whitespace-only values are skipped, but a value with inner spaces is added as one
			// tag.
			if (!string.IsNullOrWhiteSpace(value)) tags.Add(string.Concat(key, ":", value));
		}

	}
}
