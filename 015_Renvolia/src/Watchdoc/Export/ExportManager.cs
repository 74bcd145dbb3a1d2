/*
 * Builds export documents from the statistics database and returns their bytes. Export picks a
 * data reader and a list of column specs for the requested source, then sends both to a converter
 * for the requested format. The CSV path uses CsvDatabaseConverter. The XML path uses XmlConvert.
 * The XLS and XLSX paths use ExcelConvert through XLSConvert and XLSXConvert. PDF is built from a
 * stats model instead of a reader. Every converter reads the same column-spec convention: an
 * optional "{renderer}" prefix, then an optional type character ('$' string, '?' boolean, '#'
 * integer, '%' float, '@' date), then the display name. Renderer names are turned into queue
 * details by GenericFieldRenderer.
 */
using Renvolia.Data;
using Renvolia.Data.Csv;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Serialization.Csv;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Renvolia.Monitoring.Reporting.Models;
using NPOI.XSSF.UserModel;

namespace Renvolia.Watchdoc.Export
{

	/// <summary>
	/// Holds the monitoring context and turns ExportQuery requests into documents. Its per-call
	/// state lives in locals, so the instance keeps only Context between calls.
	/// </summary>
	public class ExportManager
	{
		// Constants

		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("EXPORT", nameof(ExportManager));

		// Properties

		public Renvolia.Watchdoc.SpoolMonitor.WatchdocContext Context { get; }

		/// <summary>
		/// The context supplies the statistics readers, queue lookups for field renderers, the
		/// preview cache path and the PDF converter.
		/// </summary>
		public ExportManager(Renvolia.Watchdoc.SpoolMonitor.WatchdocContext context) {
			this.Context = context;
		}

		/// <summary>
		/// Carries what one source yields. Reader and Columns hold the row stream and its matching
		/// column specs, and Data holds a non-tabular model used only by the PDF path.
		/// </summary>
		public class ExportModel
		{
			/// <summary>The reader that will be used to stream the data</summary>
			public DbDataReader Reader { get; set; }
			/// <summary>The columns </summary>
			public string[] Columns { get; set; }

			/// <summary>
			/// Set from the query's "mustAnonymize" parameter. When true, columns whose reader
			/// names appear in ColsInfos.SQL_DOCUMENTS_USERRELATED_COLUMNS are dropped from the
			/// output.
			/// </summary>
			public bool MustAnonymize { get; set; }

			/// <summary>
			/// Only the Stats source fills this, with a StatsModel; it stays null for every
			/// reader-based source.
			/// </summary>
			public object Data { get; set; }
		}

		/// <summary>
		/// Appends the query's bounds and filters to the prefix, then adds an extension for the
		/// format. For example, prefix "export_Jobs_" with queue "a/b" and CSV format gives
		/// "export_Jobs_" + dates + "_Q[a_b].csv", because '/' is not allowed in a file name.
		/// </summary>
		private static string BuildFileName(string prefix, ExportQuery query)
		{
			string name = prefix;

			// DateTime.MinValue and DateTime.MaxValue mean an open bound, so an unbounded side
			// adds nothing to the name.
			if (query.DateFrom != DateTime.MinValue)
			{
				name += "_" + query.DateFrom.ToDateTimeString();
			}
			if (query.DateTo != DateTime.MaxValue)
			{
				name += "_" + query.DateTo.ToDateTimeString();
			}
			if (query.Contains("queue"))
			{
				// Filter values come from the query as given, so characters that are invalid in
				// file names are replaced before they become part of the path.
				name += "_Q[" + SafeNamePart(query["queue"]) + "]";
			}
			if (query.Contains("queuegroup"))
			{
				name += "_G[" + SafeNamePart(query["queuegroup"]) + "]";
			}
			if (query.Contains("role"))
			{
				name += "_R[" + SafeNamePart(query["role"]) + "]";
			}

			// ExportFormat.ExcelX has no case here, so it falls into the default branch and gets
			// ".bin".
			switch (query.Format)
			{
				case ExportFormat.Csv:
					name += ".csv";
					break;
				case ExportFormat.Pdf:
					name += ".pdf";
					break;
				case ExportFormat.Html:
					name += ".html";
					break;
				case ExportFormat.Xml:
					name += ".xml";
					break;
				case ExportFormat.Excel:
					name += ".xls";
					break;
				default:
					name += ".bin";
					break;
			}
			return name;
		}

		/// <summary>
		/// Returns null unchanged; otherwise each character from Path.GetInvalidFileNameChars is
		/// replaced by '_'.
		/// </summary>
		private static string SafeNamePart(string value)
		{
			if (value == null) return value;
			foreach (var c in Path.GetInvalidFileNameChars())
			{
				value = value.Replace(c, '_');
			}
			return value;
		}

