using System;
using System.Data;
using System.Linq;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;

namespace Renvolia.Watchdoc.Statistics
{
	/// <summary>Contains a function that is used to "Crunch" values</summary>
	internal static class CrunchHelper
	{

		/// <summary>
		/// Reduces the samples of one column to a single value, using the rule picked from the
		/// table and column names. The result is boxed as long or double, or as string for text
		/// columns under Last. An unknown table name throws ArgumentException from the lookup.
		/// </summary>
		internal static object Crunch(System.Data.DataColumn col, object[] inputValues)
		{
			// The rule is looked up on every call, so the column must belong to a table; col.Table
			// must not be null.
			CrunchOperation op = CrunchHelper.GetOperationFromColumnName(col.Table.TableName, col.ColumnName);
			switch (op)
			{
				case CrunchOperation.RunningMax:
				{
					return CrunchHelper.ComputeRowRunningMax(col, inputValues);
				}
				case CrunchOperation.Average:
				{
					return CrunchHelper.ComputeRowAverage(col, inputValues);
				}
				case CrunchOperation.Last:
				{
					return CrunchHelper.ComputeRowLast(col, inputValues);
				}
				case CrunchOperation.Max:
				{
					return CrunchHelper.ComputeRowMax(col, inputValues);
				}
				case CrunchOperation.Min:
				{
					return CrunchHelper.ComputeRowMin(col, inputValues);
				}
				case CrunchOperation.Delta:
				{
					return CrunchHelper.ComputeRowDelta(col, inputValues);
				}
				case CrunchOperation.Sum:
				{
					return CrunchHelper.ComputeRowSum(col, inputValues);
				}

				// Reached only if a member is added to CrunchOperation without a matching case
				// above, and then the column gets null.
				default:
				{
					return null;
				}
			}
		}

		/// <summary>
		/// A new member also needs a case in Crunch, or columns using it reduce to null.
		/// </summary>
		internal enum CrunchOperation
		{
			Max, Min, RunningMax, Average, Last, Delta, Sum
		}


