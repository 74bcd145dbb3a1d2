/*
 * Holds two constraint sets for printer-level operations. The request set needs the printer URI
 * and allows an optional user name. The response set carries the two optional status texts and an
 * empty unsupported group. Each class builds its dictionaries once, on the first read of its own
 * Instance property.
 */
using System;
using System.Collections.Generic;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP.Models;

namespace Renvolia.Spooling.IPP.IppMessages
{
    #region Requests...

    /// <summary>
    /// Passes only an operation dictionary to the base; no job or printer dictionary is given for
    /// these requests.
    /// </summary>
    public class PrinterOpRequestConstraint : IppMessageConstraint
    {
        private static PrinterOpRequestConstraint s_instance;
        public static PrinterOpRequestConstraint Instance
        {
            get { return s_instance ?? (s_instance = new PrinterOpRequestConstraint()); }
        }
        /// <summary>
        /// PrinterUri is the only required entry. If RequestingUserName is sent, it is held to
        /// maxLength 255, as in the get-jobs request.
        /// </summary>
        private PrinterOpRequestConstraint()
            :
                base(
                    operation: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                                   {
                                       //IppTags.Operation
                                       { IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppConstraint.Uri(required: true, range: false) },
                                       { IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppConstraint.Name(required: false, range: false, maxLength: 255) },
                                   }
                )
        {
        }
    }
    /// <summary>
    /// The status message is capped at 255 and the detailed message at 1023, both optional,
    /// matching the other responses in this namespace.
    /// </summary>
    public class PrinterOpResponseConstraint : IppMessageConstraint
    {
        private static PrinterOpResponseConstraint s_instance;

        public static PrinterOpResponseConstraint Instance
        {
            get { return s_instance ?? (s_instance = new PrinterOpResponseConstraint()); }
        }
        /// <summary>
        /// The unsupported dictionary is passed with no entries, and no job or printer dictionary
        /// is passed at all.
        /// </summary>
        private PrinterOpResponseConstraint()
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
                                           }
                                   },
                    unsupported: new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
                    //IppTags.Unsupported
                )
        {
        }
    }

    #endregion
}
