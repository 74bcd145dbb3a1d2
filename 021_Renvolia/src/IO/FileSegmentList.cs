using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.IO
{
	/// <summary> Represents a segment in a file </summary>
	[DebuggerDisplay("Start={Start}..{End}, Length={Length}, ToNext={ToNext}, Relative={Relative}")]
	internal struct Segment
	{
		
		/// <summary> Empty segment (value = { 0, 0 }) </summary>
		public static readonly Segment Empty = new Segment(0, 0);

		/// <summary> Start of the segment (real absolute position in file) </summary>
		public readonly long Start; // readonly

		/// <summary> Length of the segment </summary>
		public readonly long Length; // readonly

		/// <summary> Position of the segment (from the start of the list) </summary>
		public long Relative;

		/// <summary> Distance to the next segment </summary>
		public long ToNext;

		/// <summary>
		/// End is inclusive: Start 10 with Length 5 ends at 14. A length of long.MaxValue is
		/// returned as End so the sum cannot overflow.
		/// </summary>
		public long End { get { return this.Length == long.MaxValue ? this.Length : this.Start + this.Length - 1; } }

		/// <summary> Constructs a segment at the specified position with the specified size </summary>
		/// <param name="start">Starting position of the segment</param>
		/// <param name="length">Length of teh segment</param>
		public Segment(long start, long length)
		{
			this.Start = start;
			this.Length = length;
			this.Relative = this.ToNext = 0L;
		}

		/// <summary> Indicates if the position is contained inside this segment </summary>
		/// <param name="position">Position to check</param>
		/// <returns>True if the position is contained inside this segment, or false if it is not.</returns>
		public bool IsInside(long position)
		{
			if (this.IsEmpty) return false;
			return position >= this.Start && (position - this.Start) < this.Length;
		}

		/// <summary> Indicates if two segments collide </summary>
		/// <param name="segment">Segment to check</param>
		/// <returns>True if the two segments overlap, or false if they don't.</returns>
		public bool Collides(Segment segment)
		{
			if (this.IsEmpty || segment.IsEmpty) return false;
			// The first test also accepts a segment that starts right after this one's last byte
			// ({10,5} and {15,3}), so adjacent segments are merged by Add.
			return (segment.Start <= (this.Start + this.Length) && (segment.Start + segment.End) >= this.Start);
		}

		/// <summary> True if the length of this segment is zero </summary>
		public bool IsEmpty { get { return this.Length == 0; } }

		/// <summary> Indicates whether this instance and a specified object are equal.</summary>
		/// <param name="obj">Another object to compare to</param>
		/// <returns>true if obj and this instance are equal; otherwise, false</returns>
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is Segment)) return false;

			return this == (Segment)obj;
		}

		/// <summary> Returns the hash code for this instance. </summary>
		/// <returns>A 32-bit signed integer that is the hash code for this instance </returns>
		public override int GetHashCode()
		{
			// Equality uses only Start and Length and ignores Relative and ToNext; hashing the
			// truncated Start agrees with that.
			return (int)this.Start;
		}

		public static bool operator ==(Segment a, Segment b)
		{
			return a.Start == b.Start &&
				a.Length == b.Length;
		}

		public static bool operator !=(Segment a, Segment b)
		{
			return a.Start != b.Start ||
				a.Length != b.Length;
		}

		public static Segment operator +(Segment a, Segment b)
		{
			long start, end;
			// The result spans from the lower Start to the higher End, gap included: {10,5} +
			// {12,10} gives {10,12}.
			if (a.Start < b.Start) start = a.Start; else start = b.Start;
			if (a.End > b.End) end = a.End; else end = b.End;
			return new Segment(start, end - start + 1);
		}
		
	}

	[DebuggerDisplay("Segments={m_list.Count}, Index={m_index}, Real={m_realPos}/{m_realLength}, Virtual={m_virtualPos}/{m_virtualLength}, Remaining={m_remaining}")]
	public sealed class FileSegmentList
	{ // In fact, it's not a List<T>, but some mutant part-List<T>, part-Stream :)
		
		/// <summary>Construit une nouvelle liste</summary>
		public FileSegmentList()
		{
			m_list = new List<Segment>();
			m_index = -1;
			this.Clear();
		}

		/// <summary>Clone une liste</summary>
		/// <param name="clone"></param>
		public FileSegmentList(FileSegmentList clone)
		{
			// The source's list and computed array are shared, not copied. Only the read cursor is
			// separate, and it starts unpositioned.
			m_list = clone.m_list;
			m_segments = clone.m_segments;
			m_realLength = clone.m_realLength;
			m_virtualLength = clone.m_virtualLength;

			m_index = -1;
		}

		/// <summary> Number of segments in this list</summary>
		public long Count { get { return m_segments != null ? m_segments.Length : m_list.Count; } }

		/// <summary> Position (real absolute physical position in file) </summary>
		public long RealPosition { get { return this.m_realPos; } }

		/// <summary> Size of the file (real absolute physical size of file) </summary>
		public long RealLength { get { return this.m_realLength; } set { this.m_realLength = value; } }

		/// <summary> Position (logical position relative to the start of the segment) </summary>
		public long VirtualPosition { get { return this.m_virtualPos; } }

		/// <summary> Length of the segment (logical sum of all parts) </summary>
		public long VirtualLength { get { return this.m_virtualLength; } }

		public void Clear()
		{
			// Clear the list
			m_list.Clear();
			m_current = Segment.Empty;
			m_segments = null;
			// -1 marks a length as unknown. Add raises m_realLength to the end of the furthest
			// segment, and Compute sets the virtual length.
			this.m_realLength = this.m_virtualLength = -1L;
		}

		public void Add(long position, long length)
		{
			this.Add(new Segment(position, length));
		}

		internal void Add(Segment segment)
		{
			// Once Compute has run, the list is frozen until Clear.
			if (this.m_segments != null) throw new InvalidOperationException("Cannot add segment to a computed list. Call Clear() before Add()");

			if (!this.m_current.IsEmpty)
			{ // we already have a previous added element
				// Segments must arrive in order of Start. Overlap is checked, and merging done,
				// only against the last segment added.
				if (segment.Start < this.m_current.Start) throw new ArgumentException("You cannot add a segment before one already added (" + segment.Start.ToString() + " < " + this.m_current.Start.ToString() + ")", "segment");
				if (this.m_current.Collides(segment))
				{ // if collides: merge!
					m_list.RemoveAt(this.m_list.Count - 1); // remove current
					segment = segment + this.m_current; // combine them
				}
			}

			// Add segment to list
			m_list.Add(segment);
			m_current = segment;

			// Update length
			long end = segment.Start + segment.Length;
			if (end > this.m_realLength) this.m_realLength = end;
		}

		public void Compute()
		{
			// Already computed for the same number of segments, so there is nothing to redo.
			if (this.m_segments != null && this.m_segments.Length == this.m_list.Count) return;

			// Compute relative position of all segments
			long pos = 0;
			m_segments = new Segment[this.m_list.Count];
			for(int i=0;i<m_segments.Length;i++)
			{
				Segment s = this.m_list[i];
				// Relative is the running sum of the previous lengths. For {100,10}, {200,20},
				// {250,5} this gives Relative 0, 10, 30 and a virtual length of 35.
				s.Relative = pos;
				pos += s.Length;
				this.m_segments[i] = s;
			}
			this.m_virtualLength = pos;
			// Compute step to next each segment
			for (int i = 0; i < this.m_segments.Length - 1; i++)
			{
				// Gap from this segment's last byte to the next start: 200 - 109 - 1 = 90 bytes.
				// The last segment keeps 0.
				this.m_segments[i].ToNext = this.m_segments[i + 1].Start - this.m_segments[i].End - 1;
			}
			// Compute realLength
			if (this.m_realLength <= 0) this.m_realLength = this.m_current.Start + this.m_current.Length;
			// From here on, m_current holds the read cursor's segment, not the last one added.
			m_current = Segment.Empty;
		}

		/// <summary>
		/// Translates a logical position to an actual physical position in file
		/// </summary>
		/// <param name="position">Logical position</param>
		/// <returns>Physical, real offset if found, or -1</returns>
		public long VirtualToReal(long position)
		{
			// Before Compute the virtual length is -1, so every position returns -1.
			if (position < 0 || position > this.m_virtualLength) return -1;
			if (position == this.m_virtualLength) return m_realLength; // virtual EOF is at real EOF

			// Linear walk over the segments: in the example above, virtual 15 is 5 bytes into the
			// second segment, real 205.
			long n = position;
			for (int i = 0; i < this.m_segments.Length; i++)
			{
				long length = this.m_segments[i].Length;
				if (length > n)  // found it!
					return this.m_segments[i].Start + n;
				n -= length;
			}
			return -1;
		}

		/// <summary>
		/// Translates an actual physical position in file to the "virtual" position in a simple stream without holes
		/// </summary>
		/// <param name="position">Physical position in file</param>
		/// <returns>Logical position if found, or -1</returns>
		public long RealToVirtual(long position)
		{
			int i = FindSegment(position);
			if (i < 0) return -1;

			Segment current = this.m_segments[i];
			// Real 205 gives 205 - 200 + 10 = 15.
			return position - current.Start + current.Relative;
		}

		/// <summary>
		/// Find the segment that span a real physical position
		/// </summary>
		/// <param name="position">Position to find</param>
		/// <returns>Index of the segment that spans the position, or -1 if there are none</returns>
		public int FindSegment(long position)
		{
			if (position < 0 || position >= this.m_realLength) return -1;
			// Segments are sorted by Start, so the first one ending at or after the position is
			// the only candidate. A position in the gap before it belongs to no segment.
			for(int i=0; i < this.m_segments.Length; i++)
			{
				Segment seg = this.m_segments[i];
				if (seg.End >= position)
				{
					if (seg.Start > position) return -1;
					if ((seg.Start + seg.Length) <= position) return -1;
					return i;
				}
			}
			return -1;
		}

		public int FindNextSegment(long position)
		{
			if (position < 0 || position >= this.m_realLength) return -1;
			for (int i = 0; i < this.m_segments.Length; i++)
			{
				Segment seg = this.m_segments[i];
				// Unlike FindSegment, a position in a gap yields the segment that follows it.
				if (seg.End >= position) return i;
			}
			return -1;
		}

		public bool IsInside(long position)
		{
			return this.RealToVirtual(position) != -1L;
		}

		public long Reset(Stream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			// Requires Compute and at least one segment.
			m_index = 0;
			m_current = m_segments[m_index];
			m_virtualPos = 0L;
			m_realPos = m_current.Start;
			m_remaining = m_current.Length;
			m_realPos = stream.Seek(m_realPos, SeekOrigin.Begin);
			return m_realPos;
		}

		public int ReadNext(Stream stream, byte[] buffer, int offset, int count)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			// -1 means the cursor is past the last segment or was never positioned; reads return 0
			// until Reset or SeekAt.
			if (m_index == -1) return 0;

			int r = 0;
			while (count > 0)
			{
				if (m_remaining > 0)
				{ // On est dans un segment valide, on lit dans les limites du segment et de la zone
					int toRead = count < m_remaining ? count : (int)m_remaining;
					int read = stream.Read(buffer, offset, toRead);
					if (read < 0) return r; // end of file !!
					r += read;
					offset += read;
					m_remaining -= read;
					m_virtualPos += read;
					m_realPos += read;
					// A short read from the file ends the call, and the cursor stays inside the
					// segment.
					if (read < toRead) return r; // end of file
					count -= read;
					// When a request ends exactly at a segment's end, the loop still moves to the
					// next segment and skips the gap before returning, so the stream stays on the
					// next byte to read.
					if (count == 0 && m_remaining > 0) return r; // on a fini de lire
				}

				// passage au prochain segment
				if (m_current.ToNext > 0)
				{
					if (m_index + 1 >= m_segments.Length)
					{
						m_index = -1;
						return r;
					}
					// Skips the gap bytes between the two segments.
					stream.Seek(m_current.ToNext, SeekOrigin.Current); // on saute dans le prochain segment
				}

				++m_index;
				if (m_index >= m_segments.Length)
				{
					// plus de segments, on the réinitialise pour la prochaine lecture et on retourne ce qu'on a lu jusqu'à présent
					m_index = -1;
					m_current = Segment.Empty;
					// After the last segment, the stream is left at the physical end of the file.
					m_realPos = stream.Seek(0, SeekOrigin.End); // on se positionne en fin de fichier
					return r;
				}
				m_current = m_segments[m_index];
				m_realPos = m_current.Start;
				m_remaining = m_current.Length;
			}
			return r;
		}

		public long Skip(Stream stream, long count)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			if (m_index == -1) return 0L;

			long skipped = 0;
			while(count > 0)
			{
				if (m_remaining > 0)
				{ // on est dans un segment
					long toSkip = count < m_remaining ? count : m_remaining;
					// Never skips past the real end of the file.
					if ((m_realPos + toSkip) >= m_realLength) toSkip = m_realLength - m_realPos;
					long r = stream.Seek(toSkip, SeekOrigin.Current);
					skipped += toSkip;
					m_remaining -= toSkip;
					m_virtualPos += toSkip;
					m_realPos = r;
					count -= toSkip;
					if (count == 0 && m_remaining > 0) return skipped; // on a fini de lire
				}

				// passage au prochain segment
				if (m_current.ToNext > 0)
				{
					if (m_index + 1 >= m_segments.Length)
					{
						m_index = -1;
						m_current = Segment.Empty;
						return skipped;
					}
					stream.Seek(m_current.ToNext, SeekOrigin.Current);
					// Gap bytes are added to the result, so it counts physical bytes passed, not
					// only virtual ones.
					skipped += m_current.ToNext;
				}

				++m_index;
				if (m_index >= m_segments.Length)
				{
					// plus de segments, on the réinitialise pour la prochaine lecture et on retourne ce qu'on a lu jusqu'à présent
					m_index = -1;
					m_current = Segment.Empty;
					m_realPos = stream.Seek(0, SeekOrigin.End); // on se positionne en fin de fichier
					return skipped;
				}
				m_current = m_segments[m_index];
				m_realPos = m_current.Start;
				m_remaining = m_current.Length;
			}
			return skipped;
		}

		public long Seek(Stream stream, long position, SeekOrigin origin)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			switch (origin)
			{
				// Begin and End take real file positions, and from the end a positive offset
				// counts backwards. Current skips virtual bytes and returns the real position.
				case SeekOrigin.Begin: return SeekAt(stream, position);
				case SeekOrigin.Current: this.Skip(stream, (int)position); return stream.Position;
				case SeekOrigin.End: return SeekAt(stream, m_realLength - position);
			}
			throw new ArgumentException("Unknown origin '" + origin.ToString() + "'", "origin");
		}

		public long SeekAt(Stream stream, long position)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			// The position is a real one and must lie inside the file.
			if (position < 0 || position >= this.m_realLength) throw new ArgumentOutOfRangeException("position", position, "Position must be inside the file");

			int i = this.FindSegment(position);
			if (i >= 0)
			{ // position is inside a known segment
				m_realPos = stream.Seek(position, SeekOrigin.Begin); // physical position has not changed
				m_index = i;
				m_current = this.m_segments[m_index];
				long d = position - m_current.Start;
				m_virtualPos = d + m_current.Relative;
				m_remaining = m_current.Length - d;
			}
			else
			{
				// In a gap the cursor moves forward to the start of the next segment: in the
				// example, 150 lands on 200, virtual 10.
				i = this.FindNextSegment(position);
				if (i== -1)
				{ // position is in the last portion of the file that is not segmented (or in an empty file)
					m_realPos = stream.Seek(0, SeekOrigin.End); // physical position is at physical eof
					// Past the last segment, both positions go to the end of the file, and reads
					// return 0.
					m_virtualPos = this.m_virtualLength; // virtual position is at virtual eof
					// reset segment pos
					m_index = -1;
					m_current = Segment.Empty; // not in any known segment
				}
				else
				{ // we need to switch to the next segment
					m_index = i;
					m_current = this.m_segments[m_index];
					m_realPos = stream.Seek(m_current.Start, SeekOrigin.Begin);
					m_virtualPos = m_current.Relative; // we are at the start of the segment
					m_remaining = m_current.Length; // offset is at the start of the segment
				}
			}
			return m_realPos;
		}

		private Segment[] m_segments;
		private List<Segment> m_list;
		private Segment m_current; // current segment during the construction when calling Add()
		private long m_realLength;
		private long m_virtualLength;

		private long m_index; // index of the current segment
		private long m_realPos; // real/physical position of the cursor in current segment
		private long m_virtualPos; // virtual/logical position of the cursor in the stream
		private long m_remaining; // remaining bytes to the end of the segment

	}
}
