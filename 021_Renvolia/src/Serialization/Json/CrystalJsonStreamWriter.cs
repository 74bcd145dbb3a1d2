using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Serialization.Json
{
	/// <summary>Writes a JSON document to a stream as UTF-8, one field at a time, so that a large object is never held whole in memory</summary>
	public sealed class CrystalJsonStreamWriter : IDisposable
	{
		private readonly StreamWriter m_output;
		private readonly CrystalJsonWriter m_writer;

		/// <summary>With <paramref name="ownStream"/>, disposing the writer closes the stream</summary>
		public CrystalJsonStreamWriter(Stream output, CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver, bool ownStream)
		{
			m_output = new StreamWriter(output, new UTF8Encoding(false), 4096, leaveOpen: !ownStream);
			m_writer = new CrystalJsonWriter(m_output, settings, resolver);
		}

		/// <summary>Opens the top object: its fields are written through the fragment, which closes the object when disposed</summary>
		public ObjectFragment BeginObjectFragment(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			return new ObjectFragment(this, m_writer.BeginObject(), ct);
		}

		/// <summary>Hands the text written so far on to the stream, and flushes it</summary>
		public async Task FlushAsync(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			await m_output.FlushAsync().ConfigureAwait(false);
			await m_output.BaseStream.FlushAsync(ct).ConfigureAwait(false);
		}

		public void Dispose()
		{
			m_output.Dispose();
		}

		/// <summary>Object opened by <see cref="BeginObjectFragment"/></summary>
		public sealed class ObjectFragment : IDisposable
		{
			private readonly CrystalJsonStreamWriter m_parent;
			private readonly CrystalJsonWriter.State m_state;
			private readonly CancellationToken m_ct;

			internal ObjectFragment(CrystalJsonStreamWriter parent, CrystalJsonWriter.State state, CancellationToken ct)
			{
				m_parent = parent;
				m_state = state;
				m_ct = ct;
			}

			/// <summary>Writes a field of the object, and hands the text written so far on to the stream</summary>
			public void WriteField<T>(string name, T value)
			{
				m_ct.ThrowIfCancellationRequested();
				m_parent.m_writer.WriteField(name, value);
				m_parent.m_output.Flush();
			}

			public void Dispose()
			{
				m_parent.m_writer.EndObject(m_state);
				m_parent.m_output.Flush();
			}
		}

	}
}
