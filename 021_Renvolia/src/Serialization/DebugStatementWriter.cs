namespace Renvolia.Serialization
{
	using System;
	using System.Globalization;
	using System.IO;

	/// <summary>Writes the indented, human readable dump of a structure (see Asn1Object.Explain) to a text output</summary>
	/// <remarks>Enter() indents the lines that follow by one more tab, Leave() goes back one level.</remarks>
	public sealed class DebugStatementWriter
	{
		private readonly TextWriter m_output;
		private int m_depth;
		private bool m_atLineStart = true;

		public DebugStatementWriter(TextWriter output)
		{
			m_output = output ?? throw new ArgumentNullException(nameof(output));
		}

		public void Enter()
		{
			++m_depth;
		}

		public void Leave()
		{
			if (m_depth > 0) --m_depth;
		}

		public void Write(string text)
		{
			if (m_atLineStart)
			{
				m_output.Write(new string('\t', m_depth));
				m_atLineStart = false;
			}
			m_output.Write(text);
		}

		public void Write(string format, params object[] args)
		{
			Write(string.Format(CultureInfo.InvariantCulture, format, args));
		}

		public void WriteLine(string text)
		{
			Write(text);
			m_output.WriteLine();
			m_atLineStart = true;
		}

		public void WriteLine(string format, params object[] args)
		{
			WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
		}
	}
}
