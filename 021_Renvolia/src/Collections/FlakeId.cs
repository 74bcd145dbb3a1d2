namespace Renvolia.Collections
{
	using System;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	/// <summary>Represents a 128-bit Flake identifier</summary>
	public struct FlakeId : IEquatable<FlakeId>, IComparable<FlakeId>
	{
		/// <summary>Empty id (zero)</summary>
		public static readonly FlakeId Empty;

		/// <summary>Timestamp of this ID  (Epoch, in Ticks)</summary>
		private readonly long m_timestamp;
		/// <summary>Worker Id (48-bits) and sequence (16-bits)</summary>
		private readonly ulong m_workerAndSequence;

		/// <summary>Creates a new FlakeId from a timestamp, worker id and sequence</summary>
		/// <param name="timestamp">#bits 64..127: Timestamp</param>
		/// <param name="workerId">#bits 16..63: Worker Id</param>
		/// <param name="sequenceId">#bits 0..15: Sequence #</param>
		public FlakeId(long timestamp, long workerId, int sequenceId)
		{
			m_timestamp = timestamp;
			// The worker id moves into bits 16..63 and the sequence is masked to 16 bits so it
			// cannot spill into the worker field. Example: worker 5 with sequence 3 gives 0x50003.
			// Worker bits above bit 47 are shifted out.
			m_workerAndSequence = (((ulong)workerId) << 16) | (((ulong)sequenceId) & 0xFFFFul);
		}

		/// <summary>Parses an existing Guid into a FlakeId</summary>
		/// <param name="value">Guid that should contain a Flake id</param>
		public FlakeId(Guid value)
		{
			m_timestamp = GetTimestamp(value);
			var workerId = GetWorkerId(value);
			m_workerAndSequence = (((ulong)workerId) << 16) | (((ulong)GetSequenceId(value)) & 0xFFFFul);
		}

		/// <summary>Parses an existing byte[] into a FlakeId</summary>
		/// <param name="bytes">byte[] that should contain a Flake id</param>
		public FlakeId(byte[] bytes)
			: this(new Guid(bytes))
		{
		}

		/// <summary>Get the timestamp element of the Flake Id (in ticks, since Epoch)</summary>
		public long Timestamp { get { return m_timestamp; } }

		/// <summary>Get the worker id (or datacenter id, ...) element of the FlakeId</summary>
		public long WorkerId { get { return (long)(m_workerAndSequence >> 16); } }

		/// <summary>Get the sequence id element of the FlakeId</summary>
		public int SequenceId { get { return (int)(m_workerAndSequence & 0xFFFFul); } }

		/// <summary>
		/// Reads the raw in-memory bytes of the Guid. Bytes 0..3 are reversed because the first
		/// field is stored as a little-endian int, and the pairs 4/5 and 6/7 are swapped because
		/// those two fields are stored as little-endian shorts.
		/// </summary>
		internal static unsafe long GetTimestamp(Guid value)
		{
			byte* p = (byte*)(&value);
			return
					(((long)p[3]) << 56)
				|	(((long)p[2]) << 48)
				|	(((long)p[1]) << 40)
				|	(((long)p[0]) << 32)
				|	(((long)p[5]) << 24)
				|	(((long)p[4]) << 16)
				|	(((long)p[7]) << 8)
				| p[6];
		}

		/// <summary>
		/// Bytes 8..13 are read high byte first, the same order in which MakeGuid passes its
		/// trailing worker bytes.
		/// </summary>
		internal static unsafe long GetWorkerId(Guid value)
		{
			byte* p = (byte*)(&value);
			return
					(((long)p[8]) << 40)
				|	(((long)p[9]) << 32)
				|	(((long)p[10]) << 24)
				|	(((long)p[11]) << 16)
				|	(((long)p[12]) << 8)
				| p[13];
		}

		/// <summary>
		/// The sequence sits in the last two bytes, high byte first.
		/// </summary>
		internal static unsafe int GetSequenceId(Guid value)
		{
			byte* p = (byte*)(&value);
			return (p[14] << 8)
				| p[15];
		}


		public override bool Equals(object obj)
		{
			return obj is FlakeId && Equals((FlakeId)obj);
		}

		public override int GetHashCode()
		{
			return m_timestamp.GetHashCode() ^ m_workerAndSequence.GetHashCode();
		}

		public bool Equals(FlakeId other)
		{
			return m_timestamp == other.m_timestamp && m_workerAndSequence == other.m_workerAndSequence;
		}

		public static bool operator ==(FlakeId left, FlakeId right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(FlakeId left, FlakeId right)
		{
			return !left.Equals(right);
		}

		/// <summary>
		/// The timestamp is compared first, so ids sort by creation time. Ties are broken by worker
		/// id, then by sequence, since both are packed into the second word.
		/// </summary>
		public int CompareTo(FlakeId other)
		{
			int r = m_timestamp.CompareTo(other.m_timestamp);
			if (r != 0) return r;
			return m_workerAndSequence.CompareTo(other.m_workerAndSequence);
		}

		#region Conversions...

		public Guid ToGuid()
		{
			return FlakeIdGenerator.MakeGuid(this.Timestamp, this.WorkerId, this.SequenceId);
		}

		public static implicit operator Guid(FlakeId value)
		{
			return value.ToGuid();
		}

		public static implicit operator FlakeId(Guid value)
		{
			return new FlakeId(value);
		}

		public byte[] ToByteArray()
		{
			return ToGuid().ToByteArray();
		}

		#endregion

		#region Formatting...

		public unsafe string ToBase62String()
		{
			// The signed timestamp is reinterpreted as unsigned so both 64-bit halves can be
			// passed to the encoder.
			return Base62Encoding.Encode((ulong) m_timestamp, m_workerAndSequence, Base62FormattingOptions.MixedCase | Base62FormattingOptions.Fixed);
		}

		public unsafe string ToBase62String(Base62FormattingOptions options)
		{
			return Base62Encoding.Encode((ulong) m_timestamp, m_workerAndSequence, options);
		}

		public override string ToString()
		{
			return ToString("Z", null);
		}

		public string ToString(string format)
		{
			return ToString(format, null);
		}

		public string ToString(string format, IFormatProvider provider)
		{
			// A null or empty format falls back to "Z" and longer formats are rejected. Any other
			// single letter goes to Guid.ToString, which throws FormatException for specifiers it
			// does not know.
			if (String.IsNullOrEmpty(format)) format = "Z";
			if (format.Length != 1) throw new FormatException("Invalid FlakeId format specification");

			switch (format[0])
			{
				case 'Z':
					return ToBase62String(Base62FormattingOptions.MixedCase | Base62FormattingOptions.Fixed);
				case 'z':
					return ToBase62String(Base62FormattingOptions.LowerCase | Base62FormattingOptions.Fixed);
				default:
					return ToGuid().ToString(format, provider);
			}
		}

		#endregion

	}

	/// <summary>Generates Flake Identifier (128-bit id with ordering)</summary>
	/// <remarks>Each instance is tied to a specific worker id. Members of this class are thread-safes.</remarks>
	[System.Diagnostics.DebuggerDisplay("WorkerId={WorkerId}, Seq={SequenceId}, Clock={Clock}")]
	public class FlakeIdGenerator
	{

		/// <summary>
		/// This works even though it is declared before TimeOrigin, because TimeOrigin is a
		/// constant and is already set at initialization. The long overload takes it as raw ticks,
		/// with no UTC conversion.
		/// </summary>
		public static readonly Func<long> UtcTicksGenerator = FlakeIdGenerator.EpochTicksGenerator(TimeOrigin);

		private const long TimeOrigin = 634609728000000000; // 2012-01-01T00:00:00

		/// <summary>Generates a new FlakeId generator, with an explicit worker id</summary>
		/// <param name="workerId">Id of the worker / computer instance / datacenter</param>
		/// <remarks>The <paramref name="workerId"/> is folded into 48 bits of the resulting Id, next to a 64-bit millisecond timestamp and a 16-bit sequence counter.
		/// If you only have a small number of instances generate IDs, you should use the bit layout to reserve some space in the id and embed the "instance id".
		/// If you don't need that, then you can just give a random value that is guaranted to be different for each instance (ex: you could generate a random number at startup, cache it in a file and use it for the lifetime of your app)</remarks>
		/// <example>FlakeIdGenerator idGen = new FlakeIdGenerator(rng.Next());</example>
		public FlakeIdGenerator(long workerId)
			: this(workerId, FlakeIdGenerator.UtcTicksGenerator)
		{ }

		/// <summary>
		/// A private lock object means outside code cannot take the same lock as ComputeNext.
		/// </summary>
		private object Lock { get; } = new();

		/// <summary>Generates a new FlakeId generator instance</summary>
		/// <param name="workerId">Id of the worker / computer instance / datacenter</param>
		/// <param name="timer">Delegate returning number of milliseconds since the custom epoch (see <seealso cref="EpochTicksGenerator(DateTime)"/>)</param>
		/// <remarks>The resulting Id is composed of a 64-bit millisecond timestamp, 48 bits for the <paramref name="workerId"/>, and 16 bits for a (per-instance) monotonically increasing sequence.
		/// If you only have a small number of computers or services generating ids, then you should devise yourself a fixed and constant id that is guaranted to be unique for all instances (its upper 16 bits are folded into the lower 48 bits).
		/// If you don't need that, then you can just give a random value that is guaranted to be different for each instance (ex: you could generate a random number at startup, cache it in a file and use it for the lifetime of your app)</remarks>
		/// <example>FlakeIdGenerator idGen = new FlakeIdGenerator(rng.Next(), FlakeIdGenerator.EpochTicksGenerator(EPOCH));</example>
		public FlakeIdGenerator(long workerId, Func<long> timer)
		{
			Contract.Positive(workerId, nameof(workerId));
			Contract.NotNull(timer, nameof(timer));
			// Folds bits 48..63 into the low 48 bits so the value fits the worker field. Example:
			// 0x0001000000000005 gives 5 ^ 1 = 4.
			this.WorkerId = ((workerId & 0x0000FFFFFFFFFFFFL) ^ (workerId >> 48));
			this.Clock = timer;
		}

		/// <summary>Id of the current worker</summary>
		public long WorkerId { get; }

		/// <summary>Delegate returning number of timestamp elapsed since the custom epoch</summary>
		public Func<long> Clock { get; }

		/// <summary>Sequence of the last generated Id</summary>
		internal int SequenceId { get; private set; }

		/// <summary>Timestamp of the last used clock tick</summary>
		internal long Ticks { get; private set; }

		/// <summary>Generates a new FlakeId</summary>
		/// <returns>Previously not used FlakeId, guaranted to be unique accross space and time</returns>
		public FlakeId Next()
		{
			this.ComputeNext(out long timestamp, out int seq);
			return new FlakeId(timestamp, this.WorkerId, seq);
		}

		/// <summary>Generates a new Id on a native Guid structure</summary>
		/// <returns>Previously not used Guid</returns>
		public Guid NextGuid()
		{
			this.ComputeNext(out long timestamp, out int seq);
			return FlakeIdGenerator.MakeGuid(timestamp, this.WorkerId, seq);
		}

		/// <summary>Generates a new Id as a byte[] buffer</summary>
		/// <returns>Newly allocated byte[16]</returns>
		public byte[] NextBytes()
		{
			var buffer = new byte[16];
			this.WriteNext(buffer, 0);
			return buffer;
		}

		/// <summary>Generates a new Flake Id and returns it as a Base62 string</summary>
		/// <returns>Id encoded in base 62</returns>
		/// <remarks>The resulting string will contain only digits [0-9], uppercase letters [A-Z] and lowercase letters [a-z] and fit in a 22-characters buffer.</remarks>
		public string NextId()
		{
			this.ComputeNext(out long timestamp, out int seq);
			// This builds the same second word as the FlakeId constructor. The sequence is always
			// 0..0xFFFF here, so it needs no mask.
			return Base62Encoding.Encode((ulong) timestamp, ((ulong) this.WorkerId << 16) | (uint) seq, Base62FormattingOptions.MixedCase | Base62FormattingOptions.Fixed);
		}

		/// <summary>Generates a new Id and write it at the specified offset into a buffer</summary>
		/// <param name="buffer">Buffer large enough for a Guid (16 bytes)</param>
		/// <param name="offset">Offset in the buffer where the bytes will be written</param>
		/// <returns>Offset in the buffer just after the added id</returns>
		public unsafe int WriteNext(byte[] buffer, int offset)
		{
			if (buffer == null) throw new ArgumentNullException(nameof(buffer));
			if (offset < 0 || offset + 16 > buffer.Length) throw new ArgumentException("Buffer is too small", nameof(buffer));

			ComputeNext(out long timestamp, out int seq);

			// Pinning keeps the array from moving while MakeId writes through the pointer.
			fixed (byte* p = buffer)
			{
				FlakeIdGenerator.MakeId(p + offset, timestamp, this.WorkerId, seq);
			}

			return offset + 16;
		}

		/// <summary>Builds a delegate that fetches the current system time, up to millisecond precision, relative to a custom epoch</summary>
		/// <param name="epoch">Date of the custom epoch</param>
		/// <returns>Delegate that return the number of milliseconds elapsed since the custom <paramref name="epoch"/></returns>
		public static Func<long> EpochTicksGenerator(DateTime epoch)
		{
			// ToUniversalTime shifts Local and Unspecified dates by the local offset and leaves
			// Utc dates unchanged.
			var ticks = epoch.ToUniversalTime().Ticks;
			// Dividing by 10,000 turns 100 ns ticks into milliseconds. Example: one second after
			// the epoch is 10,000,000 ticks, which gives 1000.
			return () => (HiPerfTimer.UtcNowTicks - ticks) / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>Builds a delegate that fetches the current system time, up to millisecond precision, relative to a custom epoch</summary>
		/// <param name="ticks">Offset in ticks of the custom epoch</param>
		/// <returns>Delegate that return the number of milliseconds elapsed since the custom <paramref name="ticks"/></returns>
		public static Func<long> EpochTicksGenerator(long ticks)
		{
			return () => (HiPerfTimer.UtcNowTicks - ticks) / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>Generates a new index, and writes it to the specifed arguments</summary>
		/// <param name="timestamp">Millisecond timestamp relative to the epoch</param>
		/// <param name="seq">Sequence number</param>
		/// <remarks>Generated Id are guaranted to be unique per instance. The id also contains the timestamp relative to the epoch and a sequence number, to help with consistent ordering/indexing.</remarks>
		private void ComputeNext(out long timestamp, out int seq)
		{
			// The clock is read outside the lock. A thread that read an earlier time but gets the
			// lock later falls into the else branch and reuses Ticks, so the timestamp never goes
			// backward.
			var time = this.Clock();

			lock (this.Lock)
			{
				if (time > this.Ticks)
				{ // new milliseconde, or internal clock moved forward
					this.Ticks = time;
					this.SequenceId = 0;
					seq = 0;
				}
				else
				{ // previous (or same?) ms
					// When the clock stalls or steps back, the last timestamp is reused and only
					// the sequence grows. This keeps the ids of one instance increasing.
					time = this.Ticks;
					seq = ++this.SequenceId;
					// After 65,536 ids in the same millisecond, the timestamp moves one
					// millisecond past the clock and the sequence restarts at 0. Later calls keep
					// using Ticks until the real clock passes it.
					if (seq == 0x10000)
					{ // overflow
						this.Ticks = ++time; // burn one ms
						this.SequenceId = seq = 0;
					}
				}
			}

			timestamp = time;
		}

		/// <summary>
		/// The timestamp fills the int and the two shorts, and the unchecked casts keep only the
		/// low bits of each shift. Example: 0x0000000100020003 gives the fields 1, 2 and 3.
		/// </summary>
		internal static Guid MakeGuid(long timestamp, long workerId, int seqId)
		{
			return new Guid(
				unchecked((int)(timestamp >> 32)),
				unchecked((short)(timestamp >> 16)),
				unchecked((short)(timestamp)),
				(byte)(workerId >> 40),
				(byte)(workerId >> 32),
				(byte)(workerId >> 24),
				(byte)(workerId >> 16),
				(byte)(workerId >> 8),
				(byte)(workerId),
				(byte)(seqId >> 8),
				(byte)(seqId)
			);
		}

		/// <summary>
		/// Writes all three fields as raw big-endian bytes, so comparing the buffers byte by byte
		/// follows the order timestamp, worker, sequence for non-negative timestamps. The first
		/// eight bytes differ from Guid.ToByteArray, which stores the first three Guid fields
		/// little-endian.
		/// </summary>
		internal static unsafe void MakeId(byte* ptr, long ticks, long workerId, int seq)
		{
			// TimestampId (64 bits)
			ptr[0] = (byte)(ticks >> 56);
			ptr[1] = (byte)(ticks >> 48);
			ptr[2] = (byte)(ticks >> 40);
			ptr[3] = (byte)(ticks >> 32);
			ptr[4] = (byte)(ticks >> 24);
			ptr[5] = (byte)(ticks >> 16);
			ptr[6] = (byte)(ticks >> 8);
			ptr[7] = (byte)(ticks);
			// WorkerId (48 bits)
			ptr[8] = (byte)(workerId >> 40);
			ptr[9] = (byte)(workerId >> 32);
			ptr[10] = (byte)(workerId >> 24);
			ptr[11] = (byte)(workerId >> 16);
			ptr[12] = (byte)(workerId >> 8);
			ptr[13] = (byte)(workerId);
			// Sequence (16 bits)
			ptr[14] = (byte)(seq >> 8);
			ptr[15] = (byte)(seq & 0xFF);

		}

		#region Global Helpers

		/// <summary>
		/// Incremented atomically on each FromComputer call, so two generators in the same process
		/// get different keys and different worker ids.
		/// </summary>
		static int s_generatorCounter = 0;

		private static byte[] GetMacAddressBytes()
		{
			// Returns null when no ethernet adapter reports a MAC address. The key is then built
			// from the other parts alone.
			return HardwareInfo.EnumNetworkAdapters()
				.Where((adapter) => adapter.Type == "ethernet" && adapter.MAC != null)
				.Select((adapter) => adapter.MAC)
				.FirstOrDefault();
		}

		private static string GetMacAddress()
		{
			var mac = GetMacAddressBytes();
			if (mac == null) return null;
			return Renvolia.Networking.IPAddressHelpers.MACAddressToString(mac);
		}

		/// <summary>Initializes a new FlakeIdGenerator instance that will generate unique instances for this computer / application</summary>
		/// <returns>Instance of a FlakeIdGenerator that can be used to generate unique ids</returns>
		/// <remarks>If running in a multi-instance scenario, you must give each instance a unique id via the other constructor (for ex: from a configuration file)</remarks>
		public static FlakeIdGenerator FromComputer(DateTime? epoch = null)
		{ // generate ids based on the computer name, main mac address, process id and a per-process generator counter
			// Falls back to Environment.MachineName when the fully qualified name lookup returns
			// null.
			string machineName = HardwareInfo.GetComputerNamePhysicalDnsFullyQualified() ?? Environment.MachineName;
			string macAddress = FlakeIdGenerator.GetMacAddress();
			int pid = HardwareInfo.CurrentProcessId;
			int index = Interlocked.Increment(ref s_generatorCounter);

			string key = $"{machineName}:{macAddress}:{pid}:{index}";

			ulong id = Renvolia.IO.Hashing.Fnv1aHash64.FromBytes(Encoding.UTF8.GetBytes(key));
			// Folds the top 16 bits of the hash into the low 48. The result is below 2^48, so the
			// constructor's own fold leaves it unchanged.
			id = (id >> 48) ^ (id & 0xFFFFFFFFFFFFUL);
			var generator = epoch == null ? FlakeIdGenerator.UtcTicksGenerator : FlakeIdGenerator.EpochTicksGenerator(epoch.Value);
			return new FlakeIdGenerator((long) id, generator);
		}

		#endregion

	}

}