		/// <summary>
		/// Streams the reader into XML. The root element is rootNode, and it can carry xmlns
		/// declarations parsed from rootXmlNs. Each row becomes a rootElement element with one
		/// child per kept column. Child names are the display names from the column specs. Values
		/// are formatted by the type prefix, and a column with a "{renderer}" prefix is passed
		/// through renderCallback.
		/// </summary>
		private static void XmlConvert(System.Data.Common.DbDataReader reader, string[] cols, System.Xml.XmlWriter xmlw, string rootNode, string rootElement, string rootXmlNs,
			Renvolia.Data.Csv.CsvDatabaseConverter.FieldRenderHandler renderCallback, bool mustAnonymize)
		{
			try
			{
				// write the XML header
				if (rootXmlNs != null)
				{
					xmlw.WriteStartElement(rootNode);
					// rootXmlNs is a space-separated list of name="value" pairs. For the decl
					// xmlns:xsd="X", eq is 9, declName is "xmlns:xsd", the prefix written is "xsd"
					// and the value is X without its quotes.
					foreach (var decl in rootXmlNs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					{
						int eq = decl.IndexOf('=');
						string declName = decl.Substring(0, eq);
						xmlw.WriteAttributeString("xmlns", declName.Substring(declName.IndexOf(':') + 1), null, decl.Substring(eq + 1).Trim('"'));
					}
				}
				else
				{
					xmlw.WriteStartElement(rootNode);
				}

				// Holds the indexes of anonymized columns. Those indexes get no display name, type
				// or renderer, and the row loop leaves them out.
				List<int> colsToSkip = new List<int>();
				string[] colsDisplayNames = cols == null ? null : new string[cols.Length];
				CsvColType[] colsType = cols == null ? null : new CsvColType[cols.Length];

				string[] colsRenderer = cols == null ? null : new string[cols.Length];
				if (cols != null)
				{
					for (int i = 0; i < cols.Length; i++)
					{
						// The match uses the reader's own column name, not the display name in the
						// spec, and ignores case.
						if (mustAnonymize && ColsInfos.SQL_DOCUMENTS_USERRELATED_COLUMNS.Contains(reader.GetName(i), StringComparer.OrdinalIgnoreCase))
						{
							colsToSkip.Add(i);
						}
						else
						{
							var cName = cols[i];
							// A spec such as "{queue.name}$Queue" yields renderer "queue.name" and
							// leaves "$Queue" for the type switch below, which gives type String
							// and display name "Queue".
							if (cName[0] == '{')
							{
								var idx = cName.IndexOf('}');
								colsRenderer[i] = cName.Substring(1, idx - 1);
								cName = cName.Substring(idx + 1);
							}

							// The first character picks the value type and is stripped from the
							// display name. A spec with no known prefix keeps its whole text as
							// the name and is treated as a string.
							switch (cName[0])
							{
								case '$':
									colsDisplayNames[i] = cName.Substring(1);
									colsType[i] = CsvColType.String;
									break;
								case '?':
									colsDisplayNames[i] = cName.Substring(1);
									colsType[i] = CsvColType.Boolean;
									break;
								case '#':
									colsDisplayNames[i] = cName.Substring(1);
									colsType[i] = CsvColType.Integer;
									break;
								case '%':
									colsDisplayNames[i] = cName.Substring(1);
									colsType[i] = CsvColType.Float;
									break;
								case '@':
									colsDisplayNames[i] = cName.Substring(1);
									colsType[i] = CsvColType.DateTime;
									break;
								default:
									colsDisplayNames[i] = cName;
									colsType[i] = CsvColType.String;
									break;
							}
						}
					}
				}
				// write each line
				long num = 0;
				// num counts written rows. It is used only to place errors in log messages and
				// exceptions.
				while (reader.Read() == true)
				{
					// Every row must have exactly one field per column spec. Otherwise the export
					// stops with an InvalidOperationException, which the outer catch logs and
					// rethrows.
					if (reader.FieldCount != cols.Length)
					{
						InvalidOperationException exception = new InvalidOperationException($"Error while converting data to '{rootElement}' XML result at line {num}: DataReader Fields count ({reader.FieldCount}) and Cols length ({cols.Length}) are different !");
						if (Sioux.IsDebug)
						{
							Sioux.Warning(exception.Message);
						}
						throw exception;
					}

					xmlw.WriteStartElement(rootElement);
					for (int i = 0; i < reader.FieldCount; i++)
					{
						// Anonymized columns are left out of each row entirely; the Count test
						// only avoids the list search when nothing is skipped.
						if (colsToSkip.Count <= 0 || !colsToSkip.Contains(i))
						{
							string renderer = colsRenderer[i];
							try
							{
								string text;
								// A database NULL leaves text null. The element is then omitted
								// from the row rather than written empty.
								if (reader.IsDBNull(i))
								{
									text = null;
								}
								else
								{
									switch (colsType[i])
									{
										case CsvColType.String:
											text = SqlHelper.GetFieldString(reader, i, string.Empty);
											break;
										case CsvColType.Boolean:
											text = SqlHelper.GetFieldBool(reader, i, false) ? "true" : "false";
											break;
										case CsvColType.Integer:
											text = StringConverters.ToString(SqlHelper.GetFieldLong(reader, i, 0L));
											break;
										case CsvColType.Float:
											double dvalue = SqlHelper.GetFieldDouble(reader, i, 0d);
											// The "R" round-trip format with the invariant culture
											// keeps every digit and always uses '.' as the decimal
											// separator, whatever the server's locale.
											text = dvalue.ToString("R", CultureInfo.InvariantCulture);
											break;
										case CsvColType.DateTime:
											DateTime dtvalue = SqlHelper.ObjectToDateTime(reader[i], DateTime.MinValue);
											// The "s" sortable pattern writes yyyy-MM-ddTHH:mm:ss
											// with no time zone suffix.
											text = dtvalue.ToString("s");
											break;
										default:
											text = SqlHelper.ObjectToString(reader[i], null);
											break;
									}
								}

								// The renderer runs after type formatting, so it always receives
								// the formatted string or null.
								if (renderer != null)
								{
									if (renderCallback != null)
									{
										try
										{
											var modifiedtext = renderCallback(i, colsType[i], colsDisplayNames[i], renderer, text);
											// A callback result of null keeps the formatted value.
											// A callback exception, other than a thread abort, is
											// written into the element as "[ERROR:message]"
											// instead of failing the row.
											if (modifiedtext != null) text = modifiedtext;
										}
										catch (System.Threading.ThreadAbortException) { throw; }
										catch (Exception ex) { text = "[ERROR:" + ex.Message + "]"; }
									}
								}

								// Any non-null value is written as a child element named after the
								// display name.
								if (text != null)
								{
									xmlw.WriteElementString(colsDisplayNames[i], text);
								}
							}
							catch (Exception ex) when (!ex.IsFatalError())
							{
								// Non-fatal errors from reading or writing one field are logged
								// when warnings are enabled, and the loop goes on.
								if (Sioux.IsWarning)
								{
									Sioux.Warning($"XmlConvert failed : at line {num}@{i} : {ex.Message}, it'll continue the next line...", ex);
								}
								xmlw.WriteEndElement();
							}
						}
					}
					xmlw.WriteEndElement();
					num++;
				}
				// close XML</item>
				xmlw.WriteEndElement();
				// Closing the writer flushes it to the memory stream or file given by Export.
				xmlw.Close();
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Invalid export", ex);
				}
				// Any failure is logged and rethrown, so the caller sees the original exception.
				throw;
			}
		}

