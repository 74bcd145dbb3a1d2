/*
 * Builds the fixed list of spool-edition rules that turn a print job to monochrome. Each rule
 * pairs a prerequisite on facts already found in the spool with an Execution delegate. The
 * delegate reads a byte offset from the JsonObject of facts and returns a DetectedValue wrapping
 * SpoolEditionParams: a rewritten value on the line at that offset, a deletion of that line, or a
 * new PJL line inserted before the header ends. Two "Add" rules insert a PJL command only when the
 * matching "Set" fact is absent, so the pair never both applies. The rules share no state, and
 * every result is built only from the parameters and the spool passed in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renvolia.ExpertSystem;
using Renvolia.Serialization.Json;
using Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules;
using Renvolia.FinishingEdition.SpoolEdition;
using Renvolia.HAL.FileAccess;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
    public static class ToMonoRules
    {
        /// <summary>
        /// Each call builds a new list. Rules are appended in source order, so each Add rule sits
        /// directly after its matching Set rule.
        /// </summary>
        public static List<SpoolEditionRule> GetRules()
        {
            List<SpoolEditionRule> list = new List<SpoolEditionRule>();
            // Most Set rules follow the same shape: the prerequisite requires a fact holding a
            // spool offset, and the delegate reads that same fact key back. Renaming the key in
            // one place but not the other would leave the delegate returning Invalid.
            list.Add(new SpoolEditionRule
            {
                Id = "SetPlanesInUse",
                Key = "SetPlanesinUse",
                Prerequisites = Prerequisite.Exists("fact.SETPLANESINUSE", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    // A missing or null fact yields no offset, which falls through to
                    // DetectedValue.Invalid below.
                    long? offset = param.Get<long?>("fact.SETPLANESINUSE");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        // Inside the HasValue branch the second operand is always false, so the
                        // test reduces to offset >= 0. An offset of -1 returns Invalid, while 0
                        // edits the line at the very start of the spool.
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            // Asks EditTokenOnLine to rewrite the line found at the offset with
                            // the value "1". The result is wrapped as a good value with a default
                            // Instant, which every rule in this list passes.
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "1", null), default(NodaTime.Instant));
                        }
                    }
                    // Reached for a null or negative offset; no edit is produced.
                    return DetectedValue.Invalid;
                }
            });
            // planesList and list point to the same List, so adding through planesList appends to
            // list.
            List<SpoolEditionRule> planesList = list;
            // Applies only when the job may be Epson or HP, a PJL header end is known, and no
            // SETPLANESINUSE line exists. The last condition makes this rule and SetPlanesInUse
            // mutually exclusive for the same fact set.
            SpoolEditionRule rule = new SpoolEditionRule
            {
                Id = "AddPlanesInUse",
                Key = "AddPlanesInUse",
                Prerequisites = Prerequisite.And(Prerequisite.Or(Prerequisite.True("fact.CanBeEpson", true), Prerequisite.True("fact.CanBeHP", true)), Prerequisite.Exists("fact.PJL_HEADER_END", true), Prerequisite.Not(Prerequisite.Exists("fact.SETPLANESINUSE", false))),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    // Without a header end there is no bound for the newline search, so the rule
                    // gives up.
                    long? headerEnd = param.Get<long?>("fact.PJL_HEADER_END");
                    if (!headerEnd.HasValue)
                    {
                        return DetectedValue.Invalid;
                    }
                    // Searches for byte 10 (line feed) up to the header end. The search starts at
                    // the DMINFOASCIIHEX offset when that key is present, and at 0 when the key is
                    // absent or its value is null. For example, with DMINFOASCIIHEX at 40 and
                    // header end at 300, the first line feed at or after 40 is used.
                    long begin = (param.ContainsKey("fact.DMINFOASCIIHEX") ? spool.Search(10, param.Get<long?>("fact.DMINFOASCIIHEX") ?? 0, headerEnd.Value) : spool.Search(10, 0L, headerEnd.Value));
                    // Begin and End are equal, giving an empty range at the found line feed. The
                    // text starts with "\n", so the PJL command lands on its own line, and the
                    // existing line feed at that position then ends it.
                    return DetectedValue.MakeGoodValue(new SpoolEditionParams
                    {
                        Begin = begin,
                        End = begin,
                        Edition = Encoding.ASCII.GetBytes("\n@PJL SET PLANESINUSE = 1")
                    }, default(NodaTime.Instant));
                }
            };
            // Appends AddPlanesInUse right after SetPlanesInUse in the shared list.
            planesList.Add(rule);
            // Same pattern as SetPlanesInUse, but the value written on the SETGRAYSCALE line is
            // "BLACKONLY".
            list.Add(new SpoolEditionRule
            {
                Id = "SetGrayscalBlackonly",
                Key = "SetGrayscalBlackonly",
                Prerequisites = Prerequisite.Exists("fact.SETGRAYSCALE", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETGRAYSCALE");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            // A non-negative offset rewrites the grayscale line with "BLACKONLY";
                            // any other offset falls through to Invalid.
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "BLACKONLY", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Another alias of list. The reused rule variable below is appended through it, so the
            // order stays Set then Add.
            List<SpoolEditionRule> grayscaleList = list;
            // Unlike AddPlanesInUse, this rule requires only the HP fact, with no Epson
            // alternative. It is blocked when a SETGRAYSCALE line already exists.
            rule = new SpoolEditionRule
            {
                Id = "AddGrayscaleBlackonly",
                Key = "AddGrayscaleBlackonly",
                Prerequisites = Prerequisite.And(Prerequisite.True("fact.CanBeHP", true), Prerequisite.Exists("fact.PJL_HEADER_END", true), Prerequisite.Not(Prerequisite.Exists("fact.SETGRAYSCALE", false))),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? headerEnd = param.Get<long?>("fact.PJL_HEADER_END");
                    if (!headerEnd.HasValue)
                    {
                        return DetectedValue.Invalid;
                    }
                    // Same newline search as in AddPlanesInUse, bounded by the PJL header end and
                    // starting from DMINFOASCIIHEX or 0.
                    long begin = (param.ContainsKey("fact.DMINFOASCIIHEX") ? spool.Search(10, param.Get<long?>("fact.DMINFOASCIIHEX") ?? 0, headerEnd.Value) : spool.Search(10, 0L, headerEnd.Value));
                    // Inserts the grayscale command as a new line at an empty range, just as the
                    // planes rule does.
                    return DetectedValue.MakeGoodValue(new SpoolEditionParams
                    {
                        Begin = begin,
                        End = begin,
                        Edition = Encoding.ASCII.GetBytes("\n@PJL SET GRAYSCALE=BLACKONLY")
                    }, default(NodaTime.Instant));
                }
            };
            // Appends AddGrayscaleBlackonly right after SetGrayscalBlackonly.
            grayscaleList.Add(rule);
            // From here on, the rules only edit or delete lines whose offsets were already found;
            // none of them inserts new lines.
            list.Add(new SpoolEditionRule
            {
                Id = "SetLColorModel",
                Key = "SetLColorModel",
                Prerequisites = Prerequisite.Exists("fact.SETLCOLORMODEL", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETLCOLORMODEL");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            // Rewrites the SETLCOLORMODEL line with "BLACK" when its offset is
                            // zero or positive.
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "BLACK", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Id and Key differ here; Key omits the target value, which appears only in the Id and
            // in the string passed to EditTokenOnLine.
            list.Add(new SpoolEditionRule
            {
                Id = "SetDriverColorSelectGrayScale",
                Key = "SetDriverColorSelect",
                Prerequisites = Prerequisite.Exists("fact.SETDRIVERCOLORSELECT", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETDRIVERCOLORSELECT");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            // The value "GRAYSCALE" is written on the SETDRIVERCOLORSELECT line.
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "GRAYSCALE", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Rewrites the SETMLT2COLOR line with "OFF", guarded by the same non-negative offset
            // check.
            list.Add(new SpoolEditionRule
            {
                Id = "SetMlt2ColorOff",
                Key = "SetMlt2Color",
                Prerequisites = Prerequisite.Exists("fact.SETMLT2COLOR", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETMLT2COLOR");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "OFF", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Rewrites the SETKCOLORMODE line with "MONO".
            list.Add(new SpoolEditionRule
            {
                Id = "SetKColorModeMono",
                Key = "SetKColorMode",
                Prerequisites = Prerequisite.Exists("fact.SETKCOLORMODE", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETKCOLORMODE");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "MONO", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Reads COMMENTRENDERMODE and writes "GRAYSCALE". This rule and SetRendermodeGrayscale
            // below apply the same value to two different facts.
            list.Add(new SpoolEditionRule
            {
                Id = "CommentRendermodeGrayscale",
                Key = "CommentRendermode",
                Prerequisites = Prerequisite.Exists("fact.COMMENTRENDERMODE", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.COMMENTRENDERMODE");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "GRAYSCALE", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Same value as the comment render-mode rule, applied to the SETRENDERMODE offset.
            list.Add(new SpoolEditionRule
            {
                Id = "SetRendermodeGrayscale",
                Key = "SetRendermode",
                Prerequisites = Prerequisite.Exists("fact.SETRENDERMODE", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETRENDERMODE");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "GRAYSCALE", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // The first of three rules (CBC, CBY, CBM) that remove a line rather than rewrite a
            // value. Each uses its own fact offset, so any subset of them can apply.
            list.Add(new SpoolEditionRule
            {
                Id = "CommentCBCDelete",
                Key = "CommentCBC",
                Prerequisites = Prerequisite.Exists("fact.COMMENTCBC", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.COMMENTCBC");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            // GenerateDeleteLine takes only the spool and the offset, with no
                            // replacement text, unlike EditTokenOnLine.
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.GenerateDeleteLine(spool, offset.Value), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            list.Add(new SpoolEditionRule
            {
                Id = "CommentCBYDelete",
                Key = "CommentCBY",
                Prerequisites = Prerequisite.Exists("fact.COMMENTCBY", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.COMMENTCBY");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            // Deletes the line at the COMMENTCBY offset under the same
                            // non-negative guard.
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.GenerateDeleteLine(spool, offset.Value), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            list.Add(new SpoolEditionRule
            {
                Id = "CommentCBMDelete",
                Key = "CommentCBM",
                Prerequisites = Prerequisite.Exists("fact.COMMENTCBM", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.COMMENTCBM");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            // Deletes the line at the COMMENTCBM offset.
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.GenerateDeleteLine(spool, offset.Value), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Rewrites the SETCOLORMODE line with "BW".
            list.Add(new SpoolEditionRule
            {
                Id = "SetColormodeBW",
                Key = "SetColormode",
                Prerequisites = Prerequisite.Exists("fact.SETCOLORMODE", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETCOLORMODE");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "BW", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Rewrites the SETPUREBLACK line with "1", the same value SetPlanesInUse writes.
            list.Add(new SpoolEditionRule
            {
                Id = "SetPureblack1",
                Key = "SetPureblack",
                Prerequisites = Prerequisite.Exists("fact.SETPUREBLACK", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETPUREBLACK");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "1", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Rewrites the SETRENDERMODEL line with "G4".
            list.Add(new SpoolEditionRule
            {
                Id = "SetRenderModelG4",
                Key = "SetRenderModel",
                Prerequisites = Prerequisite.Exists("fact.SETRENDERMODEL", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETRENDERMODEL");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "G4", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Rewrites the SETSRCCOLORCONV line with "OFF".
            list.Add(new SpoolEditionRule
            {
                Id = "SetSrcColorConvOff",
                Key = "SetSrcColorConv",
                Prerequisites = Prerequisite.Exists("fact.SETSRCCOLORCONV", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETSRCCOLORCONV");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, "OFF", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Deletes the SETSOURCEPROFILE line instead of editing it.
            list.Add(new SpoolEditionRule
            {
                Id = "SetSourceProfileDelete",
                Key = "SetSourceProfile",
                Prerequisites = Prerequisite.Exists("fact.SETSOURCEPROFILE", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETSOURCEPROFILE");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.GenerateDeleteLine(spool, offset.Value), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // The prerequisite and the delegate both use the key "fact.SETOUTPUPPROFILE" exactly
            // as written, so the two must change together.
            list.Add(new SpoolEditionRule
            {
                Id = "SetOutputProfileDelete",
                Key = "SetOutputProfile",
                Prerequisites = Prerequisite.Exists("fact.SETOUTPUPPROFILE", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.SETOUTPUPPROFILE");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.GenerateDeleteLine(spool, offset.Value), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // The fact key contains a hyphen, "fact.XCPTCOLOR-EFFECTS", and this is the only rule
            // here that edits through EditXcptValueOnLine.
            list.Add(new SpoolEditionRule
            {
                Id = "SetXcptColorGrayscale",
                Key = "SetXcptColor",
                Prerequisites = Prerequisite.Exists("fact.XCPTCOLOR-EFFECTS", true),
                Reliability = 1.0,
                Execution = delegate (JsonObject param, NoWriteEditableFile spool)
                {
                    long? offset = param.Get<long?>("fact.XCPTCOLOR-EFFECTS");
                    if (offset.HasValue)
                    {
                        long? position = offset;
                        long minimum = 0L;
                        if (!(position.GetValueOrDefault() < minimum) || !position.HasValue)
                        {
                            // Writes "monochrome-grayscale" through EditXcptValueOnLine, which
                            // takes no -1 argument, unlike the EditTokenOnLine calls.
                            return DetectedValue.MakeGoodValue<SpoolEditionParams>(SpoolEditionRule.EditXcptValueOnLine(spool, offset.Value, "monochrome-grayscale", null), default(NodaTime.Instant));
                        }
                    }
                    return DetectedValue.Invalid;
                }
            });
            // Returns the single list that both aliases also filled, holding nineteen rules in
            // total.
            return list;
        }
    }
}
