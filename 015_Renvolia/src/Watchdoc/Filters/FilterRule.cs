/*
 * Holds one filter condition read from an XML element: an action, a text parameter, and two
 * FilterType outcomes for the matched and unmatched cases. The constructor parses the attributes,
 * derives the rule's category from the action through FindRuleType, and parses the parameter once
 * into integer and double forms with low and high fallbacks. IsMatch first fills in a missing
 * queue from the job and a missing queue group from the queue. It then switches on the action to
 * test the station, the user token, the local clock, the job, the queue or another named filter.
 * Errors are logged through the shared sink and rethrown to the caller; the Yes and No outcomes
 * are only stored here, never read.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Networking;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.SpoolMonitor;
using System.Linq;

namespace Renvolia.Watchdoc.Filters
{
	/// <summary>A rule can match a running job, queue, stations, ... and an user</summary>
	[DebuggerDisplay("Action={Action}, Param={Param}, Yes={Yes}, No={No}, Else={Type}")]
	public struct FilterRule
	{
		/// <summary>
		/// Category set by the constructor from Action via FindRuleType; IsMatch never reads it,
		/// only ToString and the debugger display do.
		/// </summary>
		public RuleType Type;
		public RuleAction Action;
		/// <summary>
		/// Raw text of the "param" attribute, with String.Empty passed as the default; every
		/// comparison in IsMatch reads it or one of the four parsed forms below.
		/// </summary>
		public string Param;
		/// <summary>
		/// Outcomes read from the "yes" and "no" attributes, defaulting to accept and continue;
		/// this struct stores them but never consults them.
		/// </summary>
		public FilterType Yes;
		public FilterType No;

		/// <summary>
		/// Param parsed as an integer with 0 as fallback, used by the "lesser" and "below" tests;
		/// an unparsable Param turns them into "value &lt; 0", which only negative values pass.
		/// </summary>
		private readonly int m_intParamOrZero;
		/// <summary>
		/// Param parsed as an integer with Int32.MaxValue as fallback, used by the "higher" and
		/// "over" tests, so an unparsable Param can never make an int value pass "value &gt;
		/// Int32.MaxValue".
		/// </summary>
		private readonly int m_intParamOrMax;
		/// <summary>
		/// Double forms of Param with the same low and high fallbacks, used for job cost and queue
		/// delay in minutes.
		/// </summary>
		private readonly double m_dblParamOrZero;
		private readonly double m_dblParamOrMax;

		/// <summary>
		/// Static logging sink shared by every rule; only the catch block in IsMatch writes to it.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("FLT", "FilterRule");

		/// <summary>
		/// Maps each action to its category: station, user, job, queue or generic. Time, date and
		/// filter-reference actions are all Generic, and the paper size actions count as Job.
		/// </summary>
		internal static RuleType FindRuleType(RuleAction action)
		{
			switch (action)
			{
				#region Station
				case RuleAction.ipIs:
				case RuleAction.ipRangeMatch:
				case RuleAction.ipRangeDoesNotMatch:
				case RuleAction.dnsIs:
				case RuleAction.dnsMatch:
				case RuleAction.dnsDoesNotMatch:
					return RuleType.Station;
				#endregion

				#region User
				case RuleAction.userIsKnown:
				case RuleAction.userIsUnknown:
				case RuleAction.userNameIs:
				case RuleAction.userNameMatch:
				case RuleAction.userIsMemberOf:
				case RuleAction.userIsNotMemberOf:
				case RuleAction.userIsInDomain:
				case RuleAction.userIsNotInDomain:
				case RuleAction.userIsFromAliasDomain:
				case RuleAction.userIsNotFromAliasDomain:
				case RuleAction.userIsRole:
				case RuleAction.userIsNotRole:
				case RuleAction.userIsVerified:
				case RuleAction.userHasCard:
				case RuleAction.userHasNoCard:
				case RuleAction.instanceIdIs:
				case RuleAction.instanceTypeIs:
					return RuleType.User;
				#endregion

				#region Time/Date
				case RuleAction.timeBefore:
				case RuleAction.timeAfter:
				case RuleAction.timeRange:
				case RuleAction.dateIs:
				case RuleAction.dateBefore:
				case RuleAction.dateAfter:
				case RuleAction.dateRange:
				case RuleAction.weekDayIs:
				case RuleAction.weekDayIsNot:
				case RuleAction.timeIsWorkingHour:
					return RuleType.Generic;
				#endregion

				#region Paper Type
				case RuleAction.paperSizeIs:
				case RuleAction.paperSizeSmaller:
				case RuleAction.paperSizeBigger:
					return RuleType.Job;
				#endregion

				#region Job
				case RuleAction.jobIsColor:
				case RuleAction.jobIsBlackWhite:
				case RuleAction.jobIsCopy:
				case RuleAction.jobIsScan:
				case RuleAction.jobIsFax:
				case RuleAction.jobIsPrint:
				case RuleAction.jobIsVirtual:
				case RuleAction.jobTitleMatch:
				case RuleAction.jobTitleDoesNotMatch:
				case RuleAction.jobTitleRegexpMatch:
				case RuleAction.jobTypeIs:
				case RuleAction.jobTypeIsNot:
				case RuleAction.jobTimeRange:
				case RuleAction.jobHasSeparatorPage:
				case RuleAction.jobCanPreview:
				case RuleAction.pagesLesserThan:
				case RuleAction.pagesHigherThan:
				case RuleAction.sheetsLesserThan:
				case RuleAction.sheetsHigherThan:
				case RuleAction.colorPagesLesserThan:
				case RuleAction.colorPagesHigherThan:
				case RuleAction.densityLesserThan:
				case RuleAction.densityHigherThan:
				case RuleAction.colorimetryLesserThan:
				case RuleAction.colorimetryHigherThan:
				case RuleAction.dpiLesserThan:
				case RuleAction.dpiHigherThan:
				case RuleAction.jobCodeMatch:
				case RuleAction.jobCodeDoesNotMatch:
				case RuleAction.jobCodePresent:
				case RuleAction.jobCodeNotPresent:
				case RuleAction.jobPasswordPresent:
				case RuleAction.jobPasswordNotPresent:
				case RuleAction.jobIsStapled:
				case RuleAction.jobIsFolded:
				case RuleAction.jobIsDuplex:
				case RuleAction.jobCouldBeDuplex:
				case RuleAction.jobIsEconoMode:
				case RuleAction.jobIsHighQuality:
				case RuleAction.jobMetaIs:
				case RuleAction.jobPriorityOver:
				case RuleAction.jobPriorityBelow:
				case RuleAction.jobPaperTypeIs:
				case RuleAction.jobPaperTrayIs:
				case RuleAction.jobCostOver:
				case RuleAction.jobCostBelow:
				case RuleAction.jobSizeOver:
				case RuleAction.jobSizeBelow:
					return RuleType.Job;
				#endregion

				#region Queue
				case RuleAction.queueWaitPagesOver:
				case RuleAction.queueWaitDocsOver:
				case RuleAction.queueWaitDelayOver:
				case RuleAction.queueWaitDelayBelow:
				case RuleAction.queueIsFailed:
				case RuleAction.queueStatusIs:
				case RuleAction.queueGroupIs:
				case RuleAction.queueGroupMatch:
				case RuleAction.queueServerIs:
				case RuleAction.queueNameMatch:
				case RuleAction.queueLocationMatch:
				case RuleAction.queueDescriptionMatch:
				case RuleAction.queueGeositeIs:
				case RuleAction.queuePrinterNameMatch:
				case RuleAction.queueDriverMatch:
				case RuleAction.queueBrandIs:
				case RuleAction.queueTagMatch:
				case RuleAction.queueTypeIs:
				case RuleAction.queueModelMatch:
				case RuleAction.queueColorCapable:
				case RuleAction.queueLargeCapable:
				case RuleAction.queueDuplexCapable:
				case RuleAction.queueIsRemote:
				case RuleAction.queueIsPrinter:
				case RuleAction.queueIsMfp:
				case RuleAction.queueIsPlotter:
				case RuleAction.queueIsVirtual:
				case RuleAction.queueHasNetPod:
				case RuleAction.queueHasDsp:
				case RuleAction.queueIsVip:
					return RuleType.Queue;
				#endregion

				#region Generic
				case RuleAction.filterMatch:
				case RuleAction.filterDoesNotMatch:
					return RuleType.Generic;
				#endregion

				// Any action not listed above lands here, RuleAction.invalid among them, so the
				// constructor throws from this point for a rule with an empty or missing action.
				default:
					throw new ArgumentException("Type d'action '" + action.ToString() + "' inconnu", "action");
			}
		}

		/// <summary>
		/// Builds a rule from an XML element; the order matters because Type depends on Action, and
		/// the parsed parameter fields depend on Param.
		/// </summary>
		public FilterRule(XmlNode node)
		{
			try
			{
				// Enum.Parse ignores case here, so "Reject" and "reject" are equal; an unknown
				// name raises ArgumentException, which is rewrapped below with the node as
				// parameter name.
				Yes = (FilterType)Enum.Parse(typeof(FilterType), node.GetAttribute("yes", "accept"), true);
				No = (FilterType)Enum.Parse(typeof(FilterType), node.GetAttribute("no", "continue"), true);
			}
			catch (ArgumentException ex)
			{
				throw new ArgumentException("Type de règle @yes/@no incorrect. 'accept','reject' ou 'continue' attendu.", "node", ex);
			}

			// An empty string is the default, so an element without an action attribute skips
			// parsing and keeps Action at invalid.
			var action = node.GetAttribute("action", String.Empty);
			Action = RuleAction.invalid;
			try
			{
				if (!String.IsNullOrEmpty(action))
				{
					// Case-insensitive parse; a name that is not a RuleAction member raises
					// ArgumentException, rethrown with the offending text in the message.
					Action = (RuleAction)Enum.Parse(typeof(RuleAction), action, true);
				}
			}
			catch (ArgumentException ex)
			{
				throw new ArgumentException("The RuleAction '" + action + "' is invalid", "node", ex);
			}

			// Runs after Action is settled; when Action is still invalid, FindRuleType throws and
			// the rule is never built.
			Type = FindRuleType(Action);
			Param = node.GetAttribute("param", String.Empty);
			// Parsing is done once here so IsMatch only compares numbers. Param "50" gives 50 in
			// both integer fields; Param "abc" gives 0 and Int32.MaxValue.
			m_intParamOrZero = Param.ToInt32(0);
			m_intParamOrMax = Param.ToInt32(Int32.MaxValue);
			m_dblParamOrZero = Param.ToDouble(0.0);
			m_dblParamOrMax = Param.ToDouble(double.MaxValue);
		}

		/// <summary>Vérifie si le contexte passé correspond à cette règle</summary>
		/// <param name="token">Token d'authentification</param>
		/// <param name="job">Tache sur laquelle la règle porte (si null, la plupart des regles échoueront)</param>
		/// <param name="queue">File d'attente sur laquelle la règle porte (si null, la plupart des regles échoueront)</param>
		/// <param name="queueGroup">Groupe de la file d'attente sur laquelle la règle porte (si null, la plupart des regles échoueront)</param>
		/// <returns>True si le contexte correspond au critères de la règle, false sinon</returns>
		public bool IsMatch(WatchdocContext context, Token token, IJob job, IPrinterQueue queue, IPrinterGroup queueGroup)
		{
			// Evaluates the rule against whatever context objects are given. Most cases throw
			// InvalidOperationException when the object they inspect is null; a few return a fixed
			// value instead. Every non-fatal exception is logged and then rethrown.
			try
			{
				// Guard for a rule holding no usable action.
				if (Action == RuleAction.invalid) return false;

				// A caller may pass just a job: its parent becomes the queue, and that queue's
				// group becomes the group, so queue and group rules still work.
				if (queue == null && job != null) queue = job.Parent;
				if (queueGroup == null && queue != null) queueGroup = queue.Group;

				switch (Action)
				{
					#region Station

					case RuleAction.ipIs:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Plain string equality, so the station IP must be written exactly as the
						// job records it, with no range or case folding.
						return job.StationIP == Param;

					case RuleAction.ipRangeMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return IPAddressHelpers.IPMatchRange(job.StationIP, Param);

					case RuleAction.ipRangeDoesNotMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return !IPAddressHelpers.IPMatchRange(job.StationIP, Param);

					case RuleAction.dnsIs:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return String.Equals(job.StationDNS, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.dnsMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Wildcard-style match on the station's DNS name through KTL.Like, with
						// the true flag passed along; dnsIs above is an exact comparison that
						// ignores case.
						return KTL.Like(job.StationDNS, Param, true);

					case RuleAction.dnsDoesNotMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return !KTL.Like(job.StationDNS, Param, true);

					#endregion

					#region User

					case RuleAction.userIsKnown:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						// Only the anonymous flag decides this; a known token can still lack a
						// full name or groups.
						return (!token.IsAnonymous);

					case RuleAction.userIsUnknown:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						return (token.IsAnonymous);

					case RuleAction.userNameIs:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						// Anonymous tokens never match; otherwise account equality is left to the
						// authentication service, not a string comparison.
						return !token.IsAnonymous && context.Authentication.IsSameAccount(token, Param);

					case RuleAction.userNameMatch:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						// Unlike userNameIs, an anonymous token is not excluded here; its Name is
						// matched like any other.
						return KTL.Like(token.Name, Param, true);

					case RuleAction.userIsMemberOf:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						// Anonymous users are never members of any group, so the membership lookup
						// is skipped.
						if (token.IsAnonymous) return false;
						{
							var group = Param;
							// A bare group name is qualified with the default directory: with a
							// default directory "CORP", Param "Printing" is checked as
							// "CORP\Printing". A name that already contains a backslash is used as
							// written.
							if (group.IndexOf('\\') < 0) group = context.Directories.DefaultDirectory + "\\" + group;
							return context.Authentication.IsMemberOf(token, group, LoginOptions.None);
						}

					case RuleAction.userIsNotMemberOf:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						// Mirror of userIsMemberOf: an anonymous user counts as not being a
						// member, so this returns true.
						if (token.IsAnonymous) return true;
						{
							var group = Param;
							if (group.IndexOf('\\') < 0) group = context.Directories.DefaultDirectory + "\\" + group;
							return !context.Authentication.IsMemberOf(token, group, LoginOptions.None);
						}

					case RuleAction.userIsInDomain:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						// Compares the token's own domain, ignoring case; the aliased-domain rules
						// below read AliasedDomain instead.
						return String.Equals(token.Domain, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.userIsNotInDomain:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						return !String.Equals(token.Domain, Param, StringComparison.OrdinalIgnoreCase);
						
					case RuleAction.userIsFromAliasDomain:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						return String.Equals(token.AliasedDomain, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.userIsNotFromAliasDomain:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						return !String.Equals(token.AliasedDomain, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.userIsRole:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						{
							// Param is first taken as a filter id, then as a role name. The filter
							// found is evaluated with the same token, job, queue and group. An
							// unresolved name makes userIsRole false and userIsNotRole true.
							var f = context.Filters.GetFilter(Param, false);
							if (f == null) f = context.Filters.GetRoleByName(Param);
							if (f != null) return f.IsMatch(token, job, queue, queueGroup);
							return false;
						}

					case RuleAction.userIsNotRole:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						{
							var f = context.Filters.GetFilter(Param, false);
							if (f == null) f = context.Filters.GetRoleByName(Param);
							if (f != null) return !f.IsMatch(token, job, queue, queueGroup);
							return true;
						}

					case RuleAction.userIsVerified:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						// A user counts as verified when the token is not anonymous and has a full
						// name that does not start with "?".
						return !token.IsAnonymous && !String.IsNullOrEmpty(token.FullName) && !token.FullName.StartsWith("?", StringComparison.Ordinal);

					case RuleAction.userHasCard:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						if (token.IsAnonymous) return false;
						// Card state is read from marker entries in the token's groups, compared
						// exactly; null Groups gives false. A token carrying neither marker fails
						// both userHasCard and userHasNoCard, and so does an anonymous one.
						return token.Groups?.Contains("$HAS_CARD", StringComparer.Ordinal) == true;

					case RuleAction.userHasNoCard:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						if (token.IsAnonymous) return false;
						return token.Groups?.Contains("$HAS_NO_CARD", StringComparer.Ordinal) == true;

					case RuleAction.instanceIdIs:
						if (token == null) throw new InvalidOperationException("Token is required for this rule");
						// Compares Param with the instance id held by the token, ignoring case; a
						// null instance id simply does not match.
						return String.Equals(Param, token.Instance, StringComparison.OrdinalIgnoreCase);

					case RuleAction.instanceTypeIs:
						// Unlike its neighbours, this case returns false instead of throwing when
						// there is no token.
						if (token == null || token.Instance == null) return false;
						{
							string instanceId = token.Instance;
							// An empty instance id skips the lookup; the lookup is given false as
							// its second argument, and a null result means no match.
							InstanceBase instance = String.IsNullOrEmpty(instanceId) ? null : context.Instances.GetInstance(instanceId, false);
							// The instance type enum is compared by its name, ignoring case, so
							// Param must spell a member name.
							return (instance != null && String.Equals(Param, instance.Type.ToString(), StringComparison.OrdinalIgnoreCase));
						}

					#endregion

					#region Time and Date

					case RuleAction.timeBefore:
						// Compares the local clock with the time parsed from Param; timeAfter uses
						// a strict comparison too, so the exact instant matches neither.
						return (DateTime.Now < Param.ParseTime());

					case RuleAction.timeAfter:
						return (DateTime.Now > Param.ParseTime());

					case RuleAction.timeRange:
						// Checks local time against a range written in Param; the range syntax is
						// parsed by KTL.TimeIsInRange.
						return KTL.TimeIsInRange(DateTime.Now, Param);

					case RuleAction.dateIs:
						{
							// DateTime.Parse follows the current culture and throws
							// FormatException on bad text, which is logged and rethrown. Only
							// year, month and day are compared, so any time part in Param is
							// ignored.
							var date = DateTime.Parse(Param);
							return (date.Year == DateTime.Today.Year && date.Month == DateTime.Today.Month && date.Day == DateTime.Today.Day);
						}

					case RuleAction.dateBefore:
						// Strict "<" here but ">=" for dateAfter: for a bare date in Param, that
						// same day makes dateBefore false and dateAfter true.
						return (DateTime.Today < DateTime.Parse(Param));

					case RuleAction.dateAfter:
						return (DateTime.Today >= DateTime.Parse(Param));

					case RuleAction.dateRange:
						return KTL.DateIsInRange(DateTime.Today, Param);

					case RuleAction.weekDayIs:
						// Param lists week days read by KTL.WeekDayIsAny; weekDayIsNot is its
						// exact negation.
						return KTL.WeekDayIsAny(DateTime.Today, Param);

					case RuleAction.weekDayIsNot:
						return !KTL.WeekDayIsAny(DateTime.Today, Param);

					case RuleAction.timeIsWorkingHour:
						// Working hours are defined by the context, not by this rule.
						return context.IsWorkingHours(DateTime.Now);

					#endregion

					#region Paper Size

					case RuleAction.paperSizeIs:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Compares the job's media name with Param, ignoring case, with no
						// conversion between format names.
						return String.Equals(job.MediaName, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.paperSizeSmaller:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Expected surface is the page count times the surface of the named
						// format, with one unit of slack. With 4 pages and a format surface of
						// 2.5, the expected value is 10, so the job is smaller only when Surface +
						// 1 < 10, that is Surface < 9.
						return job.Surface + 1 < Math.Ceiling(job.LogicalPages * PageFormat.GetSurfaceFromName(Param));

					case RuleAction.paperSizeBigger:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Same example for the bigger test: Floor(10) is 10, so the job is bigger
						// only when Surface - 1 > 10, that is Surface > 11.
						return job.Surface - 1 > Math.Floor(job.LogicalPages * PageFormat.GetSurfaceFromName(Param));

					#endregion

					#region Job

					case RuleAction.jobIsColor:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.IsColor;

					case RuleAction.jobIsBlackWhite:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return !job.IsColor;

					case RuleAction.jobIsCopy:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Job type tests here use case-sensitive ==, unlike jobTypeIs, which
						// ignores case.
						return job.Type == "copy";

					case RuleAction.jobIsScan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.Type == "scan";

					case RuleAction.jobIsFax:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.Type == "fax";

					case RuleAction.jobIsPrint:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Print means anything that is not copy, scan or fax, including a null or
						// unfamiliar type.
						return job.Type != "copy" && job.Type != "scan" && job.Type != "fax";

					case RuleAction.jobIsVirtual:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.IsVirtual;

					case RuleAction.pagesLesserThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Counts pages times copies: 3 pages with 2 copies gives 6, which passes a
						// threshold of 10 but fails one of 5.
						return (job.LogicalPages * job.Copies < m_intParamOrZero);

					case RuleAction.pagesHigherThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.LogicalPages * job.Copies > m_intParamOrMax);

					case RuleAction.colorPagesLesserThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Colour page counts are also multiplied by copies; the sheet counts below
						// are not.
						return (job.ColorPages * job.Copies < m_intParamOrZero);

					case RuleAction.colorPagesHigherThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.ColorPages * job.Copies > m_intParamOrMax);

					case RuleAction.sheetsLesserThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.Sheets < m_intParamOrZero);

					case RuleAction.sheetsHigherThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.Sheets > m_intParamOrMax);

					case RuleAction.densityLesserThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.ImageDensity < m_intParamOrZero);

					case RuleAction.densityHigherThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.ImageDensity > m_intParamOrMax);

					case RuleAction.colorimetryLesserThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.ColorDensity < m_intParamOrZero);

					case RuleAction.colorimetryHigherThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.ColorDensity > m_intParamOrMax);

					case RuleAction.dpiLesserThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// A negative parameter selects the vertical axis: Param "-300" checks YDPI
						// < 300, while "300" checks XDPI < 300.
						if (m_intParamOrZero < 0)
						{ // on compare sur l'axe vertical
							return (job.YDPI < -m_intParamOrZero);
						}
						else
						{ // on compare sur l'axe horizontal
							return (job.XDPI < m_intParamOrZero);
						}

					case RuleAction.dpiHigherThan:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Same sign convention; an unparsable Param yields Int32.MaxValue, which
						// is positive, so the horizontal test runs and cannot pass.
						if (m_intParamOrMax < 0)
						{ // on compare sur l'axe vertical
							return (job.YDPI > -m_intParamOrMax);
						}
						else
						{ // on compare sur l'axe horizontal
							return (job.XDPI > m_intParamOrMax);
						}

					case RuleAction.jobHasSeparatorPage:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.HasSeparatorPage;

					case RuleAction.jobCanPreview:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.IsPreviewable;

					case RuleAction.jobTitleMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Wildcard match on the title as first received, ignoring case.
						return KTL.WildcardMatch(job.OriginalTitle, Param, true);

					case RuleAction.jobTitleDoesNotMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return !KTL.WildcardMatch(job.OriginalTitle, Param, true);

					case RuleAction.jobTitleRegexpMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// A new Regex is compiled on every call; an invalid pattern throws
						// ArgumentException, which is logged and rethrown.
						return new Regex(Param, RegexOptions.IgnoreCase).IsMatch(job.OriginalTitle);

					case RuleAction.jobTypeIs:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						{
							// Short forms of Param are mapped to canonical type names, e.g.
							// "e-mail" to "email" and ".doc" to "word". This switch is
							// case-sensitive, but the final comparison is not, so "PDF" still
							// matches a "pdf" job.
							var jobType = Param;
							switch (jobType)
							{
								case "mail": case "e-mail": jobType = "email"; break;
								case ".jpg": case "jpg": jobType = "image"; break;
								case ".doc": case "doc": jobType = "word"; break;
								case ".xls": case "xls": jobType = "excel"; break;
								case ".pdf": jobType = "pdf"; break;
							}
							return String.Equals(job.Type, jobType, StringComparison.OrdinalIgnoreCase);
						}

					case RuleAction.jobTypeIsNot:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Unlike jobTypeIs, no aliases are applied here, so Param "mail" is
						// compared as the literal text "mail".
						return !String.Equals(job.Type, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.jobTimeRange:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Uses the job's own date, not the current time as timeRange does.
						return KTL.TimeIsInRange(job.Date, Param);

					case RuleAction.jobIsDuplex:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.IsDuplex;

					case RuleAction.jobCouldBeDuplex:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.CouldBeInDuplex;

					case RuleAction.jobIsFolded:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.IsFolded;

					case RuleAction.jobIsStapled:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.IsStapled;

					case RuleAction.jobIsEconoMode:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.IsEconoMode;

					case RuleAction.jobIsHighQuality:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.IsHighQuality;

					case RuleAction.jobMetaIs:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						{
							// Document metadata exists only on a concrete Job that has been
							// analyzed; any other job fails the rule instead of throwing.
							var mrj = job as Job;
							if (mrj == null || !mrj.IsAnalyzed) return false;

							var sParam = Param;
							if (!String.IsNullOrEmpty(sParam))
							{
								sParam = sParam.Trim();
								// Param "key" checks only that the metadata exists; "key=value"
								// checks its value. Whitespace around the key and the value is
								// trimmed.
								int n = sParam.IndexOf('=');
								if (n < 0)
								{ // simple meta : "document.origin.user.fullname,..." : returns true if the document meta is filled
									return mrj.Document.MetaExists(sParam);
								}

								// meta + value : "document.origin.user.fullname=value,..." : returns true if the document meta xists and contains the specified value
								string keyName = sParam.Substring(0, n).Trim();

								object meta = mrj.Document.MetaGet(keyName);
								var pattern = sParam.Substring(n + 1).Trim();

								if (meta == null) return false;
								// Formattable values are rendered with the invariant culture, so a
								// number 1.5 compares equal to "1.5" whatever the machine's
								// culture; the comparison ignores case.
								string value = (meta as IFormattable)?.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? meta.ToString();
								return string.Equals(value, pattern, StringComparison.OrdinalIgnoreCase);
							}
							// An empty Param never matches.
							return false;
						}

					case RuleAction.jobPaperTypeIs:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						{
							var mrj = job as Job;
							if (mrj == null || !mrj.IsAnalyzed) return false;
							// Paper type and tray, like metadata, need an analyzed Job and are
							// compared ignoring case.
							return String.Equals(mrj.Document.Paper, Param, StringComparison.OrdinalIgnoreCase);
						}

					case RuleAction.jobPaperTrayIs:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						{
							var mrj = job as Job;
							if (mrj == null || !mrj.IsAnalyzed) return false;
							return String.Equals(mrj.Document.Tray, Param, StringComparison.OrdinalIgnoreCase);
						}

					case RuleAction.jobPasswordPresent:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// A password counts as present only when the job has a token and its
						// password is not empty; jobPasswordNotPresent is the exact opposite.
						return job.Token != null && !String.IsNullOrEmpty(job.Token.Password);

					case RuleAction.jobPasswordNotPresent:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return job.Token == null || String.IsNullOrEmpty(job.Token.Password);

					case RuleAction.jobPopupized:
						// Always false, and needs no job.
						return false;

					case RuleAction.jobCostBelow:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Cost comparisons use the double fields, so fractional thresholds such as
						// "2.5" work.
						return (job.RealCost < m_dblParamOrZero);

					case RuleAction.jobCostOver:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.RealCost > m_dblParamOrMax);

					case RuleAction.jobCodeMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return KTL.WildcardMatch(job.Code, Param, true);

					case RuleAction.jobCodeDoesNotMatch:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return !KTL.WildcardMatch(job.Code, Param, true);

					case RuleAction.jobCodePresent:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// A null code and an empty code both count as absent.
						return !String.IsNullOrEmpty(job.Code);

					case RuleAction.jobCodeNotPresent:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return String.IsNullOrEmpty(job.Code);

					case RuleAction.jobPriorityOver:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.Priority > m_intParamOrMax);

					case RuleAction.jobPriorityBelow:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.Priority < m_intParamOrZero);

					case RuleAction.jobSizeOver:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						// Size is compared with the integer parameter fields.
						return (job.Size > m_intParamOrMax);

					case RuleAction.jobSizeBelow:
						if (job == null) throw new InvalidOperationException("Job is required for this rule");
						return (job.Size < m_intParamOrZero);

					#endregion

					#region Queue

					case RuleAction.queueWaitPagesOver:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						// Counts work still waiting in the queue, not the current job.
						return queue.PagesToPrint > m_intParamOrMax;

					case RuleAction.queueWaitDocsOver:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.JobsToPrint > m_intParamOrMax;

					case RuleAction.queueWaitDelayOver:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						// Param is read as minutes: "15" matches when the queue's delay exceeds 15
						// minutes.
						return queue.Delay.TotalMinutes > m_dblParamOrMax;

					case RuleAction.queueWaitDelayBelow:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.Delay.TotalMinutes < m_dblParamOrZero;

					case RuleAction.queueIsFailed:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.IsError;

					case RuleAction.queueStatusIs:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return String.Equals(queue.Status.ToString(), Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.queueGroupIs:
						// When no group object is available, the group id stored on the queue is
						// compared instead; only with neither a group nor a queue does the rule
						// throw.
						if (queueGroup == null)
						{
							if (queue == null) throw new InvalidOperationException("Queue group is required for this rule");
							return String.Equals(queue.GroupId, Param, StringComparison.OrdinalIgnoreCase);
						}
						return String.Equals(queueGroup.Id, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.queueGroupMatch:
						// Matches the group name with wildcards, ignoring case.
						if (queueGroup == null)
						{
							if (queue == null || queue.Group == null) throw new InvalidOperationException("Queue is required for this rule");
							return KTL.WildcardMatch(queue.Group.Name, Param, true);
						}
						return KTL.WildcardMatch(queueGroup.Name, Param, true);

					case RuleAction.queueServerIs:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return String.Equals(queue.ServerId, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.queueNameMatch:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return KTL.WildcardMatch(queue.Name, Param, true);

					case RuleAction.queuePrinterNameMatch:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						string name;
						// Local queues match the input device name, or the queue name when there
						// is none. Remote queues use the parent device of a RemoteJob, or the
						// queue name for any other job.
						if (queue.Type != QueueType.Remote)
						{
							name = queue.Input?.Name ?? queue.Name;
						}
						else
						{
							var rJob = job as RemoteJob;
							name = rJob?.ParentDevice.Name ?? queue.Name;
						}
						return KTL.WildcardMatch(name, Param, true);

					case RuleAction.queueLocationMatch:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return KTL.WildcardMatch(queue.Location, Param, true);

					case RuleAction.queueDescriptionMatch:
						if (queue == null)
						{
							// With only a group given, description and geosite rules read the
							// group's values instead of throwing.
							if (queueGroup != null) return KTL.WildcardMatch(queueGroup.Description, Param, true);
							throw new InvalidOperationException("Queue is required for this rule");
						}
						return KTL.WildcardMatch(queue.Description, Param, true);

					case RuleAction.queueGeositeIs:
						if (queue == null)
						{
							if (queueGroup != null) return String.Equals(queueGroup.GeoSite, Param, StringComparison.OrdinalIgnoreCase);
							throw new InvalidOperationException("Queue is required for this rule");
						}
						return String.Equals(queue.GeoSiteId, Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.queueDriverMatch:
						{
							// Prefers the driver recorded on a job that has a parent queue,
							// otherwise the queue's driver. A missing driver gives false instead
							// of throwing; brand and model below behave the same way.
							string driver = job?.Parent != null ? job.QueueDriver : queue?.Driver;
							return !String.IsNullOrEmpty(driver) && KTL.WildcardMatch(driver, Param, true);
						}

					case RuleAction.queueBrandIs:
						{
							string brand = job?.Parent != null ? job.QueueBrand : queue?.Brand;
							return !String.IsNullOrEmpty(brand) && String.Equals(brand, Param, StringComparison.OrdinalIgnoreCase);
						}

					case RuleAction.queueTagMatch:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.HasTag(Param);

					case RuleAction.queueTypeIs:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return String.Equals(queue.Type.ToString(), Param, StringComparison.OrdinalIgnoreCase);

					case RuleAction.queueColorCapable:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.IsColorCapable;

					case RuleAction.queueLargeCapable:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.IsLargeCapable;

					case RuleAction.queueDuplexCapable:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.IsDuplexCapable;

					case RuleAction.queueIsRemote:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.Type == QueueType.Remote;

					case RuleAction.queueIsPrinter:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						// A printer here is any queue that is neither an MFP nor a plotter.
						return !queue.IsMfp && !queue.IsPlotter;

					case RuleAction.queueIsMfp:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.IsMfp;

					case RuleAction.queueIsPlotter:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.IsPlotter;

					case RuleAction.queueIsVirtual:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.IsVirtualQueue;

					case RuleAction.queueHasNetPod:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						// Only JobQueue instances can report NetPod; any other queue type gives
						// false.
						if (!(queue is JobQueue)) return false;
						return ((JobQueue)queue).IsNetPodEnabled;

					case RuleAction.queueHasDsp:
						// Always false, whatever the context.
						return false;

					case RuleAction.queueIsVip:
						if (queue == null) throw new InvalidOperationException("Queue is required for this rule");
						return queue.IsVip;

					case RuleAction.queueModelMatch:
						{
							string model = queue?.Model;
							return !String.IsNullOrEmpty(model) && KTL.WildcardMatch(model, Param, true);
						}
					#endregion

					#region Generic

					case RuleAction.filterMatch:
						// Delegates to the filter named by Param and passes on the queue and group
						// already derived above.
						return context.Filters.Match(Param, token, job, queue, queueGroup);

					case RuleAction.filterDoesNotMatch:
						return !context.Filters.Match(Param, token, job, queue, queueGroup);

					#endregion
				}

				// Reached by any action without a case in the switch.
				return false;
			}
			catch(Exception e) when (!e.IsFatalError())
			{
				if (e is UnauthorizedAccessException)
					Sioux.Error($"Rule {Action} matching failure (Param={Param};Job={(job == null ? "null" : job.ToString())};token={(token == null ? "null" : token.ToString())}) : {e.Message}");
				else
					Sioux.Error($"Rule {Action} matching failure (Param={Param};Job={(job == null ? "null" : job.ToString())};token={(token == null ? "null" : token.ToString())})", e);
				throw;
			}
		}

		#region NamedInstance...

		public override string ToString()
		{
			// Produces text such as "rule:Job:pagesHigherThan:50" for logs and display.
			return $"rule:{Type}:{Action}:{Param}";
		}

		#endregion

	}
}
