using System;
using System.Collections.Generic;
using System.Threading;
using Renvolia.Data.JsonDb;
using Renvolia.Spooling.Serialization;
using Renvolia.Watchdoc.Printing;
using NodaTime;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Configuration;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.IPP.Transport;
using Renvolia.Spooling.SpoolSenders;

namespace Renvolia.Spooling.CoreTypes
{

	/// <summary>Settings used to configure a specialized instance of <see cref="RenvoliaSpooler"/></summary>
	public sealed class RenvoliaSpoolerSettings
	{

		/// <summary>Returns a new default settings instance, with the specified Job Store</summary>
		/// <param name="basePath">Root path for storing all the internal files associated with the spooler</param>
		/// <param name="jobStore">Target store for persisting all the jobs associated with the Spooler</param>
		/// <returns>Default settings instance</returns>
		/// <remarks>The <paramref name="basePath"/> represents the physical disk where spool files will be written (during processing), ad can use a lot of space on disk if spooling is slow or jobs are very large (eg: magazines, books, documents)</remarks>
		public static RenvoliaSpoolerSettings FromPath(string basePath, JobStore jobStore)
		{
			Contract.NotNullOrEmpty(basePath, nameof(basePath));
			Contract.NotNull(jobStore, nameof(jobStore));
			// Only the path and store are set. Serializer factory, clock, config provider,
			// timeouts, IPP factory and senders stay null until the extension methods or an
			// initializer set them.
			return new RenvoliaSpoolerSettings
			{
				BasePath = basePath,
				JobStore = jobStore,
			};
		}

		/// <summary>Path to the root directory used to store spooling files</summary>
		/// <remarks>This should point to a subdirectory dedicated to the spooler. Warning: existing content will be potentially modified or garbage-collected!</remarks>
		public string BasePath { get; set; } = null!;

		/// <summary>Factory for the Job serializer used to persist spool jobs</summary>
		/// <remarks>JobSerializer persist job between restarts.</remarks>
		public Func<RenvoliaSpooler, ISpoolerSerialiser> SerializerFactory { get; set; }

		/// <summary>Specify if the spooler is the owner of the Job Serializer</summary>
		/// <remarks>If <c>true</c>, <see cref="RenvoliaSpooler.Dispose"/> will also dispose the serializer</remarks>
		public bool OwnsSerializer { get; set; }

		/// <summary>Cancellation token for the lifetime of this Spooler</summary>
		public CancellationToken ParentToken { get; set; }

		/// <summary>Provider for configuration</summary>
		public IXmlConfigProvider ConfigProvider { get; set; }

		/// <summary>Global Clock used for DateTime values</summary>
		public IClock Clock { get; set; }

		/// <summary>Timeout for for sending datas over network (default: 60 seconds)</summary>
		public TimeSpan? SendTimeout { get; set; }

		/// <summary>Timeout for connecting to printe (default: 30 seconds)</summary>
		public TimeSpan? ConnectTimeout { get; set; }

		public bool ProfileTimeouts { get; set; }

		/// <summary>
		/// null! only silences the nullable warning. FromPath does not set this, so it is null
		/// until assigned.
		/// </summary>
		public IppClientFactory IppFactory { get; set; } = null!;

		/// <summary>Job store used by the spooler instance</summary>
		public JobStore JobStore { get; set; } = null!;

		/// <summary>
		/// Same as IppFactory: null until WithSenders or an initializer assigns it.
		/// </summary>
		public Dictionary<SendSpoolProtocol, ISpoolSenderProvider> SendersGenerator { get; set; } = null!;
	}

	/// <summary>
	/// Each method changes the given settings and returns the same instance so calls can be
	/// chained. A later call overwrites what an earlier one set.
	/// </summary>
	public static class RenvoliaSpoolerSettingsExtensions
	{

		/// <summary>Define the job serializer for this spooler instance</summary>
		/// <param name="settings">Spool settings</param>
		/// <param name="serializer">Spooler serializer instance to use</param>
		/// <param name="owns">If <c>true</c> the spooler will take ownership over the serializer and will dispose of it if this instance is also disposed.</param>
		/// <returns>Same instance, with updated settings</returns>
		public static RenvoliaSpoolerSettings UsingSerializer(this RenvoliaSpoolerSettings settings, ISpoolerSerialiser serializer, bool owns = false)
		{
			// The spooler argument is ignored, so every call of the factory returns this one
			// instance.
			settings.SerializerFactory = _ => serializer;
			settings.OwnsSerializer = owns;
			return settings;
		}

