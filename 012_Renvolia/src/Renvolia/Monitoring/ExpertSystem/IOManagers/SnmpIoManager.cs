using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{

	[DebuggerDisplay("IPAddress={State.IpAddress}, Active={ConnectionPool.Loaned}, Idle={ConnectionPool.StoreCount}")]
	public sealed class SnmpIoManager : IoManagerBase<ISnmpConnection>
	{

		private static readonly SiouxSink Sioux = new("ExpSys", nameof(SnmpIoManager));

		/// <summary>
		/// Batch size used when SnmpOptions.BatchSize is null.
		/// </summary>
		public static readonly int MaxOidsPerReq = 10;

		/// <summary>
		/// Each time a pooled connection is prepared, the timeout and retries from the current
		/// state's options are applied again, so a reused connection follows the options in force
		/// rather than those it was created with.
		/// </summary>
		public SnmpIoManager(IoState state, TaskScheduler scheduler, NodaTime.IClock clock, IDnsHelper dnsHelper = null)
			: base(
				state,
				state.SnmpOptions.NbStoredConnections,
				state.SnmpOptions.MaxParallelConnections,
				// create
				currState => CreateSnmpConnection(state),
				// prepare
				(conn, currState) =>
				{
					conn.RecvTimeout = currState.SnmpOptions.Timeout;
					conn.Retries = currState.SnmpOptions.Retries;
					return conn;
				},
				// destroy
				(conn) => conn.Dispose(),
				scheduler,
				clock
			)
		{ }

		#region Get

		public Task<ISnmpPacket> Get(string oid, CancellationToken ct)
		{
			return Get(Oid.FromOid(oid), ct);
		}

		public Task<ISnmpPacket> Get(Oid oid, CancellationToken ct)
		{
			return PerformIo((conn, cancellationToken) => conn.Instance.GetAsync(oid, cancellationToken), "SNMP.Get(Oid)", ct);
		}

		/// <summary>
		/// Sends one GET per OID, in order, on the same connection, and keeps only the first data
		/// block of each reply.
		/// </summary>
		private async Task<ISnmpDataBlock[]> GetPduSequential(ISnmpConnection cnx, Oid[] oids, CancellationToken ct)
		{
			var pdus = new ISnmpDataBlock[oids.Length];

			for (int i = 0; i < oids.Length; i++)
			{
				var packet = await cnx.GetAsync(oids[i], ct);
				pdus[i] = packet[0];
			}
			return pdus;
		}

		/// <summary>
		/// Sends all OIDs in one GET. A valid reply is returned as is. Otherwise each varbind is
		/// either kept or fetched again with its own GET on the same connection, so the result
		/// always has one block per requested OID.
		/// </summary>
		private async Task<ISnmpDataBlock[]> GetPduBatch(ISnmpConnection cnx, Oid[] oids, CancellationToken ct)
		{
			var packet = await cnx.GetAsync(oids, ct).ConfigureAwait(false);
			if (packet.IsValid)
			{
				return packet.DataBlocks;
			}

			var pdus = new ISnmpDataBlock[oids.Length];
			// The reply's error index is 1-based; subtracting one makes it a position in the
			// array, and an error index of 0 becomes -1.
			int errorIndex = packet.ErrorIndex - 1;

			bool allNull = true;
			foreach (var pdu in packet.DataBlocks)
			{
				if (!pdu.IsNull)
				{
					allNull = false;
					break;
				}
			}

			//HACKHACK: certains devices peuvent répondre à une requête de plusieurs OIDs avec le résultat valide de seulement le premier, et un "null" pour les suivants!
			// => plantage en cas de "get"/"set" de plusieurs objects en une seule requête
			// => essayer de faire des GetNext successifs à la place semble peut réussir
			// EXEMPLE: NIC DELL
			// => la doc dit que le OID 1.3.6.1.4.1.674.10892.5.4.1100.90.1.2.3 (displayName) et  1.3.6.1.4.1.674.10892.5.4.1100.90.1.2.15 (productName) sont ReadOnly
			// => quand je fait un GET des deux, l'un des deux me donne données, et l'autre me fait "null"
			// => si je fait un getnext du displayName, j'ai bien la valeur
			// => si je fait ensuite un getnext du getnext, j'ai là aussi la valeur correcte
			// => conclusion: manque de bol, les deux oides sont des read only, mais un seul des deux répond à requête avec plusieurs OIDs!
			//
			// NOTE: => cela qui=pourrait aussi peut arriver sur la 1ère requête! (device muti-boot, mais un seul OID commun aux deux, et valeur chiante!)

			// On va donc faire un mix: les requêtes missings vs erreurs seront exécutées en aller-retours dans l'espoir que cela passe mieux, et le resultat sera combiné;
			var n = packet.DataBlocks.Length;

			for (int i = 0; i < oids.Length; i++)
			{
				var p = i < n ? packet[i] : null;
				// A block is kept if it has a value, or if it is null but at or before the error
				// position while some other block has a value. Example with three OIDs and error
				// index 2 (errorIndex 1): blocks [v, null, null] keep positions 0 and 1 and
				// refetch position 2. When every block is null, every OID is refetched.
				if (p != null && (!p.IsNull || (!allNull && i <= errorIndex)))
				{ // ok...
					pdus[i] = p;
				}
				else
				{ // failback à une seule requête
					var tmp = await cnx.GetAsync(oids[i], ct).ConfigureAwait(false);
					pdus[i] = tmp[0];
				}
			}

			return pdus;
		}

		public Task<ISnmpDataBlock[]> GetSnmpDataBlocks(IEnumerable<string> oids, CancellationToken ct)
		{
			return GetSnmpDataBlocks(oids.Select(oid => Oid.FromOid(oid)), ct);
		}

		/// <summary>
		/// Returns one data block per requested OID, in request order. An empty input returns an
		/// empty array without any request.
		/// </summary>
		public async Task<ISnmpDataBlock[]> GetSnmpDataBlocks(IEnumerable<Oid> oids, CancellationToken ct)
		{
			Contract.NotNull(oids, nameof(oids));
			ct.ThrowIfCancellationRequested();

			// An array input is used as is instead of being copied.
			var oidsList = oids as Oid[] ?? oids.ToArray();
			if (oidsList.Length == 0)
			{
				return Array.Empty<ISnmpDataBlock>();
			}

			// découpe la requête en blocks de taille max
			int batchSize = State.SnmpOptions.BatchSize ?? MaxOidsPerReq;

			ISnmpDataBlock[] res;
			// A batch size of 1 sends one GET per OID through a single pooled connection.
			if (batchSize == 1)
			{
				res = await PerformIo((conn, cancellationToken) => GetPduSequential(conn.Instance, oidsList, cancellationToken), "SNMP.GetSnmpDataBlocks(Oid[]).Single", ct).ConfigureAwait(false);
			}
			else if (oidsList.Length <= batchSize)
			{ // un seul batch	
				res = await PerformIo((conn, cancellationToken) => GetPduBatch(conn.Instance, oidsList, cancellationToken), "SNMP.GetSnmpDataBlocks(Oid[]).Batch", ct).ConfigureAwait(false);
			}
			else
			{
				// Each batch goes through its own PerformIo call. p is the write offset, so batch
				// results are placed after the previous ones, in request order.
				res = new SnmpDataBlock[oidsList.Length];

				int p = 0;
				foreach (var reqOids in oidsList.BatchArray(batchSize))
				{
					// The delay only applies between batches, never before the first one.
					if (p > 0 && State.SnmpOptions.BatchTempoMs > 0)
					{
						await Task.Delay(State.SnmpOptions.BatchTempoMs, ct).ConfigureAwait(false);
					}

					ct.ThrowIfCancellationRequested();

					var results = await PerformIo((conn, cancellationToken) => GetPduBatch(conn.Instance, reqOids, cancellationToken), "SNMP.GET(Oid[]).MultiBatch", ct).ConfigureAwait(false);

					// A short or long batch would shift every later result away from its OID, so
					// the call fails instead.
					if (results.Length != reqOids.Length)
					{
						string msg = $"Received batch of {results.Length} PDUs instead of expected {reqOids.Length} in SNMP reply from {State.IpAddress}";
						if (Sioux.IsWarning) Sioux.Warning(msg);
						throw new InvalidOperationException(msg);
					}

					foreach (var pdu in results)
					{
						res[p++] = pdu;
					}
				}
			}

			if (res == null)
			{
				throw new InvalidOperationException("The result of call to GetSnmpDataBlocks() returned a null array.");
			}
			if (res.Length != oidsList.Length)
			{
				throw new InvalidOperationException($"The result of call to {nameof(GetSnmpDataBlocks)}() requested {oidsList.Length} oids, but only got {res.Length} packets.");
			}
			return res;
		}

		#endregion

		public Task<ISnmpPacket> GetNext(string oid, CancellationToken ct)
		{
			return GetNext(Oid.FromOid(oid), ct);
		}

		/// <summary>Retourne le bloc SNMP suivant</summary>
		public Task<ISnmpPacket> GetNext(Oid oid, CancellationToken ct)
		{
			return PerformIo((conn, cancellationToken) => conn.Instance.GetNextAsync(oid, cancellationToken), "SNMP.GetNext(Oid)", ct);
		}

		public Task<ISnmpPacket> GetFirstChild(string rootOid, CancellationToken ct)
		{
			return GetFirstChild(Oid.FromOid(rootOid), ct);
		}

		/// <summary>Retourne le premier bloc SNMP qui est un enfant de l'OID passé en paramêtre. Retourne null s'il n'en existe pas.</summary>
		public async Task<ISnmpPacket> GetFirstChild(Oid rootOid, CancellationToken ct)
		{
			var res = await GetNext(rootOid, ct);
			return res.IsValid && res.GetOid(0).IsChildOf(rootOid) ? res : null;
		}

		#region GetNext...

		public Task<ISnmpPacket> GetNext(IEnumerable<string> oids, CancellationToken ct)
		{
			return GetNext(oids.Select(oid => Oid.FromOid(oid)), ct);
		}

		/// <summary>Retourne le bloc SNMP suivant</summary>
		public Task<ISnmpPacket> GetNext(IEnumerable<Oid> oids, CancellationToken ct)
		{
			return PerformIo((conn, cancellationToken) => conn.Instance.GetNextAsync(oids, cancellationToken), "SNMP.GetNext(Oid[])", ct, false);
		}

		public Task<ISnmpDataBlock> GetFirstChild(string rootOid, Func<ISnmpDataBlock, bool> predicate, CancellationToken ct)
		{
			return GetFirstChild(Oid.FromOid(rootOid), predicate, ct);
		}

		public Task<ISnmpDataBlock> GetFirstChild(Oid rootOid, Func<ISnmpDataBlock, bool> predicate, CancellationToken ct)
		{
			return PerformIo((conn, cancellationToken) => conn.Instance.WalkFirstOrDefault(rootOid, predicate, cancellationToken), "SNMP.GetFirstChild(Oid, Func)", ct);
		}

		#endregion

		#region Walks...

		public Task<List<ISnmpPacket>> Walk(string rootOid, CancellationToken ct)
		{
			return Walk(Oid.FromOid(rootOid), ct);
		}

		public Task<List<ISnmpPacket>> Walk(Oid rootOid, CancellationToken ct)
		{
			return PerformIo((conn, cancellationToken) => conn.Instance.WalkAsync(rootOid, cancellationToken), "SNMP.Walk", ct);
		}

		/// <summary>
		/// Finds the first column under rootOid and collects its rows by GET-NEXT. Example: the
		/// first reply rootOid.3.7 gives suffix [3, 7], so rows are read while they stay under
		/// rootOid.3, and rootOid.3 is returned. With nothing under rootOid, the result is a
		/// default OID and an empty list.
		/// </summary>
		public async Task<(Oid DiscoveredRootOid, List<ISnmpPacket> Populations)> DiscoverTableAsync(Oid rootOid, CancellationToken ct)
		{
			var populations = new List<ISnmpPacket>();
			var packet = await GetNext(rootOid, ct);
			var packetOid = packet.GetOid();
			if (!packetOid.IsChildOf(rootOid))
			{
				return (default, populations);
			}
			populations.Add(packet);

			var endSuffix = packetOid.GetSuffixNodes(rootOid);

			// A single-node suffix has no column level, so only that one packet is returned, with
			// rootOid as its parent.
			if (endSuffix.Length == 1)
			{
				return (rootOid, populations);
			}

			var startFetchingIndex = endSuffix[0];

			Oid currentFetchedPropertyOid = rootOid.Add(startFetchingIndex);

			packet = await GetNext(packetOid, ct);
			while (packet.GetOid().IsChildOf(currentFetchedPropertyOid))
			{
				populations.Add(packet);
				packet = await GetNext(packet.GetOid(), ct);
			}
			return (currentFetchedPropertyOid, populations);
		}

		public async Task<List<T>> WalkTableAsync<T>(Oid rootOid, Func<ISnmpDataBlock, string, EncodingTable, object> handlePdu, CancellationToken ct, EncodingTable encoding) where T : class
		{
			var def = OidTableDefinitionCache<T>.Definition;
			List<ISnmpPacket> results;
			Oid primaryOid;

			// Rows are listed by walking the primary column; the node after primaryOid in each
			// row's OID is used as the row index.
			if (def.PrimaryIndex != null)
			{ // on connais l'index de base

				primaryOid = rootOid.Add(def.PrimaryIndex.Value);
				results = await Walk(primaryOid, ct);
				// A failed walk (null) gives no rows, as an empty one does: the callers take both as
				// not detected.
				if (results == null) return new List<T>(0);
				if (results.Count == 0)
				{ // certaines tables (ex: le bios des serveurs Supermicro) ont des métadonnées le champ primaire

					(var discoveredRootOid, results) = await DiscoverTableAsync(rootOid, ct);
					primaryOid = discoveredRootOid;
					if (results.Count == 0) return new List<T>(0);
				}
			}
			else
			{ // on doit d'abord détecter le champ primaire...

				(var discoveredRootOid, results) = await DiscoverTableAsync(rootOid, ct);
				primaryOid = discoveredRootOid;
				if (results.Count == 0) return new List<T>(0);
			}

			var res = new List<T>(results.Count);
			// Each row is read with its own requests. Rows that come back entirely null are
			// dropped.
			foreach (var packet in results)
			{
				var suffix = packet.GetOid().GetSuffixNodes(primaryOid);

				var tmp = await ReadTableEntryAsync<T>(rootOid, suffix, handlePdu, ct, encoding);
				if (tmp != null) res.Add(tmp);
			}
			return res;
		}

		#endregion

		/// <summary>
		/// For scalar objects the row suffix defaults to 0, so each member is read at
		/// rootOid.index.0.
		/// </summary>
		public Task<T> WalkObjectAsync<T>(Oid rootOid, Func<ISnmpDataBlock, string, EncodingTable, object> handlePdu, CancellationToken ct, EncodingTable encoding, uint[] suffix = null) where T : class
		{
			// pour les "object tables", on utilise un cas spécial de l'index "0"
			suffix ??= new uint[] { 0 };
			return ReadTableEntryAsync<T>(rootOid, suffix, handlePdu, ct, encoding);
		}

		#region Read...

		public async Task<T> ReadTableEntryAsync<T>(Oid rootOid, uint[] itemSuffix, Func<ISnmpDataBlock, string, EncodingTable, object> handlePdu, CancellationToken ct, EncodingTable encoding) where T : class
		{
			Contract.NotNull(itemSuffix, nameof(itemSuffix));
			Contract.NotNull(handlePdu, nameof(handlePdu));

			return (T)await ReadTableEntryAsync(OidTableDefinitionCache<T>.Definition, rootOid, itemSuffix, handlePdu, ct, encoding);
		}

		/// <summary>
		/// Keys are the OID strings of the non-virtual members. Two members with the same index
		/// give the same key, and Dictionary.Add then throws.
		/// </summary>
		internal async Task<object> ReadTableEntryAsync(OidTableDefinition def, Oid rootOid, uint[] itemSuffix, Func<ISnmpDataBlock, string, EncodingTable, object> handlePdu, CancellationToken ct, EncodingTable encoding)
		{
			ct.ThrowIfCancellationRequested();

			// on construit une liste des OID à charger
			var oidsToFetch = new Dictionary<string, (MemberInfo Member, OidIndexAttribute Attribute)>(def.Members.Count, StringComparer.Ordinal);
			// l'index du OID "primaire" pour cette ligne
			int primaryIdx = -1;
			// la liste des champs virtuels
			var virtualMembers = new List<MemberInfo>();
			// liste de tous les champs dont les valeurs doivent être chargées
			foreach (var kvp in def.Members)
			{
				if (kvp.Value.Index.Virtual)
				{ // on traitera cela plus tard
					virtualMembers.Add(kvp.Value.Member);
					continue;
				}

				var childOid = rootOid.Add(kvp.Key).Add(itemSuffix);
				// Only matches when a primary index is defined, because GetValueOrDefault alone
				// would also match index 0.
				if (kvp.Value.Index.Index == def.PrimaryIndex.GetValueOrDefault() && def.PrimaryIndex != null)
				{
					// primaryIdx is a position in oidsToFetch; it is read back from res, so this
					// relies on res following the order of oidsToFetch.Keys.
					primaryIdx = oidsToFetch.Count;
				}
				oidsToFetch.Add(childOid.ToString(), kvp.Value);
			}

			// on envoit la requête SNMP
			var res = await GetSnmpDataBlocks(oidsToFetch.Keys, ct);
			if (res.Length == 0) return null;
			// Null when no member could be fetched or when every value came back null, meaning the
			// row does not exist.
			if (res.All(x => x.IsNull)) return null;

			// def.Type needs a public parameterless constructor.
			var instance = Activator.CreateInstance(def.Type);

			foreach (var entry in res)
			{
				// trouve le membre correspondant
				if (oidsToFetch.TryGetValue(entry.Oid.ToString(), out var field))
				{
					SetMember(instance, field.Member, handlePdu(entry, field.Member.Name, encoding));
				}
			}

			if (virtualMembers.Count > 0)
			{
				// Virtual members have no OID of their own; they are computed from the primary
				// column's data block, so a primary column is required.
				if (primaryIdx < 0)
				{
					throw new InvalidOperationException("Definition of type " + def.Type.Name + " is invalid: at least one field must be marked as primary!");
				}

				var primary = res[primaryIdx];

				foreach (var v in virtualMembers)
				{
					SetMember(instance, v, handlePdu(primary, v.Name, encoding));
				}
			}

			return instance;
		}

		/// <summary>
		/// Members that are neither properties nor fields are ignored.
		/// </summary>
		private static void SetMember(object res, MemberInfo member, object value)
		{
			if (member is PropertyInfo pi)
			{
				pi.SetValue(res, value);
			}
			else if (member is FieldInfo fi)
			{
				fi.SetValue(res, value);
			}
		}

		#endregion

		#region Accès rapide aux infos courrantes

		public Task<int?> GetInt(Oid oid, CancellationToken ct)
		{
			return PerformIo(async (conn, cancellationToken) =>
			{
				var packet = await conn.Instance.GetAsync(oid, cancellationToken);
				// Null when the reply is invalid or its value is null.
				return packet.IsValid && !packet[0].IsNull ? packet[0].GetValueAsInt32() : default(int?);
			}, "SNMP.GetInt", ct);
		}

		[Obsolete("Dangerous due to string encoding issues!")]
		public Task<string> GetString(Oid oid, CancellationToken ct)
		{
			return PerformIo(async (conn, cancellationToken) =>
			{
				var packet = await conn.Instance.GetAsync(oid, cancellationToken);
				return packet.IsValid ? packet[0].GetValueAsString() : null;
			}, "SNMP.GetString", ct);
		}

		#endregion

		public static ISnmpConnection CreateSnmpConnection(IoState state, string community = null, IDnsHelper dnsHelper = null)
		{
			// An explicit community takes precedence over the options; with neither, "public" is
			// used.
			string rw = string.IsNullOrEmpty(community) ? state.SnmpOptions.Community : community;
			rw = string.IsNullOrEmpty(rw) ? "public" : rw;
			string ro = rw == "public" ? "private" : rw;

			// When a FakeNetwork is set, no real connection is opened.
			if (state.FakeNetwork != null)
			{
				return state.FakeNetwork.GetSnmpConnection(
					state.IpAddress.ToString(),
					state.SnmpOptions.Port,
					community,
					state.SnmpOptions.Timeout,
					state.SnmpOptions.Retries
				);
			}

			return new SnmpConnection(
				state.IpAddress.ToString(),
				state.SnmpOptions.Port,
				rw, ro,
				state.SnmpOptions.Timeout,
				state.SnmpOptions.Retries,
				dnsHelper: dnsHelper
			);
		}
	}
	
}
