/*
 * Turns a compact subnet notation into inclusive address ranges, and merges stored subnet
 * descriptions back into that notation. An expression is a single IPv4 address, a CIDR block
 * containing '/', or a prefix followed by a braced, comma-separated token list such as
 * 192.168.{1.5,3-7.*,!10}. ParseSubnetSyntax reads the prefix with ParseAddressPrefix and cuts out
 * the token list with GetTokens. ParseToken then reads each token with ParseTokenSegment and
 * ParseRange and adds the relative result to the prefix. ComputeAndOptimizeNewFormat works the
 * other way, grouping descriptions and folding entries that share a prefix into one braced
 * expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Renvolia;
using Renvolia.Serialization;
using Renvolia.Monitoring.Common.Models.Subnets;
using Renvolia.Monitoring.ExpertSystem;

namespace Renvolia.Monitoring.Core.Test.BusinessLogic
{
    public static class SubnetParser
    {
        public static readonly char[] AddressSeparator = { '.' };

        private const char START = '{';
        private const char END = '}';
        private const char TOKEN_SEPARATOR = ',';
        private const char RANGE_SEPARATOR = '-';
        private const char SEGMENT_SEPARATOR = '.';
        private const char ALL = '*';
        private const char EXCLUSION_SEPARATOR = '!';
        private const char SUBNET_MASK_SEPARATOR = '/';

        /// <summary>
        /// Reports each range as (Begin, End, Substract), with both ends included.
        /// </summary>
        public static void ParseSubnetSyntax(string expression, Action<(HostIpAddress Begin, HostIpAddress End, bool Substract)> callback)
        {
            Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(expression, nameof(expression));

            var index = expression.IndexOf(START);
            if (index == -1)
            {
                // A bare address yields a range of one address.
                if (IPAddress.TryParse(expression, out var ip))
                {
                    var x = new HostIpAddress(ip);
                    callback?.Invoke((x, x, false));
                }
                else if (expression.IndexOf(SUBNET_MASK_SEPARATOR) >= 0)
                {
                    // Any text containing '/' is handed to IpRange, which does the CIDR parsing. A
                    // plain address was already caught by TryParse above.
                    var ipRange = new IpRange(Guid.NewGuid().ToString(),expression, null);
                    var from = new HostIpAddress(ipRange.FromIncluded.Ip);
                    var to = new HostIpAddress(ipRange.ToExcluded.Ip).Previous(); //substract 1 to reflect the right toIncluded
                    callback?.Invoke((from, to, false));

                }
                else
                {
                    // Text that is not a valid address and contains neither braces nor '/' is
                    // rejected.
                    throw new InvalidOperationException($"Invalid expression: {expression}. Should include one '{START}' and one '{END}'");
                }
            }
            else
            {
                // Everything before the first '{' is the fixed prefix, for example '192.168.' in
                // '192.168.{1.5,3}'.
                var prefix = expression.Substring(0, index);
                var prefixSegmentCount = prefix.Count(x => x == SEGMENT_SEPARATOR);
                // A token may add only as many dots as the address still has room for. The prefix
                // '192.168.' has 2 dots, so each token may contain at most 1 dot, covering the C
                // and D segments.
                var maxSegmentsInTokens = 3 - prefixSegmentCount;

                var root = ParseAddressPrefix(prefix);
                var tokens = GetTokens(expression);
                if (tokens.Any(t => t.Count(x => x == SEGMENT_SEPARATOR) > maxSegmentsInTokens))
                {
                    throw new InvalidOperationException($"Malformed expression: {expression}. Too many segments !");
                }

                // All tokens are parsed before the first callback, so a bad token anywhere means
                // no range from this expression is reported.
                var ips = ParseTokens(tokens, root);
                foreach (var x in ips)
                {
                    callback?.Invoke(x);
                }
            }
        }

        public static HostIpAddress ParseAddressPrefix(string expression)
        {
            var tokens = expression.Split(AddressSeparator);

            var count = tokens.Length;
            if (count > 0 && tokens[count - 1].Length == 0)
            {
                count--;
            }
            if (count > 4)
            {
                throw new InvalidOperationException("Too many segment in the given expression: " + expression + ".");
            }

            var a = count >= 1 ? ParseSegment(tokens[0]) : 0;
            var b = count >= 2 ? ParseSegment(tokens[1]) : 0;
            var c = count >= 3 ? ParseSegment(tokens[2]) : 0;
            var d = count >= 4 ? ParseSegment(tokens[3]) : 0;

            return new HostIpAddress(a, b, c, d);
        }

        private static int ParseSegment(string text)
        {
            // When ToInt32 yields no value the text is not a number, so an empty piece between
            // dots, as in '10..1', fails here.
            var x = text.ToInt32();
            if (!x.HasValue)
            {
                throw new InvalidOperationException($"Empty segment detected in {text}.");
            }
            if (x < 0 || x > 255)
            {
                throw new InvalidOperationException($"The segment cannot be < 0 or > 255 (was: {x}).");
            }
            return x.Value;
        }

        public static string[] GetTokens(string text)
        {
            var start = text.IndexOf(START);
            if (start < 0)
            {
                throw new InvalidOperationException($"The token must begin with an '{START}' (original expression: {text})");
            }
            // The closing brace must be the last character, so nothing may follow it.
            if (text[text.Length - 1] != END)
            {
                throw new InvalidOperationException($"The token must end with an '{END}' (was: {text[text.Length - 1]}, original expression: {text})");
            }

            // Takes the text between the first '{' and the final '}': '10.{1,2-4}' gives '1,2-4',
            // which splits into ['1', '2-4'].
            var rangeMatrix = text.Substring(start + 1, text.Length - start - 2);
            return rangeMatrix.Split(TOKEN_SEPARATOR);
        }

        public static List<(HostIpAddress From, HostIpAddress To, bool Exclude)> ParseTokens(string[] tokens, HostIpAddress root)
        {
            if (tokens == null || tokens.Length == 0)
            {
                throw new ArgumentNullException(nameof(tokens), "The list of token cannot be empty.");
            }
            var result = new List<(HostIpAddress From, HostIpAddress To, bool Exclude)>();
            foreach (var tokenExpression in tokens)
            {
                // Results keep token order, which is the order the callbacks see.
                result.Add(ParseToken(tokenExpression, root));
            }
            return result;
        }

        public static (HostIpAddress From, HostIpAddress To, bool Exclude) ParseToken(string tokenExpression, HostIpAddress addressPrefix)
        {
            //the expression given is relative to the addressPrefix (ex: root address was 192.168, expression a.b, it means 192.168.a.b)
            var tokens = tokenExpression.Split(AddressSeparator);
            var tokenSegmentCount = tokens.Length;
            var processedSegmentCount = 4 - tokenSegmentCount;//D should be processed, C if 4, B if 3...

            // A token with five or more segments gives a negative count.
            if (processedSegmentCount < 0)
            {
                throw new InvalidOperationException("Cannot have more than 4 segment separator in the token: '" + tokenExpression + "'");
            }

            // The first segment holding a range or '*' decides the result. The range runs from
            // that segment's From, with lower segments at 0, to its To, with lower segments at
            // 255. Exclude comes from that segment only. If no segment holds a range, the last
            // segment decides.
            switch (processedSegmentCount)
            {
                case 0:
                {
                    //Some syntax are not valid
                    //We try to correct the expression
                    var A = ParseTokenSegment(tokens[0]);
                    // A wildcard or range in A ends parsing. The only later segment read is the
                    // next one, and only as a single number.
                    if (A.From != A.To)
                    {
                        //192.168.1-3.x => A must only reflect one "address"
                        var b = tokens[1].ToInt32(-1);
                        // If the next segment is a plain number, it is fixed in both ends.
                        // Otherwise, when ToInt32 returns the -1 default passed here (as for '*'
                        // or a range), every lower segment spans 0 to 255.
                        if (b >= 0)
                        {
                            //192.168.1-3.8 => 192.168.(1-3).8+
                            var from = addressPrefix.Add(new HostIpAddress(A.From, b, 0, 0));
                            var to = addressPrefix.Add(new HostIpAddress(A.To, b, 255, 255));
                            return (from, to, A.Exclude);
                        }
                        else
                        {
                            //192.168.1-3.* => 192.168.(1-3).*
                            var from = addressPrefix.Add(new HostIpAddress(A.From, 0, 0, 0));
                            var to = addressPrefix.Add(new HostIpAddress(A.To, 255, 255, 255));
                            return (from, to, A.Exclude);
                        }
                    }

                    var B = ParseTokenSegment(tokens[1]);
                    if (B.From != B.To)
                    {
                        var from = addressPrefix.Add(new HostIpAddress(A.From, B.From, 0, 0));
                        var to = addressPrefix.Add(new HostIpAddress(A.To, B.To, 255, 255));
                        return (from,to, B.Exclude);
                    }

                    var C = ParseTokenSegment(tokens[2]);
                    if (C.From != C.To)
                    {
                        var from = addressPrefix.Add(new HostIpAddress(A.From, B.From, C.From, 0));
                        var to = addressPrefix.Add(new HostIpAddress(A.To, B.To, C.To, 255));
                        return (from, to, C.Exclude);
                    }

                    // When A, B and C hold no range, D decides, giving a single address or a range
                    // in the last octet.
                    var D = ParseTokenSegment(tokens[3]);
                    var fromAddress = new HostIpAddress(A.From, B.From, C.From, D.From);
                    var toAddress = new HostIpAddress(A.To, B.To, C.To, D.To);
                    return (addressPrefix.Add(fromAddress), addressPrefix.Add(toAddress), D.Exclude);
                }

                case 1://a.b.xyz, so B is a.b.2(-5?)
                {
                    var B = ParseTokenSegment(tokens[0]);
                    if (B.From != B.To)
                    {
                        var c = tokens[1].ToInt32(-1);
                        if (c >= 0)
                        {
                            var from = addressPrefix.Add(new HostIpAddress(0, B.From, c, 0));
                            var to = addressPrefix.Add(new HostIpAddress(0, B.To, c, 255));
                            return (from, to, B.Exclude);
                        }
                        else
                        {
                            var from = addressPrefix.Add(new HostIpAddress(0, B.From, 0,0));
                            var to = addressPrefix.Add(new HostIpAddress(0, B.To, 255,255));
                            return (from, to, B.Exclude);
                        }
                    }

                    var C = ParseTokenSegment(tokens[1]);
                    if (C.From != C.To)
                    {
                        var from = addressPrefix.Add(new HostIpAddress(0, B.From, C.From, 0));
                        var to = addressPrefix.Add(new HostIpAddress(0, B.To, C.To, 255));
                        return (from, to, C.Exclude);
                    }


                    var D = ParseTokenSegment(tokens[2]);
                    var fromAddress = new HostIpAddress(0, B.From, C.From, D.From);
                    var toAddress = new HostIpAddress(0, B.To, C.To, D.To);
                    return (addressPrefix.Add(fromAddress), addressPrefix.Add(toAddress), D.Exclude);
                }
                case 2: //a.bc.4-7+, so  we have only C
                {
                    var C = ParseTokenSegment(tokens[0]);

                    if (C.From != C.To)
                    {
                        var d = tokens[1].ToInt32(-1);
                        if (d >= 0)
                        {
                            var from = addressPrefix.Add(new HostIpAddress(0, 0, C.From, d));
                            var to = addressPrefix.Add(new HostIpAddress(0, 0, C.To, d));
                            return (from, to, C.Exclude);
                        }
                        else
                        {
                            var from = addressPrefix.Add(new HostIpAddress(0, 0, C.From, 0));
                            var to = addressPrefix.Add(new HostIpAddress(0, 0, C.To, 255));
                            return (from, to, C.Exclude);
                        }
                    }

                    var D = ParseTokenSegment(tokens[1]);

                    var fromAddress = new HostIpAddress(0, 0, C.From, D.From);
                    var toAddress = new HostIpAddress(0, 0, C.To, D.To);
                    return (addressPrefix.Add(fromAddress), addressPrefix.Add(toAddress), D.Exclude);
                }
                case 3://just two segment left, 7-12 for example
                {
                    var D = ParseTokenSegment(tokens[0]);

                    var from = new HostIpAddress(0, 0, 0, D.From);
                    var to = new HostIpAddress(0, 0, 0, D.To);
                    return (addressPrefix.Add(from), addressPrefix.Add(to), D.Exclude);
                }
                default:
                {
                    throw new InvalidOperationException("Cannot have more than 4 segment separator in the token: '" + tokenExpression + "'");
                }


            }
        }

        public static (int From, int To, bool Exclude) ParseTokenSegment(string tokenSegment)
        {
            //3-55   (3 to 55) +
            //* or 0-255 (0 to 255) +
            //!3-55  (0 to 2 + 56 to 255) even 0 to 3 + 4 to 255
            //!10  (0 to 9 + 11 to 255)
            //255    (255) +

            if (tokenSegment[0] == ALL)
            {
                // '*' means the full 0 to 255 range and is never excluded. Only the first
                // character is checked, so '*5' reads as '*'.
                return (0, 255, false);
            }
            else
            {
                bool excluded = false;
                if (tokenSegment[0] == EXCLUSION_SEPARATOR)
                {
                    excluded = true;
                    // TrimStart drops every leading '!', so '!!3' reads like '!3'. '!*' then fails
                    // below, because '*' is recognized only in first position.
                    tokenSegment = tokenSegment.TrimStart(EXCLUSION_SEPARATOR);
                }

                // A text containing '-' goes to ParseRange. A single number is returned as given,
                // and a value above 255 is later masked to 8 bits by the HostIpAddress
                // constructor, so 256 acts as 0.
                if (tokenSegment.IndexOf(RANGE_SEPARATOR) >= 0)
                {
                    var range = ParseRange(tokenSegment);
                    return (range.From, range.To, excluded);
                }
                else
                {
                    var x = tokenSegment.ToInt32();
                    if (!x.HasValue)
                    {
                        throw new InvalidOperationException("Malformed token: " + tokenSegment);
                    }

                    return (x.Value, x.Value, excluded);
                }
            }

        }
        //Parse => 3-12
        public static (int From, int To) ParseRange(string range)
        {
            Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(range, nameof(range));

            // Splits at the first '-', so '3-12' gives (3, 12). A leading '-' leaves an empty left
            // side, so negative bounds fail as an invalid range.
            int index = range.IndexOf(RANGE_SEPARATOR);
            if (index == -1)
            {
                throw new InvalidOperationException("The segment (" + range + ") is not a valid range.");
            }

            var left = range.Remove(index);
            var right = range.Remove(0, index + 1);

            var l = left.ToInt32();
            var r = right.ToInt32();
            if (l.HasValue && r.HasValue)
            {
                var min = left.ToInt32();
                var max = right.ToInt32();

                if (!min.HasValue || !max.HasValue)
                {
                    throw new InvalidOperationException("Invalid range");
                }

                if (min < 0 || min > 255)
                {
                    throw new InvalidOperationException("Segment can only be between 0 and 255.");
                }
                if (max < 0 || max > 255)
                {
                    throw new InvalidOperationException("Segment can only be between 0 and 255.");
                }

                return (min.Value, max.Value);
            }

            throw new InvalidOperationException("Invalid range");
        }


        public static List<SubnetDescription> ComputeAndOptimizeNewFormat(List<SubnetDescription> subnets)
        {
            List<SubnetDescription> result = new List<SubnetDescription>();

            // Descriptions are grouped by their communities joined with '|', then by their tags
            // joined the same way. Only entries whose lists match item for item, in the same
            // order, are merged.
            var sameCommunityList = subnets.GroupBy(x => string.Join("|", x.Communities))
                                           .ToDictionary(x => x.Key, x => x.ToList());

            foreach (var communityList in sameCommunityList)
            {
                // split by tags
                var sameTags = communityList.Value.GroupBy(x => string.Join("|", x.Tags))
                                                  .ToDictionary(x => x.Key, x => x.ToList());

                foreach (var sameTag in sameTags)
                {
                    // The name, description, communities and tags of each merged entry come from
                    // the group's first element. The other elements contribute only their ranges.
                    var firstelement = sameTag.Value.First();
                    var optimized = Optimize(sameTag.Value);
                    foreach (var item in optimized)
                    {
                        // Each merged entry gets a new Id. A key with an empty list is emitted
                        // unchanged. Otherwise the list goes back in braces after the key: the key
                        // '192.168' with ['1.5','1.7'] becomes '192.168.{1.5,1.7}'.
                        result.Add(new SubnetDescription()
                        {
                            Id = Guid.NewGuid(),
                            Name = firstelement.Name,
                            Description = firstelement.Description,
                            EncodedRange = item.Value.Count == 0 ? item.Key : item.Key + ".{" + string.Join(",", item.Value) + "}",
                            Communities = firstelement.Communities,
                            Tags = firstelement.Tags,
                        });
                    }
                }
            }

            return result;
        }

        public static Dictionary<string, List<string>> Optimize(List<SubnetDescription> subnets)
        {
            // Keys are address prefixes, or whole expressions kept as they are. Values are the
            // relative parts gathered under each key, filled in input order by
            // ComputeOptimizedList.
            Dictionary<string, List<string>> results = new Dictionary<string, List<string>>();
            foreach (var sub in subnets)
            {
                ComputeOptimizedList(sub, results);
            }

            return results;
        }

        public static void ComputeOptimizedList(SubnetDescription subnet, Dictionary<string, List<string>> result)
        {
            string original = subnet.EncodedRange;
            // CIDR text and text starting with '{' are not split on a prefix. Each becomes its own
            // key with an empty list, and a repeat of the same text adds nothing.
            if (original.IndexOf(SUBNET_MASK_SEPARATOR) >= 0 || original.IndexOf(START) == 0)
            {
                if (!result.ContainsKey(original))
                {
                    result.Add(original, new List<string>());
                }
                return;
            }
            int cut = original.IndexOf(START) >= 0 && original.IndexOf(TOKEN_SEPARATOR) >= 0 ? original.IndexOf(START) - 1 : original.LastIndexOf('.');
            string addressPrefix = original.Remove(cut);
            //do not forget the '{' and '}' trimming
            var lastPart = original.Substring(cut + 1).TrimStart('{').TrimEnd('}').Split(',');
            //it was something like 192.168.2.* we skip it because we cannot remove this element, It will be alone in the subnet
            if (lastPart.Length > 1)
            {
                // A braced list of two or more items is appended to whatever is already stored
                // under its prefix. Items are not de-duplicated.
                if (result.ContainsKey(addressPrefix))
                {
                    result[addressPrefix].AddRange(lastPart);
                }
                else
                {
                    result.Add(addressPrefix, new List<string>(lastPart));
                }
                return;
            }

            //we remove only the last element 192.168.3.1 => generate 
            string addressPreFix = addressPrefix.Remove(addressPrefix.LastIndexOf('.'));
            var lastPartAddress = (addressPrefix.Substring(addressPrefix.LastIndexOf('.') + 1)).TrimStart('{').TrimEnd('}').Split(',');
            if (result.ContainsKey(addressPreFix))
            {
                result[addressPreFix].Add(lastPartAddress.Single() + "." + lastPart.Single());
            }
            else
            {
                result.Add(addressPreFix, new List<string>() { lastPartAddress.Single() + "." + lastPart.Single() });
            }
        }
    }
}
