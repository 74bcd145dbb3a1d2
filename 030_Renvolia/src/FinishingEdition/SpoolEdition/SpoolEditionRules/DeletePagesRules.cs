/*
 * Builds a chain of spool-edition rules that remove pages from a PCL XL spool and then re-derive
 * the page stack offsets. The first rule turns the requested zero-based page numbers into byte
 * ranges, one per maximal run of consecutive pages, stored under ignore.deletedpagesoffsets. A
 * second rule moves a shared page-copies value from a deleted run onto the page that follows it. A
 * third turns each range into removal edits that leave embedded font and glyph definitions in
 * place. The last two shift the begin and end page offsets by the length changes of those edits
 * through RecalcOffsets.
 */
using Renvolia.ExpertSystem;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Json;
using System;
using Renvolia.Watchdoc.PDL.PJL;
using System.Collections.Generic;
using Renvolia.FinishingEdition.SpoolEdition.FileAccess;
using Renvolia.IO;
using System.Linq;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;
using Renvolia.Collections;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
    public static class DeletePagesRules
    {
        public static List<SpoolEditionRule> GetRules()
        {
            var ret = new List<SpoolEditionRule>();

            ret.Add(new SpoolEditionRule()
            {
                Id = "FindPagesOffsets",
                Key = "ignore.deletedpagesoffsets",

                Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.PCL-XLBeginPageStackOffsets", true),
                                                Prerequisite.Exists("fact.PCL-XLEndPageStackOffsets", true),
                                                Prerequisite.Exists("spooledition.pagestodelete", true)),
                Reliability = 1.0,
                Execution = (param, spool) =>
                {
                    var pagesToDelete = param.Get<List<int>>("spooledition.pagestodelete");
                    if (pagesToDelete == null || pagesToDelete.Count == 0)
                        return DetectedValue.Invalid;

                    // Duplicates are removed and pages are sorted, so the run grouping below sees
                    // ascending, unique indices and the last element is the highest page.
                    pagesToDelete = pagesToDelete.Distinct().OrderBy(p => p).ToList();

                    var beginOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLBeginPageStackOffsets", true);
                    var endOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLEndPageStackOffsets", true);

                    var maxPageToDelete = pagesToDelete[pagesToDelete.Count - 1];

                    // Deleting as many pages as there are BeginPage stacks means deleting every
                    // page, and a page index at or beyond either offsets list has no stack, so
                    // both cases make the rule invalid.
                    if (pagesToDelete.Count == beginOffsets.Count || maxPageToDelete >= beginOffsets.Count || maxPageToDelete >= endOffsets.Count)
                        return DetectedValue.Invalid;

                    var unmergedOffsets = new List<KeyValuePair<int, int>>(pagesToDelete.Count);

                    // Runs of consecutive pages are merged; last starts one below the first page
                    // so the first item extends the run instead of closing an empty one. For pages
                    // 1,2,3,5 the loop closes (1,3) when 5 arrives, and the final add gives (5,5).
                    int begin = pagesToDelete[0];
                    int last = pagesToDelete[0] - 1;

                    foreach (var item in pagesToDelete)
                    {
                        if (item == last + 1)
                        {
                            last = item;
                        }
                        else
                        {
                            unmergedOffsets.Add(KeyValuePair.Create(begin, last));
                            begin = item;
                            last = item;
                        }
                    }
                    unmergedOffsets.Add(KeyValuePair.Create(begin, last));

                    // Each run becomes a DeletedSectionOffset whose BeginIncluded and EndExcluded
                    // bound the bytes to remove; an offset pair's Value is treated as the last
                    // byte of its stack, hence the +1.
                    return DetectedValue.MakeGoodValue(
                        unmergedOffsets.ToList((kvp) =>
                        {
                            // A run starting at page 0 keeps page 0's BeginPage stack and removes
                            // from just after it through the BeginPage stack of the first kept
                            // page. For non-negative pages, kvp.Value + 1 is in range, because a
                            // run from page 0 to the last page would be every page, which is
                            // already rejected.
                            if (kvp.Key == 0)
                            {
                                return new DeletedSectionOffset()
                                {
                                    //beginOffsets[0] contains the HP_BeginPage command
                                    BeginIncluded = beginOffsets[0].Value + 1,
                                    EndExcluded = beginOffsets[kvp.Value + 1].Value + 1,
                                    FirstPage = kvp.Key,
                                    LastPage = kvp.Value,
                                };
                            }
                            else
                            {
                                // Later runs remove from the start of the first page's BeginPage
                                // stack through the end of the last page's EndPage stack.
                                return new DeletedSectionOffset()
                                {
                                    BeginIncluded = beginOffsets[kvp.Key].Key,
                                    EndExcluded = endOffsets[kvp.Value].Value + 1,
                                    FirstPage = kvp.Key,
                                    LastPage = kvp.Value,
                                };
                            }
                        }));
                }
            });

            // Runs once the deletion ranges exist and only when the spool carries copies
            // information, reading PageCopies from the EndPage stacks of each deleted run.
            ret.Add(new SpoolEditionRule()
            {
                Id = "MovePageCopyElements",
                Key = "MovePageCopyCmds",
                Prerequisites = Prerequisite.And(
                    Prerequisite.Exists("fact.PCL-XLEndPageStackOffsets", true),
                    Prerequisite.Completed("ignore.deletedpagesoffsets", false),
                    Prerequisite.True("fact.HasPCL-XLCopiesInfos", true)
                    ),
                Reliability = 1.0,
                Execution = (param, spool) =>
                {
                    var deletedOffsets = param.Get<List<DeletedSectionOffset>>("ignore.deletedpagesoffsets", true);
                    var endOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLEndPageStackOffsets", true);

                    var lastPageIncludedInDeleteOffsets = new List<KeyValuePair<int, int>>();
                    bool hasErrors = false;

                    foreach (var item in deletedOffsets)
                    {
                        // A run ending at the final page has no following page to receive the
                        // copies value, so it is skipped.
                        if (item.LastPage != endOffsets.Count - 1)
                        {
                            var pageNumbers = new List<int>();
                            for (var i = item.FirstPage; i <= item.LastPage; i++)
                            {
                                var offsets = endOffsets[i];

                                bool error;
                                var parsedStack = SpoolEditionRule.ParseStack(spool, offsets.Key, offsets.Value, out error);
                                hasErrors |= error;

                                // PageCopies is read from the x component of the attribute value;
                                // stacks without that attribute add nothing.
                                var realPageNumber = parsedStack.FirstOrDefault(kvp => kvp.Key == PCLXLAttribute.PageCopies).Value?.x;
                                if (realPageNumber.HasValue)
                                    pageNumbers.Add((int)realPageNumber.Value);
                            }

                            pageNumbers = pageNumbers.Distinct().ToList();

                            // The value moves only when every deleted page that carries PageCopies
                            // agrees on one value. Because runs are maximal, page LastPage + 1 is
                            // not deleted and receives it.
                            if (pageNumbers.Count == 1)
                            {
                                lastPageIncludedInDeleteOffsets.Add(KeyValuePair.Create(item.LastPage + 1, pageNumbers[0]));
                            }
                        }
                    }

                    // No movable value still yields a good value, an empty JSON array, rather than
                    // invalid.
                    if (lastPageIncludedInDeleteOffsets.Count == 0)
                        return DetectedValue.MakeGoodValue(JsonArray.Empty);

                    var editions = new List<SpoolEditionParams>(lastPageIncludedInDeleteOffsets.Count);
                    foreach (var kvp in lastPageIncludedInDeleteOffsets)
                    {
                        var offsets = endOffsets[kvp.Key];
                        bool error;
                        var parsedStack = SpoolEditionRule.ParseStack(spool, offsets.Key, offsets.Value, out error);
                        hasErrors |= error;

                        // The kept page's EndPage stack is reserialized with the copies attributes
                        // from ChangeCopiesRules and copies elements built from the moved value
                        // cast to ushort; any parse error lowers reliability to 0.5.
                        var nbToAdd = ChangeCopiesRules.GetNbCopiesPCLXLStackElements((ushort)kvp.Value);
                        editions.Add(new SpoolEditionParams()
                        {
                            Begin = offsets.Key,
                            End = offsets.Value,
                            Edition = SpoolEditionRule.SerializeModifiedStack(parsedStack, ChangeCopiesRules.NbCopiesAttributes, nbToAdd),
                        });
                    }

                    return DetectedValue.Create(editions, hasErrors ? 0.5 : 1.0);
                }
            });

            // Turns each deletion range into edits with no replacement bytes, carving out the font
            // stacks found inside the range.
            ret.Add(new SpoolEditionRule()
            {
                Id = "GetDeleteOffsets",
                Key = "DeletePages",
                Prerequisites = Prerequisite.Completed("ignore.deletedpagesoffsets", false),
                Reliability = 1.0,
                Execution = (prms, spool) =>
                {
                    var deletedOffsets = prms.Get<List<DeletedSectionOffset>>("ignore.deletedpagesoffsets");
                    if (deletedOffsets == null || deletedOffsets.Count == 0)
                        return DetectedValue.Invalid;

                    var editions = new List<SpoolEditionParams>();

                    foreach (var offsets in deletedOffsets)
                    {
                        bool error;
                        var fontOffsets = GetFontStacksOffsets(spool, offsets.BeginIncluded, offsets.EndExcluded, out error);

                        // current holds the range of the last font stack passed, starting with the
                        // range start as its end. For a range [100,500) containing a font stack
                        // [200,260), the edits are [100,200) and [260,500).
                        var current = KeyValuePair.Create<long, long>(0, offsets.BeginIncluded);
                        foreach (var fontOffset in fontOffsets)
                        {
                            // A font stack starting exactly at the range start, or where the
                            // previous font stack ended, adds no removal before it.
                            if (current.Value != fontOffset.Key)
                                editions.Add(new SpoolEditionParams()
                                {
                                    Begin = current.Value,
                                    End = fontOffset.Key,
                                    Edition = null
                                });

                            current = fontOffset;
                        }
                        editions.Add(new SpoolEditionParams()
                        {
                            Begin = current.Value,
                            End = offsets.EndExcluded,
                            Edition = null
                        });

                    }
                    return DetectedValue.MakeGoodValue(editions);
                }
            });

            // Recomputes the BeginPage stack offsets after the DeletePages edits.
            ret.Add(new SpoolEditionRule()
            {
                Id = "RecalcBeginPageOffsets",
                Key = "BeginPageStackOffsets",
                Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.PCL-XLBeginPageStackOffsets", true),
                                                Prerequisite.Exists("DeletePages", false)),
                Reliability = 1.0,
                Execution = (prm, spool) =>
                {
                    var beginPageOffsets = prm.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLBeginPageStackOffsets", true);
                    var deletedPages = prm.Get<List<SpoolEditionParams>>("DeletePages", true);

                    return DetectedValue.MakeGoodValue(RecalcOffsets(beginPageOffsets, deletedPages));
                }
            });

            // Recomputes the EndPage stack offsets, waiting for MovePageCopyCmds so that its
            // rewrites are also accounted for.
            ret.Add(new SpoolEditionRule()
            {
                Id = "RecalcEndPageOffsets",
                Key = "EndPageStackOffsets",
                Prerequisites = Prerequisite.And(
                                                Prerequisite.Exists("fact.PCL-XLEndPageStackOffsets", true),
                                                Prerequisite.Completed("MovePageCopyCmds", false),
                                                Prerequisite.Exists("DeletePages", false)),
                Reliability = 1.0,
                Execution = (prm, spool) =>
                    {
                        var endPageOffsets = prm.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLEndPageStackOffsets", true);
                        var movedPages = prm.Get<List<SpoolEditionParams>>("MovePageCopyCmds");
                        var deletedPages = prm.Get<List<SpoolEditionParams>>("DeletePages", true);

                        // The copy edits are appended to the deletion edits so their length
                        // changes also shift the later offsets.
                        if (movedPages != null && movedPages.Count > 0)
                        {
                            deletedPages.AddRange(movedPages);
                        }

                        return DetectedValue.MakeGoodValue(RecalcOffsets(endPageOffsets, deletedPages));
                    }
            });



            return ret;
        }

        /// <summary>
        /// Maps each (start, end) pair to its position after the given edits by walking both lists
        /// and carrying delta, the summed LengthDelta of the edits already passed. currentOffsets
        /// must hold at least one pair. Pairs lying wholly inside an edit with no replacement bytes
        /// are dropped, so the result can be shorter than the input.
        /// </summary>
        public static List<KeyValuePair<long, long>> RecalcOffsets(List<KeyValuePair<long, long>> currentOffsets, List<SpoolEditionParams> deletedOffsets)
        {
            var ret = new List<KeyValuePair<long, long>>(currentOffsets.Count);


            int i = 0;
            long begin = currentOffsets[i].Key;
            long end = currentOffsets[i].Value;
            var cur = currentOffsets[i];
            long delta = 0;
            // The walk assumes the edits come from OrderAndCheck in ascending Begin order.
            foreach (var deleted in SpoolEditor.OrderAndCheck(deletedOffsets))
            {
                // Pairs ending before the edit begins are emitted with the current shift, and the
                // next pair is loaded already shifted by delta.
                while (cur.Value < deleted.Begin)
                {
                    ret.Add(KeyValuePair.Create(begin, end));
                    i++;
                    if (i >= currentOffsets.Count)
                        return ret;
                    cur = currentOffsets[i];
                    begin = cur.Key + delta;
                    end = cur.Value + delta;
                }

                // Pairs entirely covered by a pure removal are skipped without being emitted;
                // begin and end are reloaded unshifted and corrected below.
                while (deleted.Begin <= cur.Key && deleted.End >= cur.Value && (deleted.Edition?.Length ?? 0) == 0)
                {
                    i++;
                    if (i >= currentOffsets.Count)
                        return ret;
                    cur = currentOffsets[i];
                    begin = cur.Key;
                    end = cur.Value;
                }

                // begin equals cur.Key only while the pair still lacks the accumulated shift, so
                // delta is not added twice.
                if (begin == cur.Key)
                {
                    begin += delta;
                    end += delta;
                }

                // The pair reaching the edit start, or lying after it, also moves by this edit's
                // length change.
                begin += deleted.LengthDelta;
                end += deleted.LengthDelta;

                delta += deleted.LengthDelta;

            }

            // The remaining pairs from index i, including the current one, are emitted shifted by
            // the full delta. For example, pairs (10,20),(50,60),(100,110) and one edit at 30 with
            // LengthDelta -10 give (10,20),(40,50),(90,100).
            if (i <= currentOffsets.Count - 1)
            {
                for (int j = i; j < currentOffsets.Count; j++)
                {

                    cur = currentOffsets[j];
                    ret.Add(KeyValuePair.Create(cur.Key + delta, cur.Value + delta));
                }
            }

            return ret;
        }

        /// <summary>
        /// Scans the PCL XL bytes from beginOffset toward endOffset and returns, in file order, the
        /// ranges of stacks closed by a font or character operator; each range's end lies just past
        /// the operator and any data it carries. error is set when an attribute id comes with no
        /// pending value or at end of stream.
        /// </summary>
        public static List<KeyValuePair<long, long>> GetFontStacksOffsets(NoWriteEditableFile spool, long beginOffset, long endOffset, out bool error)
        {
            error = false;
            var ret = new List<KeyValuePair<long, long>>();
            using (var stream = new NWEFReadOnlyStream(spool, false))
            {
                using (var bufferedStream = new BufferedBinaryStream(stream, 256, false, false))
                {
                    bufferedStream.Seek(beginOffset, System.IO.SeekOrigin.Begin);

                    PCLXLValue attributeValue = null;

                    var stack = new PCLXLStack(bufferedStream);

                    int b;
                    // Reading stops at end of stream or once the position reaches endOffset; each
                    // byte is classified through HP_tagValueMap.
                    while ((b = bufferedStream.ReadByte()) != -1 && bufferedStream.RealPosition < endOffset)
                    {
                        var hpTag = PCLXLParser.HP_tagValueMap[b];

                        switch (hpTag)
                        {
                            
                            // A value is parsed into a pending slot that the next attribute id
                            // attaches to the stack.
                            case 2:
                                attributeValue = stack.ReadValue(b, bufferedStream);
                                break;
                            case 8:
                                var attributeByte = bufferedStream.ReadByte();
                                if (attributeValue == null || attributeByte == -1)
                                    error = true;
                                else
                                {
                                    stack[attributeByte] = attributeValue;
                                    attributeValue = null;
                                }
                                break;
                            // Every operator ends the current stack, but only font and character
                            // operators record its range. For ReadFontHeader and ReadChar the
                            // range is recorded after their embedded data has been skipped.
                            case 1: /* BeginFontHeader = 79, ReadFontHeader = 80, EndFontHeader = 81, BeginChar = 82,
                         * ReadChar = 83, EndChar = 84, RemoveFont = 85 */
                                if (b >= (int)PCLXLOperator.BeginFontHeader && b <= (int)PCLXLOperator.RemoveFont)
                                {
                                    switch (b)
                                    {
                                        case (int)PCLXLOperator.ReadFontHeader:
                                        case (int)PCLXLOperator.ReadChar:
                                            stack.SkipEmbeddedData();
                                            break;
                                    }
                                    ret.Add(KeyValuePair.Create(stack.RealStartPosition, bufferedStream.RealPosition));
                                }
                                stack.Reset();

                                break;
                            // Embedded data blocks are skipped by their one-byte or four-byte
                            // length so their contents are not read as tags.
                            case 7: //Byte Array
                                var length = bufferedStream.ReadByte();
                                bufferedStream.SkipFast(length);
                                break;
                            case 6: //Byte Array
                                var length32 = (int)bufferedStream.ReadDWord();
                                bufferedStream.SkipFast(length32);
                                break;
                        }
                    }
                }
            }
            return ret;
        }
    }
}
