/*
 * Provides three admin-only operations over the printer queues. Export turns the filtered and
 * sorted queues into CSV bytes, with columns the caller picks. GetFIMAssociation writes an XML
 * response that pairs each NetMonQueue with spooler devices matched by share name or by printer
 * IP, then lists every device. CreateQueuesFromFIMs parses queue/device id pairs and hands each
 * resolved pair to CreateJobQueue, which rewrites the queue's config into a grouped job queue,
 * makes sure a " Shadow" clone of the device exists, and swaps the old queue for a new one. That "
 * Shadow" name suffix ties the methods together: GetFIMAssociation keeps such devices out of its
 * matching, and CreateJobQueue creates them.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	#region Using Directives

	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Csv;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Printing.Win32;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Configuration;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Globalization.Wml;
	using JetBrains.Annotations;

	using WatchdocCultureInfos = Renvolia.Globalization.Wml.WmlLanguagePack;

	#endregion Using Directives

	public partial class CrystalQueue
	{
		// ====================

		#region ### Methods ...

		/// <summary>
		/// Export les queues sous la forme CSV. Les colonnes retournées sont modifiables via le contenu de headersList
		/// </summary>
		/// <param name="sessionId">The Session Id of the logged user</param>
		/// <param name="exportTarget">cible du fichier de sortie, pour l'instant seul "CSV" est supporté</param>
		/// <param name="targetParam">Spécialisation de la cible (nom d'un CsvTarget, "Standard" par défaut)</param>
		/// <param name="headersList">Liste des colonnes à retourner dans le csv, séparées par [,] [;] [tab] ou [|].
		///  Si non spécifié une liste standard est utilisée.</param>
		/// <returns>the query result</returns>
		[NotNull]
		public byte[] Export(
			[NotNull]
			string sessionId,
			[NotNull]
			string filterDevice,
			[NotNull]
			string filterBrand,
			[NotNull]
			string filterDriver,
			//
			[NotNull]
			string sort,
			//
			[NotNull]
			string exportTarget,
			[NotNull]
			string targetParam,
			//
			string exportFormat,
			string formatParam,
			//
			string headersList)
		{
			// The admin check comes first, ahead of any argument check or queue enumeration.
			Token token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

			// The comparison is exact and case-sensitive, so "csv" is rejected here just like any
			// other target.
			if (exportTarget != "CSV")
			{
				throw new NotImplementedException("Export target '" + exportTarget + "' is not implemented! Only CSV export are available");
			}

			// A null or empty target parameter falls back to the "Standard" CsvTarget.
			if (String.IsNullOrEmpty(targetParam))
			{
				targetParam = "Standard";
			}

			// Enum.Parse ignores case, so "standard" works, but a name that is not a CsvTarget
			// member throws ArgumentException.
			var csvTarget = (CsvTarget)Enum.Parse(typeof(CsvTarget), targetParam, true);

			// The filters take wildcards, and an empty one keeps every queue. The sort takes the keys of
			// CrystalAWD.SortQueuesBy ("id", "name", "jobs", "delay", "pages").
			IList<PrinterQueue> printers = this.Context.EnumPrinterQueues<PrinterQueue>(false)
				.Where(q => (string.IsNullOrEmpty(filterDevice) || q.Name.WildcardMatch(filterDevice, ignoreCase: true))
					&& (string.IsNullOrEmpty(filterBrand) || q.Brand.WildcardMatch(filterBrand, ignoreCase: true))
					&& (string.IsNullOrEmpty(filterDriver) || q.Driver.WildcardMatch(filterDriver, ignoreCase: true)))
				.ToList();
			// Without a sort key the rows keep the order in which the context enumerated them.
			if (!string.IsNullOrEmpty(sort)) printers = CrystalAWD.SortQueuesBy(printers, sort, null);

			string[] headers = null;
			// The list splits on any of the four separators. For example " Id;Name|Vendor " is
			// trimmed and then split into Id, Name and Vendor. Only the whole string is trimmed,
			// not each entry, so "Id, Name" yields " Name", which reaches the default case below
			// and throws.
			if (!string.IsNullOrWhiteSpace(headersList))
			{
				headers = headersList.Trim().Split(new[] { ',', ';', '\t', '|' }, StringSplitOptions.RemoveEmptyEntries);
			}

			// An input made only of separators, such as ",;", gives zero entries and also falls
			// back to the default columns.
			if (headers == null || headers.Length == 0)
			{
				// The default column set. Several supported columns, such as GroupName,
				// ServerName, Mode, Status and the contact fields, are exported only when they are
				// asked for.
				headers = new[]
				{
					"Id",
					"Name",
					"Group",
					"Server",
					"Type",
					"Enabled",
					"IPAddress",
					"MACAddress",
					"Vendor",
					"Model",
					"SerialNumber",
					"Kind",
					"Color",
					"Duplex",
					"Large",
					"ShareName",
					"Driver",
					"DriverVersion",
					"DriverDate",
					"Port",
					"PortType",
					"Monitor",
					"Processor",
					"JobPool",
					"WesEnabled",
					"WesId",
					"WesProfile",
					"WesLastInteraction",
					"GeoSite",
					"Location",
					"Description",
					"Tags",
					"InstallDate",
					"ModifiedDate",
					"DisabledDate",
					"ModifiedVersion",
					"DisabledReason",
					"UUID",
					"Identicode"
				};
			}

			// This pack is fetched with a null culture, unlike GetFIMAssociation. It is used only
			// by the StatusMessage and ErrorMessage columns.
			WatchdocCultureInfos pack = WmlMessages.CurrentApplication.GetLanguagePack(null, false);

			// Encoding.Default depends on the runtime and the machine, so the bytes of non-ASCII
			// text can differ between hosts.
			using (var stream = new MemoryStream())
			using (var writer = new StreamWriter(stream, Encoding.Default))

			using (var csv = new CsvStreamWriter(csvTarget, writer))
			{
				// Headers must be set and the writer started before the first row is added.
				csv.SetHeaders(headers);
				csv.Start();

				foreach (PrinterQueue printer in printers)
				{
					// The cast gives null for queues that are not JobQueue, so their JobPool cell
					// is empty.
					var jobQ    = printer as JobQueue;
					// The input device is the shared one and the output device is the shadow one.
					// Either may be null, and the columns below tolerate both being null.
					var dev     = printer.Input?.Device;
					var devShad = printer.Output?.Device;
					foreach (string header in headers)
					{
						// Column names match case-sensitively. One unknown name throws on the
						// first row and discards the whole export.
						switch (header)
						{
							case "Id":				csv.Add(printer.Id); break;
							case "UUID":			csv.Add(printer.ItemGUID); break;
							case "Name":			csv.Add(printer.Name); break;
							case "Group":			csv.Add(printer.GroupId); break;
							case "GroupName":		csv.Add(printer.Group?.Name); break;
							case "Server":			csv.Add(printer.ServerId); break;
							case "ServerName":		csv.Add(printer.Server?.Name); break;
							// The checks run physical, then virtual, then universal, so the first
							// flag that is true decides the label.
							case "Type":			csv.Add(printer.IsPhysicalQueue ? "Physical" : printer.IsVirtualQueue ? "Virtual" : printer.IsUniversalQueue ? "Universal" : "Other"); break;
							case "Mode":			csv.Add(printer.Type.ToString()); break;
							case "Enabled":			csv.Add(printer.IsEnabled); break;
							case "IPAddress":		csv.Add(printer.GetCurrentIPAddress()); break;
							case "MACAddress":		csv.Add(printer.MacAddress); break;
							case "SerialNumber":	csv.Add(printer.SerialNumber); break;
							case "GeoSite":			csv.Add(printer.GeoSiteId); break;
							case "Location":		csv.Add(printer.Location); break;
							case "Description":		csv.Add(printer.Description); break;
							case "Tags":			csv.Add(printer.TagsRaw); break;
							case "Vendor":			csv.Add(printer.Brand); break;
							case "Model":			csv.Add(printer.Model); break;
							case "Kind":			csv.Add(printer.Kind); break;
							case "Color":			csv.Add(printer.IsColorCapable); break;
							case "Duplex":			csv.Add(printer.IsDuplexCapable); break;
							case "Large":			csv.Add(printer.IsLargeCapable); break;
							case "SnmpModel":		csv.Add(printer.SnmpModel); break;
							case "ShareName":		csv.Add(dev?.ShareName); break;
							case "Driver":			csv.Add(printer.Driver); break;
							case "DriverVersion":	csv.Add(dev?.DriverVersion?.ToString()); break;
							// DateTime.MinValue marks a missing device or driver date and yields
							// an empty cell. The "/" in the custom format is replaced by the
							// current culture's date separator.
							case "DriverDate":		{ var date = dev == null ? DateTime.MinValue : dev.DriverDate; csv.Add(date == DateTime.MinValue ? null : date.ToString("yyyy/MM/dd")); break; }
							case "SpoolFormat":		csv.Add(printer.SpoolFormat); break;
							case "EMF":				csv.Add(dev?.IsEMF); break;
							case "CSR":				csv.Add(dev?.IsCSR); break;
							// For the port and the next four driver columns, the shadow (output)
							// device wins, and the input device is used only when the shadow value
							// is null.
							case "Port":			csv.Add(devShad?.Port     ?? dev?.Port);     break;
							// The shadow value is null only when there is no shadow device,
							// because ToString on PortType never returns null.
							case "PortType":		csv.Add(devShad?.PortType.ToString() ?? dev?.PortType.ToString()); break;
							case "Monitor":			csv.Add(devShad?.DriverMonitor ?? dev?.DriverMonitor); break;
							case "Processor":		csv.Add(devShad?.PrintProcessor ?? dev?.PrintProcessor); break;
							case "PnpHardwareId" :	csv.Add(devShad?.PnpHardwareId?? dev?.PnpHardwareId); break;
							case "JobPool":			csv.Add(jobQ?.JobTicketPool); break;
							case "EncryptTitle":	csv.Add(printer.IsEncryptSpoolTitle); break;
							case "ObfuscateTitle":	csv.Add(printer.IsObfuscateTitle); break;
							case "WesEnabled":		csv.Add(printer.IsNetPodEnabled); break;
							case "WesId":			csv.Add(printer.NetPodBoxId); break;
							case "WesProfile":		csv.Add(printer.NetPodProfileId); break;
							case "WesLastInteraction":	csv.Add(printer.NetPodLastKnownActionDate); break;
							// WesPhone is always written as false, whatever the queue.
							case "WesPhone":		csv.Add(false); break;
							case "InstallDate":		csv.Add(printer.InstallDate); break;
							case "ModifiedDate":	csv.Add(printer.ItemLastModified); break;
							case "ModifiedVersion":	csv.Add(printer.ItemVersion); break;
							// Enabled queues get an empty cell. Disabled ones get the round-trip
							// "O" format, unlike the slash format used for DriverDate.
							case "DisabledDate":	csv.Add(!printer.IsEnabled ? printer.DisabledDate.ToString("O") : null); break;
							case "DisabledReason":	csv.Add(printer.DisabledReason); break;
							case "Status":			csv.Add(printer.Status.ToString()); break;
							case "StatusMessage":	csv.Add(printer.GetStatusMessage(pack)); break;
							case "ErrorMessage":	csv.Add(printer.GetExtendedErrorMessage(pack)); break;
							case "ContactMail":		csv.Add(printer.ContactMail); break;
							case "ContactName":		csv.Add(printer.ContactName); break;
							case "ContactPhone":	csv.Add(printer.ContactPhone); break;
							case "ContactMessage":	csv.Add(printer.ContactMessage); break;

							case "Identicode":		csv.Add(printer.Identicode); break;
							// A new GUID is made for each row, so this column differs on every
							// export.
							case "RandomUUID":		csv.Add(Guid.NewGuid().ToString()); break;

							default: throw new InvalidOperationException("Column with id '" + header + "' is not supported by this export.");
						}
					}
					// Commit closes the row once every requested column has been added in header
					// order.
					csv.Commit();
				}
				// The StreamWriter buffers its output, so it must be flushed before the
				// MemoryStream is copied, or the last rows would be missing.
				writer.Flush();

				// ToArray copies the bytes out before the using blocks dispose the writers and the
				// stream.
				return stream.ToArray();
			}
		}

		#region def public string GetFIMAssociation(string session_id)

		/// <summary>
		/// Answers an admin request for TAKEAWAY with a queues section and then a devices section.
		/// Each queue is followed by the ids of its matching shared devices and their count.
		/// </summary>
		[Renvolia.Web.Mvc.HttpPost]
		[NotNull]
		public string GetFIMAssociation([NotNull] string session_id)
		{
			try
			{
				// Security
				Token token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				// The verbose message is built only when verbose logging is on.
				if (Sioux.IsVerbose)
				{
					Sioux.Verbose($"CrystalQueue.GetFIMAssociation() by {token}");
				}

				// language management of returned labels
				WatchdocCultureInfos pack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// Response
				var response       = s_builder.OpenResponse(null);
				// Both maps are sized to the device count, because each can hold at most one entry
				// per device.
				var printerQueues  = this.Context.EnumPrinterQueues<NetMonQueue>(false);
				var devs           = this.Context.PrintSystem.EnumDevices();
				var shareToDevice  = new Dictionary<string, IHALDevice>(devs.Length);
				var ipToSharedDevs = new Dictionary<string, List<IHALDevice>>(devs.Length);

				foreach (IHALDevice dev in devs)
				{
					// Shadow devices never enter either map, so they can only appear in the
					// devices section and never as a queue match.
					if (!dev.Name.EndsWith(" Shadow", StringComparison.Ordinal))
					{
						// If two devices share a name, the last one enumerated wins.
						shareToDevice[dev.Name] = dev;
						// Shared devices are grouped by the printer IP of their port. For example,
						// two shares whose ports resolve to the same IP end up in one list. A
						// device with no port info or an empty IP can only be matched by name.
						PortInfo info = this.Context.PrintSystem.GetPortInfo(dev.Port);
						if (!string.IsNullOrEmpty(info?.PrinterIP))
						{
							List<IHALDevice> list;
							if (!ipToSharedDevs.TryGetValue(info.PrinterIP, out list))
							{
								list = new List<IHALDevice>();
							}
							list.Add(dev);
							ipToSharedDevs[info.PrinterIP] = list;
						}
					}
				}

				s_builder.WriteLine(response, "<awd:queues>", 1);
				foreach (NetMonQueue queue in printerQueues)
				{
					// The printer and count nodes written next go inside this queue's element,
					// which the loop closes itself after the count.
					OutputQueueInfo(response, queue, false, false, null, pack, CrystalQueueDetails.All);

					// a queue may match both a device by its name and devices by its IP address => output every matching device
					int  nbNonNullPorts = 0;
					IHALDevice neatchDev;
					// First the device whose name equals the queue name.
					if (shareToDevice.TryGetValue(queue.Name, out neatchDev))
					{
						s_builder.WriteTextNode(response, "printer", neatchDev.Id, 3);
						nbNonNullPorts++;
					}

					// now see if some shared devices point to the same IP address
					List<IHALDevice> listSharedDevs;
					if (ipToSharedDevs.TryGetValue(queue.IpAddress, out listSharedDevs))
					{
						foreach (IHALDevice shared in listSharedDevs)
						{
							// The name-matched device may also be in the IP list, and this
							// reference check keeps it from being written twice. With no name
							// match, neatchDev is null and nothing is skipped.
							if (!ReferenceEquals(shared, neatchDev))
							{
								// mandatory verification : don't output twice the same device
								s_builder.WriteTextNode(response, "printer", shared.Id, 3);
								nbNonNullPorts++;
							}
						}
					}
					// The count equals the printer nodes written for this queue. For example, a
					// name match plus an IP list holding that same device and one other gives 2.
					s_builder.WriteTextNode(response, "count", nbNonNullPorts, 3);
					s_builder.WriteLine(response, "</awd:queue>", 2);
				}
				s_builder.WriteLine(response, "</awd:queues>", 1);

				// The count attribute is the full device total, shadow devices included.
				s_builder.Write(response, "<awd:devices", 1);
				s_builder.WriteAttribute(response, "count", devs.Length);
				s_builder.Write(response, ">", 0);
				foreach (IHALDevice device in devs)
				{
					// The name suffix tells OutputDeviceInfo whether the device is a shadow.
					OutputDeviceInfo(response, device, device.Name.EndsWith(" Shadow", StringComparison.Ordinal), false, pack);
				}
				s_builder.WriteLine(response, "</awd:devices>", 1);
				// Session, server, role and license info follow the devices, before the response
				// is closed.
				this.Crystal.OutputSessionInfo(response, token);
				this.Crystal.OutputServerInfo(response, false);
				this.Crystal.OutputRolesInfo(response, token);
				this.Crystal.OutputLicenseInfo(response, false);
				var output = s_builder.CloseResponse(response);

				return output;
			}
			catch (Exception ex)
			{
				// Any failure is passed to ReportError and the exception it returns is thrown.
				throw CrystalAWD.ReportError("CrystalQueue.GetCounters...", ex);
			}
		}

		#endregion def public string GetFIMAssociation(string session_id)
		#region def public void CreateQueuesFromFIMs(...)

		[Renvolia.Web.Mvc.HttpPost]
		public void CreateQueuesFromFIMs(string session_id, string toCreate)
		{
			try
			{
				// Security
				Token token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				if (Sioux.IsVerbose)
				{
					Sioux.Verbose($"CrystalQueue.CreateQueuesFromFIMs() by {token}");
				}

				// Entries are separated by backslashes and each one is "queueId,deviceId". For
				// example "Q1,D1\Q2,D2" gives {Q1: D1, Q2: D2}. An entry without exactly one comma
				// is dropped. A repeated queue id makes ToDictionary throw, which the catch below
				// reports.
				Dictionary<string, string> toCreateMap = toCreate.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(s => s.Split(new[] { ',' }))
					.Where(arr => arr != null && arr.Length == 2)
					.ToDictionary(arr => arr[0], arr => arr[1]);

				List<NetMonQueue> printerQueues = this.Context.EnumPrinterQueues<NetMonQueue>(false);
				// Devices come from every spooler in the context, not only from PrintSystem as in
				// GetFIMAssociation.
				List<IHALDevice> printers = this.Context.Spoolers.Values.SelectMany(splr => splr.EnumDevices()).ToList();

				// Both lookups use ordinal, case-sensitive ids. A repeated id keeps the last queue
				// or device enumerated.
				var NetWatchIdToNetMonQueue = new Dictionary<string, NetMonQueue>(printerQueues.Count, StringComparer.Ordinal);
				var spoolDevIdToDevice      = new Dictionary<string, IHALDevice>(printers.Count, StringComparer.Ordinal);

				foreach (NetMonQueue queue in printerQueues)
				{
					NetWatchIdToNetMonQueue[queue.Id] = queue;
				}

				foreach (IHALDevice printer in printers)
				{
					spoolDevIdToDevice[printer.Id] = printer;
				}

				foreach (var kvp in toCreateMap)
				{
					NetMonQueue printerQueue;
					IHALDevice  device;
					// A pair whose queue id or device id is unknown is skipped without any
					// message.
					if (NetWatchIdToNetMonQueue.TryGetValue(kvp.Key, out printerQueue) && spoolDevIdToDevice.TryGetValue(kvp.Value, out device))
					{
						// CreateJobQueue reports failure by returning false, which does not stop
						// the loop over the other pairs.
						CreateJobQueue(printerQueue, device, token);
					}
				}
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetCounters...", ex);
			}
			// This message is logged only when the loop finished without an exception.
			if (Sioux.IsInfo) Sioux.Info("finished importing queues");
		}

		#endregion def public void CreateQueuesFromFIMs(...)
		// ====================
		#region def public bool CreateJobQueue(NetMonQueue netMonQueue, IHALDevice printer, Token token)

		/// <summary>
		/// Convert a NetMon Queue into a JobQueue
		/// </summary>
		public bool CreateJobQueue(NetMonQueue netMonQueue, IHALDevice printer,Token token)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info("Creating JobQueue from NetMonQueue["+netMonQueue.Id+"]");
			}

			// These flags drive the rollback. The old queue is re-added only if it was removed and
			// no new queue reached the context.
			bool queue_deleted = false;
			bool queue_created = false;
			try
			{
				LicenseUsageManager.Registration rd;
				// One "FIR" license unit is taken per queue id before anything changes. If it is
				// refused, the method returns false and leaves the queue as it was.
				rd = this.Context.License.UsageManager.AllocateOne("FIR", netMonQueue.Id, false);
				if (!rd.Granted)
				{
					// license limit reach !
					return false;
				}

				//use configuration file
				ConfigNode config = netMonQueue.ConfigNode;
				// Every edit below goes to this XmlNode. The node is later appended to the queues
				// section, and the new queue is built from it.
				XmlNode myXmlNode = config.Node;

				// Disable the queue if it is enabled
				if (netMonQueue.IsEnabled)
					netMonQueue.Disable(QueueDisabledReason.Reinstall);

				//Create node dynamically into the XmlNode if node searched is not found
				XmlNode checkoutConditionNode = myXmlNode.CreateNodeIfMissing("checkout");
				// The checkout and conditions nodes are created only when absent, so existing
				// content is kept.
				checkoutConditionNode.CreateNodeIfMissing("conditions");

				// pour indiquer au système que l'on a une jobQueue grouped
				{
					// The queue type is always set to USEGROUP, creating the node if needed and
					// overwriting any value it already had.
					XmlNode queueType = KTL.SelectSingleNode(myXmlNode, "queue-type") ?? myXmlNode.CreateNodePath("queue-type"); // Auto insert
					queueType.InnerText = "USEGROUP";
				}

				XmlNode assetsNode = myXmlNode.CreateNodeIfMissing("assets");
				// The install date and admin account come from this moment and from the caller's
				// token.
				assetsNode.CreateNodeIfMissing("install-date", DateTime.Now.ToDateTimeString());
				assetsNode.CreateNodeIfMissing("install-admin", token.Account);

				// The checkout, payments, cost, redirect and backup subtrees are switched to group
				// settings.
				XmlNode tempNode = myXmlNode.CreateNodePath("checkout");
				tempNode.CreateNodeIfMissing("pay-for-printing", "false");
				tempNode.CreateNodeIfMissing("use-group", "true");
				tempNode.CreateNodeIfMissing("conditions");

				tempNode = tempNode.CreateNodePath("payments");
				tempNode.CreateNodeIfMissing("use-group", "true");
				tempNode.CreateNodeIfMissing("use-pmv", "true");

				tempNode = myXmlNode.CreateNodePath("cost");
				tempNode.CreateNodeIfMissing("use-group", "true");

				tempNode = myXmlNode.CreateNodePath("redirect");
				tempNode.CreateNodeIfMissing("force-redirect", "false");
				tempNode.CreateNodeIfMissing("failure-redirect", "false");				

				// remplace le bloc security

				tempNode = myXmlNode.CreateNodePath("security/visibility");
				// Visibility and printing are open to everyone. Administration is rejected unless
				// the user matches the $ROLE_ADMINQUEUES condition. Each job action below accepts
				// the user's own jobs and rejects others'.
				tempNode.SetAttribute("default", "accept");

				tempNode = myXmlNode.CreateNodePath("security/print");
				tempNode.SetAttribute("default", "accept");

				tempNode = myXmlNode.CreateNodePath("security/admin");
				tempNode.SetAttribute("default", "reject");
				tempNode = tempNode.CreateNodePath("cond");
				tempNode.SetAttribute("user", "$ROLE_ADMINQUEUES"); // ROLE ADMIN
				tempNode.SetAttribute("type", "accept");

				tempNode = myXmlNode.CreateNodePath("security/jobs_self");
				tempNode.SetAttribute("default", "accept");
				tempNode = myXmlNode.CreateNodePath("security/jobs_others");
				tempNode.SetAttribute("default", "reject");

				tempNode = myXmlNode.CreateNodePath("security/delete_self");
				tempNode.SetAttribute("default", "accept");
				tempNode = myXmlNode.CreateNodePath("security/delete_others");
				tempNode.SetAttribute("default", "reject");

				tempNode = myXmlNode.CreateNodePath("security/unblock_self");
				tempNode.SetAttribute("default", "accept");
				tempNode = myXmlNode.CreateNodePath("security/unblock_others");
				tempNode.SetAttribute("default", "reject");

				tempNode = myXmlNode.CreateNodePath("security/archive_self");
				tempNode.SetAttribute("default", "accept");
				tempNode = myXmlNode.CreateNodePath("security/archive_others");
				tempNode.SetAttribute("default", "reject");

				tempNode = myXmlNode.CreateNodePath("security/transfert_self");
				tempNode.SetAttribute("default", "accept");
				tempNode = myXmlNode.CreateNodePath("security/transfert_others");
				tempNode.SetAttribute("default", "reject");

				// configure l'emf
				tempNode = myXmlNode.CreateNodePath("queue-config/win32");
				// EMF and CSR settings are written only on the WIN32 print system. A null desired
				// mode is stored as "keep".
				if (this.Context.PrintSystem.Id == "WIN32")
				{
					bool? desiredEmf = Win32Spool.DefaultEmfDesiredMode();
					bool? desiredCsr = Win32Spool.DefaultCsrDesiredMode();
					string emfenabledStr = desiredEmf == null ? "keep" : (desiredEmf == true ? "true" : "false");
					string csrenabledStr = desiredCsr == null ? "keep" : (desiredCsr == true ? "true" : "false");

					tempNode.CreateNodeIfMissing("emf-enabled", emfenabledStr);
					tempNode.CreateNodeIfMissing("csr-enabled", csrenabledStr);
				}

				// other
				tempNode = myXmlNode.CreateNodePath("backup");
				tempNode.CreateNodeIfMissing("use-group", "true");

				// The shared device name is stored, and the shadow name is that name plus "
				// Shadow", the suffix GetFIMAssociation filters on.
				myXmlNode.CreateNodeIfMissing("prn-shared", printer.Name);
				string shadowDeviceId = printer.Name + " Shadow";
				myXmlNode.CreateNodeIfMissing("prn-shadow", shadowDeviceId);

				// clones le devices avec l'emf
				IHALDevice shadowDevice = this.Context.GetDeviceById(shadowDeviceId);
				// An existing valid shadow device is reused as it is, with only a warning logged.
				if (shadowDevice != null && shadowDevice.IsValid)
				{
					// default behaviors, nothing todo !
					if (Sioux.IsWarning) Sioux.Warning("No need to create the shadow device '" + shadowDeviceId + "' because it already exists!");
				}
				else
				{
					// With no spooler-wide EMF default, the clone copies the EMF mode of the
					// shared device, so a shared EMF device gives an EMF shadow.
					bool? useEmfOpt = Win32Spool.DefaultEmfDesiredMode();
					if (!useEmfOpt.HasValue)
						useEmfOpt = printer.IsEMF;
					try
					{
						if (Sioux.IsDebug) Sioux.Debug(string.Format("CloneDevice(shared='{0}', shadow='{1}', keepEmf={2})...", printer.Name, shadowDeviceId, useEmfOpt));
						shadowDevice = this.Context.PrintSystem.CloneDevice(printer, shadowDeviceId, useEmfOpt.Value);
						if (shadowDevice == null || !shadowDevice.IsValid)
						{
							// A null or invalid clone is turned into an exception, so the queue is
							// never replaced without a usable shadow device.
							ThrowHelper.ThrowInvalidOperationException("Cloning of '{0}' failed without any reason", shadowDeviceId);
						}
						if (Sioux.IsInfo) Sioux.Info("Device '" + printer.Name + "' has been cloned into '"+ shadowDeviceId + "' [" + (useEmfOpt.Value ? "EMF" : "RAW") + "]");
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						// Non-fatal clone errors are rethrown as InvalidOperationException. The
						// outer catch then returns false, before the old queue has been touched.
						ThrowHelper.ThrowInvalidOperationException("Failed to clone the device '" + printer.Name + "' ! " + ex.Message);
					}
				}

				// delete directement le queue netmon
				netMonQueue.Delete(false, false);
				// The old queue is removed from the context before it is marked deleted. From here
				// on, a failure makes the catch re-add it.
				this.Context.RemovePrinterQueue(netMonQueue);
				queue_deleted = true;
				// The queues config node is locked while the edited XmlNode is appended. The
				// appended node returned in tempNode is what the new queue is built from.
				lock (Config.GetOrCreateNode("queues"))
				{
					tempNode = Config.AppendChild("queues", myXmlNode);
				}


				//Cree the queue et l'ajoute
				PrinterQueue queue = PrinterQueue.CreateInstance(this.Context, tempNode, false);
				// Once added, the new queue counts as created, so a later failure does not re-add
				// the old one.
				this.Context.AddPrinterQueue(queue, false);
				queue_created = true;

				// warm boot the printerqueue
				queue.WarmBoot(true, false);
				// The queue is warm booted before it is resumed.
				queue.Resume();

				// The config is saved only after the new queue is running.
				Config.SaveIfPending();

				// log  Audit
				this.Context.AuditConfigChanged("New queue '" + queue.Id + "' ('" + queue.Name + "') created", token);

				// The audit entry and this change notice follow the save, and the queue-added
				// event comes last.
				this.Context.Server.ConfigHasChanged("queues", false);

				// Send notification
				this.Context.Notifications.SendQueueAddedEvent(queue);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// error
				if (queue_deleted && !queue_created)
				{
					// Readd previous queue
					this.Context.AddPrinterQueue(netMonQueue, false);
				}
				// Any non-fatal failure, including a failed clone, reports false to the caller
				// instead of throwing.
				return false;
			}

			// Configure OK
			return true;
		}

		#endregion def public bool CreateJobQueue(NetMonQueue netMonQueue, IHALDevice printer, Token token)

		#endregion

	}//CrystalQueue
}
