/*
 * Keeps a byte-level editable view of a file as an ordered table of parts, so that edits never
 * write to the file itself. Each part maps a run of logical positions either to an in-memory byte
 * array or, when its Data is null, to a range of the original file that subclasses read and search
 * through the abstract hooks. `m_parts` and `m_indexes` are kept in step: `m_indexes[i]` mirrors
 * `m_parts[i].Begin`, and `Find` binary-searches it to locate the part holding a position. Writes
 * and deletes rebuild both arrays with `ShiftInto`, trim the parts at the edges, and then shift
 * every later part with `MoveEveryPartsFrom`. Reads, searches and line lookups walk the parts in
 * order and convert between logical positions and storage offsets as `position - Begin +
 * DataOffset`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Renvolia.HAL.FileAccess
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;

	/// <summary>
	/// Subclasses supply the original-file hooks and `Dispose`; everything else works on the part
	/// table and `Length`.
	/// </summary>
	public abstract class NoWriteEditableFile : IDisposable
	{
		public abstract NoWriteEditableFileType Type { get; }
		/// <summary>
		/// Byte-count threshold for the read paths: a read up to this size uses a `stackalloc`
		/// buffer, and a larger one uses a heap array.
		/// </summary>
		public const int MAX_STACK_SIZE = 1024;

		public abstract void Dispose();

		/// <summary>
		/// The hooks take offsets in original-file coordinates, that is a part's `DataOffset` plus
		/// the offset inside the part. The callers here treat a negative search result as "not
		/// found", and convert a hit back to a logical position with `result + Begin - DataOffset`.
		/// </summary>
		protected abstract unsafe void ReadFromOriginalFile(byte* buffer, long from, int length);
		protected abstract long SearchInOriginalFile(byte pattern, long fromIndex, long toIndex);
		protected abstract long ReverseSearchInOriginalFile(byte pattern, long fromIndex, long toIndex);
		protected abstract long SearchInOriginalFile(UnsafeSearchPattern pattern, long fromIndex, long toIndex);
		protected abstract long ReverseSearchInOriginalFile(UnsafeSearchPattern pattern, long fromIndex, long toIndex);

		/// <summary>
		/// The parts are contiguous and sorted, so each part starts where the previous one ends and
		/// together they cover `[0, Length)`. `ReadBytesInternal` depends on this, because it
		/// assumes each new part begins at exactly the next position to read.
		/// </summary>
		protected FilePart[] m_parts;
		/// <summary>
		/// Holds a copy of each part's `Begin` so that `Array.BinarySearch` can run on a plain
		/// `long[]`. Any code that changes a `Begin` must also update the matching entry here.
		/// </summary>
		protected long[] m_indexes;
		/// <summary>
		/// A single part means the file has not been split by any write or delete. A change that
		/// replaces the whole single part in place still leaves exactly one part, so this stays
		/// false after it.
		/// </summary>
		public bool IsEdited { get { return this.m_parts.Length > 1; } }

		public long Length { get; protected set; }

		/// <summary>
		/// Returns a new list, so changing the list does not touch the table; the `FilePart` values
		/// themselves are not copied here.
		/// </summary>
		public List<FilePart> GetCurrentFileParts()
		{
			return m_parts.ToList();
		}

		/// <summary>
		/// Passes the live `m_parts` array itself to the serializable form.
		/// </summary>
		public SerializableNWE ToSerializable()
		{
			return new SerializableNWE(Type, m_parts);
		}

		#region WRITES
		/// <summary>
		/// An empty or null value turns the write into a pure deletion of `[begin, end)`.
		/// </summary>
		public long WriteBytes(long begin, long end, byte[] value) {
			if (value == null || value.Length == 0) return Delete(begin, end);

			return WriteBytes(begin, end, value, 0, value.Length);
		}

		/// <summary>
		/// Removes the logical range `[begin, end)` and returns `begin`, the position where the
		/// removed range used to start.
		/// </summary>
		public long Delete(long begin, long end) {
			if (begin > end) throw ThrowHelper.ArgumentOutOfRangeException("begin");

			long delta = end - begin;

			// `begin` is looked up with `included = true`, so it maps to the part that starts at
			// or contains it. `end` uses `false`, so an `end` that falls exactly on a part
			// boundary maps to the part that ends there. For example, with indexes `[0, 10, 25]`,
			// `Delete(10, 25)` gives a start part of 1 and an end part of 1.
			int parts_start = Find(begin, m_indexes, true);
			int parts_end = Find(end, m_indexes, false);

			// The whole range lies inside a single part. There are four cases: the range is the
			// whole part, a head of it, a tail of it, or a middle section.
			if (parts_start == parts_end) {
				FilePart simple_filepart = m_parts[parts_start];

				// When the range covers the whole part, `ShiftInto(ps+1, ps)` drops that part from
				// the arrays. Every part that followed it then moves left by `delta`.
				if (begin == simple_filepart.Begin) {
					if (end == simple_filepart.Begin + simple_filepart.Length) {
						// Cut nul
						long[] new_idxs;
						FilePart[] new_parts;
						ShiftInto(parts_start + 1, parts_start, m_indexes, m_parts, out new_idxs, out new_parts);
						MoveEveryPartsFrom(parts_start, -delta, new_idxs, new_parts);
						m_parts = new_parts;
						m_indexes = new_idxs;
						this.Length -= delta;
						return begin;
					} else {
						// Cutting beginning !
						CutBegining(delta, ref m_parts[parts_start]);

						// `CutBegining` has already moved this part's `Begin` forward by `delta`.
						// Shifting from this same index by `-delta` puts `Begin` back at `begin`,
						// so the surviving part keeps its start position while its data offset
						// moves past the deleted bytes.
						MoveEveryPartsFrom(parts_start, -delta, m_indexes, m_parts);
						this.Length -= delta;
					}
				} else {
					if (end == simple_filepart.Begin + simple_filepart.Length) {
						// Cutting end !

						CutEnd(delta, ref m_parts[parts_start]);

						// A tail cut does not change the trimmed part's `Begin`, so only the parts
						// after it need to shift.
						MoveEveryPartsFrom(parts_start + 1, -delta, m_indexes, m_parts);
						this.Length -= delta;
					} else {
						// Cutting the middle !!!
						FilePart new_filepart = new FilePart {
							Begin = begin,
							Data = simple_filepart.Data,
							Length = simple_filepart.Begin + simple_filepart.Length - end,
							DataLength = simple_filepart.DataLength,
							DataOffset = simple_filepart.DataOffset + end - simple_filepart.Begin
						};

						// The new part built above is the surviving tail. Its `Begin` is already
						// `begin`, its final position after the deletion, and its `DataOffset`
						// skips `end - Begin` bytes into the shared data. For example, deleting
						// `[4, 7)` from a part `[0, 10)` with offset 0 leaves a head `[0, 4)` and
						// a tail with `Begin` 4, `Length` 3 and `DataOffset` 7.
						long[] new_idxs;
						FilePart[] new_parts;
						// Opens one empty slot after the part being split, so the new tail can go
						// in that slot.
						ShiftInto(parts_start + 1, parts_start + 2, m_indexes, m_parts, out new_idxs, out new_parts);

						// Shortens the head so it ends at `begin`: `Length - (Begin + Length -
						// begin)` comes to `begin - Begin`.
						CutEnd(simple_filepart.Begin + simple_filepart.Length - begin, ref new_parts[parts_start]);

						new_parts[parts_start + 1] = new_filepart;
						new_idxs[parts_start + 1] = begin;

						MoveEveryPartsFrom(parts_start + 2, -delta, new_idxs, new_parts);

						m_parts = new_parts;
						m_indexes = new_idxs;
						this.Length -= delta;
					}
				}
			} else {
				// The range spans several parts. Parts fully inside the range are dropped, and the
				// first and last parts are either trimmed or dropped as well when the range covers
				// them completely.
				FilePart start_fp = m_parts[parts_start], end_fp = m_parts[parts_end];

				bool cut_begin = begin == start_fp.Begin;
				bool cut_end = end == end_fp.Begin + end_fp.Length;

				long[] new_idxs;
				FilePart[] new_parts;
				// The slots from the kept head up to the kept tail collapse, removing every part
				// fully inside the range. For example, with parts `[0,10)`, `[10,20)` and
				// `[20,30)`, `Delete(5, 25)` calls `ShiftInto(2, 1)` and leaves `[p0, p2]`. It
				// then trims `p0` to 5 bytes and `p2` to `[25, 30)`, and the shift by -20 moves
				// `p2` to `[5, 10)`.
				ShiftInto(cut_end ? parts_end + 1 : parts_end, cut_begin ? parts_start : parts_start + 1, m_indexes, m_parts, out new_idxs, out new_parts);

				if (!cut_begin) CutEnd(start_fp.Begin + start_fp.Length - begin, ref new_parts[parts_start]);
				int new_idx = cut_begin ? parts_start : parts_start + 1;
				// After the shift, the kept end part sits right after the head, or at
				// `parts_start` when the head was dropped. Its `Begin` becomes `end`, and the
				// shift below moves it back to `begin`.
				if (!cut_end) CutBegining(end - end_fp.Begin, ref new_parts[new_idx]);

				MoveEveryPartsFrom(new_idx, -delta, new_idxs, new_parts);

				m_indexes = new_idxs;
				m_parts = new_parts;
				this.Length -= delta;
			}

			return begin;
		}
		/// <summary>
		/// Replaces `[begin, end)` with `count` bytes of `value` starting at `offset`. When `begin
		/// == end` this is a pure insertion. It returns the position just after the inserted bytes.
		/// </summary>
		public long WriteBytes(long begin, long end, byte[] value, int offset, int count) {
			if (begin > end) throw new ArgumentOutOfRangeException("begin");
			if (value != null && offset + count > value.Length) throw new InvalidOperationException("Destination array is too small");

			// A zero count deletes the range and returns the result of `Delete`, which is `begin`.
			if (value == null || value.Length == 0 || count == 0) return Delete(begin, end);

			long delta = end - begin;
			// `new_delta` is the net change in file length: for example, replacing 3 bytes with 5
			// gives +2, so every part after the new bytes moves right by 2.
			long new_delta = count - delta;

			// The bytes are copied into their own array so that later changes to the caller's
			// array cannot alter the edit. `DataLength` is left unset on this part.
			byte[] to_insert = new byte[count];
			Array.Copy(value, offset, to_insert, 0, count);
			FilePart filepart = new FilePart { Begin = begin, Length = count, Data = to_insert, DataOffset = 0 };

			int p_start = Find(begin, m_indexes, true);
			// For an insertion, `end` is not looked up separately, because with `included = false`
			// it could resolve to the part before `begin`.
			int p_end = (begin == end) ? p_start : Find(end, m_indexes, false);

			if (p_start == p_end) {
				FilePart simple_filepart = m_parts[p_start];

				if (begin == simple_filepart.Begin) {
					// The range is exactly this whole part, so the new part takes its slot and no
					// arrays need to be rebuilt.
					if (delta == simple_filepart.Length) {
						// Just have to change a part...
						m_parts[p_start] = filepart;
						MoveEveryPartsFrom(p_start + 1, new_delta, m_indexes, m_parts);
						this.Length += new_delta;
						return begin + count;
					} else {
						// Cutting beginning !
						long[] new_idxs;
						FilePart[] new_parts;
						// This case covers both a head replacement and an insertion at a part's
						// start, where `delta` is 0. The old part moves to `p_start + 1` and the
						// new part takes `p_start`.
						ShiftInto(p_start, p_start + 1, m_indexes, m_parts, out new_idxs, out new_parts);

						new_idxs[p_start] = begin;
						new_parts[p_start] = filepart;

						new_idxs[p_start + 1] = end;
						// Because `Begin == begin`, trimming `end - Begin` bytes sets the old
						// part's `Begin` to `end`. The shift by `new_delta` then gives `begin +
						// count`, right after the inserted bytes. For an insertion the trim is 0
						// and nothing changes except the shift.
						CutBegining(end - simple_filepart.Begin, ref new_parts[p_start + 1]);

						MoveEveryPartsFrom(p_start + 1, new_delta, new_idxs, new_parts);

						m_indexes = new_idxs;
						m_parts = new_parts;
						this.Length += new_delta;
					}
				} else {
					if (end == simple_filepart.Begin + simple_filepart.Length) {
						// Cutting end !
						long[] new_idxs;
						FilePart[] new_parts;
						// This branch also handles appending. At `begin == end == Length`, `Find`
						// returns the last part, whose end equals `end`, so `CutEnd(0)` keeps it
						// whole and the new part goes after it.
						ShiftInto(p_start + 1, p_start + 2, m_indexes, m_parts, out new_idxs, out new_parts);

						CutEnd(delta, ref new_parts[p_start]);

						new_idxs[p_start + 1] = begin;
						new_parts[p_start + 1] = filepart;

						MoveEveryPartsFrom(p_start + 2, new_delta, new_idxs, new_parts);

						m_indexes = new_idxs;
						m_parts = new_parts;
						this.Length += new_delta;
					} else {
						// Cutting middle
						FilePart new_filepart = new FilePart {
							Begin = begin + to_insert.Length,
							Data = simple_filepart.Data,
							DataLength = simple_filepart.DataLength,
							DataOffset = simple_filepart.DataOffset + end - simple_filepart.Begin,
							Length = simple_filepart.Begin + simple_filepart.Length - end
						};

						long[] new_idxs;
						FilePart[] new_parts;
						// Splitting the middle of a part needs two new slots: one for the inserted
						// bytes and one for the tail that was built above at its final `Begin`,
						// `begin + count`.
						ShiftInto(p_start + 1, p_start + 3, m_indexes, m_parts, out new_idxs, out new_parts);
						// Trims the head so it ends at `begin`, the same way the middle cut in
						// `Delete` does.
						CutEnd(simple_filepart.Begin + simple_filepart.Length - begin, ref new_parts[p_start]);
						new_parts[p_start + 1] = filepart;
						new_idxs[p_start + 1] = begin;

						new_parts[p_start + 2] = new_filepart;
						new_idxs[p_start + 2] = new_filepart.Begin;

						// The head, the new bytes and the tail already sit at their final
						// positions, so only the parts from `p_start + 3` onward need to shift.
						MoveEveryPartsFrom(p_start + 3, new_delta, new_idxs, new_parts);

						m_indexes = new_idxs;
						m_parts = new_parts;
						this.Length += new_delta;
					}
				}
			} else {
				// The range spans several parts. The new part replaces everything between the kept
				// head and the kept tail.
				FilePart begin_fp = m_parts[p_start], end_fp = m_parts[p_end];

				bool cut_begin = begin == begin_fp.Begin;
				bool cut_end = end == end_fp.Begin + end_fp.Length;

				long[] new_idxs;
				FilePart[] new_parts;
				// When the head is kept, the new part takes the slot after it, so the target index
				// is `p_start + 2`. When the head is dropped, the new part takes the head's slot,
				// and the target is `p_start + 1`. A tail that ends exactly at `end` is dropped as
				// well.
				ShiftInto(cut_end ? p_end + 1 : p_end, cut_begin ? p_start + 1 : p_start + 2, m_indexes, m_parts, out new_idxs, out new_parts);

				if (!cut_begin) CutEnd(begin_fp.Begin + begin_fp.Length - begin, ref new_parts[p_start]);

				int idx = cut_begin ? p_start : p_start + 1;

				new_parts[idx] = filepart;
				new_idxs[idx] = filepart.Begin;

				if (!cut_end) {
					// The kept end part sits right after the new part. Trimming it puts its
					// `Begin` at `end`, and the shift by `new_delta` below then places it at
					// `begin + count`. Its index entry is set now because `MoveEveryPartsFrom`
					// recomputes the index from the part anyway.
					CutBegining(end - end_fp.Begin, ref new_parts[idx + 1]);
					new_idxs[idx + 1] = new_parts[idx + 1].Begin;
				}

				MoveEveryPartsFrom(idx + 1, new_delta, new_idxs, new_parts);

				m_indexes = new_idxs;
				m_parts = new_parts;
				this.Length += new_delta;
			}

			return begin + count;
		}
		#endregion

		#region READS

		/// <summary>
		/// Copies up to `length` bytes from `begin` into `buffer` at `bufferOffset`. It returns the
		/// number of bytes copied, which is `length` cut down to the bytes left before `Length`.
		/// </summary>
		public unsafe long ReadBytes(byte[] buffer, long begin, long length, int bufferOffset) {
			Contract.NotNull(buffer, "buffer");
			Contract.LessThan(-1, begin, "begin");
			Contract.LessThan(bufferOffset, buffer.Length - length + 1, "bufferOffset");
			Contract.LessThan(length, buffer.Length + 1, "length");

			// This clamp stops `ReadBytesInternal` from walking past the last part when the read
			// would run past `Length`.
			length = Math.Min(length, this.Length - begin);
			fixed (byte* ptr = &buffer[bufferOffset]) {
				this.ReadBytesInternal(ptr, begin, length);
			}
			return length;
		}

		/// <summary>
		/// Decodes bytes `[begin, begin + length)` with `encoding` and returns the number of bytes
		/// read. A zero length returns 0 and an empty string.
		/// </summary>
		public unsafe long ReadString(long begin, long length, Encoding encoding, out string result, byte[] buffer = null) {
			Contract.NotNull(encoding, "encoding");
			Contract.LessThan(-1, begin, "begin");
			Contract.LessThan(begin + length, this.Length + 1, "length");

			result = String.Empty;
			if (length == 0) {
				return 0;
			}
			length = Math.Min(Length, length);
			long end = begin + length;

			int p_begin = Find(begin, m_indexes, true);
			int p_end = Find(end, m_indexes, false);
			// When one part holds the whole range, the string is decoded straight from that part's
			// storage, so no bytes need to be gathered.
			if (p_begin == p_end) {
				result = this.ReadStringInternal(m_parts[p_begin], begin, end, encoding);
				return length;
			}

			// When the range spans several parts, the bytes are first gathered into one contiguous
			// block. A caller's buffer is reused if it is long enough; a new heap array is used
			// when the given buffer is too short, or when no buffer is given and the length is
			// over `MAX_STACK_SIZE`. Otherwise the bytes go into stack memory.
			if (buffer != null || length > MAX_STACK_SIZE) {
				if (buffer == null || buffer.Length < length) buffer = new byte[length];

				fixed (byte* ptr = buffer) {
					this.ReadBytesInternal(ptr, begin, length);
					result = new string((sbyte*)ptr, 0, (int)length, encoding);
					return length;
				}
			} else {
				byte* ptr = stackalloc byte[(int)length];
				this.ReadBytesInternal(ptr, begin, length);
				result = new string((sbyte*)ptr, 0, (int)length, encoding);
				return length;
			}
		}

		//Copy of ReadString, but assumes the keyword is always encoded in ASCII. 
		public unsafe long ReadKeyword(long begin, long length, out string result, byte[] buffer = null) {
			Contract.LessThan(-1, begin, "begin");
			Contract.LessThan(begin + length, this.Length + 1, "length");

			result = String.Empty;
			if (length == 0) {
				return 0;
			}
			length = Math.Min(Length, length);
			long end = begin + length;

			int p_begin = Find(begin, m_indexes, true);
			int p_end = Find(end, m_indexes, false);
			// Same part lookup and buffer choice as `ReadString`. The bytes are turned into a
			// string with the `sbyte*` string constructor that takes no `Encoding`.
			if (p_begin == p_end) {
				result = this.ReadKeywordInternal(m_parts[p_begin], begin, end);
				return length;
			}

			if (buffer != null || length > MAX_STACK_SIZE) {
				if (buffer == null || buffer.Length < length) buffer = new byte[length];

				fixed (byte* ptr = buffer) {
					this.ReadBytesInternal(ptr, begin, length);
					result = new string((sbyte*)ptr, 0, (int)length);
					return length;
				}
			} else {
				byte* ptr = stackalloc byte[(int)length];
				this.ReadBytesInternal(ptr, begin, length);
				result = new string((sbyte*)ptr, 0, (int)length);
				return length;
			}
		}

		/// <summary>
		/// The precondition is that `[begin, begin + length)` lies inside `[0, Length)`; there is
		/// no bounds check while it walks the parts. For example, with parts `[0,10)` in the file
		/// at offset 0 and `[10,13)` in memory, reading 4 bytes from 8 takes file offsets 2..3 and
		/// then `Data[0..1]`.
		/// </summary>
		private unsafe void ReadBytesInternal(byte* buffer, long begin, long length) {
			int cp_idx = Find(begin, m_indexes, true);

			long readout = 0;
			byte* ptr = buffer;
			while (readout < length) {
				FilePart part = m_parts[cp_idx++];

				// This offset is nonzero only for the first part read. Because the parts are
				// contiguous, each later part starts exactly at `begin + readout`.
				long relative_begin = begin + readout - part.Begin;
				if (part.Data != null) {
					long maxCount = Math.Min(part.Length - relative_begin, length - readout);
					fixed (byte* data = part.Data) {
						Buffer.MemoryCopy(data + relative_begin + part.DataOffset, ptr, maxCount, maxCount);
					}
					readout += maxCount;
					ptr += maxCount;
				} else {
					long count = Math.Min(part.Length - relative_begin, length - readout);
					// The cast to `int` limits how many bytes a single original-file read can take
					// from one part.
					this.ReadFromOriginalFile(ptr, relative_begin + part.DataOffset, (int)count);
					readout += count;
					ptr += count;
				}
			}
		}

		/// <summary>
		/// Decodes a range that lies entirely inside `part`. `p_begin` is the start of the range in
		/// the part's storage coordinates.
		/// </summary>
		private unsafe string ReadStringInternal(FilePart part, long begin, long end, Encoding encoding) {
			long length = end - begin;
			if (length == 0) {
				return String.Empty;
			}
			if (length > Int32.MaxValue) {
				ThrowHelper.ThrowInvalidOperationException("trying to read more than int.MaxValue bytes...");
			}
			long p_begin = begin - part.Begin + part.DataOffset;
			// A part held in memory is decoded directly from its array at `p_begin`, with no copy.
			// A part backed by the original file must first be read into a buffer, which is stack
			// memory up to `MAX_STACK_SIZE` bytes.
			if (part.Data != null) {
				fixed (byte* buffer = part.Data) {
					return new string((sbyte*)buffer, (int)p_begin, (int)length, encoding);
				}
			} else if (length > MAX_STACK_SIZE) {
				byte[] buffer = new byte[length];
				fixed (byte* ptr = buffer) {
					this.ReadFromOriginalFile(ptr, p_begin, (int)length);
					return new string((sbyte*)ptr, 0, (int)length, encoding);
				}
			} else {
				byte* buffer = stackalloc byte[(int)length];
				this.ReadFromOriginalFile(buffer, p_begin, (int)length);
				return new string((sbyte*)buffer, 0, (int)length, encoding);
			}
		}

		//Copy of ReadStringInternal, but reads as a keyword instead of a string, assumes the format is always ASCII. 
		private unsafe string ReadKeywordInternal(FilePart part, long begin, long end) {
			// Same steps as `ReadStringInternal`, except that the string is built with the
			// constructor that takes no `Encoding`.
			long length = end - begin;
			if (length == 0) {
				return String.Empty;
			}
			if (length > Int32.MaxValue) {
				ThrowHelper.ThrowInvalidOperationException("trying to read more than int.MaxValue bytes...");
			}
			long p_begin = begin - part.Begin + part.DataOffset;
			if (part.Data != null) {
				fixed (byte* buffer = part.Data) {
					return new string((sbyte*)buffer, (int)p_begin, (int)length);
				}
			} else if (length > MAX_STACK_SIZE) {
				byte[] buffer = new byte[length];
				fixed (byte* ptr = buffer) {
					this.ReadFromOriginalFile(ptr, p_begin, (int)length);
					return new string((sbyte*)ptr, 0, (int)length);
				}
			} else {
				byte* buffer = stackalloc byte[(int)length];
				this.ReadFromOriginalFile(buffer, p_begin, (int)length);
				return new string((sbyte*)buffer, 0, (int)length);
			}
		}
		#endregion

		#region SEARCH

		#region SINGLE BYTE
		/// <summary>
		/// To the next occurence
		/// </summary>
		public long Search(byte pattern, long fromIndex, long toIndex) {
			// Returns the logical position of the first `pattern` byte in `[fromIndex, toIndex)`,
			// or -1. Bytes held in memory are scanned one by one; ranges backed by the original
			// file are handed to `SearchInOriginalFile`.
			Contract.LessThan(fromIndex, toIndex + 1, "fromIndex", "from > to");

			// This test runs before the bounds are clamped, so it sees the caller's raw values.
			if (fromIndex == toIndex) return -1;
			// An out-of-range `fromIndex` is reset to 0 rather than clamped to `Length`, which
			// widens the search to the whole file.
			if (fromIndex < 0 || fromIndex > this.Length) fromIndex = 0;
			if (toIndex < 0 || toIndex > this.Length) toIndex = this.Length;

			// pattern.Length==1, no need for bloom table, skip table and all.
			int idx_begin = Find(fromIndex, m_indexes, true);
			int idx_end = Find(toIndex, m_indexes, true);
			long justBeforeIndex = fromIndex;
			while (idx_begin <= idx_end) {
				FilePart part = m_parts[idx_begin++];
				long relative_begin = justBeforeIndex - part.Begin;
				// `maxLen` is an absolute position here, not a length. It marks where scanning
				// stops within this part: at the part's end, or at `toIndex` if that comes first.
				long maxLen = Math.Min(toIndex, part.Begin + part.Length);
				if (part.Data != null) {
					while (justBeforeIndex < toIndex && justBeforeIndex < maxLen) {
						if (part.Data[part.DataOffset + relative_begin++] == pattern) {
							return justBeforeIndex;
						}
						justBeforeIndex++;
					}
				} else {
					// Both bounds are converted to original-file offsets, and a hit is converted
					// back. For example, a part with `Begin` 100 and `DataOffset` 40 that hits at
					// file offset 45 reports logical position 105.
					long result = this.SearchInOriginalFile(pattern, part.DataOffset + relative_begin, maxLen - part.Begin + part.DataOffset);
					if (result >= 0) return result + part.Begin - part.DataOffset;
					justBeforeIndex = maxLen;
				}
			}
			return -1;
		}

		/// <summary>
		/// To the previous occurence
		/// </summary>
		public long ReverseSearch(byte pattern, long fromIndex, long toIndex) {
			// Returns the logical position of the last `pattern` byte in `[fromIndex, toIndex)`,
			// or -1. It walks the parts from the one holding `toIndex` back to the one holding
			// `fromIndex`.
			Contract.LessThan(fromIndex, toIndex + 1, "fromIndex", "from > to");

			if (fromIndex < 0 || fromIndex > this.Length) fromIndex = 0;
			if (toIndex < 0 || toIndex > this.Length) toIndex = this.Length;

			if (fromIndex == toIndex) return -1;
			int p_begin = Find(fromIndex, m_indexes, true);
			int p_end = Find(toIndex, m_indexes, true);
			// `j` is the logical position being tested. Because the parts are contiguous, it
			// carries on from one part into the part before it.
			long j = toIndex - 1;
			while (p_end >= p_begin) {
				FilePart part = m_parts[p_end--];

				// `relative_begin` is the offset, within the part, of the last byte to test.
				// `right_bound` is the lowest position that may be tested in this part. The file
				// hook receives `[right_bound, min)` in file offsets.
				long min = Math.Min(toIndex, part.Begin + part.Length);
				long relative_begin = min - part.Begin - 1;
				long right_bound = Math.Max(part.Begin, fromIndex);
				if (part.Data != null) {
					while (j >= right_bound) {
						if (part.Data[part.DataOffset + relative_begin--] == pattern) {
							return j;
						}
						j--;
					}
				} else {
					long result = this.ReverseSearchInOriginalFile(pattern, part.DataOffset + right_bound - part.Begin, part.DataOffset + relative_begin + 1);
					if (result >= 0) return result + part.Begin - part.DataOffset;
					// After the original-file range is searched without a hit, the cursor moves to
					// the last byte of the part before this one.
					j = right_bound - 1;
				}
			}
			return -1;
		}

		#endregion
		#region SEARCH PATTERN
		/// <summary>
		/// To the next occurence
		/// </summary>
		public unsafe long Search(SearchPattern pattern, long fromIndex, long toIndex) {
			Contract.LessThan(fromIndex, toIndex, "fromIndex", "from > to");
			// A one-byte pattern goes to the byte scan. Otherwise the pattern array stays pinned
			// for the whole nested search, because `PPattern` points into it.
			if (pattern.Pattern.Length == 1) return this.Search(pattern.Pattern[0], fromIndex, toIndex);

			fixed (byte* basePtr = pattern.Pattern) return this.Search(new UnsafeSearchPattern {
				SPattern = pattern.Pattern.AsSlice(),
				BloomTable = pattern.BloomTable,
				Length = pattern.Length,
				PPattern = basePtr,
				ReverseBloomTable = pattern.ReverseBloomTable,
				ReverseSkip = pattern.ReverseSkip,
				Skip = pattern.Skip
			}, fromIndex, toIndex);
		}

		/// <summary>
		/// Finds `pattern` in `[fromIndex, toIndex)` in two steps for each part. First it searches
		/// the part's own section of the range. Then it searches a small window around the boundary
		/// with the next part, because a match may cross that boundary.
		/// </summary>
		public unsafe long Search(UnsafeSearchPattern pattern, long fromIndex, long toIndex) {
			if (fromIndex < 0 || fromIndex > this.Length) fromIndex = 0;
			if (toIndex < 0 || toIndex > this.Length) toIndex = this.Length;

			#region one length
			if (pattern.Length == 1) {
				// we must use faster algorithm if any.
				return this.Search(*pattern.PPattern, fromIndex, toIndex);
			}
			#endregion

			// toIndex cannot be greater than this.Length because toIndex <this.Length test above
			if (toIndex - fromIndex < pattern.Length) {
				return -1;
			}
			// `idx_end` may point to a part that begins exactly at `toIndex`. For such a part the
			// search length works out to 0.
			int idx_begin = Find(fromIndex, m_indexes, true);
			int idx_end = Find(toIndex, m_indexes, true);

			long justBeforeIndex = fromIndex;
			while (idx_begin <= idx_end) {
				FilePart part = m_parts[idx_begin++];
				long relative_begin = justBeforeIndex - part.Begin;
				// Data.Length is superior than all virtual length so no issue here
				long maxLen = Math.Min(part.Length - relative_begin, toIndex - justBeforeIndex);
				if (part.Data != null) {
					fixed (byte* ptr = part.Data) {
						byte* searchBegin = ptr + relative_begin + part.DataOffset;
						long result = BinarySearcher.Search(pattern, searchBegin, maxLen);
						if (result >= 0) return justBeforeIndex + result;
					}
				} else {
					// The file hook receives the range in file offsets, `[start, start + maxLen)`.
					// A hit is converted back to a logical position the same way as in the byte
					// search.
					long result = SearchInOriginalFile(pattern, relative_begin + part.DataOffset, relative_begin + part.DataOffset + maxLen);
					if (result >= 0) return result + part.Begin - part.DataOffset;
				}
				// Advances to this part's end, which is the boundary with the next part.
				justBeforeIndex += part.Length - relative_begin;
				// Occurrences crossing into the following parts.
				if (justBeforeIndex < toIndex) {
					// The window runs from `L - 1` bytes before the boundary to `L - 1` bytes
					// after it, where `L` is the pattern length, and it is clipped to the search
					// range. A window of `2L - 2` bytes cannot hold a match that lies entirely on
					// one side of the boundary, so every match found in it crosses the boundary.
					// For example, with `L = 4` and a boundary at 20, the window is `[17, 23)`.
					long wBegin = Math.Max(fromIndex, justBeforeIndex - pattern.Length + 1);
					long wLen = Math.Min(toIndex, justBeforeIndex + pattern.Length - 1) - wBegin;
					// A window that clipping has left shorter than the pattern cannot hold a
					// match, so it is skipped.
					if (wLen >= pattern.Length) {
						byte[] window = new byte[wLen];
						fixed (byte* w = window) {
							this.ReadBytesInternal(w, wBegin, wLen);
							long result = BinarySearcher.Search(pattern, w, wLen);
							if (result >= 0) return wBegin + result;
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Wraps the pattern the same way as the forward `Search(SearchPattern)` and keeps it
		/// pinned for the call.
		/// </summary>
		public unsafe long ReverseSearch(SearchPattern pattern, long fromIndex, long toIndex) {
			Contract.LessThan(fromIndex, toIndex, "fromIndex", "from > to");
			if (pattern.Pattern.Length == 1) return this.ReverseSearch(pattern.Pattern[0], fromIndex, toIndex);

			fixed (byte* basePtr = pattern.Pattern) return this.ReverseSearch(new UnsafeSearchPattern {
				SPattern = pattern.Pattern.AsSlice(),
				BloomTable = pattern.BloomTable,
				Length = pattern.Length,
				PPattern = basePtr,
				ReverseBloomTable = pattern.ReverseBloomTable,
				ReverseSkip = pattern.ReverseSkip,
				Skip = pattern.Skip
			}, fromIndex, toIndex);
		}

		/// <summary>
		/// Walks the parts from last to first. Each part's section `[min, max)` is searched
		/// backwards, and then the window around the part's start boundary is checked for matches
		/// that cross into the part before it.
		/// </summary>
		public unsafe long ReverseSearch(UnsafeSearchPattern pattern, long fromIndex, long toIndex) {
			if (fromIndex < 0 || fromIndex > this.Length) fromIndex = 0;
			if (toIndex < 0 || toIndex > this.Length) toIndex = this.Length;
			if (pattern.Length == 1) return this.ReverseSearch(*pattern.PPattern, fromIndex, toIndex);
			if (toIndex - fromIndex < pattern.Length) return -1;

			int idx_begin = Find(fromIndex, m_indexes, true);
			int idx_end = Find(toIndex, m_indexes, true);

			while (idx_end >= idx_begin) {
				FilePart part = m_parts[idx_end--];
				long min = Math.Max(part.Begin, fromIndex);
				long max = Math.Min(toIndex, part.Begin + part.Length);
				if (part.Data != null) {
					fixed (byte* ptr = part.Data) {
						byte* searchBegin = ptr + min - part.Begin + part.DataOffset;
						// `BinarySearcher.ReverseSearch` returns an offset relative to
						// `searchBegin`, which lies at logical position `min`.
						long result = BinarySearcher.ReverseSearch(pattern, searchBegin, max - min);
						if (result >= 0) return result + min;
					}
				} else {
					long result = this.ReverseSearchInOriginalFile(pattern, min - part.Begin + part.DataOffset, part.DataOffset - part.Begin + max);
					if (result >= 0) return result + part.Begin - part.DataOffset;
				}
				// Occurrences crossing into the previous parts.
				if (min > fromIndex) {
					// This window is built like the forward one, but centered on `min`, this
					// part's lower edge inside the range. It is skipped when `min` is already
					// `fromIndex`, because no part of the range lies before it.
					long wBegin = Math.Max(fromIndex, min - pattern.Length + 1);
					long wLen = Math.Min(toIndex, min + pattern.Length - 1) - wBegin;
					if (wLen >= pattern.Length) {
						byte[] window = new byte[wLen];
						fixed (byte* w = window) {
							this.ReadBytesInternal(w, wBegin, wLen);
							long result = BinarySearcher.ReverseSearch(pattern, w, wLen);
							if (result >= 0) return wBegin + result;
						}
					}
				}
			}
			return -1;
		}
		#endregion

		#region LINES
		/// <summary>
		/// Returns the bytes of the line that contains the first `value` byte in the range, and
		/// sets `begin` and `end` to its bounds. A reused `buffer` may be longer than the line, so
		/// `end - begin` gives the real length. It returns null when there is no match, or when
		/// `strict` is set and a line separator is missing.
		/// </summary>
		public byte[] GetLineContaining(byte value, byte lineSeparator, long fromIndex, long toIndex, out long begin, out long end, bool strict, TokenInclusion includeTokens = TokenInclusion.Exclude, byte[] buffer = null) {
			if (!TryGetLineIndexes(value, lineSeparator, fromIndex, toIndex, out begin, out end, strict, includeTokens)) {
				return null;
			}

			// A caller's buffer is reused only if it can hold the whole line. Otherwise a new
			// array of exactly the line's length is allocated.
			if (buffer == null || buffer.Length < end - begin)
				buffer = new byte[end - begin];

			this.ReadBytes(buffer, begin, end - begin, 0);
			return buffer;
		}

		/// <summary>
		/// Pins both pattern arrays for the duration of the call, because the unsafe views hold
		/// pointers into them.
		/// </summary>
		public unsafe byte[] GetLineContaining(SearchPattern pattern, SearchPattern lineSeparator, long fromIndex, long toIndex, out long begin, out long end, bool strict, TokenInclusion includeTokens = TokenInclusion.Exclude, byte[] buffer = null) {
			fixed (byte* basePattern = pattern.Pattern)
			fixed (byte* baseLineSeparator = lineSeparator.Pattern)
				return this.GetLineContaining(pattern.ToUnsafe(basePattern), lineSeparator.ToUnsafe(baseLineSeparator), fromIndex, toIndex, out begin, out end, strict, includeTokens);
		}

		public byte[] GetLineContaining(UnsafeSearchPattern pattern, UnsafeSearchPattern lineSeparator, long fromIndex, long toIndex, out long begin, out long end, bool strict, TokenInclusion includeTokens = TokenInclusion.Exclude, byte[] buffer = null) {
			if (!TryGetLineIndexes(pattern, lineSeparator, fromIndex, toIndex, out begin, out end, strict, includeTokens)) {
				return null;
			}

			if (buffer == null || buffer.Length < end - begin)
				buffer = new byte[end - begin];

			this.ReadBytes(buffer, begin, end - begin, 0);
			return buffer;
		}

		/// <summary>
		/// Same lookup as the byte-array version, but the line is decoded with `encoding` through
		/// `ReadString`.
		/// </summary>
		public string GetLineContaining(SearchPattern pattern, SearchPattern lineSeparator, long fromIndex, long toIndex, Encoding encoding, out long begin, out long end, bool strict, TokenInclusion includeTokens = TokenInclusion.Exclude, byte[] buffer = null) {
			if (!TryGetLineIndexes(pattern, lineSeparator, fromIndex, toIndex, out begin, out end, strict, includeTokens)) {
				return null;
			}

			string ret;
			this.ReadString(begin, end - begin, encoding, out ret);
			return ret;
		}

		//Copy of GetLineContaining, but reads as a keyword instead of a string, assumes the format is always ASCII. 
		public string GetKeywordLineContaining(SearchPattern pattern, SearchPattern lineSeparator, long fromIndex, long toIndex, out long begin, out long end, bool strict, TokenInclusion includeTokens = TokenInclusion.Exclude, byte[] buffer = null) {
			// Same lookup as the other overloads, but the line is read through `ReadKeyword`.
			if (!TryGetLineIndexes(pattern, lineSeparator, fromIndex, toIndex, out begin, out end, strict, includeTokens)) {
				return null;
			}

			string ret;
			this.ReadKeyword(begin, end - begin, out ret);
			return ret;
		}

		private unsafe bool TryGetLineIndexes(SearchPattern pattern, SearchPattern lineEnding, long fromIndex, long toIndex, out long begin, out long end, bool strict, TokenInclusion incudeEol) {
			fixed (byte* basePtrPattern = pattern.Pattern)
			fixed (byte* basePtrLineEnding = lineEnding.Pattern)
				return TryGetLineIndexes(pattern.ToUnsafe(basePtrPattern), lineEnding.ToUnsafe(basePtrLineEnding), fromIndex, toIndex, out begin, out end, strict, incudeEol);
		}

		/// <summary>
		/// Finds `pattern` and then grows outward to the nearest line separators: backward within
		/// `[fromIndex, match)` and forward within `[match, toIndex)`. When a separator is missing
		/// on one side, the non-strict mode uses the range edge instead. For example, in
		/// `"a\nfoo\nb"` a search for `foo` with a newline separator gives `[2, 5)` for `Exclude`,
		/// `[2, 6)` for `IncludeLast` and `[1, 6)` for `IncludeBoth`.
		/// </summary>
		private bool TryGetLineIndexes(UnsafeSearchPattern pattern, UnsafeSearchPattern lineEnding, long fromIndex, long toIndex, out long begin, out long end, bool strict, TokenInclusion incudeEol) {
			begin = -1;
			end = -1;
			long posPattern = this.Search(pattern, fromIndex, toIndex);
			if (posPattern == -1) return false;

			// The reverse search stops at the match, so it can only find separators that start
			// before the match.
			begin = ReverseSearch(lineEnding, fromIndex, posPattern);
			if (begin == -1) {
				// That means there is no lineending
				if (strict) return false;
				begin = fromIndex;
			} else if (incudeEol == TokenInclusion.Exclude || incudeEol == TokenInclusion.IncludeLast)
				begin += lineEnding.Length;


			// The forward search starts at the match itself, so a separator that appears inside
			// the pattern bytes can end the line there.
			end = this.Search(lineEnding, posPattern, toIndex);
			if (end == -1) {
				if (strict) return false;
				end = toIndex;
			} else if (incudeEol == TokenInclusion.IncludeBoth || incudeEol == TokenInclusion.IncludeLast)
				end += lineEnding.Length;

			return true;
		}

		/// <summary>
		/// Same logic as the pattern version, with one-byte tokens, so each separator adjustment is
		/// exactly 1.
		/// </summary>
		private bool TryGetLineIndexes(byte pattern, byte lineEnding, long fromIndex, long toIndex, out long begin, out long end, bool strict, TokenInclusion incudeEol) {
			begin = -1;
			end = -1;
			long posPattern = this.Search(pattern, fromIndex, toIndex);
			if (posPattern == -1) return false;

			begin = ReverseSearch(lineEnding, fromIndex, posPattern);
			if (begin == -1) {
				// There is no lineending
				if (strict) return false;
				begin = fromIndex;
			} else if (incudeEol == TokenInclusion.Exclude || incudeEol == TokenInclusion.IncludeLast)
				begin++;


			end = this.Search(lineEnding, posPattern, toIndex);
			if (end == -1) {
				if (strict) return false;
				end = toIndex;
			} else if (incudeEol == TokenInclusion.IncludeBoth || incudeEol == TokenInclusion.IncludeLast)
				end++;

			return true;
		}

		#endregion
		#endregion

		#region SEARCH AND REPLACE/DELETE
		public long SearchAndReplace(SearchPattern pattern, byte[] replacingValue, long fromIndex, long toIndex) {
			Contract.NotNull(pattern.Pattern, "pattern");
			Contract.LessThan(fromIndex, toIndex, "fromIndex");
			Contract.LessThan(pattern.Length, toIndex - fromIndex, "pattern");

			// With no replacement bytes, the call becomes a deletion of the first match.
			if (replacingValue == null || replacingValue.Length == 0) return this.SearchAndDelete(pattern, fromIndex, toIndex);

			long begin = this.Search(pattern, fromIndex, toIndex);
			if (begin == -1) return -1;
			// Only the first match in the range is replaced. The result is the position just after
			// the new bytes, or -1 when there is no match.
			return this.WriteBytes(begin, begin + pattern.Length, replacingValue);
		}

		public long SearchAndDelete(SearchPattern pattern, long fromIndex, long toIndex) {
			Contract.NotNull(pattern.Pattern, "pattern");
			Contract.LessThan(fromIndex, toIndex, "fromIndex");
			Contract.LessThan(pattern.Length, toIndex - fromIndex, "pattern");

			long begin = this.Search(pattern, fromIndex, toIndex);
			if (begin == -1) return -1;
			// Returns the start of the removed match, or -1 when there is no match.
			return this.Delete(begin, begin + pattern.Length);
		}

		/// <summary>
		/// A null `replaceWith` deletes the line. An empty array also ends up as a deletion,
		/// because `WriteBytes` passes empty values to `Delete`. The bounds of the line follow
		/// `includeEol` exactly as in `TryGetLineIndexes`.
		/// </summary>
		public long SearchAndReplaceLineContaining(SearchPattern pattern, SearchPattern lineEnding, byte[] replaceWith, long fromIndex, long toIndex, bool strict, TokenInclusion includeEol = TokenInclusion.Exclude) {
			Contract.NotNull(pattern.Pattern, "pattern");
			Contract.NotNull(lineEnding.Pattern, "pattern");
			Contract.LessThan(fromIndex, toIndex, "fromIndex");

			long begin, end;
			if (!TryGetLineIndexes(pattern, lineEnding, fromIndex, toIndex, out begin, out end, strict, includeEol)) {
				return -1; // We can't do anything
			}

			if (replaceWith == null) {
				return Delete(begin, end);
			} else
				return WriteBytes(begin, end, replaceWith);
		}

		public long SearchAndDeleteLineContaining(SearchPattern pattern, SearchPattern lineEnding, long fromIndex, long toIndex, bool strict, TokenInclusion includeEol = TokenInclusion.Exclude) {
			Contract.NotNull(pattern.Pattern, "pattern");
			Contract.NotNull(lineEnding.Pattern, "pattern");
			Contract.LessThan(fromIndex, toIndex, "fromIndex");

			long begin, end;
			if (!TryGetLineIndexes(pattern, lineEnding, fromIndex, toIndex, out begin, out end, strict, includeEol)) {
				return -1; // We can't do anything
			}

			return Delete(begin, end);
		}
		#endregion

		#region Sort Methods

		/// <summary>
		/// Shifts `Begin` by `offset` for every part from `idx` to the end, and writes each new
		/// value into `indexes`, so the two arrays stay in step after an edit.
		/// </summary>
		public static void MoveEveryPartsFrom(int idx, long offset, long[] indexes, FilePart[] parts) {
			if (offset == 0) return;
			for (int i = idx; i < indexes.Length; i++) {
				MoveFilepart(offset, ref parts[i]);
				indexes[i] = parts[i].Begin;
			}
		}

		/// <summary>
		/// Maps a logical position to the index of the part that holds it. With `included = false`,
		/// a position that sits exactly on a part's start maps to the part before it, which is the
		/// right choice for exclusive `end` bounds. For example, with `[0, 10, 25]`, `Find(10,
		/// true)` is 1, `Find(10, false)` is 0 and `Find(12, _)` is 1.
		/// </summary>
		public static int Find(long begin, long[] array, bool included) {
			Contract.NotNull(array, "array");
			if (begin == 0)    // x < 0 is imposible, begin = 0 is very common
				return 0;

			// When the position is not in the array, `~ret` is the index of the first larger
			// start, so the part holding the position is the one just before it.
			int ret = Array.BinarySearch(array, begin);
			// call this method when searchong in a slightly sorted array!!!
			if (ret > 0) // it is in the array, return the same index if parts start at (included) or the one before
				return included ? ret : ret - 1;

			// it is not, return the complement, we suppose that ~ret is the index of the metch immediatly following the potential item that completes the array
			ret = ~ret;

			// so come back 1 step because that previous value contains our item
			return ret - 1;
		}

		/// <summary>
		/// Builds new arrays in which the element at `fromIdx` and everything after it moves to
		/// `toIdx`. When `toIdx &gt; fromIdx`, this leaves empty slots at `[fromIdx, toIdx)`; when
		/// `toIdx &lt; fromIdx`, it drops the elements in `[toIdx, fromIdx)`. For example, with 5
		/// elements, `ShiftInto(3, 1)` gives `[s0, s3, s4]`, and `ShiftInto(1, 3)` gives 7 slots
		/// with slots 1 and 2 empty.
		/// </summary>
		public static void ShiftInto(int fromIdx, int toIdx, long[] srcIdx, FilePart[] srcParts, out long[] indexes, out FilePart[] parts) {
			Contract.NotNull(srcIdx, "srcIdx");
			Contract.NotNull(srcParts, "srcParts");
			Contract.Positive(fromIdx, "fromIdx");
			Contract.Positive(toIdx, "toIdx");

			int new_size = srcIdx.Length + toIdx - fromIdx;

			// When the array shrinks, this head copy also writes into slots that the tail copy
			// then overwrites. Limiting it to `new_size` keeps it inside the smaller array.
			int middle = Math.Min(fromIdx, new_size);
			int right = srcIdx.Length - fromIdx;

			indexes = new long[new_size];
			parts = new FilePart[new_size];

			Array.Copy(srcIdx, indexes, middle);
			Array.Copy(srcIdx, fromIdx, indexes, toIdx, right);

			Array.Copy(srcParts, parts, middle);
			Array.Copy(srcParts, fromIdx, parts, toIdx, right);
		}

		public static void MoveFilepart(long delta, ref FilePart part) {
			part.Begin += delta;
		}

		/// <summary>
		/// Trims `nbDeleted` bytes from the front. `Begin` moves forward along with `DataOffset`,
		/// so callers then shift the part back with `MoveEveryPartsFrom` to place it where they
		/// want it.
		/// </summary>
		public static void CutBegining(long nbDeleted, ref FilePart part) {
			if (nbDeleted == 0) return;
			part.Begin += nbDeleted;
			part.Length -= nbDeleted;
			part.DataOffset += nbDeleted;
		}

		/// <summary>
		/// Only `Length` changes, because the start position and the storage offset of the bytes
		/// that remain are unaffected.
		/// </summary>
		public static void CutEnd(long nbDeleted, ref FilePart part) {
			part.Length -= nbDeleted;
		}

		#endregion
	}
}
