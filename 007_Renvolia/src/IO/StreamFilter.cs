namespace Renvolia.IO
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monads;
	using Renvolia.Monads.Wrappers;
	using NodaTime;
	using NodaTime.Text;
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Runtime.ConstrainedExecution;
	using System.Security;
	using System.Text;

	/// <summary>
	/// Opens files or memory buffers and hands them to a stream wrapper. If wrapping fails, the
	/// stream opened here is closed before the exception propagates.
	/// </summary>
	public static class StreamFilter
	{
		/// <summary>Opens a file for reading</summary>
		public static TStream OpenFileForReading<TStream>(string path, IWrapper<FileStream, TStream> filter)
			where TStream : class, IDisposable
		{
			// Defaults: other readers allowed, a 1024-byte buffer and the sequential-scan hint.
			return OpenFileForReading(path, filter, FileShare.Read, 1024, FileOptions.SequentialScan);
		}

		/// <summary>Opens a file for reading</summary>
		public static TStream OpenFileForReading<TStream>(string path, IWrapper<FileStream, TStream> filter, FileShare fileShare, int bufferSize, FileOptions fileOptions)
			where TStream : class, IDisposable
		{
			FileStream file = null;
			try
			{
				// les triggers ne sont pas indispensable mais il faut au MINIMUM fermer le stream si il y'a une erreur dans le wrapper
				RuntimeHelpers.PrepareConstrainedRegions();
				// The FileStream is created inside a finally of a constrained region, so a thread
				// abort cannot land between creating it and storing it in file, and the catch
				// below can always close it.
				try { }
				finally
				{
					file = new FileStream(path, FileMode.Open, FileAccess.Read, fileShare, bufferSize, fileOptions);
				}
				// On success, file is not closed here; the caller holds it through the returned
				// wrapper.
				var res = Wrapper.Use(filter, file);
				// this might happen if you select a non-sequential filter that do not descend from FileStream or RawStream (ex: CounterFilter)
				if (res is null) throw new InvalidOperationException("Filter returned an empty wrapper for the file stream");
				return res;
			}
			catch (Exception)
			{
				// Covers a failing Wrapper.Use and a null result. The exception is rethrown
				// unchanged.
				if (file != null) file.Close();
				throw;
			}
		}

		/// <summary>Opens a file for writing</summary>
		public static TStream OpenFileForWriting<TStream>(string path, IWrapper<FileStream, TStream> filter)
			where TStream : class, IDisposable
		{
			// Other processes may read and write the file while it is open.
			return OpenFileForWriting(path, filter, FileShare.ReadWrite, 1024, FileOptions.SequentialScan);
		}

		/// <summary>Opens a file for writing</summary>
		public static TStream OpenFileForWriting<TStream>(string path, IWrapper<FileStream, TStream> filter, FileShare fileShare, int bufferSize, FileOptions fileOptions)
			where TStream : class, IDisposable
		{
			FileStream file = null;
			try
			{
				// les triggers ne sont pas indispensable mais il faut au MINIMUM fermer le stream si il y'a une erreur dans le wrapper
				RuntimeHelpers.PrepareConstrainedRegions();
				try { }
				finally
				{
					// FileMode.Create truncates an existing file or creates a new one.
					file = new FileStream(path, FileMode.Create, FileAccess.Write, fileShare, bufferSize, fileOptions);
				}
				var res = Wrapper.Use(filter, file);
				// this might happen if you select a non-sequential filter that do not descend from FileStream or RawStream (ex: CounterFilter)
				if (res is null) throw new InvalidOperationException("Filter returned an empty wrapper for the file stream");
				return res;
			}
			catch (Exception)
			{
				if (file != null) file.Close();
				throw;
			}
		}

		/// <summary>Write into a memory buffer</summary>
		/// <returns>Buffer that contains the memory (warning: the buffer can potentially be larger than the data written itself!)</returns>
		public static byte[] WriteToMemory<TStream, TState>(IWrapper<Stream, TStream> filter, Action<TStream, TState> writer, TState state)
			where TStream : class, IDisposable
		{
			Contract.NotNull(filter);
			Contract.NotNull(writer);

			using (var ms = new MemoryStream())
			{
				var stream = Wrapper.Use(filter, ms);
				try
				{
					// write using the file
					writer(stream, state);
					// flush the file to make sure all bytes are written to the memory stream
					if (stream is Stream s)
					{
						// Flush before ms is read, so buffered bytes reach the memory stream. When
						// Length equals Capacity, the internal buffer holds exactly the written
						// bytes and is returned without a copy; otherwise ToArray trims it.
						s.Flush();
					}
					else if (stream is StreamWriter s2)
					{
						s2.Flush();
					}

					// in case the very last byte write perfectly filled the buffer, we can return it directly
					return ms.Length == ms.Capacity ? ms.GetBuffer() : ms.ToArray();
				}
				finally
				{
					if (stream != null) stream.Dispose();
				}
			}
		}

		/// <summary>Read from a copy of a memory buffer</summary>
		public static TResult ReadFromMemory<TStream, TState, TResult>(byte[] data, IWrapper<Stream, TStream> filter, Func<TStream, TState, TResult> reader, TState state)
			where TStream : class, IDisposable
		{
			Contract.NotNull(data);
			Contract.NotNull(filter);
			Contract.NotNull(reader);

			using (var ms = new MemoryStream(data))
			{
				var file = Wrapper.Use(filter, ms);
				try
				{
					return reader(file, state);
				}
				finally
				{
					if (file != null) file.Dispose();
				}
			}
		}

		/// <summary>Transform an array of bytes using the specified stream wrapper</summary>
		/// <param name="data">Source buffer</param>
		/// <param name="filter">Filter that wraps the temporary memory stream (Ex: CountedStream.OverWriteAll)</param>
		/// <returns>New buffer that contains the encoded data</returns>
		public static byte[] EncodeInMemory<TOuter>(byte[] data, IWrapper<Stream, TOuter> filter)
			where TOuter : Stream
		{
			Contract.NotNull(data);
			return EncodeInMemory(data, 0, data.Length, filter);
		}

		/// <summary>Transform an array of bytes using the specified stream wrapper</summary>
		/// <param name="data">Source buffer</param>
		/// <param name="index">Position in the source buffer where to start reading from</param>
		/// <param name="count">Number of bytes to read in the source buffer</param>
		/// <param name="filter">Filter that wraps the temporary memory stream (Ex: CountedStream.OverWriteAll)</param>
		/// <returns>New buffer that contains the encoded data</returns>
		public static byte[] EncodeInMemory<TOuter>(byte[] data, int index, int count, IWrapper<Stream, TOuter> filter)
			where TOuter : Stream
		{

			Contract.DoesNotOverflow(data, index, count);
			Contract.NotNull(filter);

			// The initial capacity is derived from half the input length, and the stream still
			// grows when the output is larger.
			using (var ms = new MemoryStream(Tools.BitFlobuler.NextPowerOfTwo(count >> 1)))
			{
				var stream = Wrapper.Use(filter, ms);
				try
				{
					stream.Write(data, index, count);
					stream.Flush();
				}
				finally
				{
					if (stream != null) stream.Dispose();
				}
				// ToArray runs after the wrapper is disposed, so bytes written during Dispose are
				// included. MemoryStream.ToArray still works on a closed stream.
				return ms.ToArray();
			}
		}

		/// <summary>Transform an array of bytes using the specified stream wrapper</summary>
		/// <param name="data">Source buffer</param>
		/// <param name="filter">Filter that wraps the temporary memory stream (Ex: CountedStream.OverWriteAll)</param>
		/// <returns>New buffer that contains the decoded data</returns>
		public static byte[] DecodeInMemory<TOuter>(byte[] data, IWrapper<Stream, TOuter> filter)
			where TOuter : Stream
		{
			Contract.NotNull(data);
			return DecodeInMemory(data, 0, data.Length, filter);
		}

		/// <summary>Transform an array of bytes using the specified stream wrapper</summary>
		/// <param name="data">Source buffer</param>
		/// <param name="index">Position in the source buffer where to start reading from</param>
		/// <param name="count">Number of bytes to read in the source buffer</param>
		/// <param name="filter">Filter that wraps the temporary memory stream (Ex: CountedStream.OverWriteAll)</param>
		/// <returns>New buffer that contains the decoded data</returns>
		public static byte[] DecodeInMemory<TOuter>(byte[] data, int index, int count, IWrapper<Stream, TOuter> filter)
			where TOuter : Stream
		{

			Contract.DoesNotOverflow(data, index, count);
			Contract.NotNull(filter);

			using (var ms = new MemoryStream())
			{
				// Exposes only the requested range of data, read-only.
				using (var inner = new MemoryStream(data, index, count, writable: false))
				{
					var stream = Wrapper.Use(filter, inner);
					try
					{

						stream.CopyTo(ms);
					}
					finally
					{
						if (stream != null) stream.Dispose();
					}
				}
				return ms.ToArray();
			}
		}

		/// <summary>Retourne un wrapper sur les streams, qui ne ferme PAS le stream sous-jacent</summary>
		/// <remarks>A utiliser avec d'autre wrappers (ex: BSON, XML pour écrire directement à l'intérieur d'un autre stream</remarks>
		public static IWrapper<Stream, Stream> DoNotClose
		{
			get
			{
				// Each access builds a new wrapper.
				return Wrapper.Return((Stream stream) => new WrapperStream(stream, true));
			}
		}

		/// <summary>Retourne un wrapper sur les streams, qui ne ferme PAS le stream sous-jacent</summary>
		public static IWrapper<Stream, Stream> LeaveOpen(this IWrapper<Stream, Stream> filter)
		{
			return Wrapper.Inside(filter, DoNotClose);
		}

		public static ArraySegment<byte> ToArraySegment(this MemoryStream stream)
		{
			//note: la copie couterait deux fois la taille du stream (GetBuffer + ToArray), donc autant arrêter tout de suite
			// => on suppose que le MemoryStream représente un buffer allant du début à la fin
			try
			{
				// The segment starts at 0 and spans Length, regardless of Position. GetBuffer
				// throws UnauthorizedAccessException when the buffer is not exposable, and then a
				// copy is made below. checked makes a length above int.MaxValue throw instead of
				// truncating.
				return new ArraySegment<byte>(stream.GetBuffer(), 0, checked((int) stream.Length));
			}
			catch (UnauthorizedAccessException)
			{ }
			return new ArraySegment<byte>(stream.ToArray());
		}

		public static Slice ToSlice(this MemoryStream stream)
		{
			if (stream.TryGetBuffer(out var segment))
			{ // si le Stream a pu allouer son buffer en interne, on peut retourner directement ce wrapper vers le buffer interne
				// The slice shares the stream's buffer, so later writes to the stream can show
				// through it.
				return segment.AsSlice();
			}

			// mais si le buffer à été alloué en externe, on doit en faire une copie
			return stream.ToArray().AsSlice();
		}

		/// <summary>Returns a wrapper that decodes a stream of bytes into text</summary>
		public static IWrapper<Stream, StreamReader> TextDecoder(Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize)
		{
			// 0 selects the 1024-byte default.
			if (bufferSize == 0) bufferSize = 1024;
			return Wrapper.Return<Stream, StreamReader>((stream) => new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize));
		}

		/// <summary>
		/// StreamReader(stream) uses UTF-8, byte-order-mark detection and a 1024-byte buffer.
		/// </summary>
		public static readonly IWrapper<Stream, StreamReader> Utf8Decoder = Wrapper.Return<Stream, StreamReader>((stream) => new StreamReader(stream));

		/// <summary>Returns a wrapper that decodes a stream of bytes into contiguous chars, encoded in UTF-8</summary>
		public static IWrapper<T, StreamReader> FromUtf8<T>(this IWrapper<T, Stream> filter, Encoding encoding = null, int bufferSize = 0)
			where T : class, IDisposable
		{
			// Default arguments reuse the shared Utf8Decoder instead of building a new wrapper.
			if ((encoding == null || encoding.Equals(Encoding.UTF8)) && (bufferSize == 0 || bufferSize == 1024))
			{ // using default parameters
				return Wrapper.ChainedWith(Utf8Decoder, filter);
			}

			return Wrapper.ChainedWith(TextDecoder(Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: bufferSize), filter);
		}

		/// <summary>Returns a wrapper that encodes text into a stream of bytes</summary>
		public static IWrapper<Stream, StreamWriter> TextEncoder(Encoding encoding, int bufferSize)
		{
			// 0 selects the 1024-byte default.
			if (bufferSize == 0) bufferSize = 1024;
			return Wrapper.Return<Stream, StreamWriter>((stream) => new StreamWriter(stream, encoding, bufferSize));
		}

		public static readonly IWrapper<Stream, StreamWriter> Utf8Encoder = Wrapper.Return<Stream, StreamWriter>((stream) => new StreamWriter(stream));

		/// <summary>Returns a wrapper that encoding text into a stream of bytes UTF-8</summary>
		public static IWrapper<T, StreamWriter> ToUtf8<T>(this IWrapper<T, Stream> filter, Encoding encoding = null, int bufferSize = 0)
			where T : class, IDisposable
		{
			// Default arguments reuse the shared Utf8Encoder instead of building a new wrapper.
			if ((encoding == null || encoding.Equals(Encoding.UTF8)) && (bufferSize == 0 || bufferSize == 1024))
			{ // using default parameters
				return Wrapper.ChainedWith(Utf8Encoder, filter);
			}

			return Wrapper.ChainedWith(TextEncoder(Encoding.UTF8, bufferSize), filter);
		}

	}

}
