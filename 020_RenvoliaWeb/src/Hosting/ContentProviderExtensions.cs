/*
 * Extension methods read a content item fully, as text or as bytes. Each public method first asks
 * the item for its bytes with TryReadAllBytes and only falls back to a private helper, which opens
 * the item's stream and reads it to the end, when that fails. The synchronous methods throw when
 * the token is already cancelled, while the async ones return a cancelled task instead. The async
 * fast paths decode inline and hand back an already-completed task.
 */
namespace Renvolia.Web.Hosting
{
	using System;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using JetBrains.Annotations;

	[PublicAPI]
	public static class ContentProviderExtensions
	{

		/// <summary>Read all the content as a string</summary>
		/// <param name="encoding">Encoding to use when reading a string (default is <see cref="Encoding.UTF8">UTF-8</see>)</param>
		public static string ReadAllText([NotNull] this IDspContentMetadata item, Encoding encoding = null, CancellationToken ct = default(CancellationToken))
		{
			Contract.NotNull(item, nameof(item));

			ct.ThrowIfCancellationRequested();

			encoding ??= Encoding.UTF8;

			// Items that can hand over their bytes directly are decoded from memory without ever
			// calling Open.
			if (item.TryReadAllBytes(out var data))
			{
				using (var sr = new StreamReader(data.AsStream(), encoding))
				{
					return sr.ReadToEnd();
				}
			}

			return InternalReadAllText(item, encoding, ct);
		}

		/// <summary>Read all the content as a string</summary>
		/// <param name="encoding">Encoding to use when reading a string (default is <see cref="Encoding.UTF8">UTF-8</see>)</param>
		public static Task<string> ReadAllTextAsync([NotNull] this IDspContentMetadata item, Encoding encoding = null, CancellationToken ct = default(CancellationToken))
		{
			Contract.NotNull(item, nameof(item));

			// Cancellation is reported through the returned task rather than thrown, so callers
			// observe it when awaiting.
			if (ct.IsCancellationRequested) return Task.FromCanceled<string>(ct);

			encoding ??= Encoding.UTF8;

			if (item.TryReadAllBytes(out var data))
			{
				using (var sr = new StreamReader(data.AsStream(), encoding))
				{
					return Task.FromResult(sr.ReadToEnd());
				}
			}

			return InternalReadAllTextAsync(item, encoding, ct);
		}

		/// <summary>Read the entire content as a byte array</summary>
		public static Slice ReadAllBytes([NotNull] this IDspContentMetadata item, CancellationToken ct)
		{
			Contract.NotNull(item, nameof(item));

			ct.ThrowIfCancellationRequested();

			if (item.TryReadAllBytes(out var data))
			{
				return data;
			}

			return InternalReadAllBytes(item, ct);
		}

		/// <summary>Read the entire content as a byte array</summary>
		public static Task<Slice> ReadAllBytesAsync([NotNull] this IDspContentMetadata item, CancellationToken ct)
		{
			Contract.NotNull(item, nameof(item));

			if (ct.IsCancellationRequested) return Task.FromCanceled<Slice>(ct);

			if (item.TryReadAllBytes(out var data))
			{
				return Task.FromResult(data);
			}

			return InternalReadAllBytesAsync(item, ct);
		}

		/// <summary>
		/// Reads through a fresh stream from Open, and both the stream and the reader are disposed
		/// before the text is returned.
		/// </summary>
		private static string InternalReadAllText(IDspContentMetadata item, Encoding encoding, CancellationToken ct)
		{
			using (var stream = item.Open(ct))
			{
				using (var sr = new StreamReader(stream, encoding))
				{
					return sr.ReadToEnd();
				}
			}
		}

		private static async Task<string> InternalReadAllTextAsync(IDspContentMetadata item, Encoding encoding, CancellationToken ct)
		{
			using (var stream = await item.OpenAsync(ct).ConfigureAwait(false))
			{
				using (var sr = new StreamReader(stream, encoding))
				{
					return await sr.ReadToEndAsync().ConfigureAwait(false);
				}
			}
		}

		private static Slice InternalReadAllBytes(IDspContentMetadata item, CancellationToken ct)
		{
			// A known size of zero short-circuits to an empty slice. An unknown size (null) is
			// treated as zero only for sizing the buffer, and the stream is still read.
			long size = item.Size ?? 0;
			if (size == 0 && item.Size.HasValue) return Slice.Empty;
			if (size < 0) throw new InvalidOperationException("Item cannot have a negative size");
			// Sizes above int.MaxValue are rejected because the result lives in a single
			// MemoryStream, so the checked cast below cannot overflow.
			if (size > int.MaxValue) throw new InvalidOperationException("Buffer too big");

			// The size only sets the initial capacity, and CopyTo grows the memory stream if the
			// item delivers more bytes than Size reported.
			var length = Tools.BitFlobuler.NextPowerOfTwo(checked((int)size));

			using (var ms = new MemoryStream(length))
			{
				using (var stream = item.Open(ct))
				{
					stream.CopyTo(ms);
				}
				return ms.ToSlice();
			}
		}

		private static async Task<Slice> InternalReadAllBytesAsync(IDspContentMetadata item, CancellationToken ct)
		{
			// The size rules match the synchronous version: a known zero returns empty, and a
			// negative size or one above int.MaxValue throws.
			long size = item.Size ?? 0;
			if (size == 0 && item.Size.HasValue) return Slice.Empty;
			if (size < 0) throw new InvalidOperationException("Item cannot have a negative size");
			if (size > int.MaxValue) throw new InvalidOperationException("Buffer too big");

			var length = Tools.BitFlobuler.NextPowerOfTwo(checked((int)size));

			using (var ms = new MemoryStream(length))
			{
				using (var stream = await item.OpenAsync(ct).ConfigureAwait(false))
				{
					await stream.CopyToAsync(ms);
				}
				return ms.ToSlice();
			}
		}

	}

}
