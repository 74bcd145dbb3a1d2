using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using System;

namespace Renvolia.Data.Replication
{

	/// <summary>Event containing information about the progress of a replication</summary>
	[System.Diagnostics.DebuggerDisplay("What={m_context.What}, Items={m_context.ItemsMoved}/{m_context.ItemsTotal}, Error={m_error}")]
	public sealed class DataReplicationEventArgs : EventArgs
	{
		private readonly DataReplicationContext m_context;
		private readonly Exception m_error;

		/// <summary>
		/// Only code in this assembly can raise these events.
		/// </summary>
		internal DataReplicationEventArgs(DataReplicationContext context, Exception error)
		{
			m_context = context;
			m_error = error;
		}

		[NotNull]
		public DataReplicationContext Context { get { return m_context; } }

		[CanBeNull]
		public Exception Error { get { return m_error; } }

		/// <summary>
		/// True only when an error was given; the context is passed either way, so counts stay
		/// readable after a failure.
		/// </summary>
		public bool HasFailed { get { return m_error != null; } }

	}

	public class DataReplicationContext
	{

		/// <summary>
		/// Arguments are stored as given without checks, although Settings and Converter are
		/// declared as never null.
		/// </summary>
		internal DataReplicationContext(string what, DataSetKind kind, DataReplicationAction action, DataReplicationSettings settings, IEntityConverter converter)
		{
			this.What = what;
			this.Kind = kind;
			this.Action = action;
			this.Settings = settings;
			this.Converter = converter;
		}

		/// <summary>Settings associated with the replication problem</summary>
		[NotNull]
		public DataReplicationSettings Settings { get; }

		/// <summary>Transaction opened on the source database (or null if not known at the start, or not used)</summary>
		[CanBeNull]
		public IDataReplicationTransaction SourceTransaction { get; set; }

		/// <summary>Transaction opened on the target databse (or null if not known at the start, or not used)</summary>
		[CanBeNull]
		public IDataReplicationTransaction TargetTransaction { get; set; }

		[NotNull]
		public IEntityConverter Converter { get; }

		/// <summary>Name of the replication operation</summary>
		public string What { get; }

		/// <summary>
		/// Kind and Action can be changed from inside the assembly while the run goes on.
		/// </summary>
		public DataSetKind Kind { get; internal set; }

		public DataReplicationAction Action { get; internal set; }

		public long ItemsTotal { get; internal set; }

		public long ItemsMoved { get; internal set; }

		public long ItemsDeleted { get; internal set; }

		/// <summary>Date of the threshold, if using incremental replication (UTC)</summary>
		public DateTime? Threshold { get; internal set; }

		public long LastBatchSize { get; internal set; }

		public TimeSpan LastBatchDuration { get; internal set; }

	}

}
