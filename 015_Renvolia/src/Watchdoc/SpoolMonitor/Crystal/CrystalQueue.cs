using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Serialization;
using Renvolia.Serialization.Csv;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.Win32;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	public partial class CrystalQueue
	{
		public WatchdocContext Context { get; }

		private CrystalAWD Crystal { get; }

		public CrystalQueue(CrystalAWD crystal)
		{
			this.Context = crystal.Context;
			this.Crystal = crystal;
		}

		/// <summary>
		/// Valide l'ID d'une file d'attente.
		/// </summary>
		/// <param name="id">ID à valider</param>
		private static void ValidateQueueId(string id)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			KTL.CheckIsValidXmlId(id);
			// The id is limited to 64 characters.
			if (id.Length > 64)
			{
				ThrowHelper.ThrowArgumentException(nameof(id), "The queue ID cannot be larger than 64 characters!");
			}
			// An ordinal comparison with the invariant upper case rejects any lowercase letter.
			// For example, "Q1" passes and "q1" fails.
			if (!string.Equals(id, id.ToUpperInvariant(), StringComparison.Ordinal))
			{
				ThrowHelper.ThrowArgumentException(nameof(id), "The queue ID must be in UPPERCASE");
			}
		}

		/// <summary>
		/// Valide l'ID d'un groupe de files d'attente.
		/// </summary>
		/// <param name="id">ID à valider (vide: laissé au contrôle de l'appelant)</param>
		private static void ValidateQueueGroupId(string id)
		{
			if (string.IsNullOrEmpty(id)) return;
			KTL.CheckIsValidXmlId(id);
		}

		public void Create(string sessionId, string id, string infos)
		{
			try
			{
				var account = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				Create(account, id, infos);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.Create," + id + ",...", e);
			}
		}

		/// <summary>
		/// Create a new JobQueue (which can be Device, Virtual or Universal)
		/// </summary>
		public void Create(Token token, string id, string infos)
		{
			if (Sioux.IsInfo) { Sioux.Info($"CrystalQueue.Create({id},...) by {token}"); }

#pragma warning disable DF0040 //FQDN usage will make code less readable here.
			try
			{
				// Valider l'ID, comme dans une URL :)
				ValidateQueueId(id);

				// La queue ne doit pas deja exister
				var queue = Context.GetQueue(id, false);
				if (queue != null)
				{
					ThrowHelper.ThrowArgumentException(nameof(id), "The printing queue '" + id + "' already exists!");
				}

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(infos);
				}
				catch (XmlException e)
				{
					throw new ArgumentException("Invalid xml data for new queue '" + id + "': " + e.Message, nameof(infos), e);
				}

				var node = doc.DocumentElement;
				if (node == null || node.Name != "queue")
				{
					throw new ArgumentException("root node 'queue' expected", nameof(infos));
				}

				if (node.GetAttribute("id") != id)
				{
					throw new ArgumentException("parameter 'id' does not match with xml data", nameof(id));
				}

				// Adding mandatory Queue-group field
				var queueGroupId = KTL.GetTag(node, "queue-group");
				ValidateQueueGroupId(queueGroupId);
				if (string.IsNullOrEmpty(queueGroupId))
				{
					throw new ArgumentException("Required field 'queue-group' is missing.");
				}

				var group = Context.GetGroup(queueGroupId, false);
				if (group == null)
				{
					throw new ArgumentException("Failed to add the new printing queue, because it references queue group '" + queueGroupId + "' that does not exist on this server.");
				}

				// Adding mandatory Queue-Type Field
				var queueType = KTL.GetTag(node, "queue-type");
				if (!Enum.TryParse(queueType, true, out QueueType type) || string.IsNullOrEmpty(queueType))
				{
					throw new ArgumentException("Required field 'queue-type' is missing or invalid.");
				}

				// UseGroup is resolved before UseServer, so a UseGroup queue in a group whose type is
				// UseServer ends up with the server's default queue type.
				if (type == QueueType.UseGroup)
				{
					type = group.Type;
				}

				if (type == QueueType.UseServer)
				{
					type = Context.Server.Settings.QueueType;
				}

				// Only Virtual, Universal and Remote groups restrict the queue type; a queue of
				// any resolved type may join a group of another type.
				if (group.Type == QueueType.Virtual && type != QueueType.Virtual)
				{
					throw new InvalidOperationException(
						$"Cannot add queue {id} of type {type} to group {queueGroupId} ('{@group.Name}') because it only host queues of type {nameof(QueueType.Virtual)} !"
					);
				}

				if (group.Type == QueueType.Universal && type != QueueType.Universal)
				{
					throw new InvalidOperationException(
						$"Cannot add queue {id} of type {type} to group {queueGroupId} ('{@group.Name}') because it only host queues of type {nameof(QueueType.Universal)} !"
					);
				}

				if (group.Type == QueueType.Remote && type != QueueType.Remote)
				{
					throw new InvalidOperationException(
						$"Cannot add queue {id} of type {type} to group {queueGroupId} ('{@group.Name}') because it only host queues of type {nameof(QueueType.Remote)} !"
					);
				}

				// checks licence issue 
				var isFim = type == QueueType.NetMon;
				if (isFim)
				{
					if (!this.Context.CanEnableAnotherNetMonQueue)
					{
						throw new SiouxConfigurationException($"Failed to add the new printing queue. You have reached the max limit of {this.Context.License.NetMonCount} FIM(s) authorized by the server license.");
					}
				}
				else
				{
					if (!this.Context.CanEnableAnotherJobQueue)
					{
						throw new SiouxConfigurationException($"Failed to add the new printing queue. You have reached the max limit of {this.Context.License.QueueCount} FIR(s) authorized by the server license.");
					}
				}

				// Force a new guid
				node.SetAttribute("item-guid", Guid.NewGuid().ToString());

				// Set item version
				node.SetAttribute("item-version", 1L);

				// Create range checkout
				var _ = node.CreateNodeIfMissing("checkout").CreateNodeIfMissing("conditions");

				// Adding some assets
				var assetsNode = node.CreateNodeIfMissing("assets");
				_ = assetsNode.CreateNodeIfMissing("install-date", StringConverters.ToDateTimeString(DateTime.Now));
				_ = assetsNode.CreateNodeIfMissing("install-admin", token.Account);

				// NetMon and Universal queues need no input device. Every other type must name an
				// existing, valid prn-shared device.
				if (!isFim && type != QueueType.Universal)
				{
					var deviceInFilename = KTL.GetTag(doc, "/queue/prn-shared");
					if (string.IsNullOrEmpty(deviceInFilename))
					{
						throw new ArgumentException("The input device (prn-shared) must be specified", "/queue/prn-shared");
					}

					var input = this.Context.GetDeviceById(deviceInFilename);
					if (input == null || !input.IsValid)
					{
						throw new ArgumentException("The input device '" + deviceInFilename + "' was not found", "/queue/prn-shared");
					}

					// don't hide shared and use shadows here for virtual and universal
					if (type == QueueType.Virtual)
					{
						// nothing
					}
					else if (type == QueueType.Universal)
					{
						// nothing
					}
					else
					{
						IHALDevice output = null;

						// Pre-create a shadow
						var autoCreateShadowNode = doc.SelectSingleNode("/queue/prn-shadow/@autocreate");
						if (autoCreateShadowNode != null)
						{
							if (StringConverters.ToBoolean(autoCreateShadowNode.InnerText))
							{
								// nom du périphérique de sortie
								var shadowDeviceId = input.Name + " Shadow";
								output = this.Context.GetDeviceById(shadowDeviceId);

								// Rewrite the /queue/prn-shadow content to use the name of the actual shadow device instead of the auto-create flag
								doc.SelectSingleNode("/queue/prn-shadow")!.InnerText = shadowDeviceId;

								if (output?.IsValid == true)
								{
									if (Sioux.IsWarning) { Sioux.Warning("No need to create the shadow device '" + shadowDeviceId + "' because it already exists!"); }
								}
								else
								{
									var emfMode = KTL.GetTag(doc, "/queue/queue-config/win32/emf-enabled");
									var emfDesiredMode = Win32Spool.GetAutoPropertyValue(emfMode, Win32Spool.DefaultEmfDesiredMode());
									// A null desired mode means the configuration leaves EMF on
									// automatic, so the shadow copies the shared device's own EMF
									// mode.
									if (emfDesiredMode is not { } expectedEmf)
									{ // unknown => take it from the original device
										expectedEmf = input.IsEMF == true;
									}

									try
									{
										if (Sioux.IsDebug) { Sioux.Debug($"CloneDevice(shared='{deviceInFilename}', shadow='{shadowDeviceId}', keepEmf={expectedEmf})..."); }
										var spooler = this.Context.GetSpooler(input.PrintingSystem, true);
										output = spooler.CloneDevice(input, shadowDeviceId, expectedEmf);
										if (output == null || !output.IsValid) { throw new InvalidOperationException($"Cloning of '{shadowDeviceId}' failed without any reason"); }

										if (Sioux.IsInfo) { Sioux.Info($"Device '{deviceInFilename}' has been cloned into '{shadowDeviceId}' [{(expectedEmf ? "EMF" : "RAW")}]"); }
									}
									catch (Exception e) when (!e.IsFatalError())
									{
										throw new InvalidOperationException($"Failed to clone the device '{deviceInFilename}' ! {e.Message}", e);
									}
								}
							}

							// remove the autocreate attribute
							doc.SelectSingleNode("/queue/prn-shadow")!.Attributes!.RemoveNamedItem("autocreate");
						}

						if (output == null)
						{ //use the user provided device file
							var deviceOutFilename = KTL.GetTag(doc, "/queue/prn-shadow");
							if (!string.IsNullOrEmpty(deviceOutFilename))
							{
								output = this.Context.GetDeviceById(deviceOutFilename);
								if (output == null || !output.IsValid)
								{
									throw new ArgumentException("The output device '" + deviceOutFilename + "' was not found!", "/queue/prn-shadow");
								}
							}
						}
					}
				}

				// faire une double-vérification: la queue n'a pas été créée entre-temps
				queue = this.Context.GetQueue(id, false);
				if (queue != null)
				{
					throw new InvalidOperationException("The printing queue " + id + " has already been created by another thread!!! This may indicate a timeout in the device driver initialization.");
				}

				// vérifier que le noeud n'existe pas déjà dans la conf, alors que la queue est absente du runtime
				var nodesById = this.Context.ConfigQueues.SelectNodes("queue[@id=\"" + id + "\"]");
				// A config entry can exist without a runtime queue. Proxy and untyped entries are
				// dropped and replaced; any other type stops the creation, because overwriting it
				// could lose a real queue.
				foreach (XmlNode item in nodesById)
				{
					var existingType = KTL.GetTag(item, "queue-type", string.Empty);
					if (string.Equals(existingType, QueueType.Proxy.ToString(), StringComparison.OrdinalIgnoreCase))
					{
						Sioux.Info($"Silently removing previous Proxy Queue entry '{id}', which will be replaced by a new queue of type {type}!");
						// The replaced entry is also unregistered from the proxy queue manager,
						// when one exists.
						this.Context.ClusterManager.ProxyQueueManager?.UnRegisterQueue(id);
						item.ParentNode?.RemoveChild(item);
					}
					else if (string.Equals(existingType, string.Empty, StringComparison.OrdinalIgnoreCase))
					{
						if (Sioux.IsWarning) { Sioux.Warning("Something wrong may have occured when removing Queue entry '" + id + "'. Replacing queue entry..."); }

						Sioux.Info($"Silently removing previous Queue entry '{id}' of unknown type, which will be replaced by a new queue of type {type}!");
						this.Context.ClusterManager.ProxyQueueManager?.UnRegisterQueue(id);
						item.ParentNode?.RemoveChild(item);
					}
					else
					{
						throw new InvalidOperationException("The printing queue " + id + " already exists in the configuration with type '" + existingType + "'), but is not visible by the runtime!!! This may indicate a corruption or de-synchronization between the service and the configuration file!");
					}
				}

				XmlNode newXmlNode;
				// Appends to the shared queues node are serialized on that node.
				lock (Config.GetOrCreateNode("queues"))
				{
					newXmlNode = Config.AppendChild("queues", node);
				}

				queue = PrinterQueue.CreateInstance(this.Context, newXmlNode, false);
				// On registration failure both the appended XML node and the runtime queue are
				// removed before rethrowing. Config.Save runs only after success, so nothing of
				// the failed queue is written to disk.
				try
				{
					this.Context.AddPrinterQueue(queue, false);
				}
				catch (Exception)
				{
					Sioux.Warning("Failed to register new printing queue " + id + "! The XML configuration will be rolled back to the previous state.");

					newXmlNode.ParentNode?.RemoveChild(newXmlNode);

					this.Context.RemovePrinterQueue(queue);
					throw;
				}

				// The queue is started before the config is saved, audited and announced, so
				// listeners of the added event see a running queue.
				queue.WarmBoot(true, false);

				queue.Resume();

				Config.Save();

				this.Context.AuditConfigChanged("New queue '" + id + "' ('" + queue.Name + "') created", token);

				this.Context.Server.ConfigHasChanged("queues", false);

				this.Context.Notifications.SendQueueAddedEvent(queue);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.Create," + id + ",...", e);
			}
