/*
 * Stores one user's rights for one profile template, along with the queue and queue group they
 * were evaluated for. Each right that has been set records which profile and filter decided it. A
 * key that was never set falls back to the template, which says whether the right exists but
 * leaves it ungranted.
 */
namespace Renvolia.Watchdoc.Profiles
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Text;
	using Renvolia.Authentication;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Filters;
	using Renvolia.Text;

	[DebuggerDisplay("Template={TemplateId}, Token={Token.Account}")]
	public sealed class Persona
	{
		[DebuggerDisplay("Key={Key}, Tag={Tag}, Granted={Granted}, ProfileId={ProfileId}, FilterId={FilterId}")]
		public readonly struct Right
		{
			/// <summary>
			/// False only for Empty or default values, and for keys the template does not define
			/// (via the internal constructor).
			/// </summary>
			public readonly bool IsDefined;
			public readonly string Key;
			public readonly string Tag;
			public readonly bool Granted;
			public readonly string ProfileId;
			public readonly string FilterId;

			public static readonly Right Empty = default;

			public Right(string key, string tag, bool granted, string profileId, string filterId)
			{
				this.IsDefined = true;
				this.Key = key;
				this.Tag = tag;
				this.Granted = granted;
				this.ProfileId = profileId;
				this.FilterId = filterId;
			}

			/// <summary>
			/// Fallback built from the template when nothing was computed. Granted is always false,
			/// so a defined but unset right reads as denied.
			/// </summary>
			internal Right(string key, bool defined, string tag)
			{
				this.IsDefined = defined;
				this.Key = key;
				this.Granted = false;
				this.ProfileId = this.FilterId = null;
				this.Tag = tag;
			}

			public bool IsEmpty => this.Key == null;

			public override string ToString()
			{
				return Key + ":" + Tag + (Granted ? ":true:" : ":false:") + ProfileId + ":" + FilterId;
			}
		}

		// Contient les droits d'une profile appliqué (par le bais de filtres) à
		// un utilisateur

		private readonly Dictionary<string, Right> m_rights = new(StringComparer.Ordinal);

		public Persona(ProfileTemplate template, Token token, PrinterQueue queue, PrinterQueueGroup @group)
		{
			this.Token = token;
			this.Queue = queue;
			// A null group falls back to the queue's own group. If both are null, QueueGroup stays
			// null.
			this.QueueGroup = group ?? queue?.Group;
			this.Template = template;
		}

		public Token Token { get; }

		public PrinterQueue Queue { get; }

		public PrinterQueueGroup QueueGroup { get; }

		public string TemplateId => this.Template.Id;

		public ProfileTemplate Template { get; }

		public bool HasRight(string key, bool grantedIfUndefined = false)
		{
			Right right = GetRight(key);
			// Undefined keys return the caller's default. Defined keys return Granted, which is
			// false for rights not yet set.
			return !right.IsDefined ? grantedIfUndefined : right.Granted;
		}

		public bool IsDefined(string key)
		{
			return this.Template?.HasRight(key) ?? false;
		}

		public void SetRight(string key, string tag, bool granted, string matchedByProfile, string matchedByFilter)
		{
			// Overwrites any earlier entry for the key, so the last call wins. Keys compare
			// ordinally, so case matters.
			m_rights[key] = new Right(key, tag, granted, matchedByProfile, matchedByFilter);
		}

		public Right GetRight(string key)
		{
			if (m_rights.TryGetValue(key, out var right)) return right;

	
			var template = this.Template ?? throw new InvalidOperationException($"Failed to resolve right '{key}' because Template {TemplateId} does not exist, or was not loaded properly");
			// A key absent from the template yields an empty right, which gives IsDefined false.
			var templateRight = template[key];
			return new Right(key, !templateRight.IsEmpty, templateRight.Tag);
		}

		public bool this[string key]
		{
			get => HasRight(key, false);
		}

		public ICollection<string> Rights
		{
			// Live view of the dictionary keys. It lists only rights set on this instance and
			// shows later SetRight calls.
			get { return m_rights.Keys; }
		}

		public void SerializeAsAttributes(CrystalXmlWriter writer, StringBuilder sb)
		{
			foreach (string key in m_rights.Keys)
			{
				// Writes only the Granted flag, one attribute per right that has been set.
				writer.WriteAttribute(sb, key, m_rights[key].Granted);
			}
		}

		public override string ToString()
		{
			var sb = StringBuilderCache.Acquire(m_rights.Count * 16);
			sb.Append(TemplateId).Append(':');
			foreach (var kvp in m_rights)
			{
				if (kvp.Value.Granted)
				{
					sb.Append('+').Append(kvp.Key.ToUpperInvariant()).Append(',');
				}
				else
				{
					sb.Append('-').Append(kvp.Key.ToLowerInvariant()).Append(',');
				}
			}
			// Drops the final separator. For example, template q with print granted and color
			// denied gives q:+PRINT,-color.
			if (sb.Length > 0) sb.Length--;
			return StringBuilderCache.GetStringAndRelease(sb);
		}

	}
}
