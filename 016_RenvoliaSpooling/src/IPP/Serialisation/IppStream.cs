/*
 * Presents a serialized IPP message followed by optional spool data as one read-only stream.
 * FromIppMessage serializes the message part into a slice and pairs it with the message's
 * SpoolData stream. Position runs across both parts: offsets below the slice's Count are served
 * from the slice, later offsets from the spool stream. Seek moves Position and repositions the
 * spool stream to match, so the next Read resumes at the right byte.
 */
using System;
using System.IO;
using Renvolia.Memory;

namespace Renvolia.Spooling.IPP.Serialisation
{
	public sealed class IppStream : Stream
	{
		public override bool CanRead => true;

		/// <summary>
		/// With no spool data the whole content is the in-memory slice, so seeking is allowed.
		/// </summary>
		public override bool CanSeek => this.SpoolData?.CanSeek ?? true;

		public override bool CanWrite => false;

		/// <summary>
		/// The total covers both parts; for example a 120-byte message and 1,000 bytes of spool
		/// data give 1,120.
		/// </summary>
		public override long Length => this.IppMessage.Count + (this.SpoolData?.Length ?? 0);

		public override long Position { get; set; }

		/// <summary>
		/// gets the serialized ipp message
		/// </summary>
		public Slice IppMessage { get; protected set; }

		/// <summary>
		/// gets or sets the optional spool data stream
		/// </summary>
		public Stream SpoolData { get; protected set; }

		public static IppStream FromIppMessage(IppMessage message)
		{
			var writer = default(SliceWriter);
			message.SerializeMessagePart(ref writer);
			var slice = writer.ToSlice();

			return new IppStream(slice, message.SpoolData);
		}

		/// <summary>
		/// creates a new instance of ippstream
		/// </summary>
		internal IppStream(Slice message, Stream spool)
		{
			this.IppMessage = message;
			this.SpoolData = spool;
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (!this.CanSeek)
				throw new InvalidOperationException("Seek is disabled!");

			switch (origin)
			{
				case SeekOrigin.Begin:
				{
					if (offset >= Length)
						throw new InvalidOperationException($"offset[{offset}] is out of range");

					Position = offset;
					break;
				}
				case SeekOrigin.Current:
				{
					if (offset + Position >= Length)
						throw new InvalidOperationException($"offset[{offset}] is out of range");

					Position += offset;
					break;
				}

				case SeekOrigin.End:
				{
					if (-offset > Length)
						throw new InvalidOperationException($"offset[{offset}] is out of range");

					this.Position = Length + offset;
					break;
				}
			}

			// Keeps the spool stream aligned with Position; with a 120-byte message, Position 150
			// seeks the spool to 30, while Position 50 clamps it to 0.
			this.SpoolData?.Seek(Math.Max(0, this.Position - this.IppMessage.Count), SeekOrigin.Begin);

			return this.Position;
		}

		public override void SetLength(long value)
		{
			throw new InvalidOperationException("cannot SetLength on IppStream");
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// pad is the end offset of this read, capped at Length; for example Position 100,
			// count 50 and a 120-byte message give pad 150.
			var pad = Math.Min(this.Position + count, Length);

			//read the ipp message part
			if (this.Position < this.IppMessage.Count)
			{
				var reader = new SliceReader(this.IppMessage);
				reader.Skip((int)this.Position);
               byte[] ret;
				if (pad >= this.IppMessage.Count)
				{
					ret = reader.ReadToEnd().GetBytes();

					if (ret == null)
						throw new InvalidOperationException("reader.Read returned null...");

					Array.Copy(ret, 0, buffer, offset, ret.Length);
					// The spool stream fills the rest of the request after the message tail; with
					// no spool stream nothing is added.
					int? add = this.SpoolData?.Read(buffer, offset + ret.Length, count - ret.Length);
                    int valR = ret.Length+ add.GetValueOrDefault();
                    this.Position += valR;
                    return valR;

				}

				// The whole read fits inside the message part, so only pad minus Position bytes
				// are taken.
				ret = reader.ReadBytes((int)(pad - Position)).GetBytes();

				if (ret == null)
					throw new InvalidOperationException("reader.Read returned null...");

				Array.Copy(ret, 0, buffer, offset, ret.Length);
				this.Position += ret.Length;
				return ret.Length;

			}

			// Past the message part, reads go straight to the spool stream; without one, 0 is
			// returned, which marks the end of the stream.
			int? val = this.SpoolData?.Read(buffer, offset, count) ?? 0;
			this.Position += val.Value;
			return val.Value;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotImplementedException();
		}

		protected override void Dispose(bool disposing)
		{
		}
	}
}
