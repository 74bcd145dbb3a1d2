/*
 * Pushes replication data to a remote HTTP server that acts only as a replication target. Each
 * remote call builds its URL under the base with ComputeUrl, lets the subclass adjust the request
 * settings through PrepareSettings, posts, and passes the query to the subclass's CheckSuccess.
 * Connect must run first: it opens the client and then posts the local database version, and most
 * later operations throw if the client is disposed or not connected. BeginTargetTransaction
 * obtains a server-side id and wraps it in the nested transaction type, whose commit and rollback
 * post back to this endpoint with that id. Item batches are sent as JSON holding the context's
 * What and Kind followed by the items.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Renvolia.Data.Entities;
using Renvolia.Serialization.Json;
using Renvolia.Web.Client;
using Renvolia.Data.Replication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Web;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Watchdoc.Statistics.Replication
{
    [DebuggerDisplay("Client={m_client}, Url={m_urlBase}")]
    public abstract class RemoteHttpTargetEndPoint : IDataReplicationTarget
    {
        /// <summary>
        /// Not readonly because Dispose sets it to null; null then marks the endpoint as disposed,
        /// which CheckConnected and EnsureConnected report as ObjectDisposedException.
        /// </summary>
        protected DspWebClient m_client;
        protected readonly string m_urlBase;
        /// <summary>
        /// Sent to the server as the dbVersion query parameter by Connect.
        /// </summary>
        protected readonly StatDbVersion m_dbVersion;

		/// <summary>
		/// Called on the query returned by every post, so the subclass alone decides how a failed
		/// remote call is reported.
		/// </summary>
		protected abstract void CheckSuccess(DspQuery query);
		/// <summary>
		/// Called on every request's settings just before posting, for both plain Post and PostJson
		/// settings.
		/// </summary>
		protected abstract void PrepareSettings(DspSettings.Base settings);

		private static readonly SiouxSink Sioux = new SiouxSink("DATA", nameof(RemoteHttpTargetEndPoint));

        public RemoteHttpTargetEndPoint(DspWebClient client, string urlBase, StatDbVersion localDbVersion)
        {
            Contract.NotNull(client, nameof(client));
            Contract.NotNull(urlBase, nameof(urlBase));

            m_client = client;
            // The base is normalized to end with a slash before any action is appended, so a base
            // of "stats" is stored as "stats/".
            if (!urlBase.EndsWith("/", StringComparison.Ordinal)) urlBase += "/";
            m_urlBase = urlBase;
            m_dbVersion = localDbVersion;
        }

		public DspWebClient Client { get { return m_client; } }

		public string UrlBase { get { return m_urlBase; } }

		public StatDbVersion DbVersion { get { return m_dbVersion; } }

        /// <summary>
        /// After the first call the client is null, so repeated calls do nothing and ToString
        /// reports "&lt;disposed&gt;".
        /// </summary>
        public void Dispose()
        {
            if (m_client != null) m_client.Dispose();
            m_client = null;
        }

	    #region Private Helper Methods...

		/// <summary>
		/// Distinguishes a disposed endpoint from one whose client is still present but not
		/// connected.
		/// </summary>
		private void CheckConnected()
		{
			if (m_client == null) throw new ObjectDisposedException(GetType().Name);
			if (!m_client.Connected) throw new InvalidOperationException("Not connected to the remote side!");
		}

        /// <summary>
        /// Reached only through the nested transaction's InternalCommit; posts an empty JSON object
        /// with the server transaction id, and any failure surfaces through CheckSuccess.
        /// </summary>
        private void Commit(RemoteHttpReplicationTransaction transaction)
        {
            CheckConnected();

            string url = ComputeUrl("commit", "id={0}", transaction.RemoteId);
            var settings = new DspSettings.Post();
            PrepareSettings(settings);

            var query = m_client.Post(url, "{}", settings, CancellationToken.None);

			CheckSuccess(query);
        }

		/// <summary>
		/// Skipped entirely when the client is no longer connected. The error flag goes to the
		/// server in the query string alongside the transaction id.
		/// </summary>
		private void Rollback(RemoteHttpReplicationTransaction transaction, bool error)
        {
		    if (m_client.Connected)
		    {
				string url = ComputeUrl("rollback", "id={0}&error={1}", transaction.RemoteId, error);
				try
			    {
					var settings = new DspSettings.Post();
					PrepareSettings(settings);

					var query = m_client.Post(url, "{}", settings, CancellationToken.None);

					CheckSuccess(query);
			    }
				catch (Exception e)
				{
					// Fatal errors propagate; any other failure is swallowed and the client
					// disconnected, so a failed rollback never throws to the caller.
					if (e.IsFatalError()) throw;
					m_client.Disconnect();
				}
		    }
        }

        #endregion

        #region ToString...

        public override string ToString()
        {
            if (m_client != null) return m_client.ToString();
            return "<disposed>";
        }
        #endregion

        /// <summary>
        /// The args are formatted into queryString by UrlUtility.FormatQuery and packed onto base
        /// plus action; with no query string, as in "target/begin", only the combined path is used.
        /// </summary>
        protected string ComputeUrl(string action, string queryString = null, params object[] args)
        {
            string url = UrlUtility.Combine(m_urlBase, action);
            string query = UrlUtility.FormatQuery(queryString, args);

            return UrlUtility.PackQuery(url, query);
        }

        /// <summary>
        /// Any non-fatal exception from Connect is rethrown as InvalidOperationException with the
        /// original kept as the inner exception.
        /// </summary>
        private void EnsureConnected()
        {
            if (m_client == null) throw new ObjectDisposedException(GetType().Name);
			try
			{
				m_client.Connect();
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				throw new InvalidOperationException("Connection to the remote end point failed without any error message", e);
			}
        }

        /// <summary>
        /// Built afresh on each read: compact JSON, ISO 8601 dates and enums written as strings;
        /// used by all three batch posts.
        /// </summary>
        private static CrystalJsonSettings DefaultJsonSettings
        {
            get { return CrystalJsonSettings.JsonCompact.WithIso8601Dates().WithEnumAsStrings(); }
        }

        #region IDataReplicationTarget...

	    /// <summary>
	    /// The endpoint only receives data; it is never a replication source.
	    /// </summary>
	    public bool CanBeSource => false;
	    public bool CanBeTarget => true;
	    public bool CanMoveData => true;

	    /// <summary>
	    /// Only the exact, case-sensitive dimension name "roles" is accepted.
	    /// </summary>
	    public bool CanSynchronizeDimension(string dimension)
	    {
		    if (dimension == "roles") return true;
		    return false;
	    }

	    public bool IsConnected => m_client != null && m_client.Connected;

	    /// <summary>
	    /// The client connection is opened before the connect post, because the post needs a live
	    /// client to announce DbVersion.
	    /// </summary>
	    public void Connect()
        {
            EnsureConnected();

            string url = ComputeUrl("connect", "dbVersion={0}", DbVersion);
            var settings = new DspSettings.Post();
            PrepareSettings(settings);

            var query = m_client.Post(url, "{}", settings, CancellationToken.None);

            CheckSuccess(query);
        }

		/// <summary>
		/// Does nothing after Dispose, since the client is then null.
		/// </summary>
		public virtual void Disconnect()
        {
            if (m_client != null) m_client.Disconnect();
        }


		/// <summary>
		/// The connection is checked first, so a disconnected caller sees that error rather than
		/// NotSupportedException.
		/// </summary>
		public DateTime GetTimeDimensionMax(DataReplicationContext context)
		{
			CheckConnected();

			throw new NotSupportedException();
		}

		[DebuggerDisplay("Id={m_id}, Parent={m_parent.Client.ToString()}{m_parent.UrlBase}")]
		internal class RemoteHttpReplicationTransaction : DataReplicationTransaction
        {
            private readonly RemoteHttpTargetEndPoint m_parent;
            private readonly string m_remoteId;

            /// <summary>
            /// BeginTargetTransaction always passes false for isSource.
            /// </summary>
            public RemoteHttpReplicationTransaction(RemoteHttpTargetEndPoint parent, string remoteId, bool isSource) : base(isSource)
            {
                m_parent = parent;
                m_remoteId = remoteId;
            }

            /// <summary>Id com√¥t√© par le serveur</summary>
            public string RemoteId => m_remoteId;

	        /// <summary>
	        /// Delegates to the parent's private Commit, reachable because the type is nested.
	        /// </summary>
	        protected override void InternalCommit()
            {
                m_parent.Commit(this);
            }

            protected override void InternalRollback(bool error)
            {
                m_parent.Rollback(this, error);
            }

            /// <summary>
            /// Nothing is held locally beyond the remote id, so completion needs no cleanup.
            /// </summary>
            protected override void InternalCompleted()
            {
            }
        }

        /// <summary>
        /// Metadata and custom statements are unsupported, consistent with CanMetadata returning
        /// false.
        /// </summary>
        string IDataReplicationEndPoint.ReadMetadata(string id)
        {
            throw new NotSupportedException();
        }

        string IDataReplicationEndPoint.UpdateMetadata(string id, string value)
        {
            throw new NotSupportedException();
        }

        void IDataReplicationEndPoint.RunCustomStatement(DataReplicationContext context, string query)
        {
            throw new NotSupportedException();
        }

        #endregion

	    bool IDataReplicationEndPoint.CanMetadata => false;

	    /// <summary>Démarre un transaction pour l'écriture de nouvelles entités</summary>
	    public IDataReplicationTransaction BeginTargetTransaction()
        {
            CheckConnected();
            string url = ComputeUrl("target/begin");
            if (Sioux.IsProfile) Sioux.Profile("[CLIENT].BeginTargetTransaction() to " + url);

			var settings = new DspSettings.Post();
            PrepareSettings(settings);

            var query = m_client.Post(url, "{}", settings, CancellationToken.None);

            CheckSuccess(query);

            // The server must return a JSON object with a non-empty "id"; a null object or a
            // missing id throws InvalidOperationException, and no transaction is created.
            var json = query.ResultAsJsonObject();
            if (json == null) throw new InvalidOperationException("No result returned by server");

            string remoteId = json.Get<string>("id");
            if (string.IsNullOrEmpty(remoteId)) throw new InvalidOperationException("Missing transaction Id in result");

            if (Sioux.IsProfile) Sioux.Profile("[CLIENT].BeginTargetTransaction() started remmote transaction " + remoteId);

			return new RemoteHttpReplicationTransaction(this, remoteId, false);
        }

		/// <summary>
		/// Posts the Context (What, Kind) and the Items, with the item count repeated in the query
		/// string. Returns the ints from the server's JSON array, or null when ResultAsJsonArray
		/// yields null.
		/// </summary>
		public List<int> InsertDataBatch(DataReplicationContext context, List<IDataReplicationItem> items)
        {
            CheckConnected();
            // The count in the query string repeats items.Count; the explicit object array is
            // equivalent to passing the two args through params.
            string url = ComputeUrl("target/batch/insert", "what={0}&count={1}", new object[] { context.What, items.Count });
			if (Sioux.IsProfile) Sioux.Profile($"[CLIENT].InsertDataBatch(What={context.What}) sending {items.Count} items to {url}");

            // The server decodes this exact shape: the Context (What, Kind), then the Items.
            var array = new { Context = new { context.What, context.Kind }, Items = items };
            var settings = new DspSettings.PostJson
            {
                JsonSettings = DefaultJsonSettings,
                JsonResolver = JsonEntityTypeResolver.EntityResolver
            };
            PrepareSettings(settings);

            var query = m_client.PostJson(url, array, settings, CancellationToken.None);

            CheckSuccess(query);

            // Null when the server returns no array; otherwise each element is read as an int.
            var results = query.ResultAsJsonArray()?.ToList<int>();

            if (Sioux.IsProfile) Sioux.Profile("[CLIENT].InsertDataBatch(What=" + context.What + ") got back " + (results == null ? "<null>" : results.Count + " ids") + " from server");

            return results;
        }

		/// <summary>
		/// Synchronization uses the same "target/begin" transaction as plain inserts.
		/// </summary>
		public IDataReplicationTransaction BeginTargetSynchroTransaction()
		{
			return BeginTargetTransaction();
		}

        /// <summary>
        /// Posts the items in the same Context/Items shape and returns the item list the server
        /// sends back, decoded with the entity resolver, or null when no array comes back.
        /// </summary>
        public List<IDataReplicationItem> CompareSynchItemsMetadata(DataReplicationContext context, List<IDataReplicationItem> items)
		{
			CheckConnected();
			string url = ComputeUrl("target/sync/compare", "what={0}&count={1}", context.What, items.Count);
			if (Sioux.IsProfile) Sioux.Profile($"[CLIENT].CompareSynchItemsMetadata(What={context.What}) sending {items.Count} items to {url}");

			var array = new { Context = new { context.What, context.Kind }, Items = items };
			var settings = new DspSettings.PostJson
			{
				JsonSettings = DefaultJsonSettings,
				JsonResolver = JsonEntityTypeResolver.EntityResolver
			};
			PrepareSettings(settings);

			var query = m_client.PostJson(url, array, settings, CancellationToken.None);

			CheckSuccess(query);

			var results = query.ResultAsJsonArray()?.ToList<IDataReplicationItem>(JsonEntityTypeResolver.EntityResolver);

			if (Sioux.IsProfile) Sioux.Profile($"[CLIENT].CompareSynchItemsMetadata(What={context.What}) got back {(results?.Count ?? 0)} items from server");

			return results;
		}

		/// <summary>
		/// Same request shape as the compare call, but the response body is ignored once
		/// CheckSuccess accepts it.
		/// </summary>
		public void InsertSynchedItemsBatch(DataReplicationContext context, List<IDataReplicationItem> items)
		{
			CheckConnected();
			string url = ComputeUrl("target/sync/insert", "what={0}&count={1}", context.What, items.Count);
			if (Sioux.IsProfile) Sioux.Profile($"[CLIENT].InsertSynchedItemsBatch(What={context.What}) sending {items.Count} items...");

			var array = new { Context = new { context.What, context.Kind }, Items = items };
			var settings = new DspSettings.PostJson
			{
				JsonSettings = DefaultJsonSettings,
				JsonResolver = JsonEntityTypeResolver.EntityResolver
			};
			PrepareSettings(settings);

			var query = m_client.PostJson(url, array, settings, CancellationToken.None);

			CheckSuccess(query);
		}

        public void FillTimeDimension(DataReplicationContext context, DateTime fromDate, DateTime untilDate)
        {
            CheckConnected();
            // Both bounds are formatted with ToDateTimeString and sent as the from and to query
            // parameters.
            string url = ComputeUrl("time/fill", "from={0}&to={1}", fromDate.ToDateTimeString(), untilDate.ToDateTimeString());

            var settings = new DspSettings.Post();
            PrepareSettings(settings);

            var query = m_client.Post(url, "{}", settings, CancellationToken.None);

            CheckSuccess(query);
        }
    }
}
