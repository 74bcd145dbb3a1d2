/*
 * Declares a bit-flag enum of modification kinds and a plain enum of job options whose numbers
 * come from declaration order.
 */
using System;
using Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes;
using Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules;
using Renvolia.SpoolEditing;
using Renvolia.SpoolEditing.SpoolEdition;
using Renvolia.Watchdoc.PDL;

namespace Renvolia.FinishingEdition
{
	/// <summary>
	/// Each member is a separate bit, so values combine: Suggested | Forced gives 6, and None is 0.
	/// </summary>
	[Flags]
	public enum FinishingModificationType
	{
		None = 0,
		UserDefined = 1,
		Suggested = 2,
		Forced = 4,
	}
	/// <summary>
	/// ToMono is 0 and ChangeMediaSize is 13, so inserting a member shifts every later number.
	/// </summary>
	public enum FinishingOption
	{
		ToMono,
		ToDuplexLongEdge,
		ToSimplex,
		ChangeCopies,
		AddJobToken,
		ChangeComputerName,
		ChangeJobName,
		ChangeUserName,
		ChangeBillingCode,
		DeletePages,
		ToDuplexShortEdge,
		ChangeTray,
		Color,
		ChangeMediaSize,
	};
}
