/*
 * Builds one rule that rewrites the duplex mode of every BeginPage stack in a PCL XL spool when
 * fact.FromLxDriver is true. The rule applies only when neither the COMMENTDT fact nor the
 * COMMENTDNT fact exists. It parses each stack between its begin and end offsets and reserializes
 * it with the simplex and duplex attributes and a fixed byte sequence. Reliability drops to 0.5
 * when any stack reports a parse error.
 */
using System;
using System.Collections.Generic;
using Renvolia.HAL.FileAccess;

using Renvolia.ExpertSystem;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;
using System.Linq;
using Renvolia.Serialization.Json;
using Renvolia.Collections;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
    public static class ToDuplexLongEdgeRules
    {

        /// <summary>
        /// The simplex and duplex page attributes are handed to SerializeModifiedStack, together
        /// with the byte sequence below, for each BeginPage stack.
        /// </summary>
        public static readonly HashSet<PCLXLAttribute> DuplexSimplexModeAttributes = new HashSet<PCLXLAttribute>() { PCLXLAttribute.SimplexPageMode, PCLXLAttribute.DuplexPageMode, PCLXLAttribute.DuplexPageSideMode };

        public static byte[] DuplexPCLXLStackElementsLexmark = new byte[] { 192, 0, 0xf8, 53 }; //Write value   PCLXLAttribute.DuplexPageMode to Value ubyte.DuplexHorizontalBinding

        public static List<SpoolEditionRule> GetRules()
        {
            var ret = new List<SpoolEditionRule>();

            ret.Add(new SpoolEditionRule()
            {
                Id = "PCL-XLToDuplexLongEdgeLexmark",
                Key = "PCL-XLDuplexMode",
                Prerequisites = Prerequisite.And(
                    Prerequisite.True("fact.FromLxDriver", false),
                    Prerequisite.Exists("fact.PCL-XLBeginPageStackOffsets", false),
                    Prerequisite.Not(Prerequisite.Exists("fact.COMMENTDT", false)),
                    Prerequisite.Not(Prerequisite.Exists("fact.COMMENTDNT", false))
                    ),
                Reliability = 1.0,
                Execution = (param, spool) =>
                {
                    var beginOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLBeginPageStackOffsets");
                    // A missing offsets list makes the rule invalid, while an empty one yields no
                    // editions at full reliability.
                    if (beginOffsets == null)
                        return DetectedValue.Invalid;

                    var editions = new List<SpoolEditionParams>(beginOffsets.Count);
                    bool hasErrors = false;
                    foreach (var item in beginOffsets)
                    {
                        bool error;
                        var parsedStack = SpoolEditionRule.ParseStack(spool, item.Key, item.Value, out error);

                        // Each edition covers the whole stack range with the reserialized stack; a
                        // parse error still produces an edition but halves the reliability.
                        editions.Add(new SpoolEditionParams()
                        {
                            Begin = item.Key,
                            End = item.Value,
                            Edition = SpoolEditionRule.SerializeModifiedStack(parsedStack, DuplexSimplexModeAttributes, DuplexPCLXLStackElementsLexmark)
                        });

                        hasErrors |= error;


                    }

                    return DetectedValue.Create(editions, hasErrors ? 0.5 : 1);
                }
            });



            return ret;


        }
    }
}