		/// <summary>
		/// Maps an encoding name from the query to an Encoding. A null or empty name returns the
		/// given default, and an unknown name throws ArgumentException.
		/// </summary>
		private static Encoding GetDesiredEncoding(string encoding, Encoding defaultEncoding)
		{
			if (string.IsNullOrEmpty(encoding))
			{
				return defaultEncoding;
			}
			// Comparison is case-insensitive through ToUpper, so "utf8" and "Utf8" both give
			// UTF-8. "UTF-8" with a hyphen matches no case and throws.
			switch (encoding.ToUpper())
			{
				case "UTF8":
					return Encoding.UTF8;
				case "UNICODE":
				case "UTF16":
					return Encoding.Unicode;
				case "ASCII":
					return Encoding.ASCII;
				case "ANSI":
				case "DEFAULT":
					return Encoding.Default;
				default:
					throw new ArgumentException("Encoding '" + encoding + "' is invalid!", "encoding");
			}
		}

		/// <summary>
		/// Builds a legacy .xls workbook. It fills author, title, comments and creation time, lets
		/// ExcelConvert write the sheet, then stamps the save time and writes the workbook to the
		/// stream.
		/// </summary>
		private void XLSConvert(System.Data.Common.DbDataReader reader, string[] cols, string name, System.IO.Stream stream, bool mustAnonymize)
		{
			// http://stackoverflow.com/questions/1005146/creating-an-excel-xls-file-from-a-database-table

			// create new excel document
			var wb = new HSSFWorkbook();

			// create excel sheet
			var createDate = DateTime.Now;

			// create summary
			if (wb.SummaryInformation == null)
			{
				// A fresh HSSFWorkbook may have no property sets, so both summary sets are created
				// before any of their fields are assigned.
				wb.DocumentSummaryInformation = PropertySetFactory.CreateDocumentSummaryInformation();
				wb.SummaryInformation = PropertySetFactory.CreateSummaryInformation();
			}
			wb.SummaryInformation.Author = Oem.Watchdoc.Name + " - " + Context.ServerName;
			wb.SummaryInformation.Title = name;
			wb.SummaryInformation.Comments = "Generated " + DateTime.Now.ToDateTimeString() + " on " + System.Environment.MachineName;
			wb.SummaryInformation.CreateDateTime = createDate;

			ExcelConvert(wb, reader, cols, name, mustAnonymize);

			// Set after ExcelConvert, so the save time comes after the creation time taken before
			// conversion.
			wb.SummaryInformation.LastSaveDateTime = System.DateTime.Now;

			// write it to response
			wb.Write(stream, false);
		}

		/// <summary>
		/// Builds an .xlsx workbook with creator, title and creation time in its core properties,
		/// and shares the sheet logic with XLSConvert through ExcelConvert.
		/// </summary>
		private void XLSXConvert(System.Data.Common.DbDataReader reader, string[] cols, string name, System.IO.Stream stream, bool mustAnonymize)
		{
			// https://riptutorial.com/npoi/example/18661/generate-xlsx-workbook
			// create new excel document
			var wb = new XSSFWorkbook();

			// create excel sheet
			var createDate = DateTime.Now;

			// create summary
			var props = wb.GetProperties();
			var coreProps = props.CoreProperties;
			coreProps.Creator = Oem.Watchdoc.Name + " - " + Context.ServerName;
			coreProps.Title = name;
			coreProps.Created = createDate;

			ExcelConvert(wb, reader, cols, name, mustAnonymize);

			// write it to response
			wb.Write(stream, false);
		}

