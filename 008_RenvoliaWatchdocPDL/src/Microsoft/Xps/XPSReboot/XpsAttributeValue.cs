/*
 * Wraps an XML attribute string as its full text and, optionally, splits it at the first colon
 * into a prefix and a local value. The full text is also exposed as a read-only character
 * sequence. Each factory fixes at construction whether the instance is prefixed, and
 * SetOverrideFullValue later replaces the text and re-splits it under that same setting. Equality
 * checks, the indexer, Length and enumeration all read the full text, except ValueEqualsTo, which
 * reads the local value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsAttributeValue[]")]
    public class XpsAttributeValue : IEnumerable<char>
    {
        /// <summary>
        /// Empty, unprefixed instance shared by every caller, so SetOverrideFullValue on it changes
        /// what all holders see.
        /// </summary>
        public static readonly XpsAttributeValue SkipValue = new XpsAttributeValue(string.Empty, false);

        /// <summary>
        /// Decided once at construction; it controls whether every later override is split at a
        /// colon.
        /// </summary>
        private readonly bool m_havePrefix;

        private string m_fullValue;
        private string m_prefix;
        private string m_value;

        /// <summary>
        /// With havePrefix false the whole text is the value and the prefix is empty; with true,
        /// "x:Key" gives prefix "x" and value "Key".
        /// </summary>
        private XpsAttributeValue(string fullValue, bool havePrefix)
        {
            m_havePrefix = havePrefix;

            m_fullValue = fullValue;
            if (havePrefix)
            {
                ParseFullValue(fullValue, out m_prefix, out m_value);
            }
            else
            {
                m_prefix = string.Empty;
                m_value = fullValue;
            }
        }

        private XpsAttributeValue(string prefix, string value)
        {
            // A null or empty prefix makes the instance unprefixed, so ("", "Key") has full value
            // "Key" while ("x", "Key") has "x:Key".
            m_havePrefix = !string.IsNullOrEmpty(prefix);

            m_prefix = prefix;
            m_value = value;
            m_fullValue = m_havePrefix
                ? string.Format("{0}:{1}", prefix, value)
                : value;
        }


        public static XpsAttributeValue Create(string fullValue, bool havePrefix)
        {
            return new XpsAttributeValue(fullValue, havePrefix);
        }

        public static XpsAttributeValue Create(string prefix, string value)
        {
            return new XpsAttributeValue(prefix, value);
        }


        public char this[int index]
        {
            get { return m_fullValue[index]; }
        }

        public int Length
        {
            get { return m_fullValue.Length; }
        }

        public bool IsEmpty
        {
            get { return string.IsNullOrEmpty(m_fullValue); }
        }

        public string GetFullValue()
        {
            return m_fullValue;
        }

        public string GetPrefix()
        {
            return m_prefix;
        }

        public string GetValue()
        {
            return m_value;
        }

        /// <summary>
        /// Uses the culture-sensitive string.StartsWith overload, unlike the two ordinal equality
        /// checks.
        /// </summary>
        public bool FullValueStartsWith(string value)
        {
            return m_fullValue.StartsWith(value);
        }

        public bool FullValueEqualsTo(string value)
        {
            return string.Equals(m_fullValue, value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Keeps the prefix setting chosen at construction, so an unprefixed instance given "a:b"
        /// gets value "a:b" and an empty prefix.
        /// </summary>
        public void SetOverrideFullValue(string fullValue)
        {
            m_fullValue = fullValue;

            if (m_havePrefix)
            {
                ParseFullValue(fullValue, out m_prefix, out m_value);
            }
            else
            {
                m_prefix = string.Empty;
                m_value = fullValue;
            }
        }

        public bool ValueEqualsTo(string value)
        {
            return string.Equals(m_value, value, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null or empty full value yields no characters instead of throwing.
        /// </summary>
        public IEnumerator<char> GetEnumerator()
        {
            if (string.IsNullOrEmpty(m_fullValue))
            {
                yield break;
            }

            for (int nbChars = m_fullValue.Length, i = 0; i < nbChars; i++)
            {
                yield return m_fullValue[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>
        /// Splits at the first colon only: "a:b:c" gives prefix "a" and value "b:c". Text without a
        /// colon gives a null prefix, not an empty one, and the whole text as value. Null or empty
        /// input is copied into both outputs.
        /// </summary>
        private static void ParseFullValue(string fullValue, out string prefix, out string value)
        {
            if (string.IsNullOrEmpty(fullValue))
            {
                prefix = fullValue;
                value = fullValue;
                return;
            }

            var sep = fullValue.IndexOf(':');
            prefix = sep != -1 ? fullValue.Substring(0, sep) : null;
            value = sep != -1 ? fullValue.Substring(sep + 1) : fullValue;
        }
    }
}
