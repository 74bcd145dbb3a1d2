/*
 * Builds printing statistics from the documents table by running aggregate SQL queries and turning
 * the result rows into AppConsumption, ConsumptionEntry and ConsumptionByMonth objects.
 * GetAppsConsumption groups a date range by document type and merges some type names together.
 * GetConsumptionsLight calls GetConsumptionQuery four times, once each for printing, fax, scan and
 * copy, adds a docTYPE filter to each query, and passes it to GetConsumption to be run and
 * reduced. The two by-month methods sum sheets, pages and cost per cached year and month. Each
 * method builds and runs its own queries, and none keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Data;
using Renvolia.Watchdoc.SpoolMonitor.EcoEstimator;
namespace Renvolia.Watchdoc.Statistics
{
	public partial class StatCollector
	{
		/// <summary>
		/// Returns one AppConsumption per application for documents whose docDATEOPERATION lies
		/// between dateFrom and dateTo, both inclusive. Each entry also gets its share of the total
		/// cost and a page-count error percentage.
		/// </summary>
		internal List<AppConsumption> GetAppsConsumption(DateTime dateFrom, DateTime dateTo)
		{
			// Go to 1st day at 00:00 of next month
			if (dateTo.Day == 1)
				dateTo = dateTo.AddMonths(1);

			// Entries are appended in row order, which is cost descending. Merged "txt" and
			// "unknown" entries stay where their first row appeared and are not re-sorted after
			// later rows add to them.
			List<AppConsumption> appList = new List<AppConsumption>();
			//  Applications Informations regarding a defined period.
			string FIELDS_APP = "docType as application";
			string FIELDS_DOC_COST = "SUM(docRCOST) as totalCost";
			// Each row is put in one size bucket by docSURFACE / docLPAGES: at most 1197 counts
			// toward the A4 aliases and above it toward the A3 aliases. Every A4/A3 pair below
			// uses the same test, so the two halves of each pair never overlap.
			string FIELDS_DOC_COLOR_A4 = "SUM(CASE WHEN docSURFACE / docLPAGES <= 1197 THEN docCPAGES ELSE 0 END) as coloreda4pagecount";
			string FIELDS_DOC_COLOR_A3 = "SUM(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docCPAGES ELSE 0 END) as coloreda3pagecount";
			string FIELDS_DOC_PAGES_A4 = "SUM(CASE WHEN docSURFACE / docLPAGES <= 1197 THEN docLPAGES ELSE 0 END) as totala4pagecount";
			string FIELDS_DOC_PAGES_A3 = "SUM(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as totala3pagecount";
			// Duplex sheets start as the sum of docPAGES for duplex rows. The caller later
			// subtracts the "fromd" counts from this sum.
			string FIELDS_DOC_DUPLEX_SHEET_A4 = "SUM(CASE WHEN (docDUPLEX = 1 AND docSURFACE / docLPAGES <= 1197) THEN docPAGES ELSE 0 END) as duplexa4sheetcount";
			string FIELDS_DOC_DUPLEX_SHEET_A3 = "SUM(CASE WHEN (docDUPLEX = 1 AND docSURFACE / docLPAGES > 1197) THEN docPAGES ELSE 0 END) as duplexa3sheetcount";
			// A non-duplex row adds docPAGES. A duplex row whose docLPAGES/docNUMCOPIES test gives
			// an odd result adds docNUMCOPIES, one single-sided sheet per copy. Any other duplex
			// row adds nothing.
			string FIELDS_DOC_SIMPLEX_SHEET_A4 = "SUM(CASE WHEN docSURFACE / docLPAGES <= 1197 THEN CASE WHEN docDUPLEX = 0 THEN docPAGES ELSE CASE WHEN docLPAGES/docNUMCOPIES % 2 = 1 THEN docNUMCOPIES ELSE 0 END END END) AS simplexa4sheetcount";
			string FIELDS_DOC_SIMPLEX_SHEET_A3 = "SUM(CASE WHEN docSURFACE / docLPAGES > 1197 THEN CASE WHEN docDUPLEX = 0 THEN docPAGES ELSE CASE WHEN docLPAGES/docNUMCOPIES % 2 = 1 THEN docNUMCOPIES ELSE 0 END END END) AS simplexa3sheetcount";
			// Counts copies with an odd per-copy page test whatever the duplex flag. The caller
			// subtracts this from simplex sheets to get the simplex sheets that could have been
			// duplex.
			string FIELDS_DOC_COULD_BE_DUPLEX_A4 = "SUM(CASE WHEN (docSURFACE / docLPAGES <= 1197 AND docLPAGES/docNUMCOPIES % 2 = 1) THEN docNUMCOPIES ELSE 0 END) AS simplexcouldnotbeduplexa4sheetcount";
			string FIELDS_DOC_COULD_BE_DUPLEX_A3 = "SUM(CASE WHEN (docSURFACE / docLPAGES > 1197 AND docLPAGES/docNUMCOPIES % 2 = 1) THEN docNUMCOPIES ELSE 0 END) AS simplexcouldnotbeduplexa3sheetcount";
			// Same odd-page copy count restricted to duplex rows. It is taken off the duplex sheet
			// count, because the simplex aliases already count those copies as simplex sheets.
			string FIELDS_DOC_COULD_NOT_BE_DUPLEX_FROM_DUPLEX_A4 = "SUM(CASE WHEN (docSURFACE / docLPAGES <= 1197 AND docDUPLEX = 1 AND docLPAGES/docNUMCOPIES % 2 = 1) THEN docNUMCOPIES ELSE 0 END) AS simplexcouldnotbeduplexfromda4sheetcount";
			string FIELDS_DOC_COULD_NOT_BE_DUPLEX_FROM_DUPLEX_A3 = "SUM(CASE WHEN (docSURFACE / docLPAGES > 1197 AND docDUPLEX = 1 AND docLPAGES/docNUMCOPIES % 2 = 1) THEN docNUMCOPIES ELSE 0 END) AS simplexcouldnotbeduplexfromda3sheetcount";

			// The aliases joined here must match the column names read from the rows below.
			// Renaming one on either side silently yields the default 0.
			SqlSelectQuery query = SQLProxy.CreateSelectQuery(FIELDS_APP + ", " + FIELDS_DOC_COST + ", " + FIELDS_DOC_COLOR_A4 + ", " + FIELDS_DOC_COLOR_A3 + ", " + FIELDS_DOC_PAGES_A4 + ", " + FIELDS_DOC_PAGES_A3 + ", " + FIELDS_DOC_DUPLEX_SHEET_A4 + ", " + FIELDS_DOC_DUPLEX_SHEET_A3 + ", " + FIELDS_DOC_SIMPLEX_SHEET_A4 + ", " + FIELDS_DOC_SIMPLEX_SHEET_A3 + ", " + FIELDS_DOC_COULD_BE_DUPLEX_A4 + ", " + FIELDS_DOC_COULD_BE_DUPLEX_A3 + ", " + FIELDS_DOC_COULD_NOT_BE_DUPLEX_FROM_DUPLEX_A4 + ", " + FIELDS_DOC_COULD_NOT_BE_DUPLEX_FROM_DUPLEX_A3, Tables.Documents);
			query.AddWhereGT("docLPAGES", 0); // Useless, but it stress out SQL optimizer keys to make it faster.
			query.AddWhereLE("docDATEOPERATION", dateTo);
			query.AddWhereGE("docDATEOPERATION", dateFrom);
			query.AddWhereEQ("docPRINTED", true); // Useless, but it stress out SQL optimizer keys to make it faster.
			query.AddWhere("docLPAGES >= docPAGES"); // Useless, but it stress out SQL optimizer keys to make it faster.
			// Grouping by docTYPE gives one result row per type. The loop below may still fold
			// several rows into one entry.
			query.GroupBy = "docTYPE";
			query.OrderedBy("totalcost DESC");

			// Running sum of every row's cost, including merged rows. It is the denominator for
			// ProportionPercent.
			float globalTotalCost = 0;
			using (System.Data.DataSet ds = SQLProxy.ExecuteDataSet(query))
			{
				System.Data.DataRowCollection rows = ds.Tables[0].Rows;
				for (int i = 0; i < rows.Count; i++)
				{
					string appId = SqlHelper.ObjectToString(rows[i]["application"], string.Empty);
					AppConsumption appConsumption;
					// "text" and "txt" rows are folded into a single "txt" entry. Counts are added
					// with +=, and each combined total is recomputed from its A3 and A4 parts
					// after every row.
					if (appId == "text" || appId == "txt")
					{
						appConsumption = appList.FirstOrDefault(app => app.Application == "txt");
						if (appConsumption == null)
						{
							appConsumption = new AppConsumption() { Application = "txt" };
							appList.Add(appConsumption);
						}
						float totalCost = SqlHelper.ObjectToFloat(rows[i]["totalCost"], 0);
						globalTotalCost += totalCost;
						appConsumption.TotalCost += totalCost;

						appConsumption.ColoredA3PageCount += SqlHelper.ObjectToInt(rows[i]["coloreda3pagecount"], 0);
						appConsumption.ColoredA4PageCount += SqlHelper.ObjectToInt(rows[i]["coloreda4pagecount"], 0);
						appConsumption.ColoredPageCount = appConsumption.ColoredA4PageCount + appConsumption.ColoredA3PageCount; // duplicated info but keep it in to prevent cross-check

						appConsumption.DuplexA3SheetCount += SqlHelper.ObjectToInt(rows[i]["duplexa3sheetcount"], 0);
						appConsumption.DuplexA4SheetCount += SqlHelper.ObjectToInt(rows[i]["duplexa4sheetcount"], 0);
						// Worked example: a duplex A4 row with docNUMCOPIES 2, an odd per-copy
						// test and docPAGES 6 adds 6 duplex sheets and then takes off 2. That
						// leaves 4 duplex sheets and 2 simplex sheets.
						appConsumption.DuplexA3SheetCount -= SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexfromda3sheetcount"], 0);
						appConsumption.DuplexA4SheetCount -= SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexfromda4sheetcount"], 0);
						appConsumption.DuplexSheetCount = appConsumption.DuplexA3SheetCount + appConsumption.DuplexA4SheetCount;

						// Kept in locals so the same per-row simplex values feed both the simplex
						// totals and the could-be-duplex difference below.
						int A3SheetCount = SqlHelper.ObjectToInt(rows[i]["simplexa3sheetcount"], 0);
						int A4SheetCount = SqlHelper.ObjectToInt(rows[i]["simplexa4sheetcount"], 0);
						appConsumption.SimplexA3SheetCount += A3SheetCount;
						appConsumption.SimplexA4SheetCount += A4SheetCount;
						appConsumption.SimplexSheetCount = appConsumption.SimplexA3SheetCount + appConsumption.SimplexA4SheetCount;

						appConsumption.TotalA3PageCount += SqlHelper.ObjectToInt(rows[i]["totala3pagecount"], 0);
						appConsumption.TotalA4PageCount += SqlHelper.ObjectToInt(rows[i]["totala4pagecount"], 0);
						appConsumption.TotalPageCount = appConsumption.TotalA3PageCount + appConsumption.TotalA4PageCount;

						// Simplex sheets minus the odd-page copies. Example: 10 simplex sheets of
						// which 3 come from odd-page copies gives 7.
						appConsumption.SimplexCouldBeDuplexA3SheetCount += (A3SheetCount - SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexa3sheetcount"], 0));
						appConsumption.SimplexCouldBeDuplexA4SheetCount += (A4SheetCount - SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexa4sheetcount"], 0));
						appConsumption.SimplexCouldBeDuplexSheetCount = appConsumption.SimplexCouldBeDuplexA4SheetCount + appConsumption.SimplexCouldBeDuplexA3SheetCount;
					}
					else if (appId == "unknow" || appId == "unknown")
					{
						appConsumption = appList.FirstOrDefault(app => app.Application == "unknown");
						if (appConsumption == null)
						{
							appConsumption = new AppConsumption() { Application = "unknown" };
							appList.Add(appConsumption);
						}
						float totalCost = SqlHelper.ObjectToFloat(rows[i]["totalcost"], 0);
						globalTotalCost += totalCost;
						appConsumption.TotalCost += totalCost;

						appConsumption.ColoredA3PageCount += SqlHelper.ObjectToInt(rows[i]["coloreda3pagecount"], 0);
						appConsumption.ColoredA4PageCount += SqlHelper.ObjectToInt(rows[i]["coloreda4pagecount"], 0);
						appConsumption.ColoredPageCount = appConsumption.ColoredA4PageCount + appConsumption.ColoredA3PageCount; // duplicated info but keep it in to prevent cross-check

						appConsumption.DuplexA3SheetCount += SqlHelper.ObjectToInt(rows[i]["duplexa3sheetcount"], 0);
						appConsumption.DuplexA4SheetCount += SqlHelper.ObjectToInt(rows[i]["duplexa4sheetcount"], 0);
						appConsumption.DuplexA3SheetCount -= SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexfromda3sheetcount"], 0);
						appConsumption.DuplexA4SheetCount -= SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexfromda4sheetcount"], 0);
						appConsumption.DuplexSheetCount = appConsumption.DuplexA3SheetCount + appConsumption.DuplexA4SheetCount;

						int A3SheetCount = SqlHelper.ObjectToInt(rows[i]["simplexa3sheetcount"], 0);
						int A4SheetCount = SqlHelper.ObjectToInt(rows[i]["simplexa4sheetcount"], 0);
						appConsumption.SimplexA3SheetCount += A3SheetCount;
						appConsumption.SimplexA4SheetCount += A4SheetCount;
						appConsumption.SimplexSheetCount = appConsumption.SimplexA3SheetCount + appConsumption.SimplexA4SheetCount;

						appConsumption.TotalA3PageCount += SqlHelper.ObjectToInt(rows[i]["totala3pagecount"], 0);
						appConsumption.TotalA4PageCount += SqlHelper.ObjectToInt(rows[i]["totala4pagecount"], 0);
						appConsumption.TotalPageCount = appConsumption.TotalA3PageCount + appConsumption.TotalA4PageCount;

						appConsumption.SimplexCouldBeDuplexA3SheetCount += (A3SheetCount - SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexa3sheetcount"], 0));
						appConsumption.SimplexCouldBeDuplexA4SheetCount += (A4SheetCount - SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexa4sheetcount"], 0));
						appConsumption.SimplexCouldBeDuplexSheetCount = appConsumption.SimplexCouldBeDuplexA4SheetCount + appConsumption.SimplexCouldBeDuplexA3SheetCount;
					}
					else
					{
						// Any other type gets a fresh entry with plain assignment instead of +=,
						// since no earlier row created it.
						appConsumption = new AppConsumption() { Application = appId };
						appList.Add(appConsumption);

						appConsumption.TotalCost = SqlHelper.ObjectToFloat(rows[i]["totalcost"], 0);
						globalTotalCost += appConsumption.TotalCost;

						appConsumption.ColoredA3PageCount = SqlHelper.ObjectToInt(rows[i]["coloreda3pagecount"], 0);
						appConsumption.ColoredA4PageCount = SqlHelper.ObjectToInt(rows[i]["coloreda4pagecount"], 0);
						appConsumption.ColoredPageCount = appConsumption.ColoredA4PageCount + appConsumption.ColoredA3PageCount; // duplicated info but keep it in to prevent cross-check

						appConsumption.DuplexA3SheetCount = SqlHelper.ObjectToInt(rows[i]["duplexa3sheetcount"], 0);
						appConsumption.DuplexA4SheetCount = SqlHelper.ObjectToInt(rows[i]["duplexa4sheetcount"], 0);
						appConsumption.DuplexA3SheetCount -= SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexfromda3sheetcount"], 0);
						appConsumption.DuplexA4SheetCount -= SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexfromda4sheetcount"], 0);
						appConsumption.DuplexSheetCount = appConsumption.DuplexA3SheetCount + appConsumption.DuplexA4SheetCount;

						appConsumption.SimplexA3SheetCount = SqlHelper.ObjectToInt(rows[i]["simplexa3sheetcount"], 0);
						appConsumption.SimplexA4SheetCount = SqlHelper.ObjectToInt(rows[i]["simplexa4sheetcount"], 0);
						appConsumption.SimplexSheetCount = appConsumption.SimplexA3SheetCount + appConsumption.SimplexA4SheetCount;

						appConsumption.TotalA3PageCount = SqlHelper.ObjectToInt(rows[i]["totala3pagecount"], 0);
						appConsumption.TotalA4PageCount = SqlHelper.ObjectToInt(rows[i]["totala4pagecount"], 0);
						appConsumption.TotalPageCount = appConsumption.TotalA3PageCount + appConsumption.TotalA4PageCount;

						// This branch subtracts from the stored SimplexA3/A4 counts rather than
						// from locals. Those counts were just assigned from this row, so the
						// result matches the merging branches.
						appConsumption.SimplexCouldBeDuplexA3SheetCount = appConsumption.SimplexA3SheetCount - SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexa3sheetcount"], 0);
						appConsumption.SimplexCouldBeDuplexA4SheetCount = appConsumption.SimplexA4SheetCount - SqlHelper.ObjectToInt(rows[i]["Simplexcouldnotbeduplexa4sheetcount"], 0);
						appConsumption.SimplexCouldBeDuplexSheetCount = appConsumption.SimplexCouldBeDuplexA4SheetCount + appConsumption.SimplexCouldBeDuplexA3SheetCount;
					}
				}
			}

			foreach (AppConsumption app in appList)
			{
				// Example: an entry costing 25 out of a global 100 gets 25. With zero global cost
				// every share is 0, which avoids division by zero.
				app.ProportionPercent = globalTotalCost > 0 ? app.TotalCost * 100 / globalTotalCost : 0;

				// Each duplex sheet is taken as two pages, so realSheets is the page count implied
				// by the sheet counts. Using the earlier example, 2 simplex plus 4 duplex sheets
				// gives 2 + 8 = 10.
				int realSheets = app.SimplexSheetCount + (app.DuplexSheetCount * 2);
				int computedPages = realSheets - app.TotalPageCount;
				// The difference from the recorded page total, as a percentage of that total. 10
				// implied against 10 recorded gives 0, and 11 against 10 gives 10. A zero page
				// total yields 0 instead of dividing by zero.
				double percentError = app.TotalPageCount > 0 ? (computedPages / (double)app.TotalPageCount) * 100 : 0;

				// Rounded to two decimals before being narrowed to float for DataError.
				percentError = Math.Round(percentError, 2);
				app.DataError = (float)percentError;
			}

			return appList;
		}
		/// <summary>
		/// Returns four ConsumptionEntry values for one date range, each from its own query. Any of
		/// them throws if its query does not return exactly one row.
		/// </summary>
		internal Consumptions GetConsumptionsLight(DateTime dateFrom, DateTime dateTo)
		{
			// Go to 1st day at 00:00 of next month
			if (dateTo.Day == 1)
				dateTo = dateTo.AddMonths(1);

			Consumptions consumptions = new Consumptions();

			//Prining
			SqlSelectQuery printingQuery = GetConsumptionQuery(dateFrom, dateTo, true);
			// Printing is every type other than fax, scan and copy. A new type value therefore
			// lands here unless it is excluded as well.
			printingQuery.AddWhereNE("docTYPE", "fax");
			printingQuery.AddWhereNE("docTYPE", "scan");
			printingQuery.AddWhereNE("docTYPE", "copy");
			consumptions.Printing = GetConsumption(printingQuery);

			//Fax
			SqlSelectQuery faxQuery = GetConsumptionQuery(dateFrom, dateTo, true);
			faxQuery.AddWhereEQ("docTYPE", "fax");
			consumptions.Fax = GetConsumption(faxQuery);

			//Scan
			SqlSelectQuery scanQuery = GetConsumptionQuery(dateFrom, dateTo, false);
			scanQuery.AddWhereEQ("docTYPE", "scan");
			consumptions.Scan = GetConsumption(scanQuery);

			//Copy
			SqlSelectQuery copyQuery = GetConsumptionQuery(dateFrom, dateTo);
			copyQuery.AddWhereEQ("docTYPE", "copy");
			consumptions.Photocopy = GetConsumption(copyQuery);

			return consumptions;
		}
		/// <summary>
		/// Executes the query parameter and computes consumptions.
		/// </summary>
		/// <param name="query"></param>
		/// <returns></returns>
		private ConsumptionEntry GetConsumption(SqlSelectQuery query)
		{
			// A fresh entry per call, so the += below start from zero and behave like plain
			// assignment for the single row.
			ConsumptionEntry consumptionEntry = new ConsumptionEntry();
			using (System.Data.DataSet ds = SQLProxy.ExecuteDataSet(query))
			{
				System.Data.DataRowCollection rows = ds.Tables[0].Rows;
				// Queries from GetConsumptionQuery have aggregates and no GROUP BY, so they should
				// always return one row. Any other count stops the whole GetConsumptionsLight call
				// with an exception.
				if (rows.Count != 1)
				{
					throw new Exception(string.Format("Only expected one row of consumption after executing query to get consumptions but got {0}", rows.Count));
				}
				for (int i = 0; i < rows.Count; i++)
				{
					consumptionEntry.TotalCost = SqlHelper.ObjectToFloat(rows[i]["totalCost"], 0);
					consumptionEntry.ColoredA3PageCount += SqlHelper.ObjectToInt(rows[i]["coloreda3pagecount"], 0);
					consumptionEntry.ColoredA4PageCount += SqlHelper.ObjectToInt(rows[i]["coloreda4pagecount"], 0);
					consumptionEntry.ColoredPageCount = consumptionEntry.ColoredA4PageCount + consumptionEntry.ColoredA3PageCount; // duplicated info but keep it in to prevent cross-check
					consumptionEntry.DuplexA3SheetCount += SqlHelper.ObjectToInt(rows[i]["duplexa3sheetcount"], 0);
					consumptionEntry.DuplexA4SheetCount += SqlHelper.ObjectToInt(rows[i]["duplexa4sheetcount"], 0);
					// Same duplex correction as in GetAppsConsumption: odd-page copies of duplex
					// rows move from the duplex count to the simplex count.
					consumptionEntry.DuplexA3SheetCount -= SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexfromda3sheetcount"], 0);
					consumptionEntry.DuplexA4SheetCount -= SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexfromda4sheetcount"], 0);
					consumptionEntry.DuplexSheetCount = consumptionEntry.DuplexA3SheetCount + consumptionEntry.DuplexA4SheetCount;
					int A3SheetCount = SqlHelper.ObjectToInt(rows[i]["simplexa3sheetcount"], 0);
					int A4SheetCount = SqlHelper.ObjectToInt(rows[i]["simplexa4sheetcount"], 0);
					consumptionEntry.SimplexA3SheetCount += A3SheetCount;
					consumptionEntry.SimplexA4SheetCount += A4SheetCount;
					consumptionEntry.SimplexSheetCount = consumptionEntry.SimplexA3SheetCount + consumptionEntry.SimplexA4SheetCount;
					consumptionEntry.TotalA3PageCount += SqlHelper.ObjectToInt(rows[i]["totala3pagecount"], 0);
					consumptionEntry.TotalA4PageCount += SqlHelper.ObjectToInt(rows[i]["totala4pagecount"], 0);
					consumptionEntry.TotalPageCount = consumptionEntry.TotalA3PageCount + consumptionEntry.TotalA4PageCount;
					consumptionEntry.SimplexCouldBeDuplexA3SheetCount += (A3SheetCount - SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexa3sheetcount"], 0));
					consumptionEntry.SimplexCouldBeDuplexA4SheetCount += (A4SheetCount - SqlHelper.ObjectToInt(rows[i]["simplexcouldnotbeduplexa4sheetcount"], 0));
					consumptionEntry.SimplexCouldBeDuplexSheetCount = consumptionEntry.SimplexCouldBeDuplexA4SheetCount + consumptionEntry.SimplexCouldBeDuplexA3SheetCount;
				}
			}
			// Same page-error check as in GetAppsConsumption: simplex sheets plus twice the duplex
			// sheets, compared with the recorded page total and expressed as a percentage rounded
			// to two places.
			int realSheets = consumptionEntry.SimplexSheetCount + (consumptionEntry.DuplexSheetCount * 2);
			int computedPages = realSheets - consumptionEntry.TotalPageCount;
			double percentError = consumptionEntry.TotalPageCount > 0 ? (computedPages / (double)consumptionEntry.TotalPageCount) * 100 : 0;
			percentError = Math.Round(percentError, 2);
			consumptionEntry.DataError = (float)percentError;
			return consumptionEntry;
		}
		/// <summary>
		/// Builds a query to get consumption between two dates.
		/// </summary>
		/// <param name="dateFrom">Inclusive lower limit.</param>
		/// <param name="dateTo">Inclusive upper limit.</param>
		/// <returns></returns>
		private SqlSelectQuery GetConsumptionQuery(DateTime dateFrom, DateTime dateTo, bool onlyDocPrinted = true)
		{
			String FIELD_TOTAL_COST = "SUM(docRCOST) as totalCost";
			string FIELD_COLOR_A4 = "SUM(CASE WHEN docSURFACE / docLPAGES <= 1197 THEN docCPAGES ELSE 0 END) as coloreda4pagecount";
			string FIELD_COLOR_A3 = "SUM(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docCPAGES ELSE 0 END) as coloreda3pagecount";
			string FIELD_PAGES_A4 = "SUM(CASE WHEN docSURFACE / docLPAGES <= 1197 THEN docLPAGES ELSE 0 END) as totala4pagecount";
			string FIELD_PAGES_A3 = "SUM(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as totala3pagecount";
			string FIELD_DUPLEX_SHEET_A4 = "SUM(CASE WHEN (docDUPLEX = 1 AND docSURFACE / docLPAGES <= 1197) THEN docPAGES ELSE 0 END) as duplexa4sheetcount";
			string FIELD_DUPLEX_SHEET_A3 = "SUM(CASE WHEN (docDUPLEX = 1 AND docSURFACE / docLPAGES > 1197) THEN docPAGES ELSE 0 END) as duplexa3sheetcount";
			string FIELD_SIMPLEX_SHEET_A4 = "SUM(CASE WHEN docSURFACE / docLPAGES <= 1197 THEN CASE WHEN docDUPLEX = 0 THEN docPAGES ELSE CASE WHEN docLPAGES/docNUMCOPIES % 2 = 1 THEN docNUMCOPIES ELSE 0 END END END) AS simplexa4sheetcount";
			string FIELD_SIMPLEX_SHEET_A3 = "SUM(CASE WHEN docSURFACE / docLPAGES > 1197 THEN CASE WHEN docDUPLEX = 0 THEN docPAGES ELSE CASE WHEN docLPAGES/docNUMCOPIES % 2 = 1 THEN docNUMCOPIES ELSE 0 END END END) AS simplexa3sheetcount";
			string FIELD_COULD_BE_DUPLEX_A4 = "SUM(CASE WHEN (docSURFACE / docLPAGES <= 1197 AND docLPAGES/docNUMCOPIES % 2 = 1) THEN docNUMCOPIES ELSE 0 END) AS simplexcouldnotbeduplexa4sheetcount";
			string FIELD_COULD_BE_DUPLEX_A3 = "SUM(CASE WHEN (docSURFACE / docLPAGES > 1197 AND docLPAGES/docNUMCOPIES % 2 = 1) THEN docNUMCOPIES ELSE 0 END) AS simplexcouldnotbeduplexa3sheetcount";
			string FIELD_COULD_NOT_BE_DUPLEX_FROM_DUPLEX_A4 = "SUM(CASE WHEN (docSURFACE / docLPAGES <= 1197 AND docDUPLEX = 1 AND docLPAGES/docNUMCOPIES % 2 = 1) THEN docNUMCOPIES ELSE 0 END) AS simplexcouldnotbeduplexfromda4sheetcount";
			string FIELD_COULD_NOT_BE_DUPLEX_FROM_DUPLEX_A3 = "SUM(CASE WHEN (docSURFACE / docLPAGES > 1197 AND docDUPLEX = 1 AND docLPAGES/docNUMCOPIES % 2 = 1) THEN docNUMCOPIES ELSE 0 END) AS simplexcouldnotbeduplexfromda3sheetcount";

			SqlSelectQuery query = SQLProxy.CreateSelectQuery(FIELD_TOTAL_COST + ", " + FIELD_COLOR_A4 + ", " + FIELD_COLOR_A3 + ", " + FIELD_PAGES_A4 + ", " + FIELD_PAGES_A3 + ", " + FIELD_DUPLEX_SHEET_A4 + ", " + FIELD_DUPLEX_SHEET_A3 + ", " + FIELD_SIMPLEX_SHEET_A4 + ", " + FIELD_SIMPLEX_SHEET_A3 + ", " + FIELD_COULD_BE_DUPLEX_A4 + ", " + FIELD_COULD_BE_DUPLEX_A3 + ", " + FIELD_COULD_NOT_BE_DUPLEX_FROM_DUPLEX_A4 + ", " + FIELD_COULD_NOT_BE_DUPLEX_FROM_DUPLEX_A3, Tables.Documents);
			query.AddWhereGT("docLPAGES", 0); // Useless, but it stress out SQL optimizer keys to make it faster.
			query.AddWhereLE("docDATEOPERATION", dateTo);
			query.AddWhereGE("docDATEOPERATION", dateFrom);
			// When false, the query has no docPRINTED condition, so it covers printed and
			// unprinted documents alike.
			if (onlyDocPrinted)
				query.AddWhereEQ("docPRINTED", true); // Useless, but it stress out SQL optimizer keys to make it faster.
			query.AddWhere("docLPAGES >= docPAGES"); // Useless, but it stress out SQL optimizer keys to make it faster.
			query.OrderedBy("'totalCost' DESC");

			return query;
		}
		/// <summary>
		/// Returns sheet, page and cost totals for the year and month of DateTime.Now, taken from
		/// the cached year and month columns rather than from docDATEOPERATION.
		/// </summary>
		internal ConsumptionByMonth GetConsumptionForLastMonth()
		{
			// Year and Month are set up front, so the result carries the period even when no rows
			// match. In that case the counts keep their default values.
			ConsumptionByMonth consByMonth = new ConsumptionByMonth()
			{
				Year = DateTime.Now.Year,
				Month = DateTime.Now.Month
			};
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("docCACHEYEAR, docCACHEMONTH, SUM(docPAGES) as sheets, SUM(docLPAGES) as pages, SUM(docRCOST) as cost", Tables.Documents);
			query.AddWhereEQ("docCACHEYEAR", consByMonth.Year);
			query.AddWhereEQ("docCACHEMONTH", consByMonth.Month);
			query.AddWhereEQ("docPRINTED", true);
			query.AddWhere("docLPAGES >= docPAGES"); // Useless, but it stress out SQL optimizer keys to make it faster.
			query.AddWhereGT("docLPAGES", 0); // Useless, but it stress out SQL optimizer keys to make it faster.
			// Both grouping columns are fixed by the filters above, so the query returns at most
			// one row, and only rows[0] is read.
			query.GroupBy = "docCACHEYEAR, docCACHEMONTH";
			query.OrderedBy("docCACHEYEAR, docCACHEMONTH ASC");
			using (System.Data.DataSet ds = SQLProxy.ExecuteDataSet(query))
			{
				System.Data.DataRowCollection rows = ds.Tables[0].Rows;
				if (rows.Count > 0)
				{
					consByMonth.SheetCount = SqlHelper.ObjectToInt(rows[0]["sheets"], 0);
					consByMonth.PageCount = SqlHelper.ObjectToInt(rows[0]["pages"], 0);
					consByMonth.Cost = SqlHelper.ObjectToFloat(rows[0]["cost"], 0);
				}
			}
			return consByMonth;
		}
		/// <summary>
		/// Returns one entry per cached year and month that has printed documents, across the whole
		/// table, in ascending year then month order. Months without matching documents do not
		/// appear.
		/// </summary>
		internal List<ConsumptionByMonth> GetConsumptionsByMonth()
		{
			List<ConsumptionByMonth> result = new List<ConsumptionByMonth>();
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("docCACHEYEAR, docCACHEMONTH, SUM(docPAGES) as sheets, SUM(docLPAGES) as pages, SUM(docRCOST) as cost", Tables.Documents);
			query.AddWhereEQ("docPRINTED", true);
			query.AddWhere("docLPAGES >= docPAGES");
			query.AddWhereGT("docLPAGES", 0);
			query.GroupBy = "docCACHEYEAR, docCACHEMONTH";
			query.OrderedBy("docCACHEYEAR, docCACHEMONTH ASC");
			using (System.Data.DataSet ds = SQLProxy.ExecuteDataSet(query))
			{
				System.Data.DataRowCollection rows = ds.Tables[0].Rows;
				for (int i = 0; i < rows.Count; i++)
				{
					ConsumptionByMonth consByMonth = new ConsumptionByMonth()
					{
						Year = SqlHelper.ObjectToInt(rows[i]["docCACHEYEAR"], 0),
						Month = SqlHelper.ObjectToInt(rows[i]["docCACHEMONTH"], 0),
						SheetCount = SqlHelper.ObjectToInt(rows[i]["sheets"], 0),
						PageCount = SqlHelper.ObjectToInt(rows[i]["pages"], 0),
						Cost = SqlHelper.ObjectToFloat(rows[i]["cost"], 0)
					};
					result.Add(consByMonth);
				}
			}
			return result;
		}
	}
}
