namespace Renvolia.Serialization.Csv
{
	using System;
	using System.Collections.Generic;

	/// <summary>Writes a flat file (ex: CSV) one line at a time: the fields of a line are added, then the line is committed</summary>
	public interface IFlatFileWriter
	{
		/// <summary>Starts the file (writes the header, if any)</summary>
		void Start();

		/// <summary>Ends the current line, and starts a new one</summary>
		void Commit();

		/// <summary>Ends the file</summary>
		void Close();

		/// <summary>Text of the current line</summary>
		string CurrentLine { get; set; }

		string Header { get; }

		ICollection<string> GetHeaders();

		void SetHeaders(ICollection<string> value);

		void AddNull();

		void Add(string value);

		void Add(bool value);

		void Add(int value);

		void Add(long value);

		void Add(double value);

		void Add(DateTime value);
	}
}