#pragma warning restore DF0040
		}

		/// <summary>
		/// Créée une nouvelle queue de type net-monitoring (Face Avant) A PARTIR D'UN XML ENTIER,
		/// utilisé pour restaurer une queue existante à partir d'une sauvegarde
		/// </summary>
		public string CreateNetMon(string sessionId, string id, string infos)
		{
			try
			{
				//On vérifie si l'ID de la Face est valide
				if (string.IsNullOrEmpty(id))
				{
					id = null; // will be auto-generated
				}
				else
				{
					ValidateQueueId(id);
				}

				var account = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) { Sioux.Info($"CrystalQueue.CreateNetMon({id},...) by {account}"); }

#pragma warning disable DF0040 //FQDN usage will make code less readable here.
				// La queue ne doit pas deja exister
				if (id != null)
				{
					var queue = this.Context.GetQueue(id, false);
					if (queue != null)
					{
						ThrowHelper.ThrowArgumentException(nameof(id), "The printing queue '" + id + "' already exists!");
					}
				}

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(infos);
				}
				catch (XmlException e)
				{
					throw new ArgumentException("Invalid xml data for new queue '" + id + "': " + e.Message, nameof(infos), e);
				}

				return InternalCreateNetMonQueue(id, doc, account, false, false);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.CreateNetMon," + id + ",...", e);
			}
