/*
 * Sets out the constraint sets for sending a document into an existing job: the request's
 * operation group, and the response's operation, unsupported and job groups. Each class exposes a
 * cached Instance built on first read. The response class also has a public constructor.
 */
using System;
using System.Collections.Generic;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP.Models;

namespace Renvolia.Spooling.IPP.IppMessages
{
    #region Requests...

    public class SendDocumentRequestConstraints : IppMessageConstraint
    {
        private static SendDocumentRequestConstraints s_instance;
        public static SendDocumentRequestConstraints Instance
        {
            get { return s_instance ?? (s_instance = new SendDocumentRequestConstraints()); }
        }

        /// <summary>
        /// Of the nine operation entries, four are required: PrinterUri, JobId, JobUri and
        /// LastDocument. The other five are optional. JobId runs from 1 to int.MaxValue, so an id
        /// of 0 is outside its bounds. RequestingUserName and DocumentName are capped at 255.
        /// </summary>
        private SendDocumentRequestConstraints()
            :
                base(
                    operation: new Dictionary<AsciiString,IppConstraint>(AsciiString.Comparer.Ordinal)
                                   {
                                       { IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppConstraint.Uri(required: true, range: false) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.JobId), IppConstraint.Int(required: true, min: 1, max: int.MaxValue) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.JobUri), IppConstraint.Uri(required: true, range: false) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppConstraint.Name(required: false, range: false, maxLength: 255) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.DocumentName), IppConstraint.Name(required: false, range: false, maxLength: 255) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.Compression), IppConstraint.Keyword<Compression>(required: false, range: false) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.DocFormat), IppConstraint.MimeType(required: false, range: false) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.DocNaturalLanguage), IppConstraint.LangCode(required: false, range: false) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.LastDocument), IppConstraint.Bool(required: true, range: false)},
                                   }
                )
        {
        }
    }

    #endregion
    #region Responses...

    /// <summary>
    /// JobAttributesRequired is not set anywhere in this class, so whatever the base assigns stays
    /// in force.
    /// </summary>
    public class SendDocumentResponseConstraints : IppMessageConstraint
    {
        private static SendDocumentResponseConstraints s_instance;

        public static SendDocumentResponseConstraints Instance
        {
            get { return s_instance ?? (s_instance = new SendDocumentResponseConstraints()); }
        }

        /// <summary>
        /// This constructor is public, so new SendDocumentResponseConstraints() builds a separate
        /// object with its own dictionaries alongside the one Instance caches. The job group is a
        /// six-entry subset. Unlike the get-jobs response, it marks JobStateMessage as required,
        /// while NbInterveningJobs stays optional with a minimum of 0.
        /// </summary>
        public SendDocumentResponseConstraints()
            :
                base(
                    operation: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                                   {
                                       //IppTags.Operation
                                       { IppKeywords.AsAsciiString(OperationAttributes.StatusMessage), IppConstraint.Text(required: false, maxLength: 255)},
                                       { IppKeywords.AsAsciiString(OperationAttributes.StatusDetailedMessage), IppConstraint.Text(required: false, maxLength: 1023)}
                                   },
                    unsupported: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal),
                    job: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                                 {
                                     //IppTags.Job
                                     { IppKeywords.AsAsciiString(JobDescAttributes.JobUri), IppConstraint.Uri(required: true, range: false)},
                                     { IppKeywords.AsAsciiString(JobDescAttributes.JobId), IppConstraint.Int(required: true, min: 1, max: int.MaxValue) },
                                     { IppKeywords.AsAsciiString(JobDescAttributes.JobState), IppConstraint.Enum(required: true, range: false ) },
                                     { IppKeywords.AsAsciiString(JobDescAttributes.JobStateReason), IppConstraint.Keyword<JobStateReason>(required: true, range: true ) },
                                     { IppKeywords.AsAsciiString(JobDescAttributes.JobStateMessage), IppConstraint.Text(required: true, maxLength: 1023, range: false) },
                                     
                                     { IppKeywords.AsAsciiString(JobDescAttributes.NbInterveningJobs), IppConstraint.Int(required: false, min: 0, max: int.MaxValue) }
                                 }
                )
        {
        }

    }
    #endregion
}
