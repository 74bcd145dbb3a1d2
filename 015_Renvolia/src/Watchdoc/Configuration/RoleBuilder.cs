using System.Collections.Generic;
using Renvolia.Serialization.Xml;
// ReSharper disable InconsistentNaming

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// A role is a filter that matches users by group membership or user name. Only() lists who is
	/// in the role; Except() lists who is left out.
	/// </summary>
	public sealed class RoleBuilder : FilterBuilder<RoleBuilder>
	{
		public List<string> Groups { get; set; } = [ ];

		public List<string> Users { get; set; } = [ ];

		public string ContextEmail { get; set; }

		public string FilterTag { get; set; }

		public int? Weight { get; set; }

		public bool StatsHidden { get; set; }

		public bool Exclude { get; set; }


		/// <summary>Si true, applique une regle d'exclusion et inverse les seuils; si false, applique une règle d'abscence et laisse les seuils tel quel</summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Contact, tag, weight and stats flag are skipped for system roles, but their rules
			// are still written.
			if (!IsSystem())
			{
				builder.WriteFieldMaybe("contact-mail", this.ContextEmail);
				builder.WriteFieldMaybe("filter-tag", this.FilterTag);
				builder.WriteFieldMaybe("weight", this.Weight);
				builder.WriteField("stats-hidden", this.StatsHidden);
			}

			// The rules type is the verdict for a user who matches none of the rules. Example:
			// Only(), Groups ["A"], Users ["bob"] gives two rules yes=accept, no=continue under
			// type=reject. Members of A and bob are accepted, everyone else is rejected. Except()
			// swaps both values.
			builder.BeginElementWithAttribute("rules", "type", this.Exclude ? ACCEPT : REJECT);

			var yes = this.Exclude ? REJECT : ACCEPT;

			// If Exclude = true: make the role more specific by "adding an exception" (the rest of the rules are not evaluated, and the role is accepted)
			// If Exclude = false: make the role less specific by "removing a condition" ( the rest of the rules must still be matched for the rule to be accepted )
			foreach (var group in this.Groups)
			{
				builder.OpenElement("rule");
				builder.WriteAttribute("action", "userIsMemberOf");
				builder.WriteAttribute("param", group);
				builder.WriteAttribute("yes", yes);
				builder.WriteAttribute("no", CONTINUE);
				builder.EndElement();
			}
			foreach (var user in this.Users)
			{
				builder.OpenElement("rule");
				builder.WriteAttribute("action", "userNameIs");
				builder.WriteAttribute("param", user);
				builder.WriteAttribute("yes", yes);
				builder.WriteAttribute("no", CONTINUE);
				builder.EndElement();
			}
			builder.EndElement("rules");
		}

		public RoleBuilder Only()
		{
			this.Exclude = false;
			return this;
		}

		public RoleBuilder Except()
		{
			this.Exclude = true;
			return this;
		}

		/// <summary>
		/// Appends to the existing list; AddRange throws on a null array.
		/// </summary>
		public RoleBuilder AddGroups(params string[] groups)
		{
			this.Groups.AddRange(groups);
			return this;
		}

		public RoleBuilder AddUsers(params string[] users)
		{
			this.Users.AddRange(users);
			return this;
		}

		public RoleBuilder WithContactEmail(string email)
		{
			this.ContextEmail = email;
			return this;
		}

		public RoleBuilder WithWeight(int weight)
		{
			this.Weight = weight;
			return this;
		}

		public RoleBuilder Hidden()
		{
			this.StatsHidden = true;
			return this;
		}

		public override string ToString() => $"Role({this.Id}, '{this.Name}')";
	}
}
