using System;
using System.Globalization;
using System.Net;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory.Text;

namespace Renvolia.Web
{
	/// <summary>Writes the ASCII header block of an HTTP message into a byte buffer</summary>
	/// <remarks>The buffer is replaced by a larger one when it is full: read <see cref="Bytes"/> once the headers are written.</remarks>
	public sealed class HttpHeadersBuilder
	{
		private static readonly byte[] CrLf = { (byte) '\r', (byte) '\n' };

		/// <summary>Buffer that holds the headers (the one given to the constructor, unless it had to grow)</summary>
		public byte[] Bytes { get; private set; }

		/// <summary>Number of bytes written</summary>
		public int Length { get; private set; }

		/// <summary>Size of the current buffer</summary>
		public int Capacity => this.Bytes.Length;

		public HttpHeadersBuilder(byte[] buffer)
		{
			Contract.NotNull(buffer);
			this.Bytes = buffer;
		}

		private void EnsureCapacity(int count)
		{
			if (this.Length + count <= this.Bytes.Length) return;
			var tmp = new byte[Math.Max(this.Bytes.Length * 2, this.Length + count)];
			Buffer.BlockCopy(this.Bytes, 0, tmp, 0, this.Length);
			this.Bytes = tmp;
		}

		public HttpHeadersBuilder Append(byte[] buffer, int offset, int count)
		{
			EnsureCapacity(count);
			Buffer.BlockCopy(buffer, offset, this.Bytes, this.Length, count);
			this.Length += count;
			return this;
		}

		public HttpHeadersBuilder Append(AsciiString value)
		{
			var bytes = value.GetBytes();
			return Append(bytes, 0, bytes.Length);
		}

		/// <summary>Appends the characters of a string as ASCII</summary>
		public HttpHeadersBuilder Append(string value)
		{
			if (string.IsNullOrEmpty(value)) return this;
			EnsureCapacity(value.Length);
			int p = this.Length;
			WriteAsciiUnsafe(value, this.Bytes, this.Bytes.Length, ref p);
			this.Length = p;
			return this;
		}

		public HttpHeadersBuilder Append(long value) => Append(value.ToString(CultureInfo.InvariantCulture));

		/// <summary>Ends the current line (or the header block, after the last header)</summary>
		public HttpHeadersBuilder NewLine() => Append(CrLf, 0, CrLf.Length);

		public HttpHeadersBuilder AppendLine(string value) => Append(value).NewLine();

		/// <summary>Appends "Name: "</summary>
		public HttpHeadersBuilder AppendHeaderName(string name) => Append(name).Append(": ");

		public HttpHeadersBuilder AppendHeaderName(AsciiString name) => Append(name).Append(": ");

		/// <summary>Appends the value of a header, and ends its line</summary>
		public HttpHeadersBuilder AppendHeaderValue(string value) => AppendLine(value);

		public HttpHeadersBuilder AppendHeaderValue(long value) => Append(value).NewLine();

		/// <summary>Appends "METHOD url VERSION", and ends the line</summary>
		public HttpHeadersBuilder AppendHttpRequestLine(string method, string url, AsciiString protocol)
		{
			return Append(method).Append(" ").Append(url).Append(" ").Append(protocol).NewLine();
		}

		/// <summary>Appends the status code of a status line, followed by a space</summary>
		public HttpHeadersBuilder AppendHttpStatus(HttpStatusCode statusCode) => Append((int) statusCode).Append(" ");

		public HttpHeadersBuilder AppendRfc1123Date(DateTimeOffset date) => Append(HttpParser.ToRfc1123Date(date));

		public HttpHeadersBuilder AppendRfc1123Date(DateTime date) => Append(HttpParser.ToRfc1123Date(date));

		/// <summary>Writes the characters of <paramref name="value"/> as ASCII bytes at <paramref name="pos"/>, without going past <paramref name="end"/></summary>
		/// <remarks>Characters outside of ASCII are written as '?'</remarks>
		public static void WriteAsciiUnsafe(string value, byte[] buffer, int end, ref int pos)
		{
			int p = pos;
			foreach (char c in value)
			{
				if (p >= end) throw new ArgumentException("The buffer is too small", nameof(buffer));
				buffer[p++] = c < 128 ? (byte) c : (byte) '?';
			}
			pos = p;
		}
	}
}
