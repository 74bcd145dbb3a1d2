/*
 * Builds the description that clients receive for a print queue: Win32 driver-store data,
 * server-side PDF spooling support, redirection sources, and two capability models, all hashed
 * into an ETag. GetDeviceDescriptor checks a per-culture cache and, on a miss, calls
 * ComputeDeviceDescriptor. That method gathers platform properties, awaits both capability
 * builders, hashes the result and stores it in the cache. Driver-store properties are either
 * rebuilt from a DriverStore lookup keyed by the queue's configured driver and model, or read back
 * from the "driver-store-properties" config node written by an earlier rebuild. Only Spooler,
 * HostSpooler, VPrintToSpool and VPrinter queues get driver-store data. State shared across calls
 * lives in m_config, m_cacheDeviceDescriptors and m_platformTags, and lock(this) guards the cache
 * and tag parsing.
 */
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.Globalization.Wml;
using Renvolia.IO.Hashing;
using Renvolia.Security;
using Renvolia.Serialization.Json;
using Renvolia.SpoolEditing.IppAttributes.Models;
using Renvolia.Tools;
using Renvolia.Watchdoc.Abstractions.PrintApi.Common;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.SpoolMonitor.API;
using Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates;
using Renvolia.Watchdoc.Tags;
using Renvolia.Web;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.Queues
{

	public abstract partial class PrinterQueue : IPrinterQueue, IReplicableItem
	{

		/// <summary>
		/// Win32Platform-v2.0
		/// </summary>
		private bool TryGetDriverModelDescription(out ModelDescription driver, out ModelInfos model)
		{
			// Only the four spooler-backed queue types can map to a driver; every other type sets
			// both outputs to null and returns false.
			switch (this.OriginalQueueType)
			{
				case QueueType.Spooler:
				case QueueType.HostSpooler:
				case QueueType.VPrintToSpool:
				case QueueType.VPrinter:
					string driverName;
					string driverVersion;
					string modelName;
					// Universal queues keep their driver identity under "platform/win32" with key
					// "driver-name", other queues under "assets" with key "driver". A missing node
					// ends the lookup with false before the store is queried.
					var uq = this as UniversalQueue;
					if (uq != null)
					{
						var win32Node = this.m_config.GetConfigNode("platform/win32");
						if (!win32Node.Exists)
						{
							driver = null;
							model = null;
							return false;
						}
						driverName = win32Node.GetString("driver-name");
						driverVersion = win32Node.GetString("driver-version");
						modelName = win32Node.GetString("model");
						model = new ModelInfos()
						{
							DriverName = driverName,
							DriverVersion = driverVersion,
							ModelName = modelName
						};
					}
					else
					{
						var assets = this.m_config.GetConfigNode("assets");
						if (!assets.Exists)
						{
							driver = null;
							model = null;
							return false;
						}
						driverName = assets.GetString("driver");
						driverVersion = assets.GetString("driver-version");
						modelName = assets.GetString("model");
						model = new ModelInfos()
						{
							DriverName = driverName,
							DriverVersion = driverVersion,
							ModelName = modelName
						};
					}

					// model is always set by this point, so the caller receives it even when the
					// store finds no match.
					driver = this.Context.DriverStore.GetModelDescription(model, new StringBuilder());

					// A failed lookup only logs a warning; the false result comes from the final
					// driver != null check.
					if (driver == null)
					{
						if (Sioux.IsWarning)
							Sioux.Warning($"Queue[{this.Id}] - Failed to retrieve driver in DriverStore from inputs: {model}. <Driver-Store-Properties> node will be blank. This queue will be unusable in WUP. Add Driver '{model.DriverName}', preferably in version '{model.DriverVersion}' in DriverStore, and try again.");
					}
					break;

				default:
					driver = null;
					model = null;
					return false;
			}

			return driver != null;
		}

		protected bool TryGetDriverStorePropertiesImpl(out Win32PlatformProperties driverStoreProperties, out DeviceResources resources, bool forceRefresh = false)
		{
			var type = this.OriginalQueueType;
			switch (type)
			{
				case QueueType.Spooler:
				case QueueType.HostSpooler:
				case QueueType.VPrintToSpool:
				case QueueType.VPrinter:
				{
					var configNode = m_config.WrapSubConfigNodeUnsafe("driver-store-properties", true);

					var lastRefreshDate = Context.DriverStore.LastModifiedUTC;
					// A node without a @LastModifiedUtc attribute yields DateTime.MinValue and
					// forces a rebuild. For example, if the store changed at 10:00 and the stamp
					// reads 09:00 the node is rebuilt, while a stamp of 11:00 sends the call to
					// the read-back branch.
					var platformLastModified = configNode.GetDate("@LastModifiedUtc", DateTime.MinValue);
					if (platformLastModified == DateTime.MinValue || platformLastModified < lastRefreshDate || forceRefresh)
					{
						// Without an initialised store nothing can be rebuilt, so false is
						// returned and the config node is left untouched.
						if (!Context.DriverStore.IsInit)
						{
							driverStoreProperties = default;
							resources = default;
							return false;
						}

						if (this.TryGetDriverModelDescription(out var driver, out ModelInfos model))
						{
							if (Sioux.IsInfo)
								Sioux.Info("Refreshing driver-store-properties config node for queue '" + this.Id + "'.");

							var platformNode = this.m_config.GetOrCreateNode("driver-store-properties");

							// The Id joins the package id and model id with a hyphen: PackageId
							// "pkg1" and Id "m7" give "pkg1-m7". The protocol version and package
							// type are fixed values.
							driverStoreProperties = new Win32PlatformProperties
							{
								Id = driver.PackageId + "-" + driver.Id,
								DownloadProtocolVersion = "0.1",
								ConfigMode = driver.ConfigType,
								DriverPackage = "driver_64",
							};

							// Driver64 exists only when the driver has a package id. At most one
							// of ConfigDat or ConfigXml is built, depending on ConfigType, and any
							// other value yields neither. Doubled braces in the interpolated URIs
							// emit a literal "{SERVER}" placeholder, and the ids are URL-encoded.
							resources = new DeviceResources
							{
								Driver64 = driver.PackageId == null ? null : new DriverResource
								{
									Id = driver.PackageId,
									Checksum = driver.ArchiveChecksum,
									DriverName = model.DriverName,
									DriverVersion = model.DriverVersion,
									FileSize = driver.PackageSize,
									PathToInf = driver.PathToInf,
									Signature = new Signature { HasCatalog = false },
									Type = "driver_64",
									Uris = new[]
									{
										$"{{SERVER}}/api/2.0/pnp/driverstore-dl-package?driverId={UrlEncoding.EncodeData(driver.PackageId)}"
									},
									CatalogUris =  new[]
									{
										driver.CatPath
									}
								},
								ConfigDat = driver.ConfigType != "config_dat" ? null : new ConfigResource
								{
									Id = driver.Id,
									Checksum = driver.ModelFileCheckSum,
									FileSize = driver.ModelFileSize,
									Signature = new Signature
									{
										HasCatalog = false,
										IsSecure = false,
										Size = -1L,
										Checksum = null
									},
									Type = "config_dat",
									Uris = new[]
									{
										$"{{SERVER}}/api/2.0/pnp/driverstore-dl-config?configId={UrlEncoding.EncodeData(driver.Id)}&type=config_dat"
									}
								},
								ConfigXml = driver.ConfigType != "config_xml" ? null : new ConfigResource
								{
									Id = driver.Id,
									Checksum = driver.ModelFileCheckSum,
									FileSize = driver.ModelFileSize,
									Signature = new Signature
									{
										HasCatalog = false,
										IsSecure = false,
										Size = -1L,
										Checksum = null
									},
									Type = "config_xml",
									Uris = new[]
									{
										$"{{SERVER}}/api/2.0/pnp/driverstore-dl-config?configId={UrlEncoding.EncodeData(driver.Id)}&type=config_xml"
									}
								},
							};

							// The read-back branch below reads these attributes by the same names,
							// so a renamed attribute must be renamed in both places.
							platformNode.SetAttribute("Id", driverStoreProperties.Id);
							platformNode.SetAttribute("DownloadProtocolVersion", driverStoreProperties.DownloadProtocolVersion);
							platformNode.SetAttribute("PackageId", resources.Driver64?.Id);
							platformNode.SetAttribute("PackageChecksum", resources.Driver64?.Checksum);
							platformNode.SetAttribute("PathToInf", resources.Driver64?.PathToInf);
							platformNode.SetAttribute("DriverName", resources.Driver64?.DriverName);
							platformNode.SetAttribute("DriverVersion", resources.Driver64?.DriverVersion);
							platformNode.SetAttribute("ConfigId", driver.Id);
							platformNode.SetAttribute("ConfigChecksum", driver.ModelFileCheckSum);
							platformNode.SetAttribute("ConfigMode", driverStoreProperties.ConfigMode);
							platformNode.SetAttribute("DriverPackage", driverStoreProperties.DriverPackage);
							platformNode.SetAttribute("PackageFileSize", driver.PackageSize);
							platformNode.SetAttribute("ConfigFileSize", driver.ModelFileSize);
							platformNode.SetAttribute("IsSecure", driver.IsSecure);
							Config.SaveLater();
						}
						else
						{
							// On failure only the time is stamped. Later calls then take the
							// read-back branch until DriverStore.LastModifiedUTC passes this
							// stamp, so the lookup is not retried on every call. That branch
							// returns true with whatever attributes the node holds.
							var platformNode = m_config.GetOrCreateNode("driver-store-properties");
							platformNode.SetAttribute("LastModifiedUtc", DateTime.UtcNow);
							Config.SaveLater();

							driverStoreProperties = null;
							resources = null;
							return false;
						}
					}
					else
					{
						// Rebuilds the same shapes from stored attributes without querying the
						// driver store.
						driverStoreProperties = new Win32PlatformProperties
						{
							Id = configNode.GetString("@Id"),
							DownloadProtocolVersion = configNode.GetString("@DownloadProtocolVersion"),
							DriverPackage = configNode.GetString("@DriverPackage"),
						};
						var driverStorePackageId = configNode.GetString("@PackageId");
						var driverStoreConfigId = configNode.GetString("@ConfigId");
						// ConfigMode is read once with a "config_dat" default and once without
						// one. With ConfigId "m7" and no ConfigMode, the mode is config_dat. With
						// ConfigMode "config_xml" it is config_xml. Without a ConfigId the mode is
						// "none" and no config resource is built.
						var driverStoreConfigIdDat = configNode.GetString("@ConfigMode", "config_dat");
						var driverStoreConfigIdXml = configNode.GetString("@ConfigMode");
						var configDat = driverStoreConfigId != null && driverStoreConfigIdDat == "config_dat";
						var configXml = driverStoreConfigId != null && driverStoreConfigIdXml == "config_xml";
						driverStoreProperties.ConfigMode = configDat ? "config_dat" : configXml ? "config_xml" : "none";
						// When no catalog size is stored, -1 is used, giving HasCatalog false and
						// null CatalogUris. Any positive size adds the catalog download URI.
						long fileSizeCatalog = configNode.GetLong("@CatalogFileSize", -1);
						resources = new DeviceResources
						{
							Driver64 = driverStorePackageId == null ? null : new DriverResource
							{
								Id = driverStorePackageId,
								Type = "driver_64",
								DriverName = configNode.GetString("@DriverName"),
								DriverVersion = configNode.GetString("@DriverVersion"),
								Checksum = configNode.GetString("@PackageChecksum"),
								FileSize = configNode.GetInt("@PackageFileSize"),
								PathToInf = configNode.GetString("@PathToInf"),
								Signature = new Signature
								{
									HasCatalog = fileSizeCatalog > 0,
									IsSecure = configNode.GetBoolean("@IsSecure", false),
									Size = fileSizeCatalog,
									Checksum = configNode.GetString("@CatalogChecksum")
								},
								Uris = new[]
								{
									$"{{SERVER}}/api/2.0/pnp/driverstore-dl-package?driverId={UrlEncoding.EncodeData(driverStorePackageId)}"
								},
								CatalogUris = fileSizeCatalog <= 0 ? null : new[]
								{
									$"{{SERVER}}/api/2.0/pnp/driverstore-dl-cat?driverId={UrlEncoding.EncodeData(driverStorePackageId)}"
								}
							},
							ConfigDat = !configDat ? null : new ConfigResource
							{
								Id = driverStoreConfigId,
								Type = "config_dat",
								Checksum = configNode.GetString("@ConfigChecksum"),
								FileSize = configNode.GetInt("@ConfigFileSize"),
								Signature = new Signature
								{
									HasCatalog = false,
									IsSecure = false,
									Size = -1L,
									Checksum = null
								},
								Uris = new[]
								{
									$"{{SERVER}}/api/2.0/pnp/driverstore-dl-config?configId={UrlEncoding.EncodeData(driverStoreConfigId)}&type=config_dat"
								}
							},
							ConfigXml = !configXml ? null : new ConfigResource
							{
								Id = driverStoreConfigId,
								Type = driverStoreConfigIdXml ?? "config_xml",
								Checksum = configNode.GetString("@ConfigChecksum"),
								FileSize = configNode.GetInt("@ConfigFileSize"),
								Signature = new Signature
								{
									HasCatalog = false,
									IsSecure = false,
									Size = -1L,
									Checksum = null
								},
								Uris = new[]
								{
									$"{{SERVER}}/api/2.0/pnp/driverstore-dl-config?configId={UrlEncoding.EncodeData(driverStoreConfigId)}&type=config_xml"
								}
							},
						};

					}
					// Both the rebuild path and the read-back path end here and report success.
					return true;
				}

				default:
					driverStoreProperties = null;
					resources = null;
					return false;
			}
		}

		private TagEvaluator GetPlatformTags()
		{
			// The tags are parsed on first use and then reused. Later edits to "platform/tags"
			// have no effect while m_platformTags holds a value.
			return this.m_platformTags ?? (this.m_platformTags = ComputePlatformTags());
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual TagEvaluator ComputePlatformTags()
		{
			lock (this)
			{
				// If no "platform/tags" setting exists, "*" is parsed instead.
				return TagEvaluator.Parse(this.m_config.GetString("platform/tags", "*"));
			}
		}

		public bool IsAvailableOnPlatform(string platform)
		{
			// Wildcards return before the tags are parsed. "ANY" also matches, because the
			// comparison ignores case.
			if (platform == "*" || string.Equals(platform, "any", StringComparison.InvariantCultureIgnoreCase))
				return true;

			// A null or blank platform name is treated as "*".
			return this.GetPlatformTags().Match(string.IsNullOrWhiteSpace(platform) ? "*" : platform);
		}

		/// <summary>Generate an ETag for a device descriptor</summary>
		/// <param name="desc">Descriptor to tag</param>
		/// <returns>Hex string representing the hash of the descriptor (which could change if the devive config is changed in any way)</returns>
		private static string ComputeDeviceDescriptorEtag(DeviceDescriptor desc)
		{
			// The JSON is written into a buffer rented from the shared pool, hashed, and the array
			// is returned to the pool, so the buffer must not be used after the Return call.
			var pool = System.Buffers.ArrayPool<byte>.Shared;

			// serialize to json using pooled buffers
			var buffer = CrystalJson.ToBuffer(desc, CrystalJsonSettings.JsonCompact, CrystalJson.DefaultResolver, pool);

			// hash it
			var hash = XxHash64.FromBytes(buffer);

			// release temporary buffer
			pool.Return(buffer.Array);

			// Any change in a serialized field changes the bytes that are hashed, and so normally
			// changes the ETag text.
			return hash.ToString("x016");
		}

		/// <summary>Retourne la description et l'etag associé à une queue</summary>
		/// <param name="culture">Langage souhaité par le client (ex: "en-CA")</param>
		/// <param name="ct">Token d'arrêt de l'opération</param>
		public ValueTask<(DeviceDescriptor Descriptor, string Etag)> GetDeviceDescriptor(string culture, CancellationToken ct)
		{
			lock (this)
			{
				// On a cache hit the result is returned synchronously, and the lock covers only
				// the lookup.
				if (this.m_cacheDeviceDescriptors.TryGetValue(culture, out var tuple))
				{
					return new ValueTask<(DeviceDescriptor Descriptor, string Etag)>(tuple);
				}
			}

			// The computation runs outside the lock. Concurrent misses for the same culture each
			// compute a result, and the later store overwrites the earlier one.
			return ComputeDeviceDescriptor(culture, ct);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual async ValueTask<(DeviceDescriptor Descriptor, string Etag)> ComputeDeviceDescriptor(string culture, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// The language pack translates the queue's Name and Description below.
			var language = WmlMessages.CurrentApplication.GetLanguagePack(culture);

			var platformInfo = new DevicePlatformInfo();

			// Win32 stays unset when no driver-store properties are available; ressources is
			// whatever the call returns.
			if (TryGetDriverStoreProperties(out var driverStoreProperties, out var ressources))
			{
				platformInfo.Win32 = driverStoreProperties;
			}

			// PDF counts as supported unless the setting is exactly "FALSE". A missing setting or
			// a lowercase "false" both give true.
			platformInfo.ServerSpooling = new ServerSpoolingPlatformProperties()
			{
				PdfSupport = new PdfSupport()
				{
					IsSupported = m_config.GetString("queue-config/spool-sending/pdf/supported", null) != "FALSE",
					MinVersion = m_config.GetString("queue-config/spool-sending/pdf/minVersion", null),
					MaxVersion = m_config.GetString("queue-config/spool-sending/pdf/maxVersion", null)
				}
			};

			// Blank entries and entries starting with "#" are dropped. When none remain,
			// Redirection stays null.
			var queueRedirectSources = Context.IndexRedirectionSources
				.Lookup(this.Id)
				.Where(x => !string.IsNullOrEmpty(x) && !x.StartsWith("#", StringComparison.Ordinal))
				.ToArray();

			DeviceRedirectionInfo redirect = null;
			if (queueRedirectSources.Length > 0)
			{
				redirect = new DeviceRedirectionInfo()
				{
					Sources = queueRedirectSources,
				};
			}

			// The two capability models are awaited one after the other, not in parallel.
			var capabilitiesInfo = new CapabilitiesInfo
			{
				Dxp = await ComputeRenvoliaDeviceCapabilities(culture, ct),
				Gcp = await ComputeGoogleCloudPrintCapabilities(culture, ct)
			};

			// Type is the enum name in upper case, so QueueType.Spooler becomes "SPOOLER".
			var desc = new DeviceDescriptor()
			{
				Id = this.Id,
				Type = this.OriginalQueueType.ToString().ToUpperInvariant(),
				Available = this.IsEnabled,
				ForceInstall = this.IsForceInstall(),
				Name = language.Translate(this.Name),
				Description = language.Translate(this.Description),
				Vendor = this.Brand,
				Model = this.Model,
				Location = this.GeoSiteId,
				Tags = this.Tags.ToArray(),
				ServerId = this.ServerId,
				Capabilities = capabilitiesInfo,
				Platform = platformInfo,
				Resources = ressources,
				Redirection = redirect,
				IpAddress = this.IpAddress,
			};

			// ETag de la description
			var etag = ComputeDeviceDescriptorEtag(desc);

			// save to cache
			lock (this)
			{
				// Checking cancellation again inside the lock keeps a cancelled computation from
				// filling the cache; the caller gets the exception instead.
				ct.ThrowIfCancellationRequested();
				m_cacheDeviceDescriptors[culture] = (desc, etag);
			}
			return (Descriptor: desc, Etag: etag);
		}

		protected virtual ValueTask<PrinterCapabilitiesModel> ComputeRenvoliaDeviceCapabilities(
			string culture,
			CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var queueType = this.OriginalQueueType;
			var isVirtual = queueType == QueueType.VPrinter || queueType == QueueType.VPrintToSpool;
			// Virtual queues use a fixed model. Other queues derive the model from their config,
			// and their capability switches from the "ipp-capabilities" node.
			var ippAttributeObject = isVirtual ? IppAttributeComputer.GetVirtualQueueModel() : IppAttributeComputer.FromModelConfig(this.m_config);
			var ippAttributesCapabilities = isVirtual ? IppAttributeCapabilities.FromIppModel(ippAttributeObject) : IppAttributeCapabilities.FromIppConfig(this.m_config, "ipp-capabilities");
			var mediaSources = ippAttributeObject?.Get<List<string>>("MediaSourceSupported");

			var finishingTemplate = this.GetFinishingTemplate<InputTraysTemplate>(FinishingType.InputTray);
			var documentTypes = ippAttributeObject?.Get<List<string>>("DocTypesSupported");
			var duplex = ippAttributeObject?.Get<SupportedWithDefault<string>>("SidesSupported");
			var color = ippAttributeObject?.Get<SupportedWithDefault<string>>("ColorSuppored");
			var copies = ippAttributeObject?.Get<RangeWithDefault>("CopiesSupported");
			var mediaSize = ippAttributeObject?.Get<SupportedWithDefault<string>>("MediaSupported");

			// Each capability is published only when its switch allows it, and is null otherwise.
			// Input trays come from the finishing template first, then from media-source keywords.
			// Copies also needs a range to be present.
			var desc = new PrinterCapabilitiesModel
			{
				Version = "1.0",
				SupportedDocumentTypes = documentTypes,
				InputTrays = ippAttributesCapabilities.CanChangeTray() ? finishingTemplate?.AsTrays() ?? mediaSources?.Select(id => Tray.FromIppKeyword(id))?.ToList() : null,
				ColorMode = ippAttributesCapabilities.CanForceMono() ? SupportedColorMode.FromIppKeywords(color) : null,
				MediaSizes = ippAttributesCapabilities.CanChangeMediaSize() ? SupportedMediaSize.FromIppKeywords(mediaSize) : null,
				Copies = ippAttributesCapabilities.CanChangeCopies() && copies != null ? new CopiesSupported
				{
					Default = copies.Value.Default,
					Max = copies.Value.Max,
					Min = copies.Value.Min,
				} : null,
				PlexingModes = ippAttributesCapabilities.CanChangeDuplexMode() ? SupportedPlexingMode.FromIppKeywords(duplex) : null,
			};

			return new ValueTask<PrinterCapabilitiesModel>(desc);
		}

		private bool? IsForceInstall()
		{
			// Universal queues always force install. Other queues do so only with a "forceinstall"
			// tag, and return null rather than false otherwise.
			if (!(this is UniversalQueue))
			{
				var tags = this.Tags;
				if (tags == null || !tags.Contains("forceinstall"))
					return null;
			}
			return true;
		}


		protected ValueTask<CddCloudDeviceDescription> ComputeGoogleCloudPrintCapabilities(string culture, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var queueType = this.OriginalQueueType;
			var isVirtual = queueType == QueueType.VPrinter || queueType == QueueType.VPrintToSpool;
			var ippAttributeObject = isVirtual ? IppAttributeComputer.GetVirtualQueueModel() : IppAttributeComputer.FromModelConfig(this.m_config);
			var mediaSources = ippAttributeObject?.GetArray("MediaSourceSupported");

			// Copies are fixed at a default of 1 and a maximum of 9999, whatever the config says.
			// Colour and large formats count as allowed when the Can* flag is null. Trays come
			// from media-source keywords localised for the culture, or from the defaults when that
			// attribute is absent.
			var desc = new CddCloudDeviceDescription
			{
				Version = "1.0",
				Printer = new CddPrinterDescriptionSection
				{
					SupportedContentTypes = DefaultGcpCapabilities.SupportedContentTypes,
					Copies = new CddCopies() { Default = 1, Max = 9999 },
					Color = this.IsColorCapable && (this.CanPrintColorDocuments ?? true) ? DefaultGcpCapabilities.ColorCapable : DefaultGcpCapabilities.MonochromeOnly,
					Duplex = this.IsDuplexCapable ? DefaultGcpCapabilities.DuplexCapable : DefaultGcpCapabilities.SimplexOnly,
					MediaSize = this.IsLargeCapable && (this.CanPrintLargeDocuments ?? true) ? DefaultGcpCapabilities.LargeFormatCapable_World : DefaultGcpCapabilities.SmallFormatOnly_World,
					InputTrayUnits = mediaSources != null ? mediaSources.Select((t) => CddInputTrayUnit.FromIppKeyword(t.ToString(), culture)).ToArray() : DefaultGcpCapabilities.InputTrays,
				}
			};

			return new ValueTask<CddCloudDeviceDescription>(desc);
		}

		/// <summary>
		/// The base queue reports no spool format; derived queues may override this to supply one.
		/// </summary>
		public virtual string SpoolFormat => null;

	}
}
