/*
 * Describes per-attribute validation rules for IPP message values. A rule records whether the
 * attribute must be present, whether it may hold a set of values, and which value tags it accepts.
 * The public Validate looks the attribute up in a name-to-value dictionary, then the private
 * overload checks set membership and the tag before it hands a single value to the virtual
 * ValidateValue. Subclasses override that last step to add a length limit, integer or range
 * bounds, or a keyword check, and the static factories pair each kind of attribute with the
 * matching subclass, tags and limits.
 */
namespace Renvolia.Spooling.IPP.IppMessages
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Memory.Text;
	using Renvolia.Spooling.IPP.Serialisation;
	using Renvolia.Spooling.IPP.Models;

	public class IppConstraint
	{
		#region Properties

		/// <summary>
		/// When true, an attribute missing from the values dictionary fails; when false, a missing
		/// attribute passes with no further checks.
		/// </summary>
		public bool Required { get; set; }
		/// <summary>
		/// Allows a value whose IsSetOfVals is true; each member of the set is then checked on its
		/// own against this same rule.
		/// </summary>
		public bool CanBeSetOfValues { get; set; }
		/// <summary>
		/// Tags a single value may carry. Every factory below fills this set, and the private
		/// Validate reads it for each value that is not a set, so a rule built by hand needs it
		/// assigned before use.
		/// </summary>
		public HashSet<IppValueTags> AcceptedTypes { get; set; }

		#endregion Properties

		#region Methods

		/// <summary>
		/// Entry point for one attribute. A missing key gives true unless Required is set, and a
		/// present value goes on to the private overload. For example, a Uri(true) rule with no
		/// entry returns false with the "is required" message naming the attribute.
		/// </summary>
		public bool Validate(AsciiString attrName, Dictionary<AsciiString, IIppValue> values, out string message)
		{
			message = null;
			IIppValue val;
			if (!values.TryGetValue(attrName, out val))
			{
				if (this.Required)
				{
					message = string.Format("value {0} is required!", attrName);
					return false;
				}
				else
				{
					return true;
				}
			}
			else
			{

				return this.Validate(attrName, val, out message);
			}
		}

		/// <summary>
		/// Sets are unwrapped recursively: every member must pass, and the first failing member's
		/// message is returned. A single value must carry a tag from AcceptedTypes before
		/// ValidateValue runs, so subclasses only ever see tags they accept.
		/// </summary>
		private bool Validate(AsciiString attrName, IIppValue val, out string message)
		{
			if (val.IsSetOfVals)
			{
				if (!this.CanBeSetOfValues)
				{
					message = string.Format("value {0} cannot be a set of vals...", attrName);
					return false;
				}
				else
				{
					var innerVals = val.As<List<IIppValue>>();
					if (innerVals == null)
					{
						message = string.Format("Error: value {0} is SetOfVals but As<List> returned null...", attrName);
						return false;
					}

					foreach (var innerVal in innerVals)
					{
						if (!this.Validate(attrName, innerVal, out message))
						{
							return false;
						}
					}
					// Needed for an empty set, where the loop body never runs and the out
					// parameter would stay unassigned; an empty set therefore passes.
					message = null;
					return true;
				}
			}
			else
			{
				if (!this.AcceptedTypes.Contains(val.Type))
				{
					message = string.Format("value {0} cannot be of type {1}", attrName, val.Type);
					return false;
				}
				else
				{
					return this.ValidateValue(attrName, val, out message);
				}
			}
		}

		/// <summary>
		/// The base step accepts any value whose tag already matched, and that tag check is all
		/// that Date, Bool, Resolution and Enum rules do.
		/// </summary>
		internal virtual bool ValidateValue(AsciiString attrName, IIppValue val, out string message)
		{
			message = null;
			return true;
		}
		#endregion
		#region Static

		/// <summary>
		/// In every factory the range argument sets CanBeSetOfValues and has nothing to do with
		/// numeric ranges. URIs are limited to 1023 characters.
		/// </summary>
		public static IppConstraint Uri(bool required = false, bool range = false)
		{
			return new StringConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.Uri },
				Required = required,
				MaxLength = 1023,
				CanBeSetOfValues = range
			};
		}

		public static IppConstraint MimeType(bool required = false, bool range = false)
		{
			return new StringConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.MimeType },
				Required = required,
				MaxLength = 255,
				CanBeSetOfValues = range
			};
		}

		/// <summary>
		/// Charset, URI scheme and natural language values all share the 63-character limit.
		/// </summary>
		public static IppConstraint Charset(bool required = false, bool range = false)
		{
			return new StringConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.Charset },
				Required = required,
				MaxLength = 63,
				CanBeSetOfValues = range
			};
		}

		public static IppConstraint UriScheme(bool required = false, bool range = false)
		{
			return new StringConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.UriScheme },
				Required = required,
				MaxLength = 63,
				CanBeSetOfValues = range
			};
		}

		public static IppConstraint LangCode(bool required = false, bool range = false)
		{
			return new StringConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.NaturalLanguage },
				Required = required,
				MaxLength = 63,
				CanBeSetOfValues = range
			};
		}

		public static IppConstraint Date(bool required = false, bool range = false)
		{
			return new IppConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.DateTime },
				Required = required,
				CanBeSetOfValues = range
			};
		}

		/// <summary>
		/// Text and Name take the length limit as an argument, with defaults of 1023 and 255.
		/// Either the with-language or the without-language tag is accepted.
		/// </summary>
		public static IppConstraint Text(bool required = false, int maxLength = 1023, bool range = false)
		{
			return new StringConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.TextWithLang, IppValueTags.TextWithoutLang },
				Required = required,
				CanBeSetOfValues = range,
				MaxLength = maxLength
			};
		}

		public static IppConstraint Name(bool required = false, bool range = false, int maxLength = 255)
		{
			return new StringConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.NameWithLang, IppValueTags.NameWithoutLang },
				Required = required,
				CanBeSetOfValues = range,
				MaxLength = maxLength
			};
		}

		/// <summary>
		/// Keywords are accepted here too, but only their length is checked, not membership in any
		/// keyword list.
		/// </summary>
		public static IppConstraint NameOrKeyword(bool required = false, bool range = false)
		{
			return new StringConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.NameWithLang, IppValueTags.NameWithoutLang, IppValueTags.Keyword },
				Required = required,
				CanBeSetOfValues = range,
				MaxLength = 255
			};
		}

		public static IppConstraint Bool(bool required = false, bool range = false)
		{
			return new IppConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.Boolean },
				Required = required,
				CanBeSetOfValues = range
			};
		}

		public static IppConstraint Resolution(bool required = false, bool range = false)
		{
			return new IppConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.Resolution },
				Required = required,
				CanBeSetOfValues = range
			};
		}

		/// <summary>
		/// Bounds are inclusive and default to the full int range, so Int(false) checks only the
		/// tag. With min 0 and max 100, 0 and 100 pass and 101 fails.
		/// </summary>
		public static IppConstraint Int(bool required = false, int min = Int32.MinValue, int max = Int32.MaxValue, bool range = false)
		{
			return new IppIntConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.Integer },
				Required = required,
				MaxValue = max,
				MinValue = min,
				CanBeSetOfValues = range
			};
		}

		/// <summary>
		/// The integer bounds also apply to both ends of a range value. Keywords pass with no
		/// further check.
		/// </summary>
		public static IppConstraint IntOrKeyword(bool required = false, int min = Int32.MinValue, int max = Int32.MaxValue, bool range = false)
		{
			return new IppIntOrKeywordConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.Integer, IppValueTags.RangeOfInteger, IppValueTags.Keyword },
				Required = required,
				MaxValue = max,
				MinValue = min,
				CanBeSetOfValues = range
			};
		}

		/// <summary>
		/// With min 1, the value used for page ranges, a member 0..5 fails the lower check while
		/// 1..5 passes.
		/// </summary>
		public static IppConstraint RangeOfInt(bool required = false, int min = Int32.MinValue, int max = Int32.MaxValue, bool range = false)
		{
			return new RangeOfIntConstaint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.RangeOfInteger },
				Required = required,
				MaxValue = max,
				MinValue = min,
				CanBeSetOfValues = range
			};
		}

		public static IppConstraint Enum(bool required = false, bool range = false)
		{
			return new IppConstraint
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.Enum },
				Required = required,
				CanBeSetOfValues = range
			};
		}

		/// <summary>
		/// The keyword text is checked against TKeyword by IppKeywords.CheckIsKeyword, and that
		/// call's result and message are returned unchanged.
		/// </summary>
		public static IppConstraint Keyword<TKeyword>(bool required = false, bool range = false)
		{
			return new KeywordConstraint<TKeyword>
			{
				AcceptedTypes = new HashSet<IppValueTags>() { IppValueTags.Keyword },
				Required = required,
				CanBeSetOfValues = range
			};
		}

		#endregion Static
	}

	/// <summary>
	/// Adds an inclusive maximum length to the tag check. The factories set MaxLength anywhere from
	/// 63 to 1023, depending on the kind of attribute.
	/// </summary>
	public class StringConstraint : IppConstraint
	{
		#region public properties

		public int MaxLength { get; set; }

		#endregion public

		#region private
		/// <summary>
		/// The comparison is inclusive: with MaxLength 255, a string of 255 characters passes and
		/// one of 256 fails.
		/// </summary>
		internal override bool ValidateValue(AsciiString attrName, IIppValue val, out string message)
		{
			//the values in the object model are already trimmed, so ... we can safely do this check
			if (val.As<string>().Length > this.MaxLength)
			{
				message = string.Format("value {0} length superior to maxLength {1}", attrName, this.MaxLength);
				return false;
			}
			else
			{
				message = null;
				return true;
			}
		}
		#endregion private
	}

	/// <summary>
	/// Integer rule whose inclusive bounds come from the Int factory.
	/// </summary>
	public class IppIntConstraint : IppConstraint
	{
		#region public properties

		public int MaxValue { get; set; }
		public int MinValue { get; set; }

		#endregion public

		#region private
		internal override bool ValidateValue(AsciiString attrName, IIppValue val, out string message)
		{
			// The upper bound is tested first, so a value that breaks both bounds reports the
			// maxValue message; that can only happen when MinValue is above MaxValue.
			int i = val.As<int>();
			if (i > this.MaxValue)
			{
				message = string.Format("value {0} superior to maxValue {1}", attrName, this.MaxValue);
				return false;
			}
			if (i < this.MinValue)
			{
				message = string.Format("value {0} inferior to minValue {1}", attrName, this.MinValue);
				return false;
			}
			else
			{
				message = null;
				return true;
			}
		}
		#endregion private
	}

	public class IppIntOrKeywordConstraint : IppConstraint
	{
		#region public properties

		public int MaxValue { get; set; }
		public int MinValue { get; set; }

		#endregion public

		#region private
		/// <summary>
		/// Takes a single integer, a range or a keyword, and both ends of a range must lie within MinValue and
		/// MaxValue. Any other tag fails with an unknown type message.
		/// </summary>
		internal override bool ValidateValue(AsciiString attrName, IIppValue val, out string message)
		{
			switch (val.Type)
			{
				case IppValueTags.Integer:
					int i = val.As<int>();
					if (i > this.MaxValue)
					{
						message = string.Format("value {0} superior to maxValue {1}", attrName, this.MaxValue);
						return false;
					}
					if (i < this.MinValue)
					{
						message = string.Format("value {0} inferior to minValue {1}", attrName, this.MinValue);
						return false;
					}
					else
					{
						message = null;
						return true;
					}
				case IppValueTags.RangeOfInteger:
					var r = val.As<RangeOfInt>();
					// Both ends of the range are compared with each bound. With bounds 1..10, the
					// range 3..12 fails here, 0..4 fails the next check, and 2..8 passes. A range
					// whose Min is above its Max is judged the same way.
					if (r.Max > this.MaxValue || r.Min > MaxValue)
					{
						message = string.Format("upper value of {0} superior to maxValue {1}", attrName, this.MaxValue);
						return false;
					}
					if (r.Min < this.MinValue || r.Max < this.MinValue)
					{
						message = string.Format("lower value of {0} supperior to minValue {1}", attrName, this.MinValue);
						return false;
					}
					else
					{
						message = null;
						return true;
					}
				// Keywords pass without any check on which keyword they are.
				case IppValueTags.Keyword:
					message = null;
					return true;
				// Reached only if AcceptedTypes holds a tag other than the three handled here,
				// because the tag was already checked against that set.
				default:
					message = string.Format("unknown type {0}", val.Type);
					return false;
			}
		}
		#endregion private
	}

	/// <summary>
	/// Keyword rule tied to a keyword type such as Compression or Sides, as used in the message
	/// rule sets.
	/// </summary>
	public class KeywordConstraint<TKeyword> : IppConstraint
	{
		#region private
		internal override bool ValidateValue(AsciiString attrName, IIppValue val, out string message)
		{
			return IppKeywords.CheckIsKeyword<TKeyword>(val.As<AsciiString>(), out message);
		}
		#endregion private
	}
	/// <summary>
	/// Rule for values tagged as integer ranges, with inclusive MinValue and MaxValue set by the
	/// RangeOfInt factory.
	/// </summary>
	public class RangeOfIntConstaint : IppConstraint
	{
		#region public properties

		public int MaxValue { get; set; }
		public int MinValue { get; set; }

		#endregion public

		#region private
		internal override bool ValidateValue(AsciiString attrName, IIppValue val, out string message)
		{
			// Uses the same both-ends comparison as the range case of IppIntOrKeywordConstraint.
			var r = val.As<RangeOfInt>();
			if (r.Max > this.MaxValue || r.Min > this.MaxValue)
			{
				message = string.Format("upper value of {0} superior to maxValue {1}", attrName, this.MaxValue);
				return false;
			}

			if (r.Min < this.MinValue || r.Max < this.MinValue)
			{
				message = string.Format("lower value of {0} supperior to minValue {1}", attrName, this.MinValue);
				return false;
			}

			message = null;
			return true;
		}
		#endregion private
	}
}
