/*
 * Mutable set of options for generating simulated users. Only the two group names have defaults,
 * "users" and "administrators", and every other property starts unset.
 */
using System;
using Renvolia.Mathematics.Statistics;

namespace Renvolia.Watchdoc.Simulation
{
	public sealed class UserGenerationSettings
	{

		public int? Seed { get; set; }

		public string DomainId { get; set; }

		public string DomainName { get; set; }

		public string DomainUsersGroup { get; set; } = "users";

		public string DomainAdminsGroup { get; set; } = "administrators";

		public RandomNameGenerator NameGenerator { get; set; }

		public string MailDomain { get; set; }

		public string DefaultPassword { get; set; }

		public bool WithPuk { get; set; }

		public bool WithPin { get; set; }

		public bool WithService { get; set; }

		public IRandomNumberGenerator Random { get; set; }

		/// <summary>
		/// Inside this class, the name refers to this property and not to the static
		/// ServiceGenerator class.
		/// </summary>
		public RandomItemSelector<string> ServiceGenerator { get; set; }

	}
}
