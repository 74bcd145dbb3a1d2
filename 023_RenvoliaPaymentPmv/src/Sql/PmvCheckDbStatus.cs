/*
 * Checks one database table against the list of columns it must have and turns any mismatch into
 * an exception that is logged and collected for the caller. CheckTable passes the table to
 * SqlProxy.CheckTable and copies the returned column lists into arrays that are never null. For
 * every status other than Success, it picks an error message for that status, logs it as a warning
 * and adds it to a shared error list. Callers can pass the same list for several tables so that
 * every problem is reported together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using Renvolia.Authentication;
using Renvolia.Data;
using Renvolia.Diagnostics;
using JetBrains.Annotations;

namespace Renvolia.Payment.Pmv.Sql
{
	// ReSharper disable once ClassNeverInstantiated.Global
	public sealed class PmvCheckDbStatus
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PMV", "PmvCheckDbStatus");

		public SqlDatabaseInfo DatabaseInfo;
		public PmvDbVersion Version;

		public CheckTableStatus Pmv;
		public CheckTableStatus PreAuthorizations;

		/// <summary>
		/// In the debugger, a null array shows as "&lt;null&gt;" instead of a count.
		/// </summary>
		[DebuggerDisplay("Name={Name}, Status={Status}, Missing={MissingFields==null?\"<null>\":MissingFields.Length.ToString()} ({FirstMissing}), Extra={ExtraFields==null?\"<null>\":ExtraFields.Length.ToString()}")]
		public struct CheckTableStatus
		{
			public string Name;
			public SqlProxy.CheckTableResult Status;
			public string FirstMissing;
			public string[] MissingFields;
			public string[] ExtraFields;
			public string[] InvalidFields;
		}

		public static CheckTableStatus CheckTable([NotNull] SqlProxy sql, [NotNull] DbConnection cnx, Version serverVersion, [NotNull] string table, [NotNull] string[] requiredFields, bool firstIsIdentity, [CanBeNull] ref IList<Exception> errors)
		{
			var ts = new CheckTableStatus { Name = table };

			ts.Status = sql.CheckTable(cnx, table, requiredFields, firstIsIdentity, out var missingFields, out var extraFields, out var invalidFields, serverVersion);
			// Null or empty lists both become empty arrays, so string.Join and callers can read
			// the arrays without null checks.
			ts.MissingFields = missingFields == null || missingFields.Count == 0 ? new string[0] : missingFields.ToArray();
			// FirstMissing stays null when no column is missing.
			if (ts.MissingFields.Length != 0) ts.FirstMissing = ts.MissingFields[0];
			ts.ExtraFields = extraFields == null || extraFields.Count == 0 ? new string[0] : extraFields.ToArray();
			ts.InvalidFields = invalidFields == null || invalidFields.Count == 0 ? new string[0] : invalidFields.ToArray();

			if (ts.Status != SqlProxy.CheckTableResult.Success)
			{
				// The list is created only on the first failure, and the ref parameter hands it
				// back to the caller; if every check succeeds, a null list stays null.
				if (errors == null) errors = new List<Exception>();

				Exception ex;
				switch (ts.Status)
				{
					case SqlProxy.CheckTableResult.NotFound:
					{
						ex = new DataException("The required table '" + table + "' was not found! Please check that this is the correct database and/or execute the appropriate SQL script");
						break;
					}
					case SqlProxy.CheckTableResult.PartialMissingFields:
					{
						ex = new DataException("The table '" + table + "' may be for an older version of  " + Oem.Watchdoc.Name + ", because it is missing the following required columns: " + string.Join(", ", ts.MissingFields));
						break;
					}
					case SqlProxy.CheckTableResult.PartialExtraFields:
					{
						ex = new DataException("The table '" + table + "' may be for a newer version of  " + Oem.Watchdoc.Name + ", because it has some extra unknown columns: " + string.Join(", ", ts.ExtraFields));
						break;
					}
					case SqlProxy.CheckTableResult.MissingIdentityField:
					{
						// This message names only the first invalid field, taken as the primary
						// key column.
						ex = new DataException("The table '" + table + "' primary key '" + ts.InvalidFields[0] + "' is not configured as an IDENTITY column! It can be the result of an incomplete backup or data migration.");
						break;
					}
					case SqlProxy.CheckTableResult.InvalidFields:
					{
						ex = new DataException("The table '" + table + "' has some columns that are not properly configured: " + string.Join(", ", ts.InvalidFields));
						break;
					}
					case SqlProxy.CheckTableResult.TotallyDifferent:
					{
						// Both the missing and the unexpected columns are listed here, so the
						// message shows what the table really holds.
						ex = new DataException("The table '" + table + "' seems to be unrelated to " + Oem.Watchdoc.Name + "! All following columns are missing: " + string.Join(", ", ts.MissingFields) + ". Instead, the following columns where found: " + string.Join(", ", ts.ExtraFields));
						break;
					}
					default:
					{
						// Any status not matched above falls through to a generic error, so new
						// result values still get reported.
						ex = new InvalidOperationException($"Internal error ({ts}) while trying to check table {table}");
						break;
					}
				}
				// Each failure is both logged here and returned in errors, so the caller decides
				// whether to stop.
				Sioux.Warning(ex.Message);
				errors.Add(ex);
			}

			return ts;
		}
	}
}