		/// <summary>Detects the operation to use when crunching a column value</summary>
		/// <remarks>Use the naming convention to identify the value to use. RunningMax will be used by default if the value cannot be identified.</remarks>
		public static CrunchOperation GetOperationFromColumnName(string tableName, string columnName)
		{
			// All name tests are case-insensitive, and columnName must not be null. The tests run
			// in order and the first match wins, so an exact name must come before any prefix that
			// also covers it.
			if (string.Equals(tableName, StatCollector.Tables.QueuesCounters, StringComparison.OrdinalIgnoreCase))
			{
				if (columnName.StartsWith("cntNETWORK", StringComparison.OrdinalIgnoreCase))
				{ // we shouldn't compute the running max for the network counters
					return CrunchOperation.Average;
				}
				else if (columnName.StartsWith("dlt", StringComparison.OrdinalIgnoreCase))
				{
					return CrunchOperation.Delta;
				}
				else if (columnName.Equals("cntSHEETSSESSION", StringComparison.OrdinalIgnoreCase))
				{ // cntSHEETSSESSION must use the runing max as it is reset at the beginning of each cntSHEETS sample
					// This test must stay above the cntSHEETS prefix test. If it came after,
					// cntSHEETSSESSION would get Max instead.
					return CrunchOperation.RunningMax;
				}
				else if (columnName.StartsWith("cntSHEETS", StringComparison.OrdinalIgnoreCase))
				{ // cntSHEETS* must returned the maximum value
					return CrunchOperation.Max;
				}
				else if (columnName.StartsWith("cntINK", StringComparison.OrdinalIgnoreCase)) // cntINK*
				{
					return CrunchOperation.Last;
				}
				else if (columnName.StartsWith("cntINPUT", StringComparison.OrdinalIgnoreCase)) // cntINPUT*
				{
					return CrunchOperation.Last;
				}
				else if (columnName.StartsWith("cntOUTPUT", StringComparison.OrdinalIgnoreCase)) // cntOUTPUT*
				{
					return CrunchOperation.Last;
				}
				else if (columnName.StartsWith("cntCOVERAGE", StringComparison.OrdinalIgnoreCase)) // cntCOVERAGE*
				{
					return CrunchOperation.Average; 
				}
				else if (columnName.Equals("cntUPTIME", StringComparison.OrdinalIgnoreCase)) // cntUPTIME
				{
					return CrunchOperation.Last; 
				}
				else if (columnName.Equals("cntPINGTIME", StringComparison.OrdinalIgnoreCase)) // cntPINGTIME
				{
					return CrunchOperation.Average; 
				}
				else if (columnName.Equals("cntPACKETLOSS", StringComparison.OrdinalIgnoreCase)) // cntPACKETLOSS
				{
					return CrunchOperation.Max; 
				}
				else if (columnName.Equals("cntSTORAGEFREE", StringComparison.OrdinalIgnoreCase)) // cntSTORAGEFREE
				{
					return CrunchOperation.Min; 
				}
				else if (columnName.Equals("cntJOBSQUEUED", StringComparison.OrdinalIgnoreCase)) // cntJOBSQUEUED
				{
					return CrunchOperation.Max; 
				}
				else if (columnName.Equals("cntPAGESQUEUED", StringComparison.OrdinalIgnoreCase)) // cntPAGESQUEUED
				{
					return CrunchOperation.Max; 
				}
				else if (columnName.Equals("cntIPADDRESS", StringComparison.OrdinalIgnoreCase))
				{
					return CrunchOperation.Last;
				}
				else if (columnName.Equals("cntSERIAL", StringComparison.OrdinalIgnoreCase))
				{
					return CrunchOperation.Last;
				}
				else if (columnName.Equals("cntMACADDRESS", StringComparison.OrdinalIgnoreCase))
				{
					return CrunchOperation.Last;
				}

				else
				{
					// Any queue column not matched above, including a new one, gets RunningMax.
					return CrunchOperation.RunningMax;
				}
			}
			else if (string.Equals(tableName, StatCollector.Tables.ServerCounters, StringComparison.OrdinalIgnoreCase))
			{
				// Inside this branch, a cnt column that isn't listed falls through to
				// RunningMax below.
				if (columnName.StartsWith("cnt", StringComparison.OrdinalIgnoreCase))
				{
					if (columnName.Equals("cntSRVSTATIONS", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Max;
					}
					else if (columnName.Equals("cntSRVFREEMEMORY", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Min;
					}
					else if (columnName.Equals("cntSRVMEMORY", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntSRVSPOOLDISKFREE", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Min;
					}
					else if (columnName.Equals("cntSRVUPTIME", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Last;
					}
					else if (columnName.Equals("cntSRVLOADAVERAGE", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntSRVQUEUEDJOBS", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Max;
					}
					else if (columnName.Equals("cntSRVWDVERSION", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Last;
					}
					else if (columnName.Equals("cntSRVNUMFIR", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Max;
					}
					else if (columnName.Equals("cntSRVNUMFIL", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Max;
					}
					else if (columnName.Equals("cntSRVNUMWES", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Max;
					}
					else if (columnName.Equals("cntSRVWDLOADAVERAGE", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntSRVSPLLOADAVERAGE", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntSRVSQLLOADAVERAGE", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntSRVLDAPLOADAVERAGE", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntPRINTAPICALLS", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Sum;
					}
					else if (columnName.Equals("cntPRINTAPISIZEIN", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Sum;
					}
					else if (columnName.Equals("cntPRINTAPISIZEOUT", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Sum;
					}
					else if (columnName.Equals("cntPRINTAPIDISTINCTUSERS", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntPRINTAPIDISTINCTDEVICES", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntPRINTAPICLIENTSOUTDATED", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Average;
					}
					else if (columnName.Equals("cntWESAUTH", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Sum;
					}
					else if (columnName.Equals("cntEXTRA1", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Last;
					}
					else if (columnName.Equals("cntEXTRA2", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Last;
					}
					else if (columnName.Equals("cntEXTRA3", StringComparison.OrdinalIgnoreCase))
					{
						return CrunchOperation.Last;
					}
				}
				else if (columnName.StartsWith("dlt", StringComparison.OrdinalIgnoreCase))
				{
					return CrunchOperation.Delta;
				}
				// Reached for unlisted cnt columns and for columns with neither prefix.
				return CrunchOperation.RunningMax;
			}
			// Only the two counter tables are accepted. Any other name, including null, throws.
			throw new ArgumentException("Invalid table name '" + tableName + "'", "tableName");
		}

		/// <summary>Returns the running max for a given set of column values</summary>
		/// <param name="col">Column</param>
		/// <param name="inputValues">Input values</param>
		/// <returns>Running max of the set of input values</returns>
		private static object ComputeRowRunningMax(DataColumn col, object[] inputValues)
		{
			// Only System.Double columns take the double path. Every other type, such as int or
			// decimal, is converted to long. The -1 argument matches the marker the reducers treat
			// as unknown.
			string columnTypeName = col.DataType.Name.ToLowerInvariant();
			switch (columnTypeName)
			{
				case "double":
				{
					return CrunchHelper.ComputeRowRunningMax(inputValues.Select((o) => SqlHelper.ObjectToDouble(o, -1)).ToArray());
				}
				
				default:
				{ // assume long / integer values
					return CrunchHelper.ComputeRowRunningMax(inputValues.Select((o) => SqlHelper.ObjectToLong(o, -1)).ToArray());
				}
			}
		}

		/// <summary>Computes the running max on a given set of long values.</summary>
		public static long ComputeRowRunningMax(long[] values)
		{
			// Treats the samples as a counter that can reset and returns the total it reached.
			// Each drop counts as a reset: the peak before it is banked in valueRin, and the
			// running max restarts from the new value. Example: 10 20 5 15 banks 20, then adds 15,
			// giving 35. The smoothing pass rewrites the passed array in place.
			Contract.NotNull(values, "values");

			// crtVal starts at 0 and known samples are never negative, so the first known sample
			// can never count as a reset.
			long crtVal = 0;
			long valueRax = 0;
			long valueRin = 0;
			int valueCount = 0;

			// Amelioration to identify out-of-scope bursts: replace each local maximum that
			// clearly did not occur within the scope with a value extrapolated from the next
			// and previous values.
			// Examples: was : 1237599 1237600 1237602 1237602 1237618 >1237640 >1237642 1237637
			//				1237657 1237658 1237673 1237673 1237675 1237677 1237680
			//			 is  : 1237599 1237600 1237602 1237602 1237618 1237634 1237641 1237637 
			//				1237657 1237658 1237673 1237673 1237675 1237677 1237680

			for (int i = 1; i < values.Length - 1; i++)
			{
				// Smoothing runs left to right over the array it has already rewritten, so a
				// replaced sample becomes the "before" value of the next one. The first and last
				// samples are never changed, and arrays shorter than 3 are not smoothed. Example:
				// 10 30 20 becomes 10 15 20, so a one-sample spike of 30 adds nothing.
				long valBef = values[i - 1];
				long valCrt = values[i];
				long valAft = values[i + 1];

				// A peak is flattened only when the next sample stays at or above the previous
				// one. A peak followed by a deeper drop is kept and treated as a reset below.
				if ((valCrt > valBef) && (valAft < valCrt) && (valAft >= valBef))
				{ // local maximum
					values[i] = (valBef + valAft) / 2;
				}
				else if ((valCrt < valBef) && (valAft > valCrt) && (valAft >= valBef))
				{ // local minimum
					// A dip that the next sample climbs back from, to at least the previous level,
					// is read as a glitch, not a reset. The long midpoint truncates, e.g. (20 +
					// 25) / 2 = 22.
					values[i] = (valBef + valAft) / 2;
				}
			}

			for (int i = 0; i < values.Length; i++)
			{
				long valBef = crtVal;
				long valCrt = values[i];
				if (valCrt > -1) // Only takes into account the values > -1. -1 indicates that the value at that index is unknown.
				{
					// crtVal moves only on known samples, so a -1 between two values neither
					// causes nor hides a reset.
					crtVal = valCrt;
					valueCount++;
					// A drop banks the peak reached so far and restarts the running max at the new
					// value.
					if (crtVal < valBef)
					{
						valueRin += valueRax;
						valueRax = crtVal;
					}
					if (crtVal > valueRax)
					{
						valueRax = crtVal;
					}
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as the value
			// If the valueCount is non 0, return the index + the maximum.
			if(valueCount == 0)
			{
				// Every sample was unknown, or the array was empty.
				return -1;
			}

			// Banked peaks plus the peak of the current run.
			return valueRin + valueRax;
		}

		/// <summary>Computes the running max on a given set of double values.</summary>
		public static double ComputeRowRunningMax(double[] values)
		{
			// Same rules as the long overload, also rewriting the array in place. The midpoint is
			// not truncated: 10 25 20 smooths to 10 15 20.
			Contract.NotNull(values, "values");

			double crtVal = 0;
			double valueRax = 0;
			double valueRin = 0;
			int valueCount = 0;

			// Amelioration to identify out-of-scope bursts: replace each local maximum that
			// clearly did not occur within the scope with a value extrapolated from the next
			// and previous values.
			// Examples: was : 1237599 1237600 1237602 1237602 1237618 >1237640 >1237642 1237637
			//				1237657 1237658 1237673 1237673 1237675 1237677 1237680
			//			 is  : 1237599 1237600 1237602 1237602 1237618 1237634 1237641 1237637 
			//				1237657 1237658 1237673 1237673 1237675 1237677 1237680

			for (int i = 1; i < values.Length - 1; i++)
			{
				double valBef = values[i - 1];
				double valCrt = values[i];
				double valAft = values[i + 1];

				if ((valCrt > valBef) && (valAft < valCrt) && (valAft >= valBef))
				{ // local maximum
					values[i] = (valBef + valAft) / 2;
				}
				else if ((valCrt < valBef) && (valAft > valCrt) && (valAft >= valBef))
				{ // local minimum
					values[i] = (valBef + valAft) / 2;
				}
			}

			for (int i = 0; i < values.Length; i++)
			{
				double valBef = crtVal;
				double valCrt = values[i];
				if (!(valCrt <= -1)) // Only takes into account the values > -1. -1 indicates that the value at that index is unknown.
				{
					crtVal = valCrt;
					valueCount++;
					if (crtVal < valBef)
					{
						valueRin += valueRax;
						valueRax = crtVal;
					}
					if (crtVal > valueRax)
					{
						valueRax = crtVal;
					}
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as the value
			// If the valueCount is non 0, return the index + the maximum.
			if(valueCount == 0)
			{
				return -1;
			}

			return valueRin + valueRax;
		}

		/// <summary>Returns the average value for a given set of column values.</summary>
		/// <param name="col">Column</param>
		/// <param name="inputValues">Input values</param>
		/// <returns>Average of the set of input values</returns>
		private static object ComputeRowAverage(DataColumn col, object[] inputValues)
		{
			string columnTypeName = col.DataType.Name.ToLowerInvariant();
			switch (columnTypeName)
			{
				case "double":
				{
					return CrunchHelper.ComputeRowAverage(inputValues.Select((o) => SqlHelper.ObjectToDouble(o, -1)).ToArray());
				}
				
				default:
				{ // assume long / integer values
					return CrunchHelper.ComputeRowAverage(inputValues.Select((o) => SqlHelper.ObjectToLong(o, -1)).ToArray());
				}
			}
		}

		/// <summary>Computes the average value for a given set of long column values.</summary>
		public static long ComputeRowAverage(long[] values)
		{
			// Averages the samples that are zero or more, so -1 and every other negative value are
			// left out. Integer division truncates: 1 2 2 gives 5 / 3 = 1. Returns -1 when nothing
			// is left, including for an empty array. The long sum wraps on overflow in the default
			// unchecked context.
			Contract.NotNull(values, "values");

			long valueSum = 0;
			int valueCount = 0;
			for (int i = 0; i < values.Length; i++)
			{
				long value = values[i];
				if ((value != -1) && (value >= 0))
				{ // -1 indicates the value is unknown, negative values are always wrong
					valueSum += value;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the average.
			if(valueCount == 0)
			{
				return -1;
			}

			return valueSum / valueCount;
		}

		/// <summary>Computes the average value for a given set of double column values.</summary>
		public static double ComputeRowAverage(double[] values)
		{
			// Same filter as the long overload, without truncation: 1 2 2 gives about 1.67.
			Contract.NotNull(values, "values");

			double valueSum = 0;
			int valueCount = 0;
			for (int i = 0; i < values.Length; i++)
			{
				double value = values[i];
				if((value != -1) && (value >= 0)) // -1 indicates the value is unknown, negative values are always wrong
				{
					valueSum += value;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the average.
			if (valueCount == 0)
			{
				return -1;
			}

			return valueSum / valueCount;
		}

		/// <summary>Returns the average value for a given set of column values excluding zeroes.</summary>
		/// <param name="col">Column</param>
		/// <param name="inputValues">Input values</param>
		/// <returns>Average of the set of input values</returns>
		private static object ComputeRowAverageExcludingZeroes(DataColumn col, object[] inputValues)
		{
			string columnTypeName = col.DataType.Name.ToLowerInvariant();
			// For now assume long / integer values
			return CrunchHelper.ComputeRowAverageExcludingZeroes(inputValues.Select((o) => SqlHelper.ObjectToLong(o, -1)).ToArray());
		}

		/// <summary>Computes the average value for a given set of long column values excluding zeroes.</summary>
		public static long ComputeRowAverageExcludingZeroes(long[] values)
		{
			// Like ComputeRowAverage, but zero samples are also left out: 0 4 6 gives 5, not 3.
			// All-zero input returns -1, the same as all-unknown input.
			Contract.NotNull(values, "values");

			long valueSum = 0;
			int valueCount = 0;
			for (int i = 0; i < values.Length; i++)
			{
				long value = values[i];
				if ((value != -1) && (value > 0)) // -1 indicates the value is unknown, negative values are always wrong
				{
					valueSum += value;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the average.
			if (valueCount == 0)
			{
				return -1;
			}

			return valueSum / valueCount;
		}

		/// <summary>Returns the last value for a given set of column values.</summary>
		/// <param name="col">Column</param>
		/// <param name="inputValues">Input values</param>
		/// <returns>Last known value of the set of input values</returns>
		private static object ComputeRowLast(DataColumn col, object[] inputValues)
		{
			string columnTypeName = col.DataType.Name.ToLowerInvariant();
			switch (columnTypeName)
			{
				case "string":
				{
					// Text samples get no -1 default; null and empty strings mark the unknown
					// ones.
					return CrunchHelper.ComputeRowLast(inputValues.Select((o) => SqlHelper.ObjectToString(o)).ToArray());
				}
				case "double":
				{
					return CrunchHelper.ComputeRowLast(inputValues.Select((o) => SqlHelper.ObjectToDouble(o, -1)).ToArray());
				}
				
				default:
				{ // assume long / integer values
					return CrunchHelper.ComputeRowLast(inputValues.Select((o) => SqlHelper.ObjectToLong(o, -1)).ToArray());
				}
			}
		}

		/// <summary>Computes the last value for a given set of long column values.</summary>
		public static long ComputeRowLast(long[] values)
		{
			// Returns the latest sample that isn't exactly -1, so other negative values are kept.
			// Example: 7 9 -1 gives 9. Returns -1 when every sample is -1 or the array is empty.
			Contract.NotNull(values, "values");

			// The starting 0 is never returned, because the result is used only once valueCount is
			// non-zero.
			long value = 0;
			long valueCount = 0;
			for (int i = 0; i < values.Length; i++)
			{
				long v = values[i];
				if (v != -1)
				{
					value = v;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the last non -1 value
			if (valueCount == 0)
			{
				return -1;
			}

			return value;
		}

		/// <summary>Computes the last value for a given set of double column values.</summary>
		public static double ComputeRowLast(double[] values)
		{
			Contract.NotNull(values, "values");

			double value = 0;
			double valueCount = 0;
			for (int i = 0; i < values.Length; i++)
			{
				double v = values[i];
				if (v != -1)
				{
					value = v;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the last non -1 value
			if (valueCount == 0)
			{
				return -1;
			}

			return value;
		}

		/// <summary>Computes the last text value for a given set of string column values.</summary>
		public static string ComputeRowLast(string[] values)
		{
			// Scans backwards and returns the last non-empty string. It returns null, not -1, when
			// every sample is null or empty.
			Contract.NotNull(values, "values");

			string value = null;
			for (int i = values.Length - 1; i >= 0; i--)
			{
				string v = values[i];
				if (!string.IsNullOrEmpty(v))
				{
					value = v;
					break;
				}
			}
			return value;
		}

		/// <summary>Computes the max value for a given set of column values.</summary>
		private static object ComputeRowMax(DataColumn col, object[] inputValues)
		{
			string columnTypeName = col.DataType.Name.ToLowerInvariant();
			switch (columnTypeName)
			{
				case "double":
				{
					return CrunchHelper.ComputeRowMax(inputValues.Select((o) => SqlHelper.ObjectToDouble(o, -1)).ToArray());
				}
				
				default:
				{ // assume long / integer values
					return CrunchHelper.ComputeRowMax(inputValues.Select((o) => SqlHelper.ObjectToLong(o, -1)).ToArray());
				}
			}
		}

		/// <summary>Computes the max value for a given set of long column values.</summary>
		public static long ComputeRowMax(long[] values)
		{
			// Keeps only samples of zero or more, so any negative value counts as unknown, not
			// just -1. Example: -1 4 9 -3 gives 9. Returns -1 when no sample qualifies.
			Contract.NotNull(values, "values");

			int valueCount = 0;
			// Starts below every accepted sample, so the first accepted sample always replaces it.
			long valueMax = long.MinValue;
			for (int i = 0; i < values.Length; i++)
			{
				long v = values[i];
				if (v >= 0)
				{ // -1 indicate that the values is unknown
					valueCount++;
					if (v > valueMax)
					{
						valueMax = v;
					}
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the max.
			// Safeguard for problematic cases where a missed -1 could quickly end up messing everything up
			if (valueCount == 0)
			{
				return -1;
			}
			if(valueMax == long.MinValue)
			{
				return -1;
			}

			return valueMax;
		}

		/// <summary>Computes the max value for a given set of double column values.</summary>
		public static double ComputeRowMax(double[] values)
		{
			// Same rules as the long overload.
			Contract.NotNull(values, "values");

			int valueCount = 0;
			double valueMax = double.MinValue;
			for (int i = 0; i < values.Length; i++)
			{
				double v = values[i];
				if (v >= 0) // -1 indicate that the values is unknown
				{
					valueCount++;
					if (v > valueMax)
					{
						valueMax = v;
					}
				}
			}

			// Safeguard for problematic cases where a missed -1 could quickly end up messing everything up
			if (valueCount == 0)
			{
				return -1;
			}
			if (valueMax == double.MinValue)
			{
				return -1;
			}

			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the max.
			return valueMax;
		}

		/// <summary>Computes the min value for a given set of column values.</summary>
		private static object ComputeRowMin(DataColumn col, object[] inputValues)
		{
			string columnTypeName = col.DataType.Name.ToLowerInvariant();
			switch (columnTypeName)
			{
				case "double":
				{
					return CrunchHelper.ComputeRowMin(inputValues.Select((o) => SqlHelper.ObjectToDouble(o, -1)).ToArray());
				}
				
				default:
				{ // assume long / integer values
					return CrunchHelper.ComputeRowMin(inputValues.Select((o) => SqlHelper.ObjectToLong(o, -1)).ToArray());
				}
			}
		}

		/// <summary>Computes the min value for a given set of long column values.</summary>
		public static long ComputeRowMin(long[] values)
		{
			// Keeps only samples of zero or more and returns the smallest. Example: 8 -1 3 gives
			// 3. A -1 result can't be mistaken for a real minimum, since real ones are never
			// negative.
			Contract.NotNull(values, "values");

			int valueCount = 0;
			// We initialize the min at the biggest possible value.
			long valueMin = long.MaxValue;
			for (int i = 0; i < values.Length; i++)
			{
				long v = values[i];
				if (v >= 0) // -1 indicate that the values is unknown
				{
					valueCount++;
					if (v < valueMin)
					{
						valueMin = v;
					}
				}
			}

			// Safeguard for problematic cases where a missed -1 could quickly end up messing everything up
			if (valueCount == 0)
			{
				return -1;
			}
			if (valueMin == long.MaxValue)
			{
				return -1;
			}

			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the min.
			return valueMin;
		}

		/// <summary>Computes the min value for a given set of double column values.</summary>
		public static double ComputeRowMin(double[] values)
		{
			// Same rules as the long overload.
			Contract.NotNull(values, "values");

			int valueCount = 0;
			// We initialize the min at the biggest possible value.
			double valueMin = double.MaxValue;
			for (int i = 0; i < values.Length; i++)
			{
				double v = values[i];
				if (v >= 0) // -1 indicate that the values is unknown
				{
					valueCount++;
					if (v < valueMin)
					{
						valueMin = v;
					}
				}
			}

			// Safeguard for problematic cases where a missed -1 could quickly end up messing everything up
			if (valueCount == 0)
			{
				return -1;
			}
			if (valueMin == double.MaxValue)
			{
				return -1;
			}

			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the min.
			return valueMin;
		}

		/// <summary>Computes the delta value for a given set of column values.</summary>
		private static object ComputeRowDelta(DataColumn col, object[] inputValues)
		{
			string columnTypeName = col.DataType.Name.ToLowerInvariant();
			switch (columnTypeName)
			{
				case "double":
				{
					return CrunchHelper.ComputeRowDelta(inputValues.Select((o) => SqlHelper.ObjectToDouble(o, -1)).ToArray());
				}
				
				default:
				{ // assume long / integer values
					return CrunchHelper.ComputeRowDelta(inputValues.Select((o) => SqlHelper.ObjectToLong(o, -1)).ToArray());
				}
			}
		}

		/// <summary>Computes the delta value for a given set of long column values.</summary>
		public static long ComputeRowDelta(long[] values)
		{
			// Adds up the per-sample deltas that are zero or more; any negative value is dropped,
			// not just -1. Example: 3 -1 4 gives 7. All zeros give 0, but all-unknown or empty
			// input gives -1. The long sum wraps on overflow.
			Contract.NotNull(values, "values");

			int valueCount = 0;
			long valueDelta = 0;
			for (int i = 0; i < values.Length; i++)
			{
				long v = values[i];
				if ((v != -1) && (v >= 0))
				{ // -1 indicate that the values is unknown
					valueDelta += v;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the sum of the deltas.
			if (valueCount == 0)
			{
				return -1;
			}

			return valueDelta;
		}

		/// <summary>Computes the delta value for a given set of double column values.</summary>
		public static double ComputeRowDelta(double[] values)
		{
			// Same rules as the long overload.
			Contract.NotNull(values, "values");

			int valueCount = 0;
			double valueDelta = 0;
			for (int i = 0; i < values.Length; i++)
			{
				double v = values[i];
				if((v != -1) && (v >= 0)) // -1 indicate that the values is unknown
				{
					valueDelta += v;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the sum of the deltas.
			if (valueCount == 0)
			{
				return -1;
			}
			return valueDelta;
		}

		/// <summary>Computes the sum value for a given set of column values.</summary>
		private static object ComputeRowSum(DataColumn col, object[] inputValues)
		{
			// Sum uses the same reduction as Delta: non-negative samples are added, and -1 is
			// returned when none qualify.
			string columnTypeName = col.DataType.Name.ToLowerInvariant();
			switch (columnTypeName)
			{
				case "double":
				{
					return CrunchHelper.ComputeRowDelta(inputValues.Select((o) => SqlHelper.ObjectToDouble(o, -1)).ToArray());
				}
				
				default:
				{ // assume long / integer values
					return CrunchHelper.ComputeRowDelta(inputValues.Select((o) => SqlHelper.ObjectToLong(o, -1)).ToArray());
				}
			}
		}

		/// <summary>Computes the sum value for a given set of long column values.</summary>
		public static long ComputeRowSum(long[] values)
		{
			// Same rule as ComputeRowDelta: 2 -1 5 gives 7, and all-unknown input gives -1.
			Contract.NotNull(values, "values");

			int valueCount = 0;
			long valueDelta = 0;
			for (int i = 0; i < values.Length; i++)
			{
				long v = values[i];
				if ((v != -1) && (v >= 0))
				{ // -1 indicate that the values is unknown
					valueDelta += v;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the sum.
			if (valueCount == 0)
			{
				return -1;
			}
			return valueDelta;
		}

		/// <summary>Computes the sum value for a given set of double column values.</summary>
		public static double ComputeRowSum(double[] values)
		{
			// Same rules as the long overload.
			Contract.NotNull(values, "values");

			int valueCount = 0;
			double valueDelta = 0;
			for (int i = 0; i < values.Length; i++)
			{
				double v = values[i];
				if((v != -1) && (v >= 0)) // -1 indicate that the values is unknown
				{
					valueDelta += v;
					valueCount++;
				}
			}
			// If the valueCount is 0 then all the values of the counter are unknown : we must return -1 as a value
			// If the valueCount is non 0, return the sum.
			if (valueCount == 0)
			{
				return -1;
			}
			return valueDelta;
		}

		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "CrunchHelper");

	}
}
