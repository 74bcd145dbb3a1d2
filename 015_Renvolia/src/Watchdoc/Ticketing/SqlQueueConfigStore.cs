/*
 * Stores and reads queue configurations as rows of one SQL table through a SqlProxy. Each row is
 * keyed by queue id and carries the owning server, an ETag, a version, a modification time and the
 * XML. Single reads can skip the config body when the caller's ETag still matches. Bulk reads
 * return rows modified after a timestamp, except one server's, along with the newest timestamp
 * seen so callers can poll incrementally. UpdateQueueConfig looks up the existing ETag and then
 * chooses between UPDATE and INSERT, and AddRemote derives the ETag from a hash of the XML and
 * forces that write. Every method reads TableName at call time, so changing it only affects later
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;

namespace Renvolia.Watchdoc.Ticketing
{
	public class SqlQueueConfigStore : IQueueConfigStore, IDisposable
	{
		/// <summary>
		/// Profile messages are only formatted when IsProfile is true, so the interpolated strings
		/// cost nothing otherwise.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "SqlQueueConfigStore");

		/// <summary>Nom par défaut de la table SQL utilisée pour stocker les configs des queues</summary>
		public const string DefaultTableName = "device_settings";

		/// <summary>Table dans laquelle stocker la config des queues</summary>
		public string TableName { get; set; } = DefaultTableName;

		/// <summary>Instance de connexion à la base de données</summary>
		public SqlProxy Proxy { get; }

		public SqlQueueConfigStore(SqlProxy proxy)
		{
			Contract.NotNull(proxy, nameof(proxy));

			this.Proxy = proxy;
		}

		/// <summary>Lit la configuration d'une queue en base de données</summary>
		public async ValueTask<(string ServerId, string ETag, string Config)> GetQueueConfig(string queueId, string etag, CancellationToken ct)
		{
			Contract.NotNull(queueId);

			SqlSelectQuery q;
			// With a known ETag, the CASE expression makes the database return null for devCONFIG
			// when the stored ETag equals it, so an unchanged config is not transferred while the
			// ETag and server still come back; the ETag is embedded as an encoded SQL literal.
			if (string.IsNullOrEmpty(etag))
			{
				q = this.Proxy.CreateSelectQuery("devETAG, devSERVER, devCONFIG", this.TableName);
			}
			else
			{
				q = this.Proxy.CreateSelectQuery("devETAG, devSERVER, (CASE WHEN devETAG <> " + this.Proxy.SQLEncode(etag, unicode: false) + " THEN devCONFIG ELSE null END) as devCONFIG", this.TableName);
			}
			q.AddWhereEQ("devID", queueId, true);

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"GetQueueConfig({queueId},{etag}) => {q}");
			}
			using (var reader = await this.Proxy.ExecuteReaderAsync(q, CommandBehavior.Default, ct))
			{
				// No row for this id yields the default tuple, with all three fields null.
				if (!await reader.ReadAsync(ct))
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile($"GetQueueConfig({queueId},{etag}) => not found");
					}
					return default;
				}

				string cfgEtag = SqlHelper.ObjectToString(reader[0]);
				string cfgServer = SqlHelper.ObjectToString(reader[1]);
				string cfgXml = SqlHelper.ObjectToString(reader[2]);

				// A row missing its ETag or server is treated like a missing row, whereas a null
				// config alone is accepted because it is the expected result when the caller's
				// ETag matched.
				if (cfgServer == null || cfgEtag == null)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile($"GetQueueConfig({queueId},{etag}) => invalid (server={cfgServer ?? "<null>"}, etag={etag ?? "<null>"})");
					}
					return default;
				}

				if (Sioux.IsProfile)
				{
					Sioux.Profile($"GetQueueConfig({queueId},{etag}) => found (server={cfgServer}, etag={etag})");
				}
				return (LastServer: cfgServer, ETag: cfgEtag, Config: cfgXml);
			}
		}

		public async ValueTask<(DateTime Time, List<(string Id, string ServerId, string ETag, string Config)> Queues)> GetAllQueuesConfig(CancellationToken ct, string serverExcluded, DateTime? since = default)
		{
			var q = this.Proxy.CreateSelectQuery("devID, devETAG, devSERVER, devCONFIG, devMODIFIED", this.TableName);
			// Without since, the filter starts at 1970-01-01, so effectively every row with a
			// modification time is returned.
			since = since.HasValue ? since : new DateTime(1970, 1, 1);
			q.AddWhereGT("devMODIFIED", since.Value);

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"GetAllQueuesConfig({since}) => {q}");
			}

			using (var reader = await this.Proxy.ExecuteReaderAsync(q, CommandBehavior.Default, ct))
			{
				var result = new List<(string, string, string, string)>();
				// ts starts at since and only moves forward, so the returned time is the latest
				// devMODIFIED among kept rows, or since itself when none are kept; for example
				// since 10:00 with kept rows at 10:05 and 10:02 returns 10:05.
				var ts = since ?? DateTime.MinValue;
				while (await reader.ReadAsync(ct))
				{
					string queueId = SqlHelper.ObjectToString(reader[0]);
					string cfgEtag = SqlHelper.ObjectToString(reader[1]);
					string cfgServer = SqlHelper.ObjectToString(reader[2]);
					string cfgXml = SqlHelper.ObjectToString(reader[3]);
					// A devMODIFIED that cannot be read as a date becomes DateTime.MinValue, which
					// never advances ts.
					var modified = SqlHelper.ObjectToDateTime(reader[4], DateTime.MinValue);
					// The server match ignores case; with a null serverExcluded, only rows whose
					// server column is null are dropped, and dropped rows never move ts.
					if (!string.Equals(cfgServer, serverExcluded, StringComparison.OrdinalIgnoreCase))
					{
						result.Add((queueId, cfgServer, cfgEtag, cfgXml));
						if (modified > ts)
						{
							ts = modified;
						}
					}
				}

				if (Sioux.IsProfile)
				{
					Sioux.Profile($"GetQueuesConfig({since}) => found {result.Count} updated before {ts}");
				}
				return (At: ts, Results: result);
			}
		}

		/// <summary>Met à jour la configuration d'une queue en base de données</summary>
		public async Task<bool> UpdateQueueConfig(string queueId, string serverId, long version, string etag, string xmlConfig, bool forceUpdate, CancellationToken ct)
		{
			Contract.NotNull(queueId);
			Contract.NotNull(serverId);
			Contract.Positive(version);

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"UpdateQueueConfig({queueId}, {serverId}, {version}, {etag}, ...) called");
			}

			// Tester si la config existe deja
			var op = this.Proxy.CreateSelectQuery("devETAG", this.TableName).AddWhereEQ("devID", queueId, ascii: true);
			// A null result counts as no existing entry, which sends the method down the insert
			// path.
			var previousETag = SqlHelper.ObjectToString(this.Proxy.ExecuteScalar(op));
			bool exists = previousETag != null;

			// si on a le même ETag, pas besoin de mise à jour
			if (exists && etag != null && etag == previousETag && !forceUpdate)
			{
				return false;
			}

			// Cancellation is checked here, before either write is issued.
			ct.ThrowIfCancellationRequested();

			if (exists)
			{ // Si entree deja existante, on l'update
				// The update rewrites every column and stamps devMODIFIED with the database's
				// current time, which is what makes GetAllQueuesConfig pollers pick the row up
				// again.
				var updateQuery = this.Proxy.CreateUpdateQuery(this.TableName);
				updateQuery.AddWhereEQ("devID", queueId, true);
				updateQuery.AddSetValueAscii("devETAG", etag);
				updateQuery.AddSetValueAscii("devSERVER", serverId);
				updateQuery.AddSetValue("devVERSION", version);
				updateQuery.AddSetNOW("devMODIFIED");
				updateQuery.AddSetValueAscii("devFORMAT", "XML");
				updateQuery.AddSetValue("devCONFIG", xmlConfig);

				if (Sioux.IsProfile)
				{
					Sioux.Profile($"UpdateQueueConfig({queueId}, {serverId}, {version}, {etag}, ...) updating existing");
				}

				await this.Proxy.ExecuteNonQueryAsync(updateQuery, ct);
			}
			else
			{ // Sinon il faut l'inserer
				// Values are added by position without column names, so their order must match the
				// table's columns: id, ETag, server, version, modified, format, config.
				var insertOp = this.Proxy.CreateInsertQuery(this.TableName);
				insertOp.AddValueAscii(queueId);
				insertOp.AddValueAscii(etag);
				insertOp.AddValueAscii(serverId);
				insertOp.AddValue(version);
				insertOp.AddNOW();
				insertOp.AddValue("XML"); // devFORMAT
				insertOp.AddValue(xmlConfig);

				if (Sioux.IsProfile)
				{
					Sioux.Profile($"UpdateQueueConfig({queueId}, {serverId}, {version}, {etag}, ...) creating new entry");
				}
				await this.Proxy.ExecuteNonQueryAsync(insertOp, ct);
			}

			return true;
		}

		/// <summary>Supprime les entrées associées à un server et des queues données</summary>
		public async Task RemoveQueues(string serverId, IEnumerable<string> queueIds, CancellationToken ct)
		{
			if (queueIds != null)
			{
				// The id sequence is enumerated once into a list because it is used both for the
				// log and for the batches.
				var list = queueIds as List<string> ?? queueIds.ToList();

				if (Sioux.IsProfile)
				{
					Sioux.Profile($"Remove queues from server {serverId}: {string.Join(", ", list)}");
				}

				// PostgreSQL n'accepte pas plus de 99 clause AND dans la requete...
				foreach (var batch in list.ToArray().BatchArray(50))
				{
					var deleteQuery = this.Proxy.CreateDeleteQuery(this.TableName);
					deleteQuery.AddWhereEQ("devSERVER", serverId, true); // on raccourcit la requete pour ne pas avoir de problemes
					deleteQuery.AddWhereIN("devID", batch, true);
					await this.Proxy.ExecuteNonQueryAsync(deleteQuery, ct);
				}
			}
			else
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile($"Removing all queues from server {serverId}");
				}
				var deleteQuery = this.Proxy.CreateDeleteQuery(this.TableName);
				deleteQuery.AddWhereEQ("devSERVER", serverId, true);
				await this.Proxy.ExecuteNonQueryAsync(deleteQuery, ct);
			}
		}

		/// <summary>Efface toutes les entrées</summary>
		public async Task ClearAll(CancellationToken ct)
		{
			// With no WHERE clause, every row of the table is deleted, for all servers.
			var op = this.Proxy.CreateDeleteQuery(this.TableName);
			await this.Proxy.ExecuteNonQueryAsync(op, ct);
		}

		/// <summary>Ajoute une queue pour un server donné à partir d'un format texte</summary>
		public async Task<string> AddRemote(string serverId, string queueId, string xmlConfig, CancellationToken ct)
		{
			// The ETag is the hexadecimal XxHash64 of the XML text, so identical text always gives
			// the same ETag; the forced write with version 1 replaces any existing row even when
			// the ETag is unchanged.
			string etag = XxHash64.FromText(xmlConfig).ToString("X08");
			await UpdateQueueConfig(queueId, serverId, 1, etag, xmlConfig, true, ct);
			return etag;
		}

		public async Task<List<string>> ListServerQueues(string serverId, CancellationToken ct)
		{
			Contract.NotNull(serverId);
			var op = this.Proxy.CreateSelectQuery("devID", this.TableName);
			op.AddWhereEQ("devSERVER", serverId, true);
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"ListServerQueues({serverId}) => {op}");
			}
			var results = new List<string>();
			using (var reader = await this.Proxy.ExecuteReaderAsync(op, CommandBehavior.Default, ct))
			{
				while (await reader.ReadAsync(ct))
				{
					// Ids are read directly as strings from the first column.
					results.Add(reader.GetString(0));
				}
			}
			return results;
		}

		public async Task<List<string>> ListQueues(CancellationToken ct)
		{
			// No filter is added, so ids of every server are returned.
			var op = this.Proxy.CreateSelectQuery("devID", this.TableName);
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"ListQueues() => {op}");
			}
			var results = new List<string>();
			using (var reader = await this.Proxy.ExecuteReaderAsync(op, CommandBehavior.Default, ct))
			{
				while (await reader.ReadAsync(ct))
				{
					results.Add(reader.GetString(0));
				}
			}
			return results;
		}

		/// <summary>
		/// Dispose releases nothing, and the proxy is not disposed by this class.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