#pragma warning restore DF0040
		}

		/// <summary>
		/// Crée toutes les FIM fournies dans le fichier CSV
		/// </summary>
		public string CreateNetMonFromCsv(string session_id, byte[] csv, string csvTarget, bool returnReport)
		{
			// The bytes are always decoded as UTF-8, whatever encoding the file was saved in.
			return CreateNetMonFromCsv(session_id, Encoding.UTF8.GetString(csv), csvTarget, returnReport);
		}

		/// <summary>
		/// Crée toutes les FIM fournies dans le fichier CSV
		/// </summary>
		public string CreateNetMonFromCsv(string session_id, string csv, string csvTarget, bool returnReport)
		{
			try
			{
				var account = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo) { Sioux.Info($"CrystalQueue.CreateNetMonFromCsv(...) by {account}"); }

				// An unknown or empty csvTarget falls back to a fixed default target instead of
				// failing.
				if (!Enum.TryParse(csvTarget, true, out CsvTarget target))
				{
					target = CsvTarget.Lexmark;
				}

				CsvNetMonQueueImporter parser;
				try
				{
					parser = CsvNetMonQueueImporter.ParseLazy(this.Context, csv, target);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// Without a report the caller gets the plain status "ParseError". With a
					// report the exception goes to ReportError.
					if (!returnReport) { return "ParseError"; }

					throw;
				}

				var report = new StringBuilder();
				var queues = parser.GetNetMonQueues(report);
				var successCount = 0;

#pragma warning disable DF0040 //FQDN usage will make code less readable here.
				for (var i = 0; i < queues.Count; i++)
				{
					// A null entry counts toward the ImportError total and is not created.
					if (queues[i] == null)
					{
						++successCount;
						continue;
					}

					var queueInfoNode = queues[i].SelectSingleNode("queue")!;
					var id = queueInfoNode.GetAttribute("id");

					try
					{
						// The fourth argument is true for every row except the last one.
						this.InternalCreateNetMonQueue(id!, queues[i], account, i != queues.Count - 1, false);
						var success = $"Line #{i} successfully imported";
						if (Sioux.IsInfo) { Sioux.Info(success); }
						report.AppendLine(success);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						var failure = $"ERROR Line #{i + 2}: Could not import FIM due to {e.Message}";
						if (Sioux.IsInfo) { Sioux.Info("NetMon queue " + failure); }
						report.AppendLine(failure);
						++successCount;
					}
				}
#pragma warning restore DF0040

				if (returnReport) { return report.ToString(); }

				// successCount grows on null entries and on failed rows, so "OK" means no row was
				// skipped. For example, 2 failures out of 10 rows give "ImportError 2/10".
				return successCount == 0 ? "OK" : "ImportError " + successCount + "/" + queues.Count;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.CreateNetMonFromCsv...", e);
			}
		}

		/// <summary>
		/// Créée une nouvelle queue de type net-monitoring (Face Avant) A PARTIR D'UNE ADRESSE IP
		/// Cette fonction initialise suffisement de champs pour démarrer le NetMon.
		/// </summary>
		/// <returns>Id de la queue</returns>
		public string CreateOrUpdateNetMonFromAddress(string session_id, string ipAddress, string id, string snmpKey, string group, string geosite)
		{
			try
			{
				//On vérifie si la session est valide
				var account = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo) { Sioux.Info($"CrystalQueue.CreateNetMonFromAddress({ipAddress},***,{group}) by {account}"); }

				if (string.IsNullOrEmpty(ipAddress))
				{
					throw new ArgumentNullException(nameof(ipAddress));
				}

				if (!System.Net.IPAddress.TryParse(ipAddress, out var parsedIpAddress))
				{
					throw new ArgumentException("Invalid IP address '" + ipAddress + "'", nameof(ipAddress));
				}

				//il faut vérifier que le geosite fourni par le client existe, sinon on le crée car ce champ joue lui aussi le role d'un filtre de visibilité des queues.
				geosite = this.Context.GeoSitesManager.GetOrCreateGeositeIfMissing(geosite);


				var ipAsText = parsedIpAddress.ToString();

				var queue = this.Context.GetQueueByIpAddress(ipAsText);
				//si la queue existe deja, on met a jour les parametres en fonction des inputs.
				if (queue != null)
				{
					var isDirty = false;
					var oldSnmpReadCommunity = queue.ConfigNode.GetString("device-infos/device-snmp-read-community", CommonSnmpConnection.DefaultReadCommunity);
					// An empty key keeps the stored community. Case-only differences are not
					// treated as a change.
					if (!string.IsNullOrEmpty(snmpKey) && !snmpKey.Equals(oldSnmpReadCommunity, StringComparison.InvariantCultureIgnoreCase))
					{
						queue.ConfigNode.SetString("device-infos/device-snmp-read-community", snmpKey);
						isDirty = true;
					}

					if (!string.IsNullOrEmpty(group) && !queue.GroupId.Equals(group, StringComparison.InvariantCultureIgnoreCase))
					{
						queue.ConfigNode.SetString("queue-group", group);
						isDirty = true;
					}

					if (!queue.GeoSiteId.Equals(geosite, StringComparison.InvariantCultureIgnoreCase))
					{
						queue.ConfigNode.SetString("geosite-id", geosite); //the provided site already got created if missing (see first step of this method).
						isDirty = true;
					}

					// The node is edited in place, so the cached state and the index are refreshed
					// to make the running queue reflect it. The save is deferred.
					if (isDirty)
					{
						Config.SaveLater();
						queue.ResetInternalCache(true);
						this.Context.Reindex(queue.Id);
					}

					// An existing queue keeps its id; the id argument is ignored on update.
					return queue.Id;
				}

				//sinon, on crée une queue a partir du template avec les parametres en inputs.
#region set default parameters for a newly created NetMon queue

				group = GetNetMonQueueGroupOrDefault(group);

				if (string.IsNullOrEmpty(id))
				{
					id = GetNetMonQueueIdFromAddress(ipAsText);
				}

				// The device name of a new queue is its IP text.
				var deviceName = ipAsText;
				
				// the other parameters are not mandatory, most are filled when the queue is running
				// - ip address is very likely known
				// - group might not exist the user never defined one, so we might need to fallback
				// - geosite might not exists the user never defined one, so we need to create it on the fly, if provided 

				string manufacturer = null;
				string version = null;
				string serialNumber = null;
				if (string.IsNullOrEmpty(snmpKey))
				{
					// The default community applies only to newly created queues.
					snmpKey = "public";
				}
				#endregion

				var sb = new StringBuilder();
				OutputNetMonQueueTemplate(sb, id, deviceName, manufacturer, group, version, ipAsText, snmpKey, serialNumber, geosite);

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(sb.ToString());
				}
				catch (XmlException e)
				{
					throw new InvalidOperationException($"Invalid xml data for new NetMon queue from address '{ipAddress}': {e.Message}", e);
				}

				InternalCreateNetMonQueue(id, doc, account, false, false);

				return id;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.CreateNetMonFromAddress," + ipAddress + ",***," + group, e);
			}
		}

		public bool RepairQueue(string sessionId, string id)
		{
			try
			{
				Contract.NotNullOrEmpty(id, nameof(id));
				// The id length and case checks are repeated here; there is no XML-id check.
				if (id.Length > 64)
				{
					throw new ArgumentException("The queue ID cannot be larger than 64 characters!", nameof(id));
				}
				if (!string.Equals(id, id.ToUpperInvariant(), StringComparison.Ordinal))
				{
					throw new ArgumentException("The queue ID must be in UPPERCASE", nameof(id));
				}

				var user = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) { Sioux.Info($"CrystalQueue.RepairQueue({id}) by {user}"); }

				//check if user has admin queue or system privilege...
				if (!this.Context.Filters.CheckRole(user, "$ROLE_ADMINQUEUES") &&
					!this.Context.Filters.CheckRole(user, "$ROLE_ADMINSYSTEM") &&
					!string.Equals(user.AuthorityId, "SYSTEMAUTH", StringComparison.Ordinal)
				)
				{
					if (Sioux.IsInfo) { Sioux.Info("User: '" + user.FullName + "' does not have the role: '$ROLE_ADMINQUEUES' or '$ROLE_ADMINSYSTEM' in order to access: '$RepairQueue'."); }

					throw new InvalidOperationException(Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(user?.Culture, false).GetMessage("security/access/denied"));
				}

				var queue = this.Context.GetQueue(id, false);
				if (queue == null)
				{
					throw new ArgumentException("The printing queue '" + id + "' does not exist!", nameof(id));
				}

				// Visibility is checked after the queue is found, so an admin cannot repair a
				// queue outside their scope.
				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, user);

				switch (queue.Type)
				{
					case QueueType.Win32:
					case QueueType.Cups:
						// An enabled queue is not inspected. It is only rebooted, and true is
						// returned.
						if (queue.IsEnabled)
						{
							if (Sioux.IsInfo) { Sioux.Info("No need to repair queue " + queue.Name + " (" + queue.Id + "), but will restart it just in case..."); }

							queue.Reboot();
							return true;
						}
						else
						{
							var q = queue as JobQueue;
							if (q == null)
							{
								throw new InvalidOperationException(
									$"The queue '{queue.Name}' ({queue.Id}) of type {queue.Type} cannot be repaired: Invalid internal state (does not inherit from JobQueue)"
								);
							}

							var inputDev = q.Input;
							var outputDev = q.Output;

							//check for orphan SHARED device without output
							if (inputDev != null && !inputDev.IsMissing)
							{
								if (outputDev == null || outputDev.IsMissing)
								{
									//Nothing found, trying to auto create a device

									//create a 'shadow' device
									var cfg = q.ConfigNode;
									var auto = Win32Spool.GetAutoPropertyValue(cfg.GetString("queue-config/win32/emf-enabled"), Win32Spool.DefaultEmfDesiredMode());
									var shared = inputDev.Name;
									var shadow = shared + " Shadow";
									try
									{
										// With EMF on automatic the clone copies the shared
										// device's mode. Otherwise the configured mode wins, and a
										// mismatch is only logged.
										if (auto == null) { auto = inputDev.Device.IsEMF; }
										else
										{
											var sharedMode = inputDev.Device.IsEMF;
											if (sharedMode != auto) { Sioux.Warning("The orphan Shared device '" + inputDev.Device.Name + "' EMF mode is different than expected!"); }
										}

										if (Sioux.IsDebug) { Sioux.Debug($"CloneDevice(shared='{shared}', shadow='{shadow}', keepEmf={auto})..."); }
										var spooler = this.Context.GetSpooler(inputDev.Device.PrintingSystem, true);
										var hde = spooler.CloneDevice(inputDev.Device, shadow, auto.Value);
										if (hde == null) { throw new InvalidOperationException("Cloning of '" + shadow + "' failed without any reason"); }
									}
									catch (Exception e) when (!e.IsFatalError())
									{
										throw new InvalidOperationException("Failed to clone the device '" + shared + "': " + e.Message, e);
									}

									//remove any reference of missing redirection target
									var changed = false;
									var configNode = queue.ConfigNode;
									var deadRedirections = configNode.SelectNodes("redirect/targets/target");
									// Dead redirections are cleaned only on this repair path,
									// after the shadow clone has succeeded.
									foreach (XmlNode redirect in deadRedirections.Cast<XmlNode>())
									{
										var target = KTL.GetAttribute(redirect, "queue");
										// Targets starting with "$" are pseudo queues with no
										// runtime queue, so they are never removed as dead.
										if (target != null && !target.StartsWith("$", StringComparison.Ordinal))
										{
											if (this.Context.GetQueue(target, false) == null)
											{
												if (Sioux.IsInfo) { Sioux.Info($"Removing dead target '{target}' form redirection list of queue '{queue}'"); }
												// remove
												lock (redirect.ParentNode!)
												{
													redirect.ParentNode.RemoveChild(redirect);
												}
												changed = true;
											}
										}
									}
									// The save is deferred; the queue is rebooted right away with
									// the in-memory config.
									if (changed)
									{
										Config.SaveLater();
									}

									queue.Reboot();

									// Reboot does not guarantee the device is ready, so the queue
									// is resumed only when it reports Ready.
									if (queue.Status == HALDeviceStatus.Ready) { queue.Resume(); }

									if (Sioux.IsInfo)
									{
										Sioux.Info($"The queue {queue.Id} ('{queue.Name}') has been repaired and should now be running again");
									}
									return true;
								}
							}

							if (Sioux.IsWarning) { Sioux.Warning("Sorry, doesn't know how to repair queue " + queue.Id + " ('" + queue.Name + "')"); }

							return false;
						}
					case QueueType.NetMon:
						return false;
					default:
						if (Sioux.IsInfo) { Sioux.Info("There is nothing to be done for queue " + queue.Id + " of type " + queue.Type); }
						return false;
				}
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.RepairQueue," + id, e);
			}
		}

		/// <summary>Update the list of redirection targets</summary>
		/// <param name="id">Id of the queue whose redirection should be updated</param>
		/// <param name="target">Id of the target (either another queue, or a pseudo queue)</param>
		/// <param name="command">Command: add|primary|remove|test</param>
		/// <param name="batch">If true, do not save to disk immediately (use this to update multiple targets at once)</param>
		/// <returns>
		/// For all commands except 'test', returns True if the list as been modified (with, or without saving it to disk)
		/// For 'test', returns True, if the target is present and enabled, or False if not.
		/// </returns>
		public bool UpdateRedirectionTargets(string sessionId, string id, string target, string command, bool batch)
		{
			try
			{
				Contract.NotNullOrEmpty(id, nameof(id));
				Contract.NotNullOrEmpty(command, nameof(command));

				if (id.Length > 64)
				{
					throw new ArgumentException("The queue ID cannot be larger than 64 characters!", nameof(id));
				}
				if (!string.Equals(id, id.ToUpperInvariant(), StringComparison.Ordinal))
				{
					throw new ArgumentException("The queue ID must be in UPPERCASE", nameof(id));
				}

				var account = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo)
				{ Sioux.Info($"CrystalQueue.UpdateRedirectionTargets({id}, {target}, {command}, {batch}) by {account}"); }

				var queue = this.Context.GetQueue(id, false);
				if (queue == null)
				{
					throw new ArgumentException("The printing queue '" + id + "' does not exist!", nameof(id));
				}

				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, account);

				var jobQueue = queue as JobQueue;
				if (jobQueue == null)
				{
					throw new NotSupportedException($"The printing queue '{id}' of type '{queue.Type}' does not support redirections");
				}

				var dirty = false;
				var configNode = queue.ConfigNode;
				// Only the first target whose queue attribute matches exactly (ordinal,
				// case-sensitive) is considered.
				var targetNode = configNode.SelectNodes("redirect/targets/target").Cast<XmlNode>().FirstOrDefault(candidate => string.Equals(KTL.GetAttribute(candidate, "queue"), target, StringComparison.Ordinal));

				// Commands are matched case-insensitively.
				switch (command.ToLowerInvariant())
				{
					case "remove":
					{
						// Removing an absent target is a no-op and returns false.
						if (targetNode?.ParentNode != null)
						{
							// target already exits => remove it
							lock (targetNode.ParentNode)
							{
								targetNode.ParentNode.RemoveChild(targetNode);
							}
							dirty = true;
						}
						break;
					}
					case "add":
					{
						// An existing entry is never duplicated or moved. It is only re-enabled if
						// it was disabled.
						if (targetNode != null)
						{
							//already here
							if (!targetNode.GetAttributeBool("enabled"))
							{
								Sioux.Debug("Re-enabled Queue " + target + " as a redirection target of queue " + id);
								targetNode.SetAttribute("enabled", true);
								dirty = true;
							}
							else
							{
								Sioux.Debug("Queue " + target + " is already a redirection target of queue " + id);
							}
							break;
						}
						// add to end of targets list...
						Sioux.Info("Adding " + target + " as a possible redirection target of queue " + id);
						configNode = queue.ConfigNode;
						var targets = configNode.Node.CreateNodeIfMissing("redirect/targets");
						targetNode = targets.OwnerDocument!.CreateElement("target");
						targetNode.SetAttribute("queue", target);
						targetNode.SetAttribute("enabled", true);
						targets.AppendChild(targetNode);
						dirty = true;
						break;
					}
					case "primary":
					{
						if (targetNode != null)
						{
							if (targetNode != targetNode.ParentNode!.FirstChild)
							{
								// not the first item => move to front..
								Sioux.Info("Setting " + target + " as the primary redirection target of queue " + id);
								// InsertBefore moves the existing node, so the target keeps a
								// single entry in the list.
								targetNode.ParentNode.InsertBefore(targetNode, targetNode.ParentNode.FirstChild);
								dirty = true;
							}
							else
							{
								Sioux.Debug("Queue " + target + " is already the primary redirection target of queue " + id);
							}
							// make sure it is enabled
							if (!targetNode.GetAttributeBool("enabled"))
							{
								Sioux.Debug("Re-enabled Queue " + target + " as a redirection target of queue " + id);
								targetNode.SetAttribute("enabled", true);
								dirty = true;
							}
						}
						else
						{
							Sioux.Info("Adding " + target + " as the primary redirection target of queue " + id);
							configNode = queue.ConfigNode;
							var targets = configNode.Node.CreateNodeIfMissing("redirect/targets");
							targetNode = targets.OwnerDocument!.CreateElement("target");
							targetNode.SetAttribute("queue", target);
							targetNode.SetAttribute("enabled", true);
							targets.InsertBefore(targetNode, targets.FirstChild);
							dirty = true;
						}

						break;
					}
					case "test":
					{
						// test returns before the save step and never changes the list.
						return targetNode != null && targetNode.GetAttributeBool("enabled");
					}
					default:
						throw new ArgumentException("Command '" + command + "' is not supported", nameof(command));
				}

				if (dirty)
				{
					// In batch mode the save is deferred, so many updates write the file once. The
					// return value still reports the in-memory change.
					if (batch)
					{
						Config.SaveLater();
					}
					else
					{
						Config.Save();
					}
				}

				return dirty;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.UpdateRedirectionTargets,{id},{target},{command},{batch}", e);
			}
		}
	}
}
