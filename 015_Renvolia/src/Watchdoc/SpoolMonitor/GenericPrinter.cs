/*
 * Abstract base for printers exposed through IPrinter. It keeps the identifier, name, queue, HAL
 * device and monitor in protected fields for derived classes to set, and builds a few members from
 * them. Status, configuration sync and the open, close, pause and resume lifecycle are left
 * abstract for each concrete printer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Queues;
	using JetBrains.Annotations;

	[DebuggerDisplay("Id={m_id}, Name={m_name}, Queue={m_queue.Id}")]
	public abstract class GenericPrinter : IPrinter
	{
		protected string m_id;
		protected string m_name;
		[CanBeNull] protected PrinterQueue m_queue;
		[CanBeNull] protected IHALDevice m_device;
		[CanBeNull] protected IHALMonitor m_monitor;

		protected string m_inkMessage;
		protected string m_paperMessage;
		protected string m_outOfOrderCode;

		public WatchdocContext Context { get; }

		/// <summary>
		/// The context is assigned only here, since Context has no setter.
		/// </summary>
		protected GenericPrinter(WatchdocContext context)
		{
			this.Context = context;
		}

		#region IPrinter Members

		public string Id
		{
			get => m_id;
			set => m_id = value;
		}

		/// <summary>
		/// Prefers the attached device's name; with no device, or a device name of null, falls back
		/// to m_name.
		/// </summary>
		[NotNull]
		public string Name => m_device?.Name ?? m_name;

		/// <summary>
		/// Explicit interface member returning the same field as the public Queue, typed as
		/// IPrinterQueue.
		/// </summary>
		[CanBeNull]
		IPrinterQueue IPrinter.Queue => m_queue;

		[CanBeNull]
		public PrinterQueue Queue
		{
			get => m_queue;
			set => m_queue = value;
		}

		[CanBeNull]
		public IHALDevice Device => m_device;

		[CanBeNull]
		public IHALMonitor Monitor => m_monitor;

		public abstract PrinterFlags Flags { [Pure] get; }

		public abstract string Description { [Pure] get; }

		public abstract string Location { [Pure] get; }

		/// <summary>
		/// Null when no queue is assigned; derived classes may override.
		/// </summary>
		[CanBeNull]
		public virtual string IpAddress => m_queue?.IpAddress;

		public abstract int? PPM { [Pure] get; }

		public abstract HALDeviceStatus Status { [Pure] get; }

		public abstract string GetStatusMessage(WmlLanguagePack wmlPack);

		public abstract string GetExtendedErrorMessage(WmlLanguagePack wmlPack);

		public abstract string Model { [Pure] get; }

		public abstract string Driver { [Pure] get; }

		/// <summary>
		/// Reports not paused unless a derived class overrides it.
		/// </summary>
		public virtual bool IsPaused => false;

		public abstract void Init(string xpath);

		public abstract void Open();

		public abstract void InitiateClose();

		public abstract void Close();

		public abstract void Pause();

		public abstract void Resume();

		public abstract bool IsMissing { [Pure] get; }

		public abstract void ForceStatus(HALDeviceStatus status);

		public abstract void SyncStatus(IHALDevice device, HALDeviceStatus status);

		public abstract void SyncConfig(IHALDevice device);

		#endregion
	}
}
