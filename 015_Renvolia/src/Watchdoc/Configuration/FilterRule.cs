/*
 * Holds one step of a filter's rule chain: an action, its optional parameter, and the outcome
 * names written as its yes and no attributes. Two rules with the same four parts are equal, and
 * the hash is built from those same four parts so it stays consistent with Equals.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System.Diagnostics;

	[DebuggerDisplay("if {Action}({Param}) then {Yes} else {No}")]
	public class FilterRule : System.IEquatable<FilterRule>
	{
		/// <summary>
		/// Copies Action and Param from the Rule value, so a Rule built with a numeric parameter
		/// arrives here already as text.
		/// </summary>
		public FilterRule(Rule rule, string yes, string no)
		{
			Action = rule.Action;
			Param = rule.Param;
			Yes = yes;
			No = no;
		}

		public FilterRule(Watchdoc.Filters.RuleAction action, string param, string yes, string no)
		{
			Action = action;
			Param = param;
			Yes = yes;
			No = no;
		}

		/// <summary>Rule's type</summary>
		public Renvolia.Watchdoc.Filters.RuleAction Action { get; }

		/// <summary>(Optional) Rule's parameter</summary>
		public string Param { get; set; }

		/// <summary>Next action if yes</summary>
		public string Yes { get; set; }

		/// <summary>Next action if no</summary>
		public string No { get; set; }

		public bool Equals(FilterRule other)
		{
			if (other is null)
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return this.Action == other.Action && string.Equals(this.Param, other.Param) && string.Equals(this.Yes, other.Yes) && string.Equals(this.No, other.No);
		}

		public override bool Equals(object obj)
		{
			if (obj is null)
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// Needs the exact same runtime type, so an instance of a derived type never equals a
			// plain FilterRule through this overload.
			return obj.GetType() == GetType() && Equals((FilterRule)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Unchecked lets the multiply by 397 wrap on overflow instead of throwing, and
				// each null string adds 0.
				var hash = (int)this.Action;
				hash = (hash * 397) ^ (this.Param != null ? this.Param.GetHashCode() : 0);
				hash = (hash * 397) ^ (this.Yes != null ? this.Yes.GetHashCode() : 0);
				hash = (hash * 397) ^ (this.No != null ? this.No.GetHashCode() : 0);
				return hash;
			}
		}
	}
}
