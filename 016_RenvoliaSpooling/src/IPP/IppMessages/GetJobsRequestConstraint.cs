/*
 * Sets out which operation-group attributes a get-jobs request may carry and how each one is
 * checked. It does this by passing one dictionary, from keyword to constraint, to the
 * IppMessageConstraint base and exposing one instance that is built the first time it is read.
 */
using System;
using System.Collections.Generic;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP.Models;

namespace Renvolia.Spooling.IPP.IppMessages
{
    #region Requests...

    public class GetJobsRequestConstraint : IppMessageConstraint
    {
        private static GetJobsRequestConstraint s_instance;
        public static GetJobsRequestConstraint Instance
        {
            // Builds the constraint set on the first read and stores it in s_instance. Every later
            // read returns that same object, so the dictionary is allocated only once.
            get { return s_instance ?? (s_instance = new GetJobsRequestConstraint()); }
        }

        /// <summary>
        /// Only PrinterUri is required; the other four entries are optional. Limit is bounded to
        /// 1..Int32.MaxValue, so a limit of 0 falls outside the bounds given to IppConstraint.Int.
        /// RequestingUserName is capped at maxLength 255. Each pair is added with Dictionary.Add,
        /// so two keywords that produced equal AsciiString keys would throw here and on the first
        /// Instance read.
        /// </summary>
        private GetJobsRequestConstraint()
            :
                base(
                    operation: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                                   {
                                       //IppTags.Operation
                                       { IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppConstraint.Uri(required: true, range: false) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppConstraint.Name(required: false, range: false, maxLength: 255) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.Limit), IppConstraint.Int(required: false, min: 1, max: Int32.MaxValue) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.RequestedAttributes), IppConstraint.NameOrKeyword(required: false, range: false) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.WhichJobs), IppConstraint.Keyword<WhichJobs>(required: false, range: false ) },
                                   }
                )
        {
        }
    }

    #endregion
}
