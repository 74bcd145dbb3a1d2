/*
 * Runs a database call and repeats it when SQL Server reports one of a few transient error
 * numbers, pausing briefly at random between attempts. Any other failure is logged as a warning
 * and rethrown unchanged.
 */
namespace Renvolia.Data
{
	using System;
	using System.Data.SqlClient;
	using System.Threading;
	using Renvolia.Diagnostics;

	public static class SQLProxyHelper
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SQL", "SQLProxyHelper");

		/// <summary>
		/// Only the error numbers listed below count as retryable; any other number makes
		/// RetryHelper rethrow at once.
		/// </summary>
		private static bool IsSqlRetryErrorCode(int sqlExceptionNumber)
		{
			switch (sqlExceptionNumber)
			{
				case -2: // error de timeout
				case 53: // erreur de communication
				case 121: // error de timeout
				case 1205: // Deadlock victim
				case 1222: // erreur de lock
					return true;
			}
			return false;
		}

		/// <summary>
		/// maxRetries counts total attempts, not extra ones: with 3, the third retryable failure
		/// throws OperationCanceledException wrapping that SqlException.
		/// </summary>
		public static T RetryHelper<T>(Func<T> method, int maxRetries = 3)
		{
			var retry = 0;

			while (retry < maxRetries)
			{
				try
				{
					var ret = method.Invoke();

					if (Sioux.IsInfo)
					{
						if (retry > 0)
						{
							Sioux.Debug(String.Format("Request successfull after {0} retries...", retry));
						}
					}

					return ret;
				}
				catch (SqlException ex)
				{
					if (IsSqlRetryErrorCode(ex.Number))
					{
						++retry;

						if (retry >= maxRetries)
						{
							throw new OperationCanceledException("SQLServer - Maximum number of retries reached (" + maxRetries + ")", ex);
						}
						if (Sioux.IsDebug)
						{
							Sioux.Debug(String.Format("RetryHelper will retry request ({0}/{1})", retry, maxRetries));
						}
					}
					else
					{
						if (Sioux.IsWarning) Sioux.Warning(String.Format("RetryHelper has caught a non retryable SqlException (code={0}, message={1}) doing nothing...", ex.Number, ex.Message));
						throw;
					}
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning) Sioux.Warning("RetryHelper has caugth a non SqlException, no retry available, caught " + ex.Message);
					throw;
				}

				// Pause of 50 to 249 ms before the next attempt; reached only after a retryable
				// failure, since success returns and other errors rethrow.
				Thread.Sleep(new Random().Next(50, 250));
			}

			// Reached only when maxRetries is zero or negative, in which case method is never
			// invoked.
			throw new OperationCanceledException("SQLServer - Maximum number of retries reached (" + maxRetries + ")");
		}

	}
}