		/// <summary>
		/// Writes one sheet named after the export. Row 0 holds bold headers, then one row per
		/// reader record follows. Anonymized columns are removed and later cells shift left, and
		/// the used range gets an autofilter and auto-sized columns.
		/// </summary>
		private void ExcelConvert(IWorkbook wb, System.Data.Common.DbDataReader reader, string[] cols, string name, bool mustAnonymize)
		{
			var ws = wb.CreateSheet(name);
			var helper = wb.GetCreationHelper();

			// Both arrays are indexed by the original column index, so they stay aligned with the
			// reader even when columns are skipped.
			var colsRenderer = new string[cols.Length];
			var colsType = new char[cols.Length];

			int i = 0, errorCount = 0;
			var row = ws.CreateRow(i);
			ICell cell;

			// create the date cell style
			string data_format = "dd/MM/yyyy HH:mm:ss";
			// One date style is created up front and shared by every date cell, instead of a new
			// style per cell.
			var csDate = wb.CreateCellStyle();
			var df = wb.CreateDataFormat();
			csDate.DataFormat = df.GetFormat(data_format);

			// create headers
			var colsToSkip = new List<int>();
			// Counts skipped columns so far. Subtracting it from the reader index gives the sheet
			// column, so with column 1 skipped, reader column 2 lands in sheet column 1.
			int colsToMinus = 0;

			for (int j = 0; j < cols.Length; j++)
			{
				if (mustAnonymize && ColsInfos.SQL_DOCUMENTS_USERRELATED_COLUMNS.Contains(reader.GetName(j), StringComparer.OrdinalIgnoreCase))
				{
					colsToSkip.Add(j);
					colsToMinus++;
				}
				else
				{
					cell = row.CreateCell(j - colsToMinus);
					// Each header cell gets its own bold style with a thin black bottom border.
					var cell_style = wb.CreateCellStyle();
					var cell_font = wb.CreateFont();
					cell_font.Boldweight = (short)NPOI.SS.UserModel.FontBoldWeight.Bold;
					cell_style.SetFont(cell_font);
					cell_style.BorderBottom = BorderStyle.Thin;
					cell_style.BottomBorderColor = IndexedColors.Black.Index;
					// do not alignleft headers for columns where we know they'll have numbers
					if ((cols[j].StartsWith("#", StringComparison.Ordinal) == true) || (cols[j].StartsWith("%", StringComparison.Ordinal) == true))
					{
						cell_style.Alignment = HorizontalAlignment.Right;
					}
					cell.CellStyle = cell_style;

					var colName = cols[j];
					// After a "{renderer}" prefix, the character right after '}' is always taken
					// as the type and dropped from the name. "{queue.name}$Queue" gives renderer
					// "queue.name", type '$' and header "Queue".
					if (cols[j][0] == '{')
					{
						int idx = colName.IndexOf('}');
						colsRenderer[j] = colName.Substring(1, idx - 1);
						colsType[j] = colName[idx + 1];
						colName = colName.Substring(idx + 2);
					}
					else if (new List<char>() { '#', '?', '%', '$', '@' }.Contains(colName[0]))
					{
						colsType[j] = colName[0];
						colName = colName.Substring(1);
					}
					else
					{
						// Specs without a known prefix keep their whole text as the header and are
						// written as strings.
						colsType[j] = '$'; // string by default
					}
					cell.SetCellValue(helper.CreateRichTextString(colName));
				}
			}

			// Data rows start at index 1, just below the header row.
			i++;

			// write each line
			while (reader.Read() == true)
			{
				// i is the next sheet row. Because the header takes row 0, at most 9999 data rows
				// are written before the loop stops and logs the truncation.
				if (i >= 10000)
				{
					Sioux.Error("ExcelConvert: cannot export more than 10.000 rows in an XLS document! Report '" + name + "' will be truncated!");
					break;
				}
				row = ws.CreateRow(i);
				// The column shift restarts at zero for each row, so it matches the header layout.
				colsToMinus = 0;
				for (int j = 0; j < cols.Length; j++)
				{
					if ((colsToSkip.Count > 0) && (colsToSkip.Contains(j)))
					{
						colsToMinus++;
					}
					else
					{
						cell = row.CreateCell(j - colsToMinus);
						try
						{
							switch (colsType[j])
							{
								case '#':
									// long.MinValue marks a null or unreadable value, and it
									// leaves the cell empty.
									long lvalue = SqlHelper.GetFieldLong(reader, j, long.MinValue);
									if (lvalue != long.MinValue)
									{
										// Values from -2^29 up to just below 2^29 are written as
										// they are. Larger ones pass through float first, so
										// 1000000001 is stored as 1000000000.
										if ((lvalue >= -(1 << 29)) && (lvalue < (1 << 29)))
										{
											cell.SetCellValue(lvalue);
										}
										else
										{
											// large values are stored with single precision
											cell.SetCellValue((double)Convert.ToSingle(lvalue));
										}
									}
									break;
								case '$':
									string svalue = SqlHelper.GetFieldString(reader, j, string.Empty);
									if (colsRenderer[j] != null)
									{
										// Renderers run only on '$' columns here; a '{renderer}'
										// on another type character is parsed but not applied.
										svalue = GenericFieldRenderer(colsRenderer[j], svalue);
									}
									cell.SetCellValue(svalue);
									break;
								case '@':
									DateTime dvalue = SqlHelper.ObjectToDateTime(reader[j], DateTime.MinValue);
									// MinValue is the fallback for null or unparsable dates. Both
									// MinValue and MaxValue leave the cell empty and unstyled.
									if (dvalue != DateTime.MinValue && dvalue != DateTime.MaxValue)
									{
										cell.SetCellValue(dvalue);
										cell.CellStyle = csDate;
									}
									break;
								case '%':
									// NaN stands for a missing value and leaves the cell empty.
									double dbvalue = SqlHelper.GetFieldDouble(reader, j, double.NaN);
									if (!double.IsNaN(dbvalue))
									{
										cell.SetCellValue(dbvalue);
									}
									break;
								case '?':
									cell.SetCellValue(SqlHelper.GetFieldBool(reader, j, false));
									break;
								default:
									cell.SetCellValue(SqlHelper.ObjectToString(reader[j], null));
									break;
							}
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							// Only the first 10 errors are logged as warnings; later ones go to
							// debug logging only.
							if (errorCount < 10)
							{
								Sioux.Warning($"ExcelConvert failed : '{name}' at line {row}@{j} : {ex.Message}", ex);
							}
							else if (Sioux.IsDebug)
							{
								Sioux.Debug($"ExcelConvert failed : yet another error for '{name}' at line {row}@{j} : {ex.Message}");
							}
							errorCount++;
							// Past 1000 errors the loop over columns stops and an error is logged.
							if (errorCount > 1000)
							{
								Sioux.Error($"ExcelConvert failed : too many errors after line {row}. Bailing out of export '{name}' !");
								break;
							}
						}
					}
				}
				i++;
			}
			// apply the autofilter
			ws.SetAutoFilter(new CellRangeAddress(0, i - 1, 0, cols.Length - 1 - colsToMinus));
			// autosize columns
			for (short j = 0; j < cols.Length - colsToMinus; j++)
			{
				// cols.Length - colsToMinus is the number of visible columns. With 6 columns, 2
				// anonymized and 100 data rows, the autofilter above covers rows 0 to 100 and
				// columns 0 to 3, and this loop sizes columns 0 to 3.
				ws.AutoSizeColumn(j);
			}
		}

