/*
 * Declares the attributes a get-jobs response may carry, grouped by IPP attribute group. The
 * operation group holds the two status texts, the unsupported group has no entries, and the job
 * group lists job-description attributes with their kind, whether each is required, and its
 * bounds. All three dictionaries go to the IppMessageConstraint base in a single constructor call,
 * and the class hands out one cached object through Instance. After the base is built, the
 * constructor switches off JobAttributesRequired, so the base does not demand job attributes.
 */
using System;
using System.Collections.Generic;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP.Models;

namespace Renvolia.Spooling.IPP.IppMessages
{
    #region Responses...

    /// <summary>
    /// The job dictionary has thirty entries, thirteen of them marked required: JobUri, JobId,
    /// JobPrinterUri, JobName, JobOriginatingUser, JobState, JobStateReason, the three TimeAt
    /// values, JobPrinterUptime, Charset and Language. The rest are optional. Changing one entry's
    /// required flag does not affect JobAttributesRequired, which is set separately in the
    /// constructor body.
    /// </summary>
    public class GetJobsResponseConstraint : IppMessageConstraint
    {

        /// <summary>
        /// Backing field for Instance. It stays null until Instance is first read and then holds
        /// the only object Instance returns.
        /// </summary>
        private static GetJobsResponseConstraint s_instance;
        /// <summary>
        /// The constructor is private, so this property is the only way to get the constraint set.
        /// </summary>
        public static GetJobsResponseConstraint Instance
        {
            // The ?? operator builds and stores a new object only while the field is null. This
            // keeps the thirty-entry job dictionary from being rebuilt on each call.
            get { return s_instance ?? (s_instance = new GetJobsResponseConstraint()); }
        }

        /// <summary>
        /// Every dictionary uses AsciiString.Comparer.Ordinal for its keys, and each collection
        /// initializer adds pairs with Dictionary.Add. If two JobDescAttributes values mapped to
        /// equal AsciiString keys, the constructor, and so the first Instance read, would throw.
        /// TimeAtCreation, TimeAtProcessing and TimeAtCompleted accept the full int range,
        /// including zero and negatives. JobPrinterUptime starts at 1, so an uptime of 0 is outside
        /// its bounds. Counters such as NumberOfDocuments, the impression counts and the sheet
        /// counts start at 0.
        /// </summary>
        private GetJobsResponseConstraint()
            :
                base(
                        operation: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                                       {
                                           //IppTags.Operation
                                           {
                                               IppKeywords.AsAsciiString(OperationAttributes.StatusMessage),
                                               IppConstraint.Text(required: false, maxLength: 255)
                                               },
                                           {
                                               IppKeywords.AsAsciiString(OperationAttributes.StatusDetailedMessage),
                                               IppConstraint.Text(required: false, maxLength: 1023)
                                               },
                                       },
                        unsupported: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal),
                        job: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                                 {
                                     //IppTags.Job
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobUri),
                                         IppConstraint.Uri(required: true, range: false)

                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobId),
                                         IppConstraint.Int(required: true, min: 1, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobPrinterUri),
                                         IppConstraint.Uri(required: true, range: false)
                                         },

                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobMoreInfo),
                                         IppConstraint.Uri(required: false, range: false)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobName),
                                         IppConstraint.Name(required: true, range: false, maxLength: 255)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobOriginatingUser),
                                         IppConstraint.Name(required: true, range: false, maxLength: 255)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobState),
                                         IppConstraint.Enum(required: true, range: false)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobStateReason),
                                         IppConstraint.Keyword<JobStateReason>(required: true, range: true)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobStateMessage),
                                         IppConstraint.Text(required: false, maxLength: 1023)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobDetailedStatusMessage),
                                         IppConstraint.Text(required: false, maxLength: 1023, range: true)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobDoucmentAccessErrors),
                                         IppConstraint.Text(required: false, maxLength: 1023, range: true)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.NumberOfDocuments),
                                         IppConstraint.Int(required: false, min: 0, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.OutputDeviceAssigned),
                                         IppConstraint.Name(required: false, range: false, maxLength: 127)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.TimeAtCreation),
                                         IppConstraint.Int(required: true, min: int.MinValue, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.TimeAtProcessing),
                                         IppConstraint.Int(required: true, min: int.MinValue, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.TimeAtCompleted),
                                         IppConstraint.Int(required: true, min: int.MinValue, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobPrinterUptime),
                                         IppConstraint.Int(required: true, min: 1, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.DatetimeAtCreation),
                                         IppConstraint.Date(required: false, range: false)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.DatetimeAtProcessing),
                                         IppConstraint.Date(required: false, range: false)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.DatetimeAtCompleted),
                                         IppConstraint.Date(required: false, range: false)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.NbInterveningJobs),
                                         IppConstraint.Int(required: false, min: 0, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobMsgFromOperator),
                                         IppConstraint.Text(required: false, maxLength: 127)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobSizeKO),
                                         IppConstraint.Int(required: false, min: 0, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobImpressions),
                                         IppConstraint.Int(required: false, min: 0, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobMediaSheets),
                                         IppConstraint.Int(required: false, min: 0, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobProcessedSizeKo),
                                         IppConstraint.Int(required: false, min: 0, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobImpressionsCompleted),
                                         IppConstraint.Int(required: false, min: 0, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.JobSheetsCompleted),
                                         IppConstraint.Int(required: false, min: 0, max: int.MaxValue)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.Charset),
                                         IppConstraint.Charset(required: true, range: false)
                                         },
                                     {
                                         IppKeywords.AsAsciiString(JobDescAttributes.Language),
                                         IppConstraint.LangCode(required: true, range: false)
                                         }
                                 }
                )
        {
            // This line runs in the constructor body after the base constructor has returned, so
            // it replaces any value the base gave JobAttributesRequired. Without it, the base's
            // own setting would apply.
            JobAttributesRequired = false;  //some jobs are empty (no attributes)
        }
    }

    #endregion
}
