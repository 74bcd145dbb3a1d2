/*
 * Events tied to a print queue and its printer. The abstract base resolves the printer, lets queue
 * or queue-group configuration switch notification channels off, expands queue, printer and
 * contact macros, and mutes events by the queue's mute mode. Printer warning, unreachable and
 * remote-change events also mute on "WARNING". Queue-added and remote-change events add HTML
 * device lists. Every override does its own substitutions first and then calls the base method, so
 * the more specific macros are expanded before the general ones.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Notifications;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.Watchdoc.Events
{
	/// <summary>
	/// Events related to a Queue or a Printer.
	/// </summary>

	public abstract class QueueEvent : WatchdocEvent
	{
		/// <summary>
		/// The queue's own config is read first, and the queue group's only when the queue has no
		/// value. Only the exact string "false" disables the channel here; any other value, or
		/// none, defers to the per-event setting under subPath.
		/// </summary>
		protected override bool GetTargetIsEnabled(NotificationType type, string subPath, bool defaultValue)
		{

			string path;
			switch (type)
			{
				case NotificationType.Mail:
					path = "notifications/config/mail-enabled";
					break;

				case NotificationType.NetSend:
					path = "notifications/config/popup-enabled";
					break;

				case NotificationType.CustomProcess:
					path = "notifications/config/process-enabled";
					break;

				// Any other notification type reads the mail switch.
				default:
					path = "notifications/config/mail-enabled";
					break;
			}

			string value = this.Queue.ConfigNode.GetString(path, null) ?? this.Queue.Group.ConfigNode.GetString(path, null);
			if(value == "false")
			{
					return false;
			}
			return base.GetTargetIsEnabled(type, subPath, defaultValue);
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			if (message.IndexOf("$QUEUESUPPLIESHTML", StringComparison.Ordinal) >= 0)
			{
				var suppliesHtml = @"<div style=""border:1px solid red;"">this is the HTML showing the supplies</div>";
				message = message.Replace("$QUEUESUPPLIESHTML", suppliesHtml);
			}
			// Queue macros run before printer macros, and both run before the generic macros in
			// WatchdocEvent.
			message = this.Manager.ExpandMailMacrosQueue(wmlPack, message, Queue);
			message = this.Manager.ExpandMailMacrosPrinter(wmlPack, message, Printer);
			return base.ExpandMessage(wmlPack, message);
		}

		/// <summary>
		/// Queue contact macros become the queue's contact addresses, then the base replaces
		/// server-wide macros and merges ';' lists. A null target goes straight to the base, which
		/// returns null.
		/// </summary>
		internal override string ExpandMailAddress(string target)
		{
			if (target != null)
			{
				if (target.IndexOf("$QUEUEADMIN", StringComparison.Ordinal) >= 0)
					target = target.Replace("$QUEUEADMIN", Queue.ContactInfos.AdminEmail);
				if (target.IndexOf("$QUEUEMANAGER", StringComparison.Ordinal) >= 0)
					target = target.Replace("$QUEUEMANAGER", Queue.ContactInfos.ManagerEmail);
				if (target.IndexOf("$QUEUESUPPORT", StringComparison.Ordinal) >= 0)
					target = target.Replace("$QUEUESUPPORT", Queue.ContactInfos.SupportEmail);
				if (target.IndexOf("$QUEUESUPPLYBUYER", StringComparison.Ordinal) >= 0)
					target = target.Replace("$QUEUESUPPLYBUYER", Queue.ContactInfos.SuppliesEmail);
				if (target.IndexOf("$QUEUEQUOTA", StringComparison.Ordinal) >= 0)
					target = target.Replace("$QUEUEQUOTA", Queue.ContactInfos.QuotaEmail);
			}
			return base.ExpandMailAddress(target);
		}

		internal override string ExpandNetSendAddress(string target)
		{
			// $QUEUEADMIN is rewritten to plain $ADMIN, so the base call after it turns it into
			// the default net-send host.
			if (target != null && target.IndexOf("$QUEUEADMIN", StringComparison.Ordinal) >= 0)
				target = target.Replace("$QUEUEADMIN", "$ADMIN");
			return base.ExpandNetSendAddress(target);
		}

		/// <summary>
		/// Only mode "ALL" mutes plain queue events such as printer errors. Any other mode,
		/// including null, leaves the event active.
		/// </summary>
		internal override bool IsMuted()
		{
			var mode = Queue.MuteMode;
			switch (mode)
			{
				case "ALL": return true;
			}
			return false;
		}

		public override string ToString()
		{
			return this.Id + "(" + Queue.Id + ")";
		}

		public IPrinterQueue Queue { get; }
		public IPrinter Printer { get; }

		internal QueueEvent(EventManager manager, string id, IPrinterQueue queue) : this(manager, id, queue, null)
		{

		}

		internal QueueEvent(EventManager manager, string id, IPrinterQueue queue, IPrinter printer) : base(manager, id)
		{
			Contract.NotNull(queue, nameof(queue));
			this.Queue = queue;
			// Without an explicit printer, the queue's output printer is used, then its input.
			// Printer may still be null if the queue has neither.
			if (printer == null) printer = queue.Output ?? queue.Input;
			this.Printer = printer;
		}
	}

	/// <summary>
	/// An error occured in the queue
	/// </summary>
	public class PrinterErrorEvent : QueueEvent
	{
		public PrinterErrorEvent(EventManager manager, IPrinterQueue queue) : base(manager, "$PRINTERERROR", queue)
		{
		}
	}

	/// <summary>
	/// The printer is has a warning status.
	/// </summary>
	public class PrinterWarningEvent : QueueEvent
	{
		public PrinterWarningEvent(EventManager manager, IPrinterQueue queue) : base(manager, "$PRINTERWARNING", queue)
		{
		}

		/// <summary>
		/// Warning-level event: muted by both "ALL" and "WARNING".
		/// </summary>
		internal override bool IsMuted()
		{
			var mode = Queue.MuteMode;
			switch (mode)
			{
				case "ALL": return true;
				case "WARNING": return true;
			}
			return false;
		}
	}

	/// <summary>
	/// The printer is unreachable.
	/// </summary>
	public class PrinterUnreachableEvent : QueueEvent
	{
		public PrinterUnreachableEvent(EventManager manager, IPrinterQueue queue) : base(manager, "$PRINTERUNREACHABLE", queue)
		{
		}

		internal override bool IsMuted()
		{
			var mode = Queue.MuteMode;
			switch (mode)
			{
				case "ALL": return true;
				case "WARNING": return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Queue was added into the database.
	/// </summary>
	public class QueueAddedEvent : QueueEvent
	{
		public QueueAddedEvent(EventManager manager, IPrinterQueue queue) : base(manager, "$QUEUEADDED", queue)
		{
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			// Only remote queues have host details; for other queues the $REMOTE... macros stay as
			// they are. The outer check skips all lookups when no "$REMOTE" text appears.
			var remote = Queue as RemoteQueue;
			if (remote != null && message.IndexOf("$REMOTE", StringComparison.Ordinal)>= 0)
			{
				if (message.IndexOf("$REMOTEOSPLATFORM", StringComparison.Ordinal) >= 0)
					message = message.Replace("$REMOTEOSPLATFORM", remote.OsPlatform);
				if (message.IndexOf("$REMOTEOSOWNER", StringComparison.Ordinal) >= 0)
					message = message.Replace("$REMOTEOSOWNER", remote.OsOwner);
				if (message.IndexOf("$REMOTEOSORG", StringComparison.Ordinal) >= 0)
					message = message.Replace("$REMOTEOSORG", remote.OsOrganization);
				if (message.IndexOf("$REMOTECPUINFO", StringComparison.Ordinal) >= 0)
					message = message.Replace("$REMOTECPUINFO", remote.CpuInfo);
				if (message.IndexOf("$REMOTECPUCOUNT", StringComparison.Ordinal) >= 0)
					message = message.Replace("$REMOTECPUCOUNT", remote.CpuCount.ToString());
				if (message.IndexOf("$REMOTECPUARCH", StringComparison.Ordinal) >= 0)
					message = message.Replace("$REMOTECPUARCH", remote.CpuArch);
				// $REMOTEOS is a prefix of $REMOTEOSPLATFORM, $REMOTEOSOWNER and $REMOTEOSORG, so
				// it is replaced after them; otherwise it would break those longer tokens.
				if (message.IndexOf("$REMOTEOS", StringComparison.Ordinal) >= 0)
					message = message.Replace("$REMOTEOS", remote.OsName);
				if (message.IndexOf("$REMOTEDEVICELIST", StringComparison.Ordinal) >= 0)
					message = message.Replace("$REMOTEDEVICELIST", FormatDeviceList(remote));
			}

			return base.ExpandMessage(wmlPack, message);
		}

		/// <summary>
		/// Builds an HTML &lt;ul&gt; with one &lt;li&gt; per queue device and HTML-encodes each
		/// text value. Take a device P1, brand B, driver D, a version that prints as 3.1, port LPT1
		/// and no driver date. Its item is a tab, then "&lt;li&gt;&lt;b&gt;P1&lt;/b&gt; (B) : D
		/// v3.1 (port LPT1)&lt;/li&gt;", then CRLF.
		/// </summary>
		private static string FormatDeviceList(RemoteQueue queue)
		{
			if (queue == null) return string.Empty;

			var sb = new StringBuilder(256);
			sb.Append("<ul>");
			foreach (var device in queue.Devices)
			{
				var name = device.Name;
				sb.Append("\t<li><b>").Append(WebUtility.HtmlEncode(name)).Append("</b>");
				var brand = device.Brand;
				var driver = device.Driver;
				var driverVersion = device.DriverVersion == null ? null : device.DriverVersion.ToString();
				var driverDate = device.DriverDate;
				var port = device.Port;

				sb.Append(" (").Append(WebUtility.HtmlEncode(brand)).Append(") : ");
				sb.Append(WebUtility.HtmlEncode(driver));
				if (!string.IsNullOrEmpty(driverVersion)) sb.Append(" v").Append(WebUtility.HtmlEncode(driverVersion));
				// DateTime.MinValue means no driver date, so that part is left out; otherwise the
				// date is printed as yyyy/MM/dd.
				if (driverDate > DateTime.MinValue) sb.Append(", " + driverDate.ToString("yyyy/MM/dd"));
				if (!string.IsNullOrEmpty(port)) sb.Append(" (port ").Append(WebUtility.HtmlEncode(port)).Append(")");

				sb.Append("</li>\r\n");
			}
			sb.Append("</ul>");

			return sb.ToString();
		}

	}

	/// <summary>
	/// Queue was removed from the database.
	/// </summary>
	public class QueueRemovedEvent : QueueEvent
	{
		public QueueRemovedEvent(EventManager manager, IPrinterQueue queue) : base(manager, "$QUEUEREMOVED", queue)
		{
		}
	}

	/// <summary>
	/// RemoteQueue has changed : devices added or removed
	/// </summary>
	public class RemoteQueueChangedEvent : QueueEvent
	{
		/// <summary>
		/// Devices that appeared or disappeared. NewItems and LostItems feed the lists, and
		/// NewCount and LostCount feed the conditional blocks.
		/// </summary>
		private readonly RollingList<string> m_rl;
		public RemoteQueueChangedEvent(EventManager manager, IPrinterQueue queue, RollingList<string> rl) : base(manager, "$REMOTEQUEUECHANGED", queue)
		{
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(rl, nameof(rl));
			m_rl = rl;
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			// EventManager.MacroExpandTest expands the $?REMOTEDEVICEADDED{ and
			// $?REMOTEDEVICEREMOVED{ blocks. Its flag is true only when at least one device was
			// added, or removed.
			if (message.IndexOf("$?REMOTEDEVICEADDED{", StringComparison.Ordinal) >= 0)
              			message = EventManager.MacroExpandTest(message, "$?REMOTEDEVICEADDED{", m_rl.NewCount > 0);
			if (message.IndexOf("$?REMOTEDEVICEREMOVED{", StringComparison.Ordinal) >= 0)
              			message = EventManager.MacroExpandTest(message, "$?REMOTEDEVICEREMOVED{", m_rl.LostCount > 0);

           	 if (message.IndexOf("$REMOTEDEVICEADDEDLIST", StringComparison.Ordinal) >= 0)
             	 		message = message.Replace("$REMOTEDEVICEADDEDLIST", FormatDeviceList(m_rl.NewItems));
            	 if (message.IndexOf("$REMOTEDEVICEREMOVEDLIST", StringComparison.Ordinal) >= 0)
               message = message.Replace("$REMOTEDEVICEREMOVEDLIST", FormatDeviceList(m_rl.LostItems));

			return base.ExpandMessage(wmlPack, message);
		}

		/// <summary>
		/// Only the text before the first '|' of each entry is used, as the device name. Further
		/// details come from the queue's current device list. When the queue is not remote or has
		/// no such device, the item shows only the name. Empty entries are skipped.
		/// </summary>
		private string FormatDeviceList(IEnumerable<string> devices)
		{
				var sb = new StringBuilder("<ul>");

			var remote = Queue as RemoteQueue;
			foreach (var device in devices)
			{
					if (!string.IsNullOrEmpty(device))
					{
						var pos = device.IndexOf('|');
						var name = device.Substring(0, pos);
					sb.Append("<li><b>").Append(WebUtility.HtmlEncode(name)).Append("</b>");
					var dev = remote == null ? null : remote.GetDevice(name);
						if (dev != null)
						{
							// An exception while reading details is written into the item as an
							// italic error, so one device cannot abort the list or the message.
							try
							{
								var brand = dev.Brand;
								var driver = dev.Driver;
								var driverVersion = dev.DriverVersion == null ? null : dev.DriverVersion.ToString();
								var driverDate = dev.DriverDate;
								var port = dev.Port;
		
								sb.Append(" (").Append(WebUtility.HtmlEncode(brand)).Append(") : ");
								sb.Append(WebUtility.HtmlEncode(driver));
								if (!string.IsNullOrEmpty(driverVersion)) sb.Append(" v").Append(WebUtility.HtmlEncode(driverVersion));
								if (driverDate > DateTime.MinValue) sb.Append(", ").Append(driverDate.ToString("yyyy/MM/dd"));
								if (!string.IsNullOrEmpty(port)) sb.Append(" (port ").Append(WebUtility.HtmlEncode(port)).Append(")");
							}
							catch (Exception ex)
							{
								sb.Append("<i>{ERROR: " + WebUtility.HtmlEncode(ex.Message) + "}</i>");
							}
						}
						sb.Append("</li>");
					}
				}
				sb.Append("</ul>");

				return sb.ToString();
			}

		internal override bool IsMuted()
			{ //this event will be sent before queue is updated ===> if printer is no longer active (deleted) we will receive muted notification
				var mode = Queue.MuteMode;
				switch (mode)
				{
					case "ALL": return true;
					case "WARNING": return true;
				}
				return false;
			}
	}
}
