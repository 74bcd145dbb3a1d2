/*
 * Serves the HTTP API through which a remote server pushes statistics data into the local
 * statistics database. CreateHandler mounts this controller under an application path. Before
 * every action, OnBeforeAction checks the request signature and then binds the SessionState stored
 * on the HTTP connection. Connect picks a SQL endpoint that matches the local database version and
 * an entity converter for the remote-to-local version pair, stores both in a
 * DataReplicationManager, and opens a connection transaction whose end disposes them. Callers then
 * begin a local target transaction, send batches to the compare and insert actions, and finish
 * with commit or rollback.
 */
using System;
using Renvolia.Injection;
using System.Collections.Generic;
using System.Net;
using System.Linq.Expressions;
using Renvolia.Data;
using Renvolia.Security;
using Renvolia.Globalization;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data.Replication;
using Renvolia.Data.Entities;
using Renvolia.Web;
using Renvolia.Web.Mvc;
using Renvolia.Web.Hosting;
using Renvolia.IO.Compression;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Statistics.Entities;
using Renvolia.WES.Java;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Statistics.Replication
{
	/// <summary>REST API handler for the statistics data replication</summary>
	public class DataReplicationRestController : MvcController
	{

		#region Static Members...

		/// <summary>Default path of the application serving data replication "/stats/replication"</summary>
		private static readonly string DefaultApplicationPath = "/stats/replication";

		/// <summary>Application ID "DataReplication"</summary>
		private static readonly string AppId = "DataReplication";

		/// <summary>Trace logger</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "DataReplicationRestController");

		#endregion


		/// <summary>Current WatchDoc context</summary>
		protected WatchdocContext Watchdoc { get; }

		/// <summary>Current connection state (for this user)</summary>
		protected SessionState State { get; set; }

		/// <summary>Default constructor</summary>
		/// <param name="context">WatchDoc context</param>
		public DataReplicationRestController(WatchdocContext context)
		{
			Contract.NotNull(context, "context");

			this.Watchdoc = context;
			// Placeholder so State is never null before OnBeforeAction swaps in the instance kept
			// on the connection.
			this.State = new SessionState();
		}

		/// <summary>Creates the application handling data replication requests</summary>
		/// <param name="context">WatchDoc context</param>
		/// <param name="appPath">Application path prefix</param>
		/// <returns>Application instance</returns>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath = null)
		{
			// The provider is built from the context's services and handed to the application; a
			// null appPath falls back to DefaultApplicationPath.
			var sp = context.GetServices().BuildServiceProvider();
			if (appPath == null) appPath = DefaultApplicationPath;

			var app = new MvcApplication(AppId, appPath, null, null, sp, null);
			// Only this controller is registered, so the application answers just the ~/ routes
			// declared on the actions below.
			app.Dispatcher.RegisterController<DataReplicationRestController>();

			return app;
		}

		/// <summary>Invoked before each controller action</summary>
		/// <param name="args">Parameters of that action</param>
		protected override DspResult OnBeforeAction(object[] args)
		{
			// Authentication runs first, so a rejected request gets its Unauthorized result
			// without reading or creating any session state.
			var result = AuthenticateRequest();
			if (result != null) return result;

			// The state lives on the HTTP connection under a fixed key, so the manager and
			// transactions set up by Connect and target/begin are seen by later requests on the
			// same connection, while a new connection starts with an empty SessionState.
			State = this.HttpContext.Connection.GetOrAdd<SessionState>("DataReplicationSessionState", () => new SessionState());
			return null;
		}

		/// <summary>Authenticates the caller to ensure that the request cannot be spoofed</summary>
		/// <returns>Result of the request if it MUST be processed, null if the call can continue</returns>
		protected DspResult AuthenticateRequest()
		{
			// An absent header, or any of the KEY, HASH_ALGO and CHALLENGE attributes missing or
			// empty, yields Unauthorized before any signature work is done.
			string authorization = this.Request.Authorization;
			if (string.IsNullOrEmpty(authorization))
			{ // no token? => reject!
				return DspResult.Unauthorized;
			}

			string publicKey = HttpHeader.GetTokenAttribute(authorization, "KEY");
			string hashAlgoName = HttpHeader.GetTokenAttribute(authorization, "HASH_ALGO");
			string challenge = HttpHeader.GetTokenAttribute(authorization, "CHALLENGE");

			if (string.IsNullOrEmpty(publicKey)
				|| string.IsNullOrEmpty(hashAlgoName)
				|| string.IsNullOrEmpty(challenge)
			)
			{ // missing required field => reject!
				return DspResult.Unauthorized;
			}

			// The token is computed from the incoming request itself, and verification combines it
			// with the caller's key, hash algorithm name and challenge.
			byte[] token = WesMessageSigning.ComputeMessageToken(this.Request, null);

			if (false == Watchdoc.Server.MessageVerifier.VerifySignature<byte[]>(token, hashAlgoName, publicKey, challenge))
			{ // signature is invalid :(
				return DspResult.Unauthorized;
			}

			// Null tells OnBeforeAction that the caller passed and the action may proceed.
			return null; // continue ...
		}

		/// <summary>Invoked on unhandled errors</summary>
		/// <param name="error">Error that has occured</param>
		/// <param name="actionHasExecuted">If true, some parst of the action have already been executed and cannot be rolled back</param>
		/// <param name="handled">Returns true if the error is handled, false if Mvc should rethrow</param>
		/// <returns>Result to return to the HTTP request. If null returned, Mvc framework should rethrow</returns>
		protected override DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			// Logs the request URI, the error text and whether the action had already run, then
			// lets the base class choose the response and the handled flag.
			if (Sioux.IsWarning) Sioux.Warning(string.Format("Error caugth during execution of request to {0}: {1} (executed={2})", this.Request.Uri, error.Message, actionHasExecuted));
			return base.OnUnhandledError(error, actionHasExecuted, out handled);
		}

		/// <summary>
		/// Reads Context.What and Context.Kind from the message and asks the session's manager for
		/// a context with the default action. Throws ArgumentException when Context is absent (a
		/// null message included) and InvalidOperationException when Connect has not run or the
		/// session was already torn down.
		/// </summary>
		private DataReplicationContext GetDynamicContext(JsonObject message)
		{
			var messageContext = message?.GetObject("Context");
			if (messageContext == null) throw new ArgumentException("Context property is missing");
			var what = messageContext.Get<string>("What");
			var kind = messageContext.Get<DataSetKind>("Kind");

			if (this.State.ReplicationManager == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("this.State.ReplicationManager is null, probably State already disposed...");
				throw new InvalidOperationException("Invalid state");
			}

			return this.State.ReplicationManager.CreateContext(what, kind, default(DataReplicationAction));
		}

		#region Session Methods...

		/// <summary>Starts a new replication session (POST on /replication/connect)</summary>
		/// <returns>DBVersion of the database</returns>
		[HttpPostAttribute("~/connect")]
		public DspResult Connect()
		{
			// A second Connect is refused while the previous connection transaction is still open;
			// a completed one, or none, lets a new session replace the manager.
			if (State.SessionTransaction != null && !State.SessionTransaction.Completed)
			{
				throw new InvalidOperationException("This session is already started");
			}

			if (false == Watchdoc.Statistics.IsReady)
			{
				throw new InvalidOperationException("The statistics database is currently not available. Please retry again later.");
			}

			// source=true is parsed and then always rejected, so IsSource is false on every path
			// that reaches the next step.
			bool sourceMode = this.Request.QueryString.AsBoolean("source", false);

			if (sourceMode)
			{
				throw new NotSupportedException("Source mode is not supported by this server");
			}

			this.State.IsSource = sourceMode;

			StatDbVersion remoteDbVersion;
			// If dbVersion is absent or unparseable, the remote is assumed to be at the local
			// version, so GetEntityConverter picks the identity converter for any listed version;
			// e.g. local Version54 with no dbVersion gives remote 54, which maps to
			// DefaultEntityConverter.
			if (!Enum.TryParse<StatDbVersion>(this.Request.QueryString.AsString("dbVersion"), out remoteDbVersion))
			{
				if (Sioux.IsWarning) Sioux.Warning(string.Format("Remote slave did not send us dbVersion, assuming {0}", Watchdoc.Statistics.DatabaseVersion));
				remoteDbVersion = Watchdoc.Statistics.DatabaseVersion;
			}

			if (Sioux.IsInfo) Sioux.Info(string.Format("Processing Connect from {0}, using slave dbVersion={1}", this.Request.RemoteAddress, remoteDbVersion));

			// This check comes before any endpoint is created or connected, so a read-only
			// database leaves the session untouched.
			if (Watchdoc.Statistics.IsReadOnly)
			{
				throw new InvalidOperationException("The local statistics database is in read-only mode, and cannot be modified");
			}

			// A separate proxy is built for this session, labelled with the product name, server
			// name and server version.
			var sql = new SqlProxy(Watchdoc.Statistics.SQLProxy, Oem.Watchdoc.Name + " Data Replication [Remote] (" + Watchdoc.ServerName + " v" + AWDSpoolMonitor.ServerVersion + ")");
			var localDbVersion = Watchdoc.Statistics.DatabaseVersion;
			IDataReplicationEndPoint endpoint;
			object result;
			// The endpoint class follows the local version, and the reply tells the remote which
			// version it writes into, always with DIRECTSQL as the mode; any other local version
			// throws before anything is connected.
			switch (localDbVersion)
			{
				case StatDbVersion.Version41:
					endpoint = new Legacy41SqlEndPoint(sql, sourceMode);
					result = new { dbVersion = 41, mode = "DIRECTSQL" };
					break;
				case StatDbVersion.Version42:
					endpoint = new Stats42SqlEndPoint(sql, sourceMode);
					result = new { dbVersion = 42, mode = "DIRECTSQL" };
					break;
				case StatDbVersion.Version51:
					endpoint = new Stats51SqlEndPoint(sql, sourceMode);
					result = new { dbVersion = 51, mode = "DIRECTSQL" };
					break;
				case StatDbVersion.Version52:
					// A 5.2 database shares the 5.1 endpoint, but the reply and the converter
					// lookup still use Version52.
					endpoint = new Stats51SqlEndPoint(sql, sourceMode);
					result = new { dbVersion = 52, mode = "DIRECTSQL" }; //Ok, 5.1 ==> Force to 5.2
					break;
				case StatDbVersion.Version54:
					endpoint = new Stats54SqlEndPoint(sql, sourceMode);
					result = new { dbVersion = 54, mode = "DIRECTSQL" };
					break;
				case StatDbVersion.Version60:
					endpoint = new Stats60SqlEndPoint(sql, sourceMode);
					result = new { dbVersion = 60, mode = "DIRECTSQL" };
					break;
				default:
					throw new InvalidOperationException("Unsupported respository version " + localDbVersion);
			}

			// The endpoint connects before the manager exists; if the converter lookup below
			// throws, State keeps its previous manager and no session transaction is started.
			endpoint.Connect();

			this.State.ReplicationManager = new DataReplicationManager();
			// The converter follows the remote-to-local pair; e.g. remote 42 with local 54 gives
			// Watchdoc42To54EntityConverter, while an unsupported pair throws here.
			this.State.ReplicationManager.Converter = GetEntityConverter(localDbVersion, remoteDbVersion);

			if (Sioux.IsInfo) Sioux.Info("RemoteReplication from host=" + this.Request.Host + " will use converter=" + TypeHelper.GetFriendlyName(this.State.ReplicationManager.Converter.GetType()));

			if (this.State.IsSource)
			{ // we are the source
				// The cast requires the endpoint to implement the matching interface; because
				// source mode is rejected earlier, the target branch is the one that runs.
				this.State.ReplicationManager.Source = (IDataReplicationSource)endpoint;
			}
			else
			{ // we are the destination
				this.State.ReplicationManager.Target = (IDataReplicationTarget)endpoint;
			}

			// The transaction ties the session to the HTTP connection. Its callback, run whether
			// it ends aborted or not, disposes the source and target and clears ReplicationManager
			// and SessionTransaction, so later actions fail with an invalid state until the next
			// Connect.
			this.State.SessionTransaction = DspConnectionTransaction.StartNewTransaction(this.HttpContext, "DataReplication",
				(tr, aborted) =>
				{
					var state = this.State;
					if (state != null)
					{
						try
						{
							var mgr = state.ReplicationManager;
							if (mgr != null)
							{
								((IDisposable)mgr.Source)?.Dispose();
								var target = (IDisposable)mgr.Target;
								// Returning here with no target still runs the finally block, so
								// the state is cleared in every case.
								if (target== null) return;
								target.Dispose();
							}
						}
						finally
						{
							state.ReplicationManager = null;
							state.SessionTransaction = null;
						}
					}
				}
			);

			if (Sioux.IsInfo) Sioux.Info("RemoteReplication from host=" + this.Request.Host + " will use httpTransaction=" + this.State.SessionTransaction.Id);

			// Serialises the anonymous object chosen above, e.g. dbVersion 60 with mode DIRECTSQL
			// for a local Version60 database.
			return Json(result);
		}


		/// <summary>Terminates a replication session (POST on /replication/commit)</summary>
		[HttpPostAttribute("~/commit")]
		public void TransactionCommit()
		{
			// Commit needs the local transaction opened by target/begin; clearing it afterwards
			// makes a repeated commit throw and lets target/begin start the next one.
			if(this.State.LocalTransaction == null)
			{
				throw new InvalidOperationException("This session cannot be committed.");
			}

			if (Sioux.IsInfo) Sioux.Info("RemoteReplication from host=" + this.Request.Host + " commiting localTransaction=" + this.State.LocalTransaction.Id);

			this.State.LocalTransaction.Commit(false);
			this.State.LocalTransaction = null;
		}

		/// <summary>Terminate the current session with a rollback (POST on /replication/rollback?error...)</summary>
		[HttpPostAttribute("~/rollback")]
		public void TransactionRollback()
		{
			if (this.State.LocalTransaction == null)
			{
				throw new InvalidOperationException("This session cannot be rolled back.");
			}
			// The error flag defaults to false; it is logged and passed to Rollback.
			bool hasError = Request.QueryString.AsBoolean("error", false);

			if (Sioux.IsInfo) Sioux.Info(string.Format("RemoteReplication from host={0} rollingback localTransaction={1} because of '{2}'", this.Request.Host, this.State.LocalTransaction.Id, hasError));

			this.State.LocalTransaction.Rollback(hasError);
			this.State.LocalTransaction = null;
		}

		/// <summary>Begin a new Replication Transaction on the current session (POST /replication/target/begin)</summary>
		/// <returns>DSP Result containing the ID of the current transaction</returns>
		[HttpPostAttribute("~/target/begin")]
		public DspResult BeginTargetTransaction()
		{
			// Only one local transaction may be open at a time; a completed one that is still
			// referenced may be replaced.
			if (this.State.LocalTransaction != null && !this.State.LocalTransaction.Completed)
			{
				if (Sioux.IsWarning) Sioux.Warning("RemoteReplication from host=" + this.Request.Host + " Cannot begin transaction, a previous localTransaction[" + this.State.LocalTransaction.Id + "] is still pending");
				throw new InvalidOperationException("A previous transaction is still pending");
			}

			if (this.State.ReplicationManager == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("State.ReplicationManager is null, probably state is already disposed...");
				throw new InvalidOperationException("Invalid state...");
			}

			if (this.State.IsSource)
			{ // this can only occur if we are the source side (not yet implemented)
				throw new InvalidOperationException("This session can only be used in source mode");
			}

			// the session is the "destination"

			var target = this.State.ReplicationManager.Target;
			// The target endpoint creates the transaction, and its Id is sent back so the caller
			// and the log can refer to it.
			this.State.LocalTransaction = target.BeginTargetTransaction();

			if (Sioux.IsInfo) Sioux.Info("RemoteReplication from host=" + this.Request.Host + " begining localTransaction=" + this.State.LocalTransaction.Id);

			return Json(new { id = this.State.LocalTransaction.Id });
		}

		/// <summary>Synchronizes a set of items (POST on /replication/target/sync/compare)</summary>
		[HttpPostAttribute("~/target/sync/compare")]
		public DspResult CompareSynchItemsMetadata()
		{
			// This action and the two insert actions share these preconditions, checked in the
			// same order: an open local transaction, a live manager, then target mode.
			if (this.State.LocalTransaction == null || this.State.LocalTransaction.Completed)
			{
				throw new InvalidOperationException("No active current transaction found");
			}

			if (this.State.ReplicationManager == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("State.ReplicationManager is null, probably state is already disposed...");
				throw new InvalidOperationException("Invalid state...");
			}

			if (this.State.IsSource)
			{ // this can only occur if we are the source side (not yet implemented)
				throw new InvalidOperationException("This session can only be used in source mode");
			}

			// the session is the "destination"
			var target = this.State.ReplicationManager.Target;

			// The body must be a JSON object holding a Context object and an Items array.
			var message = BodyAsJsonObject();

			var context = GetDynamicContext(message);
			// Each batch context carries the transaction from target/begin, so all batches until
			// commit or rollback fall in that one local transaction.
			context.TargetTransaction = this.State.LocalTransaction; // link the context to the current local transaction

			// The entity resolver turns each JSON item into its concrete entity type; a missing
			// Items property is rejected, while an empty list is passed on as is.
			var items = message.Get<List<IDataReplicationItem>>("Items", JsonEntityTypeResolver.EntityResolver);
			if (items == null) throw new InvalidOperationException("Items property is missing");

			var result = target.CompareSynchItemsMetadata(context, items);

			// The same resolver is used on output, so entity types are written back in the form
			// they were read.
			return Json(result, customResolver: JsonEntityTypeResolver.EntityResolver);
		}

		/// <summary>Synchronizes a set of items (POST on /replication/target/sync/insert)</summary>
		[HttpPostAttribute("~/target/sync/insert")]
		public DspResult InsertSynchedItemsBatch()
		{
			if (this.State.LocalTransaction == null || this.State.LocalTransaction.Completed)
			{
				throw new InvalidOperationException("No active current transaction found");
			}

			if (this.State.ReplicationManager == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("State.ReplicationManager is null, probably state is already disposed...");
				throw new InvalidOperationException("Invalid state...");
			}

			if (this.State.IsSource)
			{ // this can only occur if we are the source side (not yet implemented)
				throw new InvalidOperationException("This session can only be used in source mode");
			}

			// the session is the "destination"
			var target = this.State.ReplicationManager.Target;

			var message = BodyAsJsonObject();

			var context = GetDynamicContext(message);
			context.TargetTransaction = this.State.LocalTransaction; // link the context to the current local transaction


			var items = message.Get<List<IDataReplicationItem>>("Items", JsonEntityTypeResolver.EntityResolver);
			if (items == null) throw new InvalidOperationException("Items property is missing");

			// Only Success is returned; any failure of the insert reaches the caller through
			// OnUnhandledError.
			target.InsertSynchedItemsBatch(context, items);

			return DspResult.Success;
		}

		/// <summary>Synchronizes a set of items (POST on /replication/target/batch/insert)</summary>
		[HttpPostAttribute("~/target/batch/insert")]
		public DspResult InsertDataBatch()
		{
			if (this.State.LocalTransaction == null || this.State.LocalTransaction.Completed)
			{
				throw new InvalidOperationException("No active current transaction found");
			}

			if (this.State.ReplicationManager == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("State.ReplicationManager is null, probably state is already disposed...");
				throw new InvalidOperationException("Invalid state...");
			}

			if (this.State.IsSource)
			{ // this can only occur if we are the source side (not yet implemented)
				throw new InvalidOperationException("This session can only be used in source mode");
			}

			// the session is the "destination"
			var target = this.State.ReplicationManager.Target;

			var message = BodyAsJsonObject();

			var context = GetDynamicContext(message);
			context.TargetTransaction = this.State.LocalTransaction; // link the context to the current local transaction


			var items = message.Get<List<IDataReplicationItem>>("Items", JsonEntityTypeResolver.EntityResolver);
			if (items == null) throw new InvalidOperationException("Items property is missing");

			// Unlike the compare action, the result is serialised without the entity resolver.
			var result = target.InsertDataBatch(context, items);

			return Json(result);
		}
		#endregion


		#region Compatibility hack

		/// <summary>
		/// The outer switch is on the remote version and the inner one on the local version; equal
		/// versions give DefaultEntityConverter, and 5.1 and 5.2 are treated alike. E.g. remote 60
		/// with local 52 gives Watchdoc60To51EntityConverter. Pairs not listed throw, such as
		/// remote 41 to local 54, or remote 51 to local 60.
		/// </summary>
		private IEntityConverter GetEntityConverter(StatDbVersion localDbVersion, StatDbVersion remoteDbVersion)
		{
			switch (remoteDbVersion)
			{
				case StatDbVersion.Version41:
					switch (localDbVersion)
					{
						case StatDbVersion.Version41: return DefaultEntityConverter.Default;
						case StatDbVersion.Version42: return Watchdoc41To42EntityConverter.Default;
						case StatDbVersion.Version51: return Watchdoc41To51EntityConverter.Default;
						case StatDbVersion.Version52: return Watchdoc41To51EntityConverter.Default;
						default:
							throw new InvalidOperationException(String.Format("Remote database '{0}' to local database '{1}' is not supported for data replication", remoteDbVersion, localDbVersion));
					}
				case StatDbVersion.Version42:
					switch (localDbVersion)
					{
						case StatDbVersion.Version42: return DefaultEntityConverter.Default;
						case StatDbVersion.Version51: return Watchdoc42To51EntityConverter.Default;
						case StatDbVersion.Version52: return Watchdoc42To51EntityConverter.Default;
						case StatDbVersion.Version54: return Watchdoc42To54EntityConverter.Default;
						case StatDbVersion.Version60: return Watchdoc42To60EntityConverter.Default;
						default:
							throw new InvalidOperationException(String.Format("Remote database '{0}' to local database '{1}' is not supported for data replication", remoteDbVersion, localDbVersion));
					}
				case StatDbVersion.Version51:
				case StatDbVersion.Version52:
					switch (localDbVersion)
					{
						case StatDbVersion.Version42: return Watchdoc51To42EntityConverter.Default;
						case StatDbVersion.Version51: return DefaultEntityConverter.Default;
						case StatDbVersion.Version52: return DefaultEntityConverter.Default;
						case StatDbVersion.Version54: return Watchdoc51To54EntityConverter.Default;
						default:
							throw new InvalidOperationException(String.Format("Remote database '{0}' to local database '{1}' is not supported for data replication", remoteDbVersion, localDbVersion));
					}
				case StatDbVersion.Version54:
					switch (localDbVersion)
					{
						case StatDbVersion.Version42: return Watchdoc54To42EntityConverter.Default;
						case StatDbVersion.Version51: return Watchdoc54To51EntityConverter.Default;
						case StatDbVersion.Version52: return Watchdoc54To51EntityConverter.Default;
						case StatDbVersion.Version54: return DefaultEntityConverter.Default;
						case StatDbVersion.Version60: return Watchdoc54To60EntityConverter.Default;
						default:
							throw new InvalidOperationException(String.Format("Remote database '{0}' to local database '{1}' is not supported for data replication", remoteDbVersion, localDbVersion));
					}
				case StatDbVersion.Version60:
					switch (localDbVersion)
					{
						case StatDbVersion.Version42: return Watchdoc60To42EntityConverter.Default;
						case StatDbVersion.Version51: return Watchdoc60To51EntityConverter.Default;
						case StatDbVersion.Version52: return Watchdoc60To51EntityConverter.Default;
						case StatDbVersion.Version54: return Watchdoc60To54EntityConverter.Default;
						case StatDbVersion.Version60: return DefaultEntityConverter.Default;
						default:
							throw new InvalidOperationException(String.Format("Remote database '{0}' to local database '{1}' is not supported for data replication", remoteDbVersion, localDbVersion));
					}
				// A remote version missing from the outer switch falls back to the identity
				// converter, whatever the local version.
				default:
					return DefaultEntityConverter.Default;
			}
		}

		#endregion

	}

}