		/// <summary>Define the job serializer to use a JsonDb database</summary>
		/// <param name="settings">Spool settings</param>
		/// <param name="path">Path of the JsonDb directory</param>
		/// <param name="resolver">Type Resolver</param>
		/// <param name="deleteEverything">If true, will nuke the database during creation!</param>
		/// <returns>Same instance, with updated settings</returns>
		/// <remarks>The returned settings instance will own the serializer, and will force disposal of the serializer when it gets disposed</remarks>
		public static RenvoliaSpoolerSettings UsingJsonDbSerializer(this RenvoliaSpoolerSettings settings, string path, ICrystalJsonTypeResolver? resolver = null, bool deleteEverything = false)
		{
			// Nothing is opened here. The serializer is created when the spooler calls the
			// factory, and it uses that spooler's clock rather than Settings.Clock.
			settings.SerializerFactory = (splr) =>
			{
				var db = new JsonDbSpoolerSerializer(path, splr.Clock, resolver: resolver);
				// Runs each time the factory is called, after the database is opened and before
				// the serializer is handed out, wiping the database.
				if (deleteEverything) db.Database.DeleteEverything(everyDataWillBeLostForever: true);
				return db;
			};
			settings.OwnsSerializer = true; // So serializer gets disposed when parent is disposed
			return settings;
		}

		/// <summary>Define the job serializer to use an existing <see cref="JsonDbSpoolerSerializer"/></summary>
		/// <param name="settings">Spool settings</param>
		/// <param name="db">Instance of a JsonDatabase to use</param>
		/// <param name="deleteEverything">If true, will nuke the database during creation!</param>
		/// <returns>Same instance, with updated settings</returns>
		/// <remarks>The returned settings instance will owns the serializer, and will force disposal of the serializer when it gets disposed</remarks>
		public static RenvoliaSpoolerSettings UsingJsonDbSerializer(this RenvoliaSpoolerSettings settings, JsonDatabase db, bool deleteEverything = false)
		{
			settings.SerializerFactory = (splr) =>
			{
				var ds = new JsonDbSpoolerSerializer(db, splr.Clock);
				// Called on the caller's db, the same instance the serializer wraps, so anything
				// else using it sees the effect.
				if (deleteEverything) db.DeleteEverything(everyDataWillBeLostForever: true);
				return ds;
			};
			settings.OwnsSerializer = true; // So serializer gets disposed when parent is disposed
			return settings;
		}

		/// <summary>Define the job serializer to use an in-memory store</summary>
		/// <param name="settings">Spool settings</param>
		/// <returns>Same instance, with updated settings</returns>
		/// <remarks>The returned settings instance will own the serializer, and will force disposal of the serializer when it gets disposed</remarks>
		public static RenvoliaSpoolerSettings UsingMemorySerializer(this RenvoliaSpoolerSettings settings)
		{
			// A fresh, empty store for each call, so jobs do not survive a restart.
			settings.SerializerFactory = (_) => new MemorySpoolerSerializer();
			settings.OwnsSerializer = true; // So serializer gets disposed when parent is disposed
			return settings;
		}

		/// <summary>Specify that the spooler is linked to a parent cancellation source</summary>
		/// <param name="settings">Spooler settings</param>
		/// <param name="parentToken">ParentToken</param>
		/// <returns>Same <paramref name="settings" /> instance</returns>
		public static RenvoliaSpoolerSettings WithCancellation(this RenvoliaSpoolerSettings settings, CancellationToken parentToken)
		{
			settings.ParentToken = parentToken;
			return settings;
		}

		/// <summary>Change the default timeouts for senders</summary>
		/// <param name="connect">Define the connect timeout (default: 30 seconds). Use <see cref="Timeout.InfiniteTimeSpan"/> to infinite timeout, <c>null</c> to keep the default value or 0ms for no timeout.</param>
		/// <param name="send">Define the send timeout (default: 30 seconds). Use <see cref="Timeout.InfiniteTimeSpan"/> to infinite timeout, <c>null</c> to keep the default value or 0ms for no timeout.</param>
		public static RenvoliaSpoolerSettings WithTimeouts(this RenvoliaSpoolerSettings settings, TimeSpan? connect = null, TimeSpan? send = null)
		{
			// Both properties are assigned, so an omitted argument resets that timeout to null
			// rather than keeping an earlier value.
			settings.ConnectTimeout = connect;
			settings.SendTimeout = send;
			return settings;
		}

		/// <summary>Specify a custom provider to generate senders</summary>
		/// <param name="settings">Spooler settings</param>
		/// <param name="sendersGenertor">Sender generator</param>
		/// <returns>Same <paramref name="settings" /> instance</returns>
		public static RenvoliaSpoolerSettings WithSenders(this RenvoliaSpoolerSettings settings, Dictionary<SendSpoolProtocol, ISpoolSenderProvider> sendersGenertor)
		{
			// Keeps the caller's dictionary by reference, so later changes to it are seen through
			// the settings.
			settings.SendersGenerator = sendersGenertor;
			return settings;
		}
	}

}
