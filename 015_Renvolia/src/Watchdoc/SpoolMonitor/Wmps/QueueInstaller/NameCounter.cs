/*
 * Keeps integer counters in a JSON database, one per key and name type, and Init must open that
 * database before any counter is read or written. PopCounter, ReadCounter and SetCounter all map
 * their key through GetCode, so keys differing only in case share one counter.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics.Contracts;

	public class NameCounter
	{

		#region Public consts

		public const string NAME_COUNTER_DOMAIN = "NameCounter";

		#endregion

		#region Public properties

		public Dictionary<string, int> Counters { get; set; }
		public string NameType { get; private set; }

		public JsonDatabase JsonDb { get; }

		#endregion

		#region Constructors

		public NameCounter(JsonDatabase jsonDb, string nameType)
		{
			this.JsonDb = jsonDb;
			this.NameType = nameType;
		}

		#endregion

		#region Public methods

		public Task Init(CancellationToken ct)
		{
			return this.JsonDb.OpenAsync(ct);
		}

		public int PopCounter(string key)
		{
			Contract.NotNull(key, "key");

			string code = this.GetCode(key);
			// A key never stored reads as 0, so the first PopCounter on it stores and returns 1.
			int counter = this.JsonDb.Get<int>(code, 0, default(CancellationToken));
			JsonDb.Set<int>(code, counter + 1, default(CancellationToken));
			return counter + 1;
		}

		public int ReadCounter(string key, CancellationToken ct = default(CancellationToken))
		{
			return this.JsonDb.Get<int>(this.GetCode(key), 0, ct);
		}

		public void SetCounter(string key, int counter)
		{
			JsonDb.Set<int>(this.GetCode(key), counter, default(CancellationToken));
		}

		#endregion

		#region Private methods

		private string GetCode(string key)
		{
			// For example, name type "Queue" and key "Lab" give "NameCounter:Queue:lab".
			return NAME_COUNTER_DOMAIN + ":" + this.NameType + ":" + key.ToLower();
		}

		#endregion

	}
}
