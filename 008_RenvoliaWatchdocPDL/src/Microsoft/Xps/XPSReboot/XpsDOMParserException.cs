using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// XPS DOM Parser exception class.
    /// </summary>
    public class XpsDOMParserException : Exception
    {
        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        public XpsDOMParserException() : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public XpsDOMParserException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public XpsDOMParserException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        #endregion
    }

}
