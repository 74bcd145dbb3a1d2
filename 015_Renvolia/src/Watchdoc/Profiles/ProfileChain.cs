/*
 * Collects one template's profiles, with their scopes, in the order they are added, and turns them
 * into a Persona for a user. The first profile decides each right. The rest are consulted in order
 * only for rights it leaves undecided. With no profile at all, every template right is denied and
 * attributed to "*".
 */
namespace Renvolia.Watchdoc.Profiles
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	using Renvolia.Authentication;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Queues;

	/// <summary>Représente une liste de profiles triées du plus prioritaire au moins prioritaire (de l'échelon global à l'échelon local) pour un templates donné</summary>
	[DebuggerDisplay("TemplateId={m_templateId}, Count={m_chain.Count}")]
	public sealed class ProfileChain
	{
		public ProfileChain(string templateId)
		{
			Contract.NotNull(templateId, nameof(templateId));
			m_templateId = templateId;
		}

		private readonly string m_templateId;

		/// <summary>
		/// Pairs a profile with the scope it came from. The chain never sorts, so position depends
		/// only on the order of Add calls.
		/// </summary>
		public struct ChainItem
		{
			public readonly ProfileScope Scope;
			public readonly Profile Profile;

			public ChainItem(ProfileScope scope, Profile profile)
			{
				Scope = scope;
				Profile = profile;
			}
		}

		public string TemplateId
		{
			get { return m_templateId; }
		}

		private readonly List<ChainItem> m_chain = new List<ChainItem>(3);

		public int Count
		{
			get { return m_chain.Count; }
		}

		public ChainItem this[int index]
		{
			get { return m_chain[index]; }
		}

		/// <summary>
		/// Returns the internal list itself, so changes made through it alter the chain.
		/// </summary>
		public List<ChainItem> Items
		{
			get { return this.m_chain; }
		}

		public void Add(ProfileScope scope, Profile profile)
		{
			Contract.NotNull(profile, nameof(profile));
			m_chain.Add(new ChainItem(scope, profile));
		}

		public Persona ComputeUserRights(WatchdocContext context, Token token, PrinterQueue queue = null, PrinterQueueGroup group = null)
		{
			if (m_chain == null || m_chain.Count == 0)
			{ // on a pas de profil : on retourne en mode restrictif

				// The template is looked up here only. When profiles exist, the first profile
				// supplies it instead.
				var template = context.Profiles.GetTemplate(m_templateId, false);
				if (template == null)
				{
					throw new InvalidOperationException("The Profile Template " + m_templateId + " was not found in the configuration!");
				}

				// Restrictif mode : refuse tout !
				var user = new Persona(template, token, queue, group);
				foreach (var right in template.Rights.Values)
				{
					user.SetRight(right.Key, right.Tag, granted: false, /*matchedByProfile*/"*", /*matchedByFilter*/"*");
				}
				return user;
			}

			// premier profile = global
			Profile globalProfile = m_chain[0].Profile;

			// reste = profils de scope local
			Profile[] parents = null;
			if (m_chain.Count >= 1)
			{
				// For example, three items give a parents array of two holding items 1 and 2. A
				// single item gives an empty array.
				parents = new Profile[m_chain.Count - 1];
				for (int i = 0; i < parents.Length; i++)
				{
					parents[i] = m_chain[i + 1].Profile;
				}
			}

			return globalProfile.ComputeUserRights(token, queue, group, parents);
		}

	}

}
