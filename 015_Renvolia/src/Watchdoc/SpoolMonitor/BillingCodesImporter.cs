/*
 * Imports billing codes from an uploaded text/CSV or Excel file into a SQL hierarchical data
 * source. The public entry point rewinds the stream and picks a parser by file extension. The
 * parser builds a flat list of ImportBillingCode, each carrying per-group and per-user allow/deny
 * exceptions. That list is checked for missing parents and duplicate codes, then written inside
 * one transaction from the data source. When a rule gives no explicit allow flag, its allowed
 * value comes from the source's security mode: true for any mode other than BlackList.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Csv;
using Renvolia.Serialization.Json;
using NPOI.SS.UserModel;

using Renvolia.Watchdoc.SpoolMonitor.DataSources;

namespace Renvolia.Watchdoc.SpoolMonitor
{

	public static class BillingCodesImporter
	{
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("AUTH", "BillingCodesImporter");

		public const string DEFAULT_DATASOURCE = "DS_BILLINGCODES";

		/// <summary>
		/// The stream is rewound before parsing so a caller that already read it still gets the
		/// whole file, which means the stream must be seekable. A non-seekable stream makes Seek
		/// throw before any parsing starts.
		/// </summary>
		public static void ImportBillingCodes(SqlHierarchicalDataSource dataSource, Stream file, string filename, bool isFirstRowHeader = false)
		{
			Contract.NotNull(dataSource, nameof(dataSource));
			Contract.NotNull(file, nameof(file));

			file.Seek(0, SeekOrigin.Begin);

			var codes = GetCodesFromFile(file, filename, isFirstRowHeader, dataSource.SecurityMode != SecurityMode.BlackList);

			ImportBillingCodes(dataSource, codes);

		}

		private static List<ImportBillingCode> GetCodesFromFile(Stream stream, string fileName, bool isFirstRowHeader, bool defaultAllowedValue)
		{
			// The extension is the text after the last dot and is compared case-sensitively. For
			// example, "Codes.CSV" yields "CSV", falls to the default branch and throws. A name
			// with no dot yields the whole name.
			string extension = fileName.Split('.').Last();

			switch (extension)
			{
				case "txt":
					return GetCodesFromCSV(stream, isFirstRowHeader, defaultAllowedValue);
				case "csv":
					return GetCodesFromCSV(stream, isFirstRowHeader, defaultAllowedValue);
				case "xls":
				case "xlsx":
					return GetCodesFromExcel(stream, isFirstRowHeader, defaultAllowedValue);
				default:
					throw new NotSupportedException($"The extension {extension} is not supported. The supported extensions are (.txt | .csv |.xls |.xslx)");
			}
			
		}

		/// <summary>
		/// Sheet 0 holds codes in the columns code, parent, label and selectable. The optional
		/// sheet 1 holds group rules as code, group and allow, and the optional sheet 2 holds user
		/// rules as code, user and allow. Later sheets are ignored, and the header flag skips row 0
		/// on every sheet read.
		/// </summary>
		private static List<ImportBillingCode> GetCodesFromExcel(Stream stream, bool isFirstRowHeader, bool defaultAllowedValue)
		{
			List<ImportBillingCode> codes = new List<ImportBillingCode>();
			IWorkbook workbook = WorkbookFactory.Create(stream);

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("Parsing the tab that must contains the billingcodes");
			}

			if (workbook.NumberOfSheets <= 0)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("No sheets are found in the workbook!");
				}
				throw new InvalidOperationException("No sheets are found in the workbook!");
			}

			ISheet dataSheet = workbook.GetSheetAt(0);

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"Parsing the '{dataSheet.SheetName}' tab as the tabs that contains the billingcodes");
			}

			// Throws when no row exists at or after the first data index, which is 0 without a
			// header and 1 with one.
			if (dataSheet.PhysicalNumberOfRows == 0 || dataSheet.LastRowNum < (isFirstRowHeader ? 1 : 0))
			{
				Sioux.Error($"No codes are found in the sheet {dataSheet.SheetName}!");
				throw new InvalidOperationException($"No codes are found in the sheet {dataSheet.SheetName}!");
			}
			// Missing rows and rows whose first cell is empty are skipped, so blank lines inside
			// the sheet produce no code.
			for (int iRow = (isFirstRowHeader ? 1 : 0); iRow <= dataSheet.LastRowNum; iRow++)
			{
				IRow currentRow = dataSheet.GetRow(iRow);
				if (currentRow == null || string.IsNullOrEmpty(currentRow.GetCell(0)?.ToString()))
				{
					continue;
				}

				codes.Add(new ImportBillingCode( currentRow.GetCell(0)?.ToString(), currentRow.GetCell(1)?.ToString(), currentRow.GetCell(2)?.ToString(), currentRow.GetCell(3)?.ToString()));
			}

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"{codes.Count} codes have been parsed");
			}

			if (workbook.NumberOfSheets == 1)
			{
				if (Sioux.IsVerbose)
				{
					Sioux.Verbose("The workbook only contains 1 sheet. Therefore, we cannot add any security to the billingcodes");
				}
				return codes;
			}

			//Second sheet must contains groups and security rules
			dataSheet = workbook.GetSheetAt(1);

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"Parsing the '{dataSheet.SheetName}' tab as the tabs that contains groups's security rules");
			}

			for (int iRow = (isFirstRowHeader ? 1 : 0); iRow <= dataSheet.LastRowNum; iRow++)
			{
				IRow currentRow = dataSheet.GetRow(iRow);
				if (currentRow != null)
				{

					// Rule rows are matched to codes by exact string equality on the first cell. A
					// rule naming an unknown code is logged and dropped rather than failing the
					// import.
					string bcName = currentRow.GetCell(0)?.ToString() ?? "";

					ImportBillingCode code = codes.Find(bc => bc.Code == bcName);
					if (code != null)
					{
						string groupName = currentRow.GetCell(1)?.ToString() ?? "";
						if (groupName == "")
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning($"Impossible to parse the Group security rule at line {iRow} because the group is null or empty");
							}
							continue;
						}


						string allow = currentRow.GetCell(2)?.ToString();

						// Group rules are appended directly, so a group repeated for one code
						// gives two entries. User rules below go through AddException, which
						// merges repeats instead.
						code.Exceptions.Add(new ImportBillingCodeException(groupName, SecurityObjectType.Group, allow.ToBoolean(defaultAllowedValue)));
					}
					else
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"Failed to parse the Group security rule at line {iRow} because the analytical code '{bcName}' is not found");
						}
					}

				}


			}

			if (workbook.NumberOfSheets == 2)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("The workbook only contains 2 sheets. Therefore, we cannot add any user security to the analytical codes");
				}
				return codes;
			}

			//Third sheet must contains users and security rules

			dataSheet = workbook.GetSheetAt(2);


			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"Parsing the '{dataSheet.SheetName}' tab as the tabs that contains user's security rules");
			}

			for (int iRow = (isFirstRowHeader ? 1 : 0); iRow <= dataSheet.LastRowNum; iRow++)
			{
				IRow currentRow = dataSheet.GetRow(iRow);
				if (currentRow != null)
				{
					string bcName = currentRow.GetCell(0)?.ToString() ?? "";

					ImportBillingCode code = codes.Find(bc => bc.Code == bcName);
					if (code != null)
					{
						string userName = currentRow.GetCell(1)?.ToString() ?? "";
						if (userName == "")
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning($"Impossible to parse the User security rule at line {iRow} because the user is null or empty");
							}
							continue;
						}

						string allow = currentRow.GetCell(2)?.ToString() ?? "";

						code.AddException(new ImportBillingCodeException(userName, SecurityObjectType.User, allow.ToBoolean(defaultAllowedValue)));
					}
					else
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"Failed to parse the User security rule at line {iRow} because the analytical code '{bcName}' is not found");
						}
					}

				}
			}

			return codes;
		}

		/// <summary>
		/// Each row has up to seven columns: code, parent, label, selectable, groups, users and
		/// allowed. For example, "A,,Label A,false,G1**G2,u1,true" gives code A with no parent,
		/// label "Label A" and not selectable. The same row gives group rules G1 and G2 and user
		/// rule u1, all with the allowed value parsed from "true".
		/// </summary>
		private static List<ImportBillingCode> GetCodesFromCSV(Stream stream, bool isFirstRowHeader, bool defaultAllowedValue)
		{
			List<ImportBillingCode> codes = new List<ImportBillingCode>();

			if (stream == null)
			{
				throw new InvalidOperationException("Impossible to read the data from the file because the stream is null");
			}

			using (CsvReader reader = new CsvReader(CsvTarget.Csv, new StreamReader(stream)))
			{
				// With a header, one record is consumed before the loop so it is never turned into
				// a code.
				if (isFirstRowHeader)
				{
					if (!reader.IsEof)
					{
						reader.ReadNext();
					}
				}
				while (!reader.IsEof && reader.ReadNext())
				{
					var code = new ImportBillingCode(reader[0].ToString());
					// A row with more than seven fields is rejected after its code object is
					// created but before it is added. The whole parse aborts with no partial list
					// returned.
					if(reader.FieldsCount > 7)
					{
						throw new FormatException($"The file is not written in the correct format : '{','}' for columns delimiter && '{"**"}' for groups & users security rules delimitation");
					}
					if (reader.FieldsCount >= 2)
					{
						if (!string.IsNullOrEmpty(reader[1]?.ToString()))
						{
							code.Parent = reader[1].ToString();
						}
					}

					// The label falls back to the code when the column is absent or empty.
					code.Label = reader.FieldsCount < 3 || string.IsNullOrEmpty(reader[2]?.ToString()) ? code.Code : reader[2].ToString();

					// Selectable defaults to true when the row has fewer than four fields.
					code.Selectable = reader.FieldsCount < 4 ? true : (reader[3]?.ToString()).ToBoolean(true);

					// The explicit allowed flag is read only when the row has exactly seven
					// fields. Otherwise every rule on the row uses the default from the security
					// mode.
					bool allowed = reader.FieldsCount == 7 ? (reader[6]?.ToString()).ToBoolean(defaultAllowedValue) : defaultAllowedValue;

					if (reader.FieldsCount >= 5)
					{
						if (!string.IsNullOrEmpty(reader[4]?.ToString()))
						{
							// Splitting with StringSplitOptions.None keeps empty pieces. For
							// example, "G1****G2" yields G1, an empty name and G2, and each
							// becomes a rule.
							string[] groupNames = reader[4]?.ToString().Split(new string[] { "**" }, StringSplitOptions.None);

							foreach (string group in groupNames)
							{
								code.AddException(new ImportBillingCodeException(group, SecurityObjectType.Group, allowed));
							}
						}
					}

					if (reader.FieldsCount >= 6)
					{
						if (!string.IsNullOrEmpty(reader[5]?.ToString()))
						{
							string[] userNames = reader[5]?.ToString().Split(new string[] { "**" }, StringSplitOptions.None);

							foreach (string user in userNames)
							{
								code.AddException(new ImportBillingCodeException(user, SecurityObjectType.User, allowed));
							}
						}
					}
					codes.Add(code);
				}
			}

			return codes;
		}

		/// <summary>
		/// Returns false for null inputs and true after commit. Any failure inside the transaction
		/// is rethrown after rollback.
		/// </summary>
		private static bool ImportBillingCodes(SqlHierarchicalDataSource ds, List<ImportBillingCode> codes)
		{
			if (ds == null || codes == null) return false;

			// Check correct parenting
			var missingParents = codes.Where(c => !string.IsNullOrEmpty(c.Parent))
				.Where(c => codes.All(code => code.Code != c.Parent)).Select(c => c.Parent).Distinct().ToList();

			// For example, code A with no parent and code B with parent C give missingParents
			// ["C"]. The import then throws before any database work.
			if (missingParents.Count > 0)
			{
				throw new InvalidOperationException(
					$"We cannot process the import because some codes have a parent specified that doesn't exists. List of missing parents : {{'{string.Join("', '", missingParents)}'}}");
			}

			// Grouping uses ordinal string equality, so "a" and "A" count as distinct. Passing
			// this check also guarantees the dictionary.Add calls below cannot hit a duplicate
			// key.
			var duplicateCodes =  codes.GroupBy(c => c.Code).Where(g => g.Count() > 1).Select(c => c.Key).ToList();

			if (duplicateCodes.Count > 0)
			{
				throw new DuplicateNameException($"We cannot process the import because some codes appears more than once : {{'{string.Join("', '", duplicateCodes)}'}}");
			}

			// Start processing
			var (connection, transaction) = ds.StartTransaction();

			try
			{
				// Remove codes that doesn't appear in the imported file. By doing this, we will have less codes to process and by doing this, we delete all exceptions and the security rules as well
				try
				{
					// A failure while deleting codes absent from the file is only logged. The
					// import then continues on the same transaction.
					ds.ImportDeleteCodesNotIn(transaction, codes.Select(c => c.Code).ToList());
				}
				catch (Exception ex)
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"Error while processing potentially deleted codes : {ex.Message}");
					}
				}

				// We create a Dictionary to have faster research of the parent codes
				Dictionary<string, ImportBillingCode> dictionary = new Dictionary<string, ImportBillingCode>(StringComparer.Ordinal);

				foreach (ImportBillingCode code in codes)
				{
					dictionary.Add(code.Code, code);
				}

				// Only the codes without parent are needed to start the parenting
				List<ImportBillingCode> codesWithoutParent = new List<ImportBillingCode>();

				// We create the relation between parent/child
				foreach (ImportBillingCode code in codes)
				{
					if (string.IsNullOrEmpty(code.Parent))
					{
						codesWithoutParent.Add(code);
					}
					else
					{
						// The parent check above guarantees the key exists, so the indexer finds
						// it. Codes whose parent chain loops, such as A under B and B under A, are
						// reachable from no root and are not written.
						dictionary[code.Parent]?.Children.Add(code);
					}
				}

				// We remove all security rules that apply to billing codes
				ds.RemoveAllBillingCodeSecurityExceptions(transaction);

				int depth = 0;

				// Each code is written before its exceptions and before its children, so every
				// child is inserted after the parent it references. A failure at any depth is
				// logged at each level and rethrown to the outer catch, which rolls back.
				void ImportCode(ImportBillingCode code)
				{
					depth++;
					try
					{
						ds.ImportInsertOrUpdateBillingCode(transaction, code.Code, code.Label, null, code.Parent, code.Selectable);

						if (code.Exceptions != null && code.Exceptions.Count > 0)
						{
							foreach (ImportBillingCodeException exception in code.Exceptions)
							{
								try
								{
									ds.AddBillingCodeSecurityException(code.Code, exception.ObjectName, exception.ObjectType, exception.Allowed, transaction);
								}
								catch (Exception ex)
								{
									if (Sioux.IsError)
									{
										Sioux.Error($"Error while importing security rule on code '{code.Code}' for '{exception.ObjectName}' : {ex.Message}");
									}
									throw;
								}
							}
						}

						if (code.Children != null && code.Children.Count > 0)
						{
							foreach (ImportBillingCode child in code.Children)
							{
								ImportCode(child);
							}
						}
					}
					catch (Exception ex)
					{
						if (Sioux.IsError)
						{
							Sioux.Error($"Error while importing code '{code.Code}' : {ex.Message}");
						}
						throw;
					}
				}

				// We import the billing codes into the target database
				foreach (ImportBillingCode code in codesWithoutParent)
				{
					ImportCode(code);
				}

				// Commit happens only after every root and its whole subtree have been written.
				transaction?.Commit();

				return true;
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Error while importing analytical codes : {ex.Message}");
				}
				// The rollback undoes the deletions and rule removal as well. The finally block
				// disposes the transaction and connection on both the success and failure paths.
				transaction?.Rollback();
				throw;
			}
			finally
			{
				transaction?.Dispose();
				connection?.Dispose();
			}
		}
		/// <summary>
		/// Holds one imported code as a tree node. Children starts empty and is filled only while
		/// ImportBillingCodes links parents to children.
		/// </summary>
		public sealed class ImportBillingCode
		{
			public string Code { get; set; }
			public string Label { get; set; }
			public bool Selectable { get; set; }
			public string Parent { get; set; }
			public List<ImportBillingCode> Children { get; set; }
			public List<ImportBillingCodeException> Exceptions { get; set; }

			public ImportBillingCode()
			{
				Children = new List<ImportBillingCode>();
				Exceptions = new List<ImportBillingCodeException>();
			}

			public ImportBillingCode(string code) : this()
			{
				Code = code;
			}

			/// <summary>
			/// Used by the Excel parser. The label falls back to the code when empty, and the
			/// selectable text is converted with ToBoolean using true.
			/// </summary>
			public ImportBillingCode(string code, string parent, string label, string selectable) : this(code)
			{
				Label = string.IsNullOrEmpty(label) ? code : label;
				Parent = parent;
				Selectable = selectable.ToBoolean(true);
			}

			/// <summary>
			/// Rules are unique per name and type using ordinal comparison, and the later rule's
			/// Allowed wins. For example, adding (u1, User, true) then (u1, User, false) leaves one
			/// entry with Allowed false and logs a warning.
			/// </summary>
			public void AddException(ImportBillingCodeException exception)
			{
				foreach (ImportBillingCodeException e in Exceptions)
				{
					if (e.ObjectName == exception.ObjectName && e.ObjectType == exception.ObjectType)
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"The {(exception.ObjectType == SecurityObjectType.Group ? "Group" : "User")} security rule '{exception.ObjectName}' already exists on the analytical code '{Code}'");
						}
						e.Allowed = exception.Allowed;
						return;
					}
				}
				Exceptions.Add(exception);
			}
		}

		/// <summary>
		/// One allow or deny rule for a named group or user on a code.
		/// </summary>
		public sealed class ImportBillingCodeException
		{
			public string ObjectName { get; set; }
			public SecurityObjectType ObjectType { get; set; }
			public bool Allowed { get; set; }

			public ImportBillingCodeException(string name, SecurityObjectType type, bool allowed)
			{
				ObjectName = name;
				ObjectType = type;
				Allowed = allowed;
			}
		}
	}
}
