namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading.Tasks;

	[DebuggerDisplay("AppId={AppId}, Start={m_startTask!=null?m_startTask.Task.Status.ToString():\"<NotStarted>\"}")]
	public abstract class DspWebApplication
	{
		protected DspWebApplication(string appId, IDictionary<string, object> settings = null)
		{
			// A null id falls back to the type name, e.g. class Shop gives "App_Shop".
			this.AppId = appId ?? "App_" + GetType().Name;
			// Keys are case-insensitive only for the default dictionary; a supplied dictionary
			// keeps its own comparer.
			this.Settings = settings ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>ID of this application</summary>
		public string AppId { get; }

		protected IDictionary<string, object> Settings { get; }

		#region Server Interactions...

		/// <summary>Web server</summary>
		public DspWebServer Server { get; private set; }

		/// <summary>Initialize the application, and register it with the server</summary>
		/// <param name="server">Reference to the server on which this application is going to run</param>
		public Task StartAsync(DspWebServer server)
		{
			Contract.NotNull(server);
			// Only one start per instance; Shutdown does not reset m_startTask, so a stopped
			// instance cannot be started again.
			if (m_startTask != null) throw new InvalidOperationException("This web site has already been created");

			// Server is set before Start so Start can use it.
			this.Server = server;

			m_startTask = new TaskCompletionSource<object>();
			try
			{
				this.Start();
			}
			catch (Exception e)
			{
				// If Start throws, OnStartAsync is never called and the returned task is faulted.
				this.OnStartError(e);
				m_startTask.TrySetException(e);
				return m_startTask.Task;
			}

			var t = OnStartAsync();
			if (t == null)
			{ // not async => called synchronously
				// Continuations of the start task may run inside TrySetResult, before OnStarted
				// has run.
				m_startTask.TrySetResult(null);
				this.OnStarted();

			}
			else if(t.IsCompleted)
			{ // already completed? => called synchronously
				this.StartCallback(t);

			}
			else
			{ // nope, do it asynchronously
				// The continuation runs whatever the outcome, including faulted and canceled.
				t.ContinueWith(this.StartCallback);
			}

			return m_startTask.Task;
		}

		private void StartCallback(Task antecedent)
		{
			TaskHelpers.PropagateStatus(m_startTask, antecedent);

			if (antecedent.IsFaulted)
			{ // something wrong happend ?
				this.OnStartError(antecedent.Exception);
				return;
			}
			// everything seems ok...

			this.OnStarted();
		}

		/// <summary>Stop the server</summary>
		public void Shutdown()
		{
			try
			{
				this.Stop();
				this.OnStopped();
			}
			catch (Exception e)
			{
				// Errors while stopping are also reported through OnStartError and are not
				// rethrown; Server is cleared in every case.
				this.OnStartError(e);
			}
			finally
			{
				this.Server = null;
			}
		}
		#endregion

		/// <summary>Apply to initialize the application (adding modules etc...)</summary>
		/// <remarks>DO NOT DO LONG LASTING OPERATIONS, THIS WILL BLOCK THE SERVER THREAD UNTIL ALL APPS HAVE BEEN STARTED</remarks>
		protected abstract void Start();

		/// <summary>Called just before the application shuts down</summary>
		protected abstract void Stop();

		/// <summary>Start the application, and return immediately</summary>
		public Task EnsureStarted()
		{
			// Only valid after StartAsync has been called, since m_startTask is null before that.
			return m_startTask.Task;
		}

		/// <summary>Base handler called after having been initialized</summary>
		/// <remarks>If this one returns a value different from null, the application will be considered initialized only when the returned task has completed</remarks>
		protected virtual Task OnStartAsync()
		{
			return null;
		}

		/// <summary>Called after the web site has been initialized SUCCESSFULLY</summary>
		protected virtual void OnStarted()
		{ }

		/// <summary>Called when an error occurred while loading or stopping the site</summary>
		protected virtual void OnStartError(Exception e)
		{ }

		/// <summary>Called when the site has been shutdown. Don't do TOO long stuff in there.</summary>
		protected virtual void OnStopped()
		{ }

		protected bool IsDebugMode
		{
			get { return this.Settings.GetValueOrDefault("debug", false) is true; }
			set { this.Settings["debug"] = value; }
		}

		/// <summary>Signal task completion (or failure)</summary>
		private TaskCompletionSource<object> m_startTask;

	}

}
