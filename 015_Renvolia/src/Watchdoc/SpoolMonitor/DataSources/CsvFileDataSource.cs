/*
 * Loads a CSV-backed repository into memory as a string-to-string map, reading the file with the
 * system default encoding and casting each value that is read to string.
 */
using System.Collections.Generic;
using System;
using System.Text;

using Renvolia.Collections;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	public class CsvFileDataSource : FlatFileDataSource
	{
		public CsvFileDataSource(DataSourceManager manager, string xpath) : base(manager, xpath, "csvfile")
		{ }

		public override SourceType SourceType => SourceType.CsvFile;

		protected override Dictionary<string, string> LoadRepositoryInMemory()
		{
			// Stops with an exception when no file path is set, before anything is read.
			if (String.IsNullOrEmpty(m_filePath))
				throw new InvalidOperationException("No valid repository path defined");

			var dico = TextListHelper.ReadFromFile(m_filePath, Encoding.Default);

			var repository = new Dictionary<string, string>(dico.Count);

			foreach (var kvp in dico)
				repository[kvp.Key] = (string) kvp.Value;

			return repository;
		}
	}
}
