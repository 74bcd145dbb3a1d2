/*
 * Data holder pairing a type string with string-keyed string values; it has no behavior.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.WES.Scan.Controllers
{
    public class ReverseLookUpTableSettingOutput
    {
        public string Type { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null until assigned.
        /// </summary>
        public Dictionary<string, string> Values { get; set; }
    }
}
