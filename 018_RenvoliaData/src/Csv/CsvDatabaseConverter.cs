namespace Renvolia.Data.Csv
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;
	using System.Linq;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Csv;

	/// <summary>
	/// Streams a DbDataReader into an IFlatFileWriter, one row per Commit, with each column spec
	/// choosing how its value is written.
	/// </summary>
	public static class CsvDatabaseConverter
	{
		/// <summary>
		/// Called only for Literal columns that have a parameter; returning null keeps the original
		/// text.
		/// </summary>
		public delegate string FieldRenderHandler(int index, CsvColType type, string name, string param, string value);

		public static void Convert(DbDataReader reader, IFlatFileWriter builder, string[] cols, bool writeHeaders, bool closeWhenDone, FieldRenderHandler renderCallback, string[]? skipColumnNames = null)
		{
			Contract.NotNull(reader);
			Contract.NotNull(builder);

			// Checked before anything is written, so no headers or rows are emitted for a closed
			// reader.
			if (reader.IsClosed)
			{
				throw new InvalidOperationException("Reader unexpectedly closed before completion!");
			}

			// parse parameters
			var fieldNames = cols != null ? new string[cols.Length] : null;
			var fieldTypes = cols != null ? new CsvColType[cols.Length] : null;
			var fieldParams = cols != null ? new string[cols.Length] : null;

			var skippedFields = new List<int>();
			int nSkipped = 0;

			// Spec format: an optional {param}, then a type sigil. For example, "{fmt}#Count"
			// gives param fmt, name Count and type Integer. A name without a sigil is Literal.
			if (cols != null)
			{ // process the fieldnames
				for (int i = 0; i < cols.Length; i++)
				{ // process each field parameters
					// Kept columns are packed together: with column 1 skipped, spec 2 lands in
					// slot 1.
					var asIndex = i - nSkipped;
					// Skips match the reader's column name at the same position, whatever its case (PostgreSQL
					// names columns in lower case), so cols must follow the reader's column order.
					if (skipColumnNames != null && skipColumnNames.Length > 0 && skipColumnNames.Contains(reader.GetName(i), StringComparer.OrdinalIgnoreCase))
					{
						skippedFields.Add(i);
						nSkipped++;
						continue;
					}
					var col = cols[i];
					// The spec must not be empty and a parameter needs its closing brace,
					// otherwise col[0] or Substring throws.
					if (col[0] == '{')
					{
						int pos = col.IndexOf('}');
						fieldParams[asIndex] = col.Substring(1, pos - 1);
						col = col.Substring(pos + 1);
					}
					switch (col[0])
					{
						case '$':
							fieldNames[asIndex] = col.Substring(1);
							fieldTypes[asIndex] = CsvColType.Literal;
							break;

						case '?':
							fieldNames[asIndex] = col.Substring(1);
							fieldTypes[asIndex] = CsvColType.Boolean;
							break;

						case '#':
							fieldNames[asIndex] = col.Substring(1);
							fieldTypes[asIndex] = CsvColType.Integer;
							break;

						case '%':
							fieldNames[asIndex] = col.Substring(1);
							fieldTypes[asIndex] = CsvColType.Float;
							break;

						case '@':
							fieldNames[asIndex] = col.Substring(1);
							fieldTypes[asIndex] = CsvColType.DateTime;
							break;

						default:
							fieldNames[asIndex] = col;
							fieldTypes[asIndex] = CsvColType.Literal;
							break;
					}
				}
			}

			if (writeHeaders && fieldNames != null && fieldNames.Length > 0)
			{ // write headers
				builder.SetHeaders(fieldNames.Take(fieldNames.Length - nSkipped).ToArray()); // the slots of skipped columns stay empty at the end
			}

			// start !
			builder.Start();

			// Rows use the reader's field count, so cols needs an entry for every reader column.
			int fieldCount = reader.FieldCount;
			int rowsCount = 0;

			// write all rows
			while (reader.Read())
			{
				// Reset per row so that asIndex maps back to the packed slots.
				nSkipped = 0;
				for (int i = 0; i < fieldCount; i++)
				{ // for each result
					if (skippedFields.Count > 0 && skippedFields.Contains(i))
					{ // this is a skipped field ...
						nSkipped++;
						continue;
					}
					var asIndex = i - nSkipped;

					string param = fieldParams[asIndex];
					var type = fieldTypes[asIndex];

					switch (type)
					{
						case CsvColType.DateTime:
							builder.Add(SqlHelper.ObjectToDateTime(reader[i], DateTime.Now));
							break;
						case CsvColType.Literal:
							{
								var renderValue = reader.GetFieldString(i);

								if (param != null && renderCallback != null)
								{ // user-provided rendering
									try
									{
										var newValue = renderCallback(i, fieldTypes[asIndex], fieldNames[asIndex], param, renderValue);
										if (newValue != null) renderValue = newValue;
									}
									catch (System.Threading.ThreadAbortException)
									{
										// Kept out of the catch below so that an abort is not
										// written into the cell.
										throw;
									}
									catch (Exception e)
									{ // failed to render
										// A failing render writes the error text into the cell and
										// the export continues.
										renderValue = "[ERROR:" + e.Message + "]";
									}
								}

								builder.Add(renderValue);
							}
							break;

						case CsvColType.Float:
							{
								// -1 is the null marker here, so a stored -1 is also written as
								// null.
								double res = reader.GetFieldDouble(i, -1);
								if (res == -1)
									builder.AddNull();
								else
									builder.Add(res);
							}
							break;

						case CsvColType.Boolean:
							{
								// Any nonzero value is true; -1 is again the null marker.
								int res = reader.GetFieldInt(i, -1);
								if (res == -1)
									builder.AddNull();
								else
									builder.Add(res != 0);
							}
							break;

						case CsvColType.Integer:
							{
								long res = reader.GetFieldLong(i, -1);
								if (res == -1)
									builder.AddNull();
								else
									builder.Add(res);
							}
							break;

						case CsvColType.String:
							builder.Add(SqlHelper.ObjectToString(reader[i], null));
							break;

						default:
							throw new ArgumentException($"Invalid column type '{fieldTypes[asIndex]}' for column {asIndex}", nameof(cols));
					}
				}

				rowsCount++;
				// A row is committed only after all of its fields have been added.
				builder.Commit();
			}

			// The writer stays open unless closeWhenDone is set, so the caller can keep writing or
			// close it.
			if (closeWhenDone)
			{ // ferme l'écriture
				builder.Close();
			}
		}

	}


}
