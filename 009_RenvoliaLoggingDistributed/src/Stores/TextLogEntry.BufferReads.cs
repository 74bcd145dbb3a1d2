namespace Renvolia.Logging.Distributed.Stores
{
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Memory.Text;
	using Renvolia.Text;

	public readonly partial struct TextLogEntry
	{
		/// <summary>The header of the entry, read in place</summary>
		private ref Map AsMap() => ref Unsafe.As<byte, Map>(ref this.Buffer.Array[this.Buffer.Offset]);

		private Utf8String GetUtf8String((int Start, int Size) text) => Utf8String.FromBuffer(this.Buffer.Array, this.Buffer.Offset + text.Start, text.Size);

		/// <summary>The text, or "" when it is empty; decoded through <paramref name="table"/> when one is given, so that repeated names are shared</summary>
		private string GetStringOrEmpty((int Start, int Size) text, StringTable table)
		{
			if (text.Size == 0) return string.Empty;
			return table != null ? table.Intern(this.Buffer.Substring(text.Start, text.Size)) : Encoding.UTF8.GetString(this.Buffer.Array, this.Buffer.Offset + text.Start, text.Size);
		}

		/// <summary>The text, or null when it is empty</summary>
		private string GetStringOrNull((int Start, int Size) text)
		{
			return text.Size == 0 ? null : Encoding.UTF8.GetString(this.Buffer.Array, this.Buffer.Offset + text.Start, text.Size);
		}
	}
}