		/// <summary>Export a set of data given a query, and return the document's data</summary>
		/// <returns>Slice containing the content of the generated document, or an empty slice if no document has been created (output to mail, printer, ...)</returns>
		public Slice Export(ExportQuery query, CancellationToken ct)
		{
			// Cancellation is checked here and again once the source is chosen. The checks do not
			// interrupt a conversion that is already running.
			ct.ThrowIfCancellationRequested();

			// Every source reads from the statistics database, so nothing is tried until the
			// collector reports ready.
			if (!this.Context.Statistics.IsReady)
			{
				throw new InvalidOperationException("The StatCollector is not started or there is a problem with the SQL database! Please try again later");
			}
			// Every filter is read from the query once. A missing key is passed to the statistics
			// calls as whatever the indexer returns.
			DateTime query_DateFrom = query.DateFrom, query_DateTo = query.DateTo;
			string query_QueueGroup = query["queuegroup"], query_Queue = query["queue"], query_Station = query["station"], query_Domain = query["domain"], query_User = query["user"],
				query_Title = query["title"], query_Status = query["status"], query_Code = query["code"], query_Role = query["role"], query_UserFullName = query["fullname"],
				query_Type = query["type"], query_PmvCode = query["pmvcode"], query_SuppliesLevel = query["supplieslevel"];
			int query_Level = query.Level;
			string query_Sort = query.Sort;
			string query_Server = query["server"];
			string fileName, xmlElement, xmlNs;
			ExportModel exportModel;

			// Only the Failures and Jobs sources use this combined filter; the other readers take
			// the values one by one.
			SearchFiltersQuery filters = new SearchFiltersQuery();
			filters.SetGenericFilters(query_Server, query_QueueGroup, query_Queue, query_Station, query_Domain, query_User, query_Role);
			filters.SetJobFilters(query_Title, query_Status, query_Type, query_Code);
			filters.WhereDateInRange(query_DateFrom, query_DateTo);
			filters.Sort = query_Sort;
			filters.Server = query_Server;

			// Each case sets the reader and column specs, the XML root name (also used as a file
			// name part), the XML row element name, and the namespace declarations.
			switch (query.Source)
			{
				case ExportSource.Codes:
					// The flat code columns are chosen whenever hierarchical billing codes are not
					// known to be on. That includes a null context or null data sources, because
					// the comparison is with true.
					var pmvTools = Context?.DataSources?.HasHierarchicalBillingCodes != true;
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ReportCodesByDateExport(query_DateFrom, query_DateTo, query_Queue, query_QueueGroup, query_Server, query_Station, query_Domain, query_User, query_Title, query_Status, query_Code, query_Role, query_Sort),
						Columns = pmvTools ? ColsInfos.COL_EXPORT_CODES_FLAT : ColsInfos.COL_EXPORT_CODES_HIERARCHICAL
					};
					fileName = "client-codes";
					xmlElement = "code";
					xmlNs = null;
					break;

				case ExportSource.Failures:
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ListFailuresByDateExport(filters),
						Columns = ColsInfos.COL_EXPORT_FAILURES
					};
					fileName = "failures";
					xmlElement = "code";
					xmlNs = null;
					break;

				case ExportSource.Formats:
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ReportFormatsByDateExport(query_DateFrom, query_DateTo, query_Queue, query_QueueGroup, query_Server, query_Station, query_Domain, query_User, query_Title, query_Status, query_Code, query_Role, query_Sort),
						Columns = ColsInfos.COL_EXPORT_FORMATS
					};
					fileName = "formats";
					xmlElement = "format";
					xmlNs = null;
					break;

