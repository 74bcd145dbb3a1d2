/*
 * Encodes text for HTML output using a byte table with one entry for every UTF-16 code unit, built
 * once when the type is initialized, which marks each unit to pass through, drop, swap for a named
 * token, or turn into a numeric entity. Each public entry point first scans the input against that
 * table. When every unit is clean, it returns, appends or writes the input unchanged. Otherwise
 * HtmlEncodeSlow walks the input again and emits the replacements into a StringBuilder. String and
 * span overloads mirror each other, the scalar overloads format with invariant culture, and
 * EncodeObject picks among them by runtime type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using Renvolia.Memory;
using Renvolia.Serialization;
using Renvolia.Text;

namespace Renvolia.Web
{

    /// <summary>Provides optimized methods for encoding and decoding strings</summary>
    /// <remarks>Based on the code from ASP.NET</remarks>
    [PublicAPI]
    public static class HtmlEncoder
    {

        // == HTML STRING ENCODING/ENTITY-IZING ==
        // Goal of this code is to be as fast as possible and to allocate no garbage

        private static byte[] InitializeCharMap()
        {
            // One entry per possible char value (0 to 65535), so indexing the map with any char
            // can never go out of range and needs no bounds check.
            byte[] s = new byte[64 * 1024];

            for (int i = 0; i < s.Length; ++i)
            {
                // Casting the index back to char lets the same classification rules see every code
                // unit exactly once.
                char c = (char)i;

                // Order matters: IsLegalChar rejects & < > and ", so they fall through to their
                // named tokens. Surrogate code units are kept as is so pairs stay intact. U+FFFE
                // and U+FFFF are marked to be dropped, and every other char becomes a numeric
                // entity.
                if (IsLegalChar(c)) s[i] = HtmlEncoder.CLEAN;
                else if (c == '&') s[i] = HtmlEncoder.AMP;
                else if (c == '<') s[i] = HtmlEncoder.LT;
                else if (c == '>') s[i] = HtmlEncoder.GT;
                else if (c == '"') s[i] = HtmlEncoder.QUOTE;
                else if (char.IsSurrogate(c)) s[i] = HtmlEncoder.CLEAN;
                else if (c >= 0xFFFE) s[i] = HtmlEncoder.ILLEGAL;
                else s[i] = HtmlEncoder.ENTITY;
            }

            return s;
        }

        /// <summary>Checks if a character is a legal XML character, accordingly to the XML 1.0 specification</summary>
        private static bool IsLegalChar(char c)
        {

            // In the ASCII block only tab, CR, LF and printable 32 to 126 pass, minus the four
            // markup characters. Other control codes such as U+0007 end up in the map as numeric
            // entities.
            if (c <= 127)
            { // first 127, the majority
                if (c == '\r' || c == '\n' || c == '\t')
                {
                    return true;
                }
                if (c >= 32 && c <= 126 && c != '<' && c != '>' && c != '&' && c != '\"' && c != 127)
                {
                    return true;
                }
                return false;
            }
            // Latin-1 accepts only 161 to 255 except 173, so 128 to 160 (including the no-break
            // space 160) and 173 are written as entities.
            if (c <= 255)
            { // for Portuguese, Spanish and so on
                return c > 160 && c != 173;
            }
            // Everything from 256 up to 879 passes through unchanged.
            if (c <= 879)
            { // main range
                return true;
            }
            // Accepts 1536 to 1791 except the six listed values, which become entities.
            if (c >= 1536 && c <= 1791 && c != 1540 && c != 1541 && c != 1564 && c != 1565 && c != 1568 && c != 1631)
            { // indic languages etc
                return true;
            }
            // Because 12352 is excluded, the effective range is 12353 to 12543, with 12439 and
            // 12440 also left out.
            if (c >= 12352 && c <= 12543 && c != 12352 && c != 12439 && c != 12440)
            { // japanese and korean
                return true;
            }
            // Accepts the block 19968 to 40907 as a whole.
            if (c >= 19968 && c <= 40907)
            { // chinese
                return true;
            }
            // Accepts one isolated value outside every range above.
            if (c == 3232)
            { // single case
                return true;
            }

            // Everything else is written as a numeric entity, except surrogate code units, which
            // the char map keeps as is.
            return false;
        }

        /// <summary>Checks if a string is clean (ie: requires no encoding)</summary>
        private static unsafe bool IsCleanHtml(string? s)
        {
            // Callers reject null and empty strings before calling, which is what the
            // null-forgiving operator relies on.
            int len = s!.Length;
            var charmap = HtmlEncoder.s_htmlCharMap;

            // Pinning the string gives a raw pointer scan with no per-character bounds checks.
            fixed (char* pch = s)
            {
                char* p = pch;
                var end = pch + len;
                while (p < end)
                {
                    // Stops at the first unit that is not CLEAN, so one marked character sends the
                    // whole input to the slow path.
                    if (charmap[*p++] != HtmlEncoder.CLEAN) return false;
                }
                return true;
            }
        }

        /// <summary>Checks if a span of characters is clean (ie: requires no encoding)</summary>
        private static unsafe bool IsCleanHtml(ReadOnlySpan<char> s)
        {
            int len = s.Length;
            var charmap = HtmlEncoder.s_htmlCharMap;

            // Callers return early on an empty span, so the loop below always has at least one
            // element behind the pinned reference.
            fixed (char* pch = &MemoryMarshal.GetReference(s))
            {
                char* p = pch;
                var end = pch + len;
                while (p < end)
                {
                    if (charmap[*p++] != HtmlEncoder.CLEAN) return false;
                }
                return true;
            }
        }

        /// <summary>Encodes an HTML string</summary>
        private static unsafe StringBuilder HtmlEncodeSlow(StringBuilder sb, string? s)
        {
            // Also runs only after a clean check has failed, so s holds at least one unit that
            // needs encoding.
            int len = s!.Length;
            var charmap = HtmlEncoder.s_htmlCharMap;

            fixed (char* pch = s)
            {
                char* p = pch;
                while (len > 0)
                {
                    char symbol = *p++;
                    len--;
                    // Example: "a<b" appends 'a', then the token for LT, then 'b', giving
                    // "a&lt;b".
                    switch (charmap[symbol])
                    {
                        // ILLEGAL units (U+FFFE and U+FFFF) append nothing, so the output can be
                        // shorter than the input.
                        case ILLEGAL:
                            break;
                        // Surrogate code units are CLEAN in the map, so both halves of a pair, and
                        // also a lone half, are copied unchanged.
                        case CLEAN:
                            sb.Append(symbol);
                            break;
                        case AMP:
                            sb.Append(TokenAmp);
                            break;
                        case LT:
                            sb.Append(TokenLt);
                            break;
                        case GT:
                            sb.Append(TokenGt);
                            break;
                        case QUOTE:
                            sb.Append(TokenQuote);
                            break;
                        case ENTITY:
                            EncodeEntity(sb, symbol);
                            break;
                    }
                }
            }

            // Returns the same builder it received so callers can chain GetStringAndRelease or
            // keep appending.
            return sb;
        }

        /// <summary>Encodes an HTML string</summary>
        private static unsafe StringBuilder HtmlEncodeSlow(StringBuilder sb, ReadOnlySpan<char> s)
        {
            int len = s.Length;
            var charmap = HtmlEncoder.s_htmlCharMap;

            fixed (char* pch = &MemoryMarshal.GetReference(s))
            {
                char* p = pch;
                while (len > 0)
                {
                    char symbol = *p++;
                    len--;
                    // Same dispatch as the string overload; only how the input is pinned differs.
                    switch (charmap[symbol])
                    {
                        case ILLEGAL:
                            break;
                        case CLEAN:
                            sb.Append(symbol);
                            break;
                        case AMP:
                            sb.Append(TokenAmp);
                            break;
                        case LT:
                            sb.Append(TokenLt);
                            break;
                        case GT:
                            sb.Append(TokenGt);
                            break;
                        case QUOTE:
                            sb.Append(TokenQuote);
                            break;
                        case ENTITY:
                            EncodeEntity(sb, symbol);
                            break;
                    }
                }
            }

            return sb;
        }

        private static void EncodeEntity(StringBuilder sb, char c)
        {
            // Writes "&#", then whatever StringConverters.ToString produces for the char, then
            // ';'.
            sb.Append(TokenEntityStart).Append(StringConverters.ToString(c)).Append(';');
        }

        /// <summary>Encodes an HTML string</summary>
        public static string Encode(string? text)
        {
            // Null and empty both map to string.Empty, so callers never receive null.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // A clean input is returned as the same instance, with no copy and no builder.
            if (IsCleanHtml(text)) return text;
            // The capacity hint is the input length plus 16, leaving room for a few tokens. The
            // builder is returned to StringBuilderCache by GetStringAndRelease, so nothing may
            // touch it after that call.
            return HtmlEncodeSlow(StringBuilderCache.Acquire(text.Length + 16), text).GetStringAndRelease();
        }

        /// <summary>Encodes an HTML span</summary>
        public static string EncodeSpan(ReadOnlySpan<char> text)
        {
            if (text.Length == 0) return string.Empty;

            if (IsCleanHtml(text))
            {
                unsafe
                {
                    fixed (char* ptr = &MemoryMarshal.GetReference(text))
                    {
                        // A span is not a string, so even clean input needs one copy into a new
                        // string.
                        return new string(ptr, 0, text.Length);
                    }
                }
            }

            return HtmlEncodeSlow(StringBuilderCache.Acquire(text.Length + 16), text).GetStringAndRelease();
        }

        public static string Encode(int value)
        {
            // Invariant formatting keeps the output the same whatever the thread culture is.
            return value.ToString(NumberFormatInfo.InvariantInfo);
        }

        public static string Encode(uint value)
        {
            return value.ToString(NumberFormatInfo.InvariantInfo);
        }

        public static string Encode(long value)
        {
            return value.ToString(NumberFormatInfo.InvariantInfo);
        }

        public static string Encode(ulong value)
        {
            return value.ToString(NumberFormatInfo.InvariantInfo);
        }

        public static string Encode(float value)
        {
            // "R" asks for a string that parses back to the same float.
            return value.ToString("R", NumberFormatInfo.InvariantInfo);
        }

        public static string Encode(double value)
        {
            // Same round-trip format and invariant culture as the float overload.
            return value.ToString("R", NumberFormatInfo.InvariantInfo);
        }

        public static string Encode(bool value)
        {
            // Gives lowercase "true"/"false", whereas bool.ToString would give "True"/"False".
            return value ? TokenTrue : TokenFalse;
        }

        public static string Encode(Guid value)
        {
            // "D" is 32 hex digits grouped with hyphens, which contains nothing that needs HTML
            // escaping.
            return value.ToString("D", null);
        }

        public static string Encode(DateTime value)
        {
            // "O" is the round-trip ISO 8601 pattern, which keeps the Kind or offset information.
            return value.ToString("O", DateTimeFormatInfo.InvariantInfo);
        }

        public static string Encode(DateTimeOffset value)
        {
            return value.ToString("O", DateTimeFormatInfo.InvariantInfo);
        }

        public static string Encode(StringBuilder sb)
        {
            // A null or empty builder yields string.Empty, matching Encode(string) on null.
            if (sb == null || sb.Length == 0) return string.Empty;
            return HtmlEncoder.Encode(sb.ToString());
        }

        public static string EncodeObject(object value)
        {
            // A null value yields string.Empty rather than throwing.
            if (value == null) return string.Empty;

            if (value is string str) return HtmlEncoder.Encode(str);
            // IHtmlString values are treated as markup already and returned without encoding.
            if (value is IHtmlString hstr) return hstr.ToHtmlString();

            // The known value types go to their invariant-culture overloads instead of the generic
            // conversion at the end.
            if (value is int i) return HtmlEncoder.Encode(i);
            if (value is bool b) return HtmlEncoder.Encode(b);
            if (value is double d) return HtmlEncoder.Encode(d);
            if (value is long l) return HtmlEncoder.Encode(l);
            if (value is float f) return HtmlEncoder.Encode(f);
            if (value is Guid e) return HtmlEncoder.Encode(e);
            if (value is DateTime t) return HtmlEncoder.Encode(t);
            if (value is DateTimeOffset dt) return HtmlEncoder.Encode(dt);
            if (value is uint u) return HtmlEncoder.Encode(u);
            if (value is ulong lu) return HtmlEncoder.Encode(lu);
            if (value is StringBuilder sb) return HtmlEncoder.Encode(sb);
            // Color is turned into its HTML color form by ColorTranslator.ToHtml.
            if (value is System.Drawing.Color clr) return System.Drawing.ColorTranslator.ToHtml(clr);

            // Any other type, such as decimal or short, is converted with invariant culture and
            // then HTML-encoded.
            return HtmlEncoder.Encode(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>Encode a string and append the result to a StringBuilder</summary>
        public static StringBuilder AppendTo(StringBuilder sb, string? text)
        {
            // Null or empty text leaves sb untouched and returns it.
            if (string.IsNullOrEmpty(text)) return sb;

            // Clean text is appended as it is, without a temporary string.
            if (IsCleanHtml(text)) return sb.Append(text);
            // Encoded output goes straight into the caller's builder, so no cached builder is
            // acquired here.
            return HtmlEncodeSlow(sb, text.AsSpan());
        }

        /// <summary>Encode a character span and append the result to a StringBuilder</summary>
        public static StringBuilder AppendSpanTo(StringBuilder sb, ReadOnlySpan<char> text)
        {
            if (text.Length == 0) return sb;

            if (IsCleanHtml(text))
            {
                unsafe
                {
                    fixed (char* ptr = &MemoryMarshal.GetReference(text))
                    {
                        // A temporary string is built from the span before appending.
                        return sb.Append(new string(ptr, 0, text.Length));
                    }
                }
            }
            return HtmlEncodeSlow(sb, text);
        }

        /// <summary>Encode a given string and appends the result to the StringBuilder</summary>
        public static StringBuilder AppendHtmlEncoded(this StringBuilder sb, string? text)
        {
            // Extension-method form of AppendTo, with identical behaviour.
            return HtmlEncoder.AppendTo(sb, text);
        }

        /// <summary>Encode a given string and write it to a TextWriter</summary>
        public static TextWriter WriteTo(TextWriter output, string? text)
        {
            // Null or empty text writes nothing, but output is still returned for chaining.
            if (!string.IsNullOrEmpty(text))
            {
                if (IsCleanHtml(text))
                {
                    output.Write(text);
                }
                else
                {
                    // A non-clean input is encoded into a cached builder first and then written as
                    // one string.
                    output.Write(HtmlEncodeSlow(StringBuilderCache.Acquire(text.Length + 16), text).GetStringAndRelease());
                }
            }
            return output;
        }

        /// <summary>Encode a given character span and write it to a TextWriter</summary>
        public static TextWriter WriteSpanTo(TextWriter output, ReadOnlySpan<char> text)
        {
            if (text.Length > 0)
            {
                if (IsCleanHtml(text))
                {
                    unsafe
                    {
                        fixed (char* pch = &MemoryMarshal.GetReference(text))
                        {
                            // A clean span is copied into a temporary string before writing.
                            output.Write(new string(pch, 0, text.Length));
                        }
                    }
                }
                else
                {
                    output.Write(HtmlEncodeSlow(StringBuilderCache.Acquire(text.Length + 16), text).GetStringAndRelease());
                }
            }
            return output;
        }

        /// <summary>
        /// These byte codes are the values stored in the map and tested by the switch in
        /// HtmlEncodeSlow. Changing one value means both places must still agree.
        /// </summary>
        public const byte CLEAN = 0;
        public const byte ENTITY = 1;
        public const byte AMP = 2;
        public const byte LT = 3;
        public const byte GT = 4;
        public const byte QUOTE = 5;
        public const byte ILLEGAL = 6;
        /// <summary>
        /// Built once by InitializeCharMap; every clean check and slow encode reads this same array
        /// and never writes to it.
        /// </summary>
        private static readonly byte[] s_htmlCharMap = InitializeCharMap();
        private const string TokenAmp = "&amp;";
        private const string TokenLt = "&lt;";
        private const string TokenGt = "&gt;";
        private const string TokenQuote = "&quot;";
        /// <summary>
        /// Start of a numeric entity; EncodeEntity appends the char's converted text and the
        /// closing ';'.
        /// </summary>
        private const string TokenEntityStart = "&#";
        private const string TokenFalse = "false";
        private const string TokenTrue = "true";
    }

}
