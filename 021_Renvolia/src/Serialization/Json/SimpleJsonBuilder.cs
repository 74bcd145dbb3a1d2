using System.Text;

namespace Renvolia.Serialization.Json
{
	/// <summary>Writes a compact JSON text field by field, over a <see cref="CrystalJsonWriter"/></summary>
	/// <example>var token = builder.BeginObject(); builder.Add("success", true); builder.EndObject(token); string json = builder.ToString();</example>
	public sealed class SimpleJsonBuilder
	{
		private readonly StringBuilder m_buffer = new StringBuilder();
		private readonly CrystalJsonWriter m_writer;

		public SimpleJsonBuilder()
		{
			m_writer = new CrystalJsonWriter(m_buffer, CrystalJsonSettings.JsonCompact, null);
		}

		public CrystalJsonWriter.State BeginObject() => m_writer.BeginObject();

		public void EndObject(CrystalJsonWriter.State state) => m_writer.EndObject(state);

		public void Add(string name, string value)
		{
			m_writer.WriteName(name);
			m_writer.WriteValue(value);
		}

		public void Add(string name, bool value)
		{
			m_writer.WriteName(name);
			m_writer.WriteValue(value);
		}

		public void Add(string name, double value)
		{
			m_writer.WriteName(name);
			m_writer.WriteValue(value);
		}

		public override string ToString() => m_buffer.ToString();
	}
}