				case ExportSource.Medias:
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ReportMediasByDateExport(query_DateFrom, query_DateTo, query_Queue, query_QueueGroup, query_Server, query_Station, query_Domain, query_User, query_Title, query_Status, query_Code, query_Role, query_Sort),
						Columns = ColsInfos.COL_EXPORT_MEDIAS
					};
					fileName = "medias";
					xmlElement = "media";
					xmlNs = null;
					break;


				case ExportSource.Jobs:
					// The export is set to the same that is displayed in the GUI
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ListJobsByDateExport(filters),
						Columns = ColsInfos.COL_EXPORT_JOBS
					};
					// Jobs export uses ArrayOfLogEntry and LogEntry as element names and declares
					// the xsd and xsi namespace prefixes on the root.
					fileName = "ArrayOfLogEntry";
					xmlElement = "LogEntry";
					xmlNs = "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
					break;

				case ExportSource.Queues:
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ReportQueuesByDateExport(query_DateFrom, query_DateTo, query_Queue, query_QueueGroup, query_Server, query_Station, query_Domain, query_User, query_Title, query_Status, query_Code, query_Role, query_Sort),
						Columns = ColsInfos.COL_EXPORT_QUEUES
					};
					fileName = "queues";
					xmlElement = "queue";
					xmlNs = null;
					break;

				case ExportSource.Roles:
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ReportRolesByDateExport(query_DateFrom, query_DateTo, query_Queue, query_QueueGroup, query_Server, query_Station, query_Domain, query_User, query_Title, query_Status, query_Code, query_Role, query_Sort),
						Columns = ColsInfos.COL_EXPORT_ROLES
					};
					fileName = "roles";
					xmlElement = "role";
					xmlNs = null;
					break;


				case ExportSource.Stations:
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ReportStationsByDateExport(query_DateFrom, query_DateTo, query_Queue, query_QueueGroup, query_Server, query_Station, query_Domain, query_User, query_Title, query_Status, query_Code, query_Role, query_Sort),
						Columns = ColsInfos.COL_EXPORT_STATIONS
					};
					fileName = "stations";
					xmlElement = "station";
					xmlNs = null;
					break;

				case ExportSource.Server:
					exportModel = new ExportModel()
					{
						Columns = ColsInfos.COL_EXPORT_SERVERCOUNTERS,
						Reader = Context.Statistics.ReportServerCountersExport(query_DateFrom, query_DateTo, query_Level, query_Server),
					};
					fileName = "servers";
					xmlElement = "server";
					xmlNs = null;
					break;


				case ExportSource.Availability:
					exportModel = new ExportModel()
					{
						Columns = ColsInfos.COL_EXPORT_AVAILABILITYCOUNTERS,
						Reader = Context.Statistics.ReportAvailabilityByDateExport(query_DateFrom, query_DateTo, query_Server, query_Queue, query_QueueGroup),
					};
					fileName = "servers";
					xmlElement = "server";
					xmlNs = null;
					break;

				case ExportSource.HardwareCounters:
					exportModel = new ExportModel()
					{
						Columns = ColsInfos.COL_EXPORT_HARDWARECOUNTERS,
						Reader = Context.Statistics.ReportCountersByDateExport(query_DateFrom, query_DateTo, query_Server, query_QueueGroup),
					};
					fileName = "hardware-counters";
					xmlElement = "queue";
					xmlNs = null;
					break;


				case ExportSource.Users:
					exportModel = new ExportModel()
					{
						Reader = this.Context.Statistics.ReportUsersByDateExport(query_DateFrom, query_DateTo, query_Queue, query_QueueGroup, query_Server, query_Station, query_Domain, query_User, query_Title, query_Status, query_Code, query_Role, query_Sort),
						Columns = ColsInfos.COL_EXPORT_USERS
					};
					fileName = "users";
					xmlElement = "user";
					xmlNs = null;
					break;

				case ExportSource.Transactions:
					exportModel = new ExportModel()
					{
						Reader = Context.Statistics.TransactionGetByUserExport(query_Domain, query_User, query_PmvCode, query_DateFrom, query_DateTo, query_Sort),
						Columns = ColsInfos.COL_EXPORT_TRANSACTIONS
					};
					fileName = "transactions";
					xmlElement = "transaction";
					xmlNs = null;
					break;

				case ExportSource.Supplies:
					// The supplies level comes from the query as a string, and 20 is the fallback
					// passed to ToInt32.
					exportModel = new ExportModel()
					{
						Columns = ColsInfos.COL_EXPORT_SUPPLIES,
						Reader = Context.Statistics.ReportAlertSuppliesByDateExport(query_SuppliesLevel.ToInt32(20), query_DateFrom, query_DateTo, query_Server, query_QueueGroup)
					};
					fileName = "hardware-counters";
					xmlElement = "queue";
					xmlNs = null;
					break;

				// Stats has no reader. It builds a StatsModel for the PDF path, so the empty names
				// and missing columns are never used by the other formats.
				case ExportSource.Stats:
					{
						// Sender
						string start_date = query_DateFrom == default(DateTime) ? "" : query_DateFrom.Year.ToString().PadLeft(4, '0') + query_DateFrom.Month.ToString().PadLeft(2, '0') + query_DateFrom.Day.ToString().PadLeft(2, '0');
						string end_date = query_DateTo == default(DateTime) ? "" : query_DateTo.Year.ToString().PadLeft(4, '0') + query_DateTo.Month.ToString().PadLeft(2, '0') + query_DateTo.Day.ToString().PadLeft(2, '0');
						// Dates are passed as four-digit year, two-digit month and two-digit day
						// with no separators. A default(DateTime) bound is passed as an empty
						// string.
						StatsModel statsModel = Context.Crystal.Queues.GetStatInfoPdf(query.Token.Key, query_Server, query_QueueGroup, query_Queue, query_Role, query_User, start_date, end_date);

						exportModel = new ExportModel()
						{
							Data = statsModel
						};
						fileName = "";
						xmlElement = "";
						xmlNs = null;

					}
					break;

				// Runs a caller-supplied SQL query. The text is rejected first if it contains any
				// listed keyword. Then the query's filters are bound as named parameters, and
				// column specs are derived from the result's data types.
				case ExportSource.Custom:
					{
						var exclude = new List<string>()
						{
							"ALTER", "DATABASE", "DROP", "DELETE", "TRUNCATE", "UPDATE", "CREATE",
							"INSERT", "EXEC", "DBCC", "sp_", "sys.", "information_schema",
							"MERGE", "GRANT", "REVOKE", "RENAME", "CALL ", " INTO "
							};

						// The match is a case-insensitive substring test, so a keyword inside an
						// identifier also rejects the query. A column named CreatedAt, for
						// example, contains "CREATE".
						foreach (var ex in exclude)
						{
							if (query.SQLQuery.IndexOf(ex, StringComparison.InvariantCultureIgnoreCase) >= 0)
							{
								throw new System.Security.SecurityException("The command '" + ex.Trim() + "' is invalid in the query because the query must not change the database in any way");
							}
						}
						// SQL Errors? https://mariadb.com/kb/en/mariadb-error-codes/
						if (query.SQLQueryParameters == null) query.SQLQueryParameters = new Dictionary<string, object>();

						// Parameters are added into the query's own collection. With a Dictionary,
						// as created above when none was given, Add throws on a key already
						// present. So these names must not be supplied by the caller, and the same
						// query object cannot pass through here twice.
						if (query_DateFrom != DateTime.MinValue)
						{
							query.SQLQueryParameters.Add("from", query_DateFrom);
						}

						if (query_DateTo != DateTime.MaxValue)
						{
							query.SQLQueryParameters.Add("to", query_DateTo);
						}

						if (!string.IsNullOrEmpty(query_Server))
						{
							query.SQLQueryParameters.Add("server", query_Server);
						}

						if (!string.IsNullOrEmpty(query_QueueGroup))
						{
							query.SQLQueryParameters.Add("queuegroup", query_QueueGroup);
						}

						if (!string.IsNullOrEmpty(query_Queue))
						{
							query.SQLQueryParameters.Add("queue", query_Queue);
						}

						if (!string.IsNullOrEmpty(query_Station))
						{
							query.SQLQueryParameters.Add("station", query_Station);
						}

						if (!string.IsNullOrEmpty(query_Domain))
						{
							query.SQLQueryParameters.Add("domain", query_Domain);
						}

						if (!string.IsNullOrEmpty(query_User))
						{
							query.SQLQueryParameters.Add("user", query_User);
						}

						if (!string.IsNullOrEmpty(query_Title))
						{
							query.SQLQueryParameters.Add("title", query_Title);
						}

						if (!string.IsNullOrEmpty(query_Status))
						{
							query.SQLQueryParameters.Add("status", query_Status);
						}

						if (!string.IsNullOrEmpty(query_Code))
						{
							query.SQLQueryParameters.Add("code", query_Code);
						}

						if (!string.IsNullOrEmpty(query_Role))
						{
							query.SQLQueryParameters.Add("role", query_Role);
						}

						if (!string.IsNullOrEmpty(query_UserFullName))
						{
							query.SQLQueryParameters.Add("fullname", query_UserFullName);
						}

						if (!string.IsNullOrEmpty(query_Type))
						{
							query.SQLQueryParameters.Add("type", query_Type);
						}

						if (!string.IsNullOrEmpty(query_PmvCode))
						{
							query.SQLQueryParameters.Add("pmvcode", query_PmvCode);
						}

						if (!string.IsNullOrEmpty(query_SuppliesLevel))
						{
							query.SQLQueryParameters.Add("suppliesLevel", query_SuppliesLevel);
						}

						// The reader stays open; it is closed after conversion at the end of
						// Export.
						var customReader = Context.Statistics.SQLProxy.ExecuteCustomReader(query.SQLQuery, query.SQLQueryParameters);

						var customColumns = new List<string>();
						// Column specs are built only when the result has rows. A null or empty
						// result leaves the spec list empty.
						if (customReader != null && customReader.HasRows == true)
						{
							for (int i = 0; i < customReader.FieldCount; i++)
							{
								var cName = customReader.GetName(i);
								// SQL type names are mapped to spec prefixes: datetime to '@', the
								// integer types to '#' and float to '%'. Every other type gets no
								// prefix and is exported as a string.
								switch (customReader.GetDataTypeName(i).ToLowerInvariant())
								{
									case "datetime":
										cName = "@" + cName;
										break;
									case "tinyint":
									case "smallint":
									case "int":
									case "bigint":
										cName = "#" + cName;
										break;
									case "float":
										cName = "%" + cName;
										break;
									default:
										break;
								}

								customColumns.Add(cName);
							}
						}

						exportModel = new ExportModel()
						{
							Reader = customReader,
							Columns = customColumns.ToArray()
						};
						fileName = "customcontainer";
						xmlElement = "customdata";
						xmlNs = null;

						break;
					}
				default:
					throw new NotImplementedException(string.Format("Export source '{0}' not supported", query.Source));
			}

			// Anonymization is on only when the parameter is exactly the lowercase string "true".
			exportModel.MustAnonymize = query?["mustAnonymize"] == "true";

			ct.ThrowIfCancellationRequested();

			// Download keeps the document in outputStream. Mail writes to a file under the preview
			// cache instead, and that path exists only for CSV.
			MemoryStream outputStream = null;
			bool doStream;
			switch (query.Target)
			{
				case ExportTarget.Download:
					doStream = true;
					break;
				case ExportTarget.Mail:
					doStream = false;
					break;
				case ExportTarget.Print:
					var ex = new NotImplementedException("*Print* Target NYI");
					Sioux.Error("*Print* Target NYI", ex);
					throw ex;
				default:
					throw new NotImplementedException($"Export target '{query.Target}' not yet implemented");
			}

			string path = null;
			StreamWriter csvOutputWriter = null;
			// Each format branch fills outputStream or the file, or returns at once in the PDF
			// case.
			switch (query.Format)
			{
				case ExportFormat.Csv:
					{
						// convert to CSV text
						var line_writer = (CsvTarget)Enum.Parse(typeof(CsvTarget), query.GetParameter("csv-target", "Standard"), true);
						IFlatFileWriter csv;
						if (doStream)
						{
							outputStream = new MemoryStream();
							// CSV streamed for download uses the query's "encoding", or
							// Encoding.Default when none is given.
							csvOutputWriter = new StreamWriter(outputStream, GetDesiredEncoding(query["encoding"], Encoding.Default));
							csv = new CsvStreamWriter(line_writer, csvOutputWriter, false);
						}
						else
						{
							// The cached file name starts with the source name and then carries
							// the query's bounds and filters from BuildFileName.
							path = BuildFileName(Context.PreviewCache.CachePath + "/export_" + query.Source.ToString() + "_", query);
							csv = new CsvStreamWriter(line_writer, path, false);
						}

						long ticks = HiPerfTimer.Ticks;
						try
						{
							// Anonymization is handed to the CSV converter as the list of
							// user-related column names; null turns it off.
							CsvDatabaseConverter.Convert(exportModel.Reader, csv, exportModel.Columns, true, false, CsvFieldRenderer, exportModel.MustAnonymize ? ColsInfos.SQL_DOCUMENTS_USERRELATED_COLUMNS : null);
							if (doStream)
							{
								// The flush has to come before the capacity change. Characters
								// still buffered in the StreamWriter would otherwise be missing
								// from Length.
								csvOutputWriter.Flush();
								outputStream.Capacity = (int)outputStream.Length; // to get a correct "total bytes written"
							}
						}
						finally
						{
							// Closing in finally releases the writer or file even when conversion
							// throws.
							csv.Close();
						}

						var elapsed = HiPerfTimer.GetElapsedTimeSince(ticks);
						// A CSV export that takes a minute or more is logged as a warning. The XML
						// and Excel branches warn at 30 seconds.
						if (elapsed.TotalMinutes >= 1)
						{
							Sioux.Warning($"Export FREEZE: CSV file generation took {elapsed} for {query}");
						}
						else if (Sioux.IsDebug)
						{
							Sioux.Debug($"CSV file generation took {elapsed} for {query}");
						}
						break;
					}
				case ExportFormat.Xml:
					{
						// convert to XML
						var xmlsettings = new System.Xml.XmlWriterSettings()
						{
							Encoding = GetDesiredEncoding(query["encoding"], Encoding.UTF8),
							Indent = true,
							OmitXmlDeclaration = false,
						};

						// XML output defaults to UTF-8 and is indented, with an XML declaration.
						// The download case creates outputStream inline in the same expression.
						System.Xml.XmlWriter xmlw = doStream ?
							System.Xml.XmlWriter.Create(outputStream = new MemoryStream(), xmlsettings) :
							System.Xml.XmlWriter.Create(path, xmlsettings);
						long ticks = HiPerfTimer.Ticks;
						// fileName becomes the root element and xmlElement the element for each
						// row, so Jobs produces ArrayOfLogEntry/LogEntry.
						XmlConvert(exportModel.Reader, exportModel.Columns, xmlw, fileName, xmlElement, xmlNs, CsvFieldRenderer, exportModel.MustAnonymize);
						var elapsed = HiPerfTimer.GetElapsedTimeSince(ticks);
						if (elapsed.TotalSeconds >= 30)
						{
							Sioux.Warning($"Export FREEZE: XML file generation took {elapsed} for {query}");
						}
						else if (Sioux.IsDebug)
						{
							Sioux.Debug($"XML file generation took {elapsed} for {query}");
						}
						break;
					}
				case ExportFormat.Excel:
				case ExportFormat.ExcelX:
					{
						// convert to Excel
						outputStream = new MemoryStream();
						long ticks = HiPerfTimer.Ticks;
						// The source name is used as both the sheet name and the workbook title.
						if (query.Format == ExportFormat.Excel)
						{
							XLSConvert(exportModel.Reader, exportModel.Columns, query.Source.ToString(), outputStream, exportModel.MustAnonymize);
						}
						else
						{
							XLSXConvert(exportModel.Reader, exportModel.Columns, query.Source.ToString(), outputStream, exportModel.MustAnonymize);
						}

						var elapsed = HiPerfTimer.GetElapsedTimeSince(ticks);
						if (elapsed.TotalSeconds >= 30)
						{
							Sioux.Warning($"Export FREEZE: Excel file generation took {elapsed} for {query}");
						}
						else if (Sioux.IsDebug)
						{
							Sioux.Debug($"Excel file generation took {elapsed} for {query}");
						}
						break;
					}
				case ExportFormat.Pdf:
					{
						// Only the Stats source fills Data, so every other source is refused for
						// PDF.
						if (exportModel.Data == null)
						{
							throw new NotImplementedException($"The report {query.Source} can't be export in PDF");
						}

						var task = this.Context.ReportFactory.PdfConverter.GenerateScheduledPdfFromRequest(this.Context.Notifications.UrlWebClient, "Stats", "webclient", Oem.Code, NodaTime.DateTimeZone.Utc, (StatsModel)exportModel.Data, "test", query.Token.Culture, false, ct);
						// PDF returns here, so the reader closing and target handling below are
						// not reached. The async conversion is waited on synchronously.
						return task.GetAwaiter().GetResult();
					}
				default:
					throw new NotImplementedException($"Export format '{query.Format}' not yet implemented");
			}

			// finish... we have our stream
			if (exportModel.Reader != null)
				exportModel.Reader.Close();

			// The reader is closed above before the result is handed back.
			switch (query.Target)
			{
				case ExportTarget.Download:
					// The download result is the whole memory stream turned into a Slice.
					return Renvolia.IO.StreamFilter.ToSlice(outputStream);
				case ExportTarget.Mail:
					string sendto = query["mail-address"];
					if (string.IsNullOrEmpty(sendto)) sendto = this.Context.Server.AdminMail;

					throw new NotImplementedException("OnExport event not currently implemented");
				default:
					throw new NotImplementedException("Export target " + query.Target.ToString() + " not yet implemented");
			}
		}

		/// <summary>
		/// Adapts GenericFieldRenderer to the CSV and XML callback signature. Only the renderer
		/// name and the value are used.
		/// </summary>
		private string CsvFieldRenderer(int index, CsvColType type, string name, string param, string value)
		{
			return GenericFieldRenderer(param, value);
		}

		/// <summary>
		/// Turns a queue identifier from a column into a queue detail chosen by the renderer name.
		/// An empty value comes back unchanged. An unknown renderer returns null, which the XML
		/// path takes as keeping the original value.
		/// </summary>
		private string GenericFieldRenderer(string param, string value)
		{
			// Empty or null values skip the queue lookup entirely.
			if (string.IsNullOrEmpty(value)) return value;
			switch (param)
			{
				case "queue.name":

					// A value with no matching queue is shown as "?" plus the value, so orphaned
					// rows stay recognisable.
					var q = this.Context.GetQueue(value, false);
					if (q == null) return "?" + value; // orphaned
					return q.Name;
				case "queue.brand":

					var qb = this.Context.GetQueue(value, false);
					if (qb == null) return "unknown";
					return qb.Brand;
				case "queue.location":

					var ql = this.Context.GetQueue(value, false);
					if (ql == null) return string.Empty;
					return ql.Location;
				case "queue.serial":

					var qs = this.Context.GetQueue(value, false);
					if (qs == null) return string.Empty;
					return qs.ConfigNode.GetString("assets/serial", string.Empty);
				case "queue.firmware":

					var qf = this.Context.GetQueue(value, false);
					if (qf == null) return string.Empty;
					return qf.ConfigNode.GetString("assets/firmware", string.Empty);
				case "queue.kind":

					var qk = this.Context.GetQueue(value, false);
					if (qk == null) return "unknown";
					return qk.Kind;
				case "queue.driver":

					var qd = this.Context.GetQueue(value, false);
					if (qd == null) return string.Empty;
					string queueDriver = qd.Driver;
					// For job queues reporting "Device Not Found", the driver recorded in the
					// queue's assets config is used instead, when one is there.
					if (queueDriver == "Device Not Found" && qd is Renvolia.Watchdoc.Queues.JobQueue)
						queueDriver = qd.ConfigNode.GetString("assets/driver", queueDriver);
					return queueDriver;
				case "queue.model":
					// A missing queue or null model both give an empty string.
					return this.Context.GetQueue(value, false)?.Model ?? string.Empty;
				case "queue.ip":

					var qi = this.Context.GetQueue(value, false);
					if (qi == null) return string.Empty;
					return qi.IpAddress;
				// "queue.color" and "queue.colortype" give the same result. Only IsColorCapable ==
				// false gives "mono"; any other value gives "color".
				case "queue.color":
				case "queue.colortype":
					var qct = this.Context.GetQueue(value, false);
					if (qct == null) return "unknown";
					if (qct.IsColorCapable == false) return "mono";
					return "color";
				case "queue.duplex":
					var qdu = this.Context.GetQueue(value, false);
					if (qdu == null) return "unknown";
					if (qdu.IsDuplexCapable == false) return "simplex";
					return "duplex";
				case "queue.large":
					var qla = this.Context.GetQueue(value, false);
					if (qla == null) return "unknown";
					if (qla.IsLargeCapable == false) return "small";
					return "large";
				case "queue.power.sleeping":
					// Power readings exist only on physical queues. Other queue kinds, missing
					// queues and unset readings all give an empty string.
					if (!(this.Context.GetQueue(value, false) is PhysicalQueue qpus)) return string.Empty;
					if (!qpus.PowerUsageSleeping.HasValue) return string.Empty;
					return qpus.PowerUsageSleeping.Value.ToString();
				case "queue.power.idle":
					if (!(this.Context.GetQueue(value, false) is PhysicalQueue qpui)) return string.Empty;
					if (!qpui.PowerUsageIdle.HasValue) return string.Empty;
					return qpui.PowerUsageIdle.Value.ToString();
				case "queue.power.processing":
					if (!(this.Context.GetQueue(value, false) is PhysicalQueue qpup)) return string.Empty;
					if (!qpup.PowerUsageProcessing.HasValue) return string.Empty;
					return qpup.PowerUsageProcessing.Value.ToString();
				case "queue.power.class":
					if (!(this.Context.GetQueue(value, false) is PhysicalQueue qplc)) return string.Empty;
					// A null power class gives an empty string.
					return qplc.ComputePowerState().Class ?? string.Empty;
				default:
					break;
			}
			// Reached only for renderer names not handled above.
			return null;
		}
	}
}
