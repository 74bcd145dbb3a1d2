/*
 * Checks an IppMessage against per-section constraint tables for operation, unsupported, job and
 * printer attributes. Each section's required flag is either set explicitly or, if never set,
 * follows whether a constraint dictionary was given for that section. Validate checks the required
 * sections in a fixed order and stops at the first failure, returning its message. ValidateSection
 * checks each attribute group of a section in turn, and each group is handed to every
 * IppConstraint of the section with its key. The constructor is protected, so instances come from
 * derived classes that supply the tables.
 */
namespace Renvolia.Spooling.IPP.IppMessages
{
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Memory.Text;
	using Renvolia.Spooling.IPP.Serialisation;

	public class IppMessageConstraint
	{

		/// <summary>
		/// Null means the flag was never set, so the matching getter derives it from the presence
		/// of the constraint dictionary instead.
		/// </summary>
		private bool? m_operationAttributesRequired;
		private bool? m_unsupportedAttributesRequired;
		private bool? m_jobAttributesRequired;
		private bool? m_printerAttributesRequired;

		public bool OperationAttributesRequired
		{
			// For example, built with only an operation table and no flag set, this reads true
			// while the other three sections read false.
			get => m_operationAttributesRequired ?? (OperationAttributeConstraints!=null);
			set => m_operationAttributesRequired = value;
		}

		public bool UnsupportedAttributesRequired
		{
			get => m_unsupportedAttributesRequired ?? (UnsupportedAttributesConstraints != null);
			set => m_unsupportedAttributesRequired = value;
		}

		public bool JobAttributesRequired
		{
			get => m_jobAttributesRequired ?? (JobAttributeConstraints != null);
			set => m_jobAttributesRequired = value;
		}

		public bool PrinterAttributesRequired
		{
			get => m_printerAttributesRequired ?? (PrinterAttributeConstraints != null);
			set => m_printerAttributesRequired = value;
		}

		public Dictionary<AsciiString, IppConstraint> OperationAttributeConstraints { get; set; }

		public Dictionary<AsciiString, IppConstraint> UnsupportedAttributesConstraints { get; set; }

		public Dictionary<AsciiString, IppConstraint> JobAttributeConstraints { get; set; }

		public Dictionary<AsciiString, IppConstraint> PrinterAttributeConstraints { get; set; }

		protected IppMessageConstraint(Dictionary<AsciiString, IppConstraint> operation,
									 Dictionary<AsciiString, IppConstraint> unsupported = null,
									 Dictionary<AsciiString, IppConstraint> job = null,
									 Dictionary<AsciiString, IppConstraint> printer = null)
		{
			this.OperationAttributeConstraints = operation;
			UnsupportedAttributesConstraints = unsupported;
			JobAttributeConstraints = job;
			PrinterAttributeConstraints = printer;

		}

		/// <summary>
		/// A section whose flag is false is skipped entirely, even when the message carries
		/// attributes for it; on success the message is null.
		/// </summary>
		public bool Validate(IppMessage req, out string message)
		{
			if (OperationAttributesRequired)
			{
				if (req.OperationAttributes == null || req.OperationAttributes.Count == 0)
				{
					message = $"{nameof(req.OperationAttributes)} is required";
					return false;
				}
				// The flag passed here is true at this point, so an empty section would fail as
				// missing.
				if (ValidateSection("operation attributes", this.OperationAttributeConstraints, req.OperationAttributes, OperationAttributesRequired, out message) == false)
					return false;
			}
			if (this.UnsupportedAttributesRequired)
			{
				if (req.UnsupportedAttributes == null || req.UnsupportedAttributes.Count == 0)
				{
					message = "Unsupported Attributes is required";
					return false;
				}
				if (
				  ValidateSection("unsupported attributes", this.UnsupportedAttributesConstraints, req.UnsupportedAttributes, this.UnsupportedAttributesRequired, out message)
				  == false)
					return false;
			}
			if (this.JobAttributesRequired)
			{
				if (req.JobAttributes == null || req.JobAttributes.Count == 0)
				{
					message = $"{nameof(req.JobAttributes)} is required";
					return false;
				}
				if (ValidateSection("job attributes", this.JobAttributeConstraints, req.JobAttributes, this.JobAttributesRequired, out message) == false)
					return false;
			}
			if (this.PrinterAttributesRequired)
			{
				if (req.PrinterAttributes == null || req.PrinterAttributes.Count == 0)
				{
					message = $"{nameof(req.PrinterAttributes)} is required";
					return false;
				}
				if (ValidateSection("Printer attributes", this.PrinterAttributeConstraints, req.PrinterAttributes, this.PrinterAttributesRequired, out message) == false)
					return false;
			}
			message = null;
			return true;
		}






		/// <summary>
		/// A section is a list of attribute groups; each group is validated in list order, and the
		/// first failing group's message is returned. An empty or null list fails only when
		/// isRequired.
		/// </summary>
		public bool ValidateSection(string sectionName, Dictionary<AsciiString, IppConstraint> constraints, List<Dictionary<AsciiString, IIppValue>> values, bool isRequired, out string message)
		{
			if (values == null || values.Count == 0)
			{
				if (isRequired)
				{
					message = sectionName + " is missing";
					return false;
				}
				message = null;
				return true;
			}
			foreach (var hashtable in values)
			{
				if (!ValidateSection(sectionName, constraints, hashtable, isRequired, out message))
					return false;
			}
			message = null;
			return true;
		}

		public bool ValidateSection(string sectionName, Dictionary<AsciiString, IppConstraint> constraints, Dictionary<AsciiString, IIppValue> values, bool isRequired, out string message)
		{
			// With no values, fails as missing only if some constraint is marked Required and the
			// section is required; if a constraint is Required but the section is not, it succeeds
			// at once.
			if (values == null)
			{
				if (constraints.Any(kvp => kvp.Value.Required))
				{
					if (isRequired)
					{
						message = sectionName + " is missing";
						return false;
					}
					message = null;
					return true;
				}
			}

			foreach (var kvp in constraints)
			{
				// Each constraint looks up its own key in the whole group, and the constraints run
				// in dictionary enumeration order, which decides whose message is reported first.
				if (!kvp.Value.Validate(kvp.Key, values, out message))
					return false;
			}
			message = null;
			return true;
		}

	}
}
