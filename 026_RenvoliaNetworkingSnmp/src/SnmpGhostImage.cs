/*
 * Loads a recorded SNMP walk into an in-memory OID tree and answers Get, GetNext and Set requests
 * from it as a live agent would. Loading resets the tree, picks one of two block layouts from the
 * first block, and inserts each decoded block through SnmpNode.AddChild, which also chains leaves
 * in file order. Process looks up each requested OID in the tree and forges a response carrying
 * the first error and its 1-based index. It can optionally drop requests at random or delay the
 * reply. Failed and ErrorMessage record the last load outcome, and Process refuses to run while
 * the image is failed or unloaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Tools;

namespace Renvolia.Networking.Snmp
{
	/// <summary>SNMP Image dump from a printer or server</summary>
	[DebuggerDisplay("Path={Path}, Error={ErrorMessage}")]
	public sealed class SnmpGhostImage
	{

		/// <summary>
		/// Backing value for ErrorRatio; zero or less disables random dropping.
		/// </summary>
		private int m_errorRatio;

		public SnmpGhostImage()
			: this(null, TimeSpan.Zero)
		{ }

		public SnmpGhostImage(string? path)
			: this(path, TimeSpan.Zero)
		{ }

		/// <summary>
		/// With a null path nothing is loaded and Root stays null, so Process throws until Load is
		/// called.
		/// </summary>
		public SnmpGhostImage(string? path, TimeSpan roundTrip)
		{
			this.Roundtrip = roundTrip;
			if (path != null)
			{
				Load(path);
			}
		}

		public SnmpGhostImage(Stream stream, string? pathHint = null, TimeSpan roundTrip = default)
		{
			this.Roundtrip = roundTrip;
			Load(stream, pathHint);
		}

		/// <summary>
		/// Null before the first load and after Unload or Fail.
		/// </summary>
		private SnmpNode Root { get; set; } = null!;

		/// <summary>
		/// Tail of the leaf chain being built. Each new SnmpLeaf links itself after it, so it must
		/// be cleared before a load starts a fresh tree.
		/// </summary>
		internal SnmpLeaf LastLeaf { get; set; } = null!;

		public bool Failed { get; private set; }
		public string? ErrorMessage { get; private set; }

		private Lazy<Random> Rnd { get; set; } = null!;

		public string? Path { get; set; }
		/// <summary>
		/// Rnd is created only for a positive value, and Process reads it only when ErrorRatio is
		/// positive, so it is never dereferenced while unset.
		/// </summary>
		public int ErrorRatio
		{
			get { return m_errorRatio; }
			set
			{
				m_errorRatio = value;
				if (value > 0) Rnd = new Lazy<Random>(() => new Random(), LazyThreadSafetyMode.PublicationOnly);
			}
		}

		public TimeSpan Roundtrip { get; set; }

		/// <summary>
		/// Drops any loaded tree and marks the image as failed, so later calls to Process throw
		/// IOException with this message.
		/// </summary>
		public void Fail(string errorMessage)
		{
			if (this.Root != null) Unload();
			this.Failed = true;
			this.ErrorMessage = errorMessage;
		}

		public bool Load(string path)
		{
			if (this.Root != null) Unload();
			this.Path = path;
			var inf = new FileInfo(path);
			if (!inf.Exists)
			{
				this.Failed = true;
				this.ErrorMessage = "FileNotFound";
				return false;
			}
			try
			{
				// Files up to 512 KiB (524288 bytes) are read whole and parsed from a slice;
				// larger ones are parsed from a FileStream.
				if (inf.Length <= 512 * 1024)
				{	// small file -> read directly in memory
					var buffer = File.ReadAllBytes(this.Path);
					LoadInternal(buffer.AsSlice());
				}
				else
				{	// big file -> replay
					using (var stream = new FileStream(this.Path, FileMode.Open, FileAccess.Read))
						LoadInternal(stream);
				}
				this.Failed = false;
				this.ErrorMessage = null;
				return true;
			}
			catch (Exception e)
			{
				// Errors are reported through Failed and the exception type name instead of being
				// thrown. Fatal errors are the exception and are rethrown after the state is
				// recorded.
				this.Failed = true;
				this.ErrorMessage = e.GetType().Name;
				if (e.IsFatalError()) throw;
				return false;
			}
		}

		public bool Load(Stream stream, string? pathHint = null)
		{
			if (this.Root != null) Unload();
			// Path falls back to the FileStream name, then to "memory:", which Reload treats as
			// not reloadable.
			this.Path = pathHint ?? (stream as FileStream)?.Name ?? "memory:";

			if (!stream.CanRead)
			{
				this.Failed = true;
				return false;
			}

			try
			{
				LoadInternal(stream);
				this.Failed = false;
				return true;
			}
			catch (Exception e)
			{
				this.Failed = true;
				this.ErrorMessage = e.GetType().Name;
				if (e.IsFatalError()) throw;
				return false;
			}
		}

		private void LoadInternal(Stream input)
		{
			// A MemoryStream is copied to an array and sent through the slice parser, which also
			// throws when no block format can be detected.
			if (input is MemoryStream ms)
			{
				LoadInternal(ms.ToArray().AsSlice());
				return;
			}

			this.LastLeaf = null!;
			this.Root = new SnmpNode(0);
			long fileSz = input.Length;
			long offset = 0; // on maintient un offset pour ne pas rescanner tout le fichier depuis le disque dur
			int format = -1; // 0: format recent, 1: ancien format avec position des datablocks ajoutÃ©e au dÃ©but
			// Loops while more than one byte remains. For example, in a 100-byte file with 40-byte
			// older-layout blocks, offset goes to 48 and then 96, and the next read fails and ends
			// the loop.
			while (offset < fileSz - 1)
			{// pos: offset (8bytes) + 0..9 (varint32), ver: 0..10 (varbig), size: 0..9 (varint32)

				SnmpDataBlock? data = null;

				// The first block fixes the format. The newer layout is tried first; if it fails,
				// the position is rewound to the block start and the older layout is tried. Later
				// blocks use only the detected layout, and any read failure ends the load.
				if (format == -1)
				{
					// on va auto-detecter le format en testant le nouveau
					if (SnmpDataBlock.TryRead(input, out data))
					{
						format = 0;
					}
					else
					{
						// retenter en ancien
						input.Seek(offset, SeekOrigin.Begin);
						if (SnmpDataBlock.TryRead(input, out data, out _, out _, out _))
						{
							format = 1;
						}
						else
						{
							break; // -> end
						}
					}
				}
				else if (format == 0)
				{
					if (!SnmpDataBlock.TryRead(input, out data)) break; // -> end
				}
				else
				{
					if (!SnmpDataBlock.TryRead(input, out data, out _, out _, out _)) break; // -> end
				}

				if (data == null) break; // -> end

				// Older-layout blocks advance the offset by 8 bytes more than their raw size,
				// matching the position prefix they carry.
				offset += data.GetRawSize() + (format == 1 ? 8 : 0);
				var path = data.GetOidArray();

				// Each block is inserted under its OID path; a repeated OID keeps the first block.
				this.Root.AddChild(this, path, 0, data);
			}
		}

		private void LoadInternal(Slice input)
		{
			var reader = new SliceReader(input);

			this.LastLeaf = null!;
			this.Root = new SnmpNode(0);
			long fileSz = input.Count;
			long offset = 0; // on maintient un offset pour ne pas rescanner tout le fichier depuis le disque dur
			int format = -1; // 0: format recent, 1: ancien format avec position des datablocks ajoutÃ©e au dÃ©but
			while (offset < fileSz - 1)
			{// pos: offset (8bytes) + 0..9 (varint32), ver: 0..10 (varbig), size: 0..9 (varint32)

				SnmpDataBlock? data = null;

				if (format == -1)
				{
					// on va auto-detecter le format en testant le nouveau
					if (SnmpDataBlock.TryRead(ref reader, out data))
					{
						format = 0;
					}
					else
					{
						// retenter en ancien
						reader.Position = (int)offset;
						if (SnmpDataBlock.TryRead(ref reader, out data, out _, out _, out _))
						{
							format = 1;
						}
						else
						{
							break; // -> end
						}
					}
				}
				else if (format == 0)
				{
					if (!SnmpDataBlock.TryRead(ref reader, out data)) break; // -> end
				}
				else
				{
					if (!SnmpDataBlock.TryRead(ref reader, out data, out _, out _, out _)) break; // -> end
				}

				if (data == null) break; // -> end

				offset += data.GetRawSize() + (format == 1 ? 8 : 0);
				var path = data.GetOidArray();

				this.Root.AddChild(this, path, 0, data);
			}
			// Unlike the stream parser, this one treats a first block that matches neither layout
			// as an error, which Load reports as InvalidDataException.
			if (format == -1) throw new InvalidDataException("Failed to autodetect format of SNMP walk file.");
		}

		public void Unload()
		{
			// Also clears the error state, so an unloaded image is not failed but has no tree, and
			// Process then throws InvalidOperationException.
			this.Root = null!;
			this.LastLeaf = null!;
			this.Failed = false;
			this.ErrorMessage = null;
		}

		public void Reload()
		{
			var path = this.Path;
			if (path != null && !path.StartsWith("memory:", StringComparison.OrdinalIgnoreCase))
			{
				Load(path);
			}
		}

		public static SnmpPacket DecodeRequest(byte[] buffer)
		{
			Contract.NotNull(buffer, nameof(buffer));
			return SnmpGhostImage.DecodeRequest(buffer.AsSlice());
		}

		public static SnmpPacket DecodeRequest(Slice buffer)
		{
			Contract.NotNull(buffer.Array, nameof(buffer));
			return SnmpPacket.Parse(buffer);
		}

		public Slice Process(Slice rawPacket, byte[] buffer)
		{
			var packet = SnmpGhostImage.DecodeRequest(rawPacket);
			var response = Process(packet);
			// A dropped request gives a default (empty) slice instead of a forged response.
			return response?.Forge(buffer) ?? default;
		}

		public SnmpPacket? Process(SnmpPacket packet)
		{
			Contract.NotNull(packet, nameof(packet));

			// Failure is checked before the null tree, so a failed image reports IOException with
			// the load error rather than InvalidOperationException.
			if (this.Failed) throw new IOException("The SNMP image file failed to load at startup (" + this.ErrorMessage + ")");
			if (this.Root == null) throw new InvalidOperationException("SNMP image not loaded or invalid dump file: " + this.Path);

			// Returning null sends no response. A drop happens when Random.Next() is at most
			// ErrorRatio, so the chance grows with ErrorRatio.
			if (ErrorRatio > 0 && this.Rnd.Value.Next() <= ErrorRatio) return null;

			// Only the first missing Get or GetNext OID sets the error and its index. Set marks
			// the request readOnly with the index left on the last entry, and other PDU types
			// leave the error unchanged.
			var err = SnmpError.noError;
			var errIdx = 0;

			int count = packet.DataBlocks.Length;
			var oids = packet.GetOidArrays();
			var blocks = new SnmpDataBlock[count];
			for (int i = 0; i < count; i++)
			{
				// Update the requests with the result whether a resource has been found or not (noSuchName if not)
				SnmpDataBlock? result = null;
				var oid = packet.GetOid(i);
				switch (packet.Request)
				{
					case PduType.Get:
						result = Root.Get(oids[i], 0);
						if (result == null && err == SnmpError.noError)
						{
							err = SnmpError.noSuchName;
							errIdx = i;
						}
						break;
					case PduType.GetNext:
						result = Root.GetNext(oids[i], 0);
						if (result == null && err == SnmpError.noError)
						{
							err = SnmpError.noSuchName;
							errIdx = i;
						}
						break;
					case PduType.Set:
						result = null;
						err = SnmpError.readOnly;
						errIdx = i;
						break;
				}
				// Unresolved entries are answered with a block holding just the requested OID, so
				// the response keeps one block per request.
				blocks[i] = result ?? new SnmpDataBlock(oid);
			}

			// The error index is 1-based and zero when there is no error. For example, a missing
			// second OID out of three gives noSuchName with index 2.
			var response = SnmpPacket.CreateResponsePacket(
				community: packet.Community,
				packetId: packet.PacketId,
				errStatus: err,
				errIndex: err == SnmpError.noError ? 0 : errIdx + 1,
				blocks: blocks
			);

			// Roundtrip blocks the calling thread before returning, which delays the reply.
			if (this.Roundtrip != TimeSpan.Zero) Thread.Sleep(this.Roundtrip);
			return response;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SnmpDataBlock Get(string oid)
		{
			return Get(Oid.FromOid(oid));
		}

		public SnmpDataBlock? Get(Oid oid)
		{
			// An empty OID yields null before reaching the tree, which indexes path[0]
			// unconditionally.
			if (oid.IsEmpty) return null;
			var path = oid.GetNodes();
			if (path == null) throw new InvalidOperationException();
			return this.Root.Get(path, 0);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Maybe<T> Get<T>(string oid, Func<SnmpDataBlock, Maybe<T>> decoder)
		{
			return Get<T>(Oid.FromOid(oid), decoder);
		}

		/// <summary>
		/// Decoder exceptions are captured with ExceptionDispatchInfo into an error result instead
		/// of propagating, and a null decoder result becomes Nothing.
		/// </summary>
		public Maybe<T> Get<T>(Oid oid, Func<SnmpDataBlock, T?> decoder)
			where T : struct
		{
			var block = Get(oid);
			if (block == null) return Maybe.Nothing<T>();
			try
			{
				var value = decoder(block);
				return value.HasValue ? Maybe.Return(value.Value) : Maybe<T>.Nothing;
			}
			catch (Exception x)
			{
				return Maybe.Error<T>(ExceptionDispatchInfo.Capture(x));
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Maybe<T> Get<T>(Oid oid, Func<SnmpDataBlock, Maybe<T>> decoder)
		{
			var block = Get(oid);
			if (block == null) return Maybe.Nothing<T>();
			try
			{
				return decoder(block);
			}
			catch (Exception x)
			{
				return Maybe.Error<T>(ExceptionDispatchInfo.Capture(x));
			}
		}

		public Maybe<T> Get<T>((string Oid, Func<SnmpDataBlock, Maybe<T>> Decoder) request)
		{
			return Get<T>(Oid.FromOid(request.Oid), request.Decoder);
		}

		public Maybe<T> Get<T>((Oid Oid, Func<SnmpDataBlock, Maybe<T>> Decoder) request)
		{
			return Get<T>(request.Oid, request.Decoder);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SnmpDataBlock GetNext(string oid)
		{
			return GetNext(Oid.FromOid(oid));
		}

		public SnmpDataBlock? GetNext(Oid oid)
		{
			if (oid.IsEmpty) return null;
			var path = oid.GetNodes();
			if (path == null) throw new InvalidOperationException();
			return this.Root.GetNext(path, 0);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T? GetNext<T>(string oid, Func<SnmpDataBlock, T> decoder)
		{
			return decoder(GetNext(oid));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T? GetNext<T>(Oid oid, Func<SnmpDataBlock, T> decoder)
		{
			return decoder(GetNext(oid));
		}

		/// <summary>
		/// Visits leaves in load order by following NextLeaf from the root's first leaf, and stops
		/// as soon as the handler returns false.
		/// </summary>
		public void Walk(Func<SnmpDataBlock, bool> handler)
		{
			for (var leaf = this.Root.FirstLeaf; leaf != null; leaf = leaf.NextLeaf)
			{
				if (!handler(leaf.Data)) break;
			}
		}

		public void Walk(Action<SnmpDataBlock> handler)
		{
			for (var leaf = this.Root.FirstLeaf; leaf != null; leaf = leaf.NextLeaf)
			{
				handler(leaf.Data);
			}
		}

		public void DumpTo(StringBuilder sb, bool numericalOid = false)
		{
			using (var output = new StringWriter(sb))
			{
				DumpTo(output, numericalOid);
			}
		}

		public void DumpTo(TextWriter output, bool numericalOid = false)
		{
			Walk((data) => output.WriteLine(data.PrettyPrint(numericalOid)));
		}

	}

}
