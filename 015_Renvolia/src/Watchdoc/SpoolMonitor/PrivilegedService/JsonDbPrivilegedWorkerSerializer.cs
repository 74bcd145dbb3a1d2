/*
 * Stores privileged worker tickets in a JSON database, one document per ticket, under a key built
 * from the ticket's Guid. One constructor builds and opens a disk-backed or in-memory database
 * from a folder path. The other opens a database the caller supplies. In both cases the instance
 * owns the database, and Dispose releases it. Init reads the stored version and only logs a
 * warning when it differs from DbVersion. Single-ticket reads, writes and deletes go through
 * ComputeTicketKey, while GetAllTickets walks the data folder's json files and turns each one back
 * into a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using NodaTime;


namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
    public class JsonDbPrivilegedWorkerSerializer : IPrivilegedWorkerSerialiser
    {
        /// <summary>
        /// Init compares this with the value stored under "Version"; nothing in this class writes
        /// that value.
        /// </summary>
        public static readonly int DbVersion = 1;

        private static readonly SiouxSink Sioux = new SiouxSink("PrivilegedWorker", "JsonDbPrivilegedWorkerSerializer");

        /// <summary>
        /// GetAllTickets scans this folder; it stays empty when a supplied database is not
        /// disk-backed.
        /// </summary>
        private readonly string m_path = String.Empty;

        public JsonDatabase Database { get; }

        public IClock Clock { get; }


        /// <summary>
        /// A null or empty path falls back to the manager's data folder under %data%, and a null
        /// clock becomes the system clock; with inMemory set, m_path is still mapped from the path,
        /// but documents live in memory.
        /// </summary>
        public JsonDbPrivilegedWorkerSerializer(string path, IClock clock= null, bool inMemory = false, ICrystalJsonTypeResolver resolver = null)
        {
            if (String.IsNullOrEmpty(path))
            {
                path = "%data%/" + PrivilegedWorkerManager.DATA_FOLDER_NAME;
            }

            Clock = clock ?? SystemClock.Instance;
            m_path = PathEnv.MapPath(path);

            JsonDbConfiguration config;

            if (inMemory)
            {
                config = JsonDbMemoryConfiguration.Empty();
            }
            else
            {
                config = JsonDbDiskConfiguration.FromPath(m_path, false);
            }

            config.DefaultResolver = resolver;
            // Compact JSON with enums written as names, so stored tickets hold status names rather
            // than numbers.
            config.JsonSettings = CrystalJsonSettings.JsonCompact.WithEnumAsStrings();

            JsonDatabase db = null;
            try
            {
                db = new JsonDatabase("PrivilegedWorker", config);

                db.Open();
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                // db is still null if the JsonDatabase constructor itself threw; otherwise the
                // half-opened database is disposed before the exception is rethrown.
                db?.Dispose();
                if (Sioux.IsError)
                {
                    Sioux.Error("Could not open jsonDb",e);
                }
                throw;
            }

            Database = db;
        }

        /// <summary>
        /// Here m_path is the folder of a disk database, and a null clock stays null, with no
        /// system clock in its place.
        /// The database passed in is disposed by Dispose.
        /// </summary>
        public JsonDbPrivilegedWorkerSerializer(JsonDatabase db, IClock clock = null)
        {
            Contract.NotNull(db, nameof(db));

            //if we don't do this explicitly the GetAsync in the Init will be sent to a nonOpened structure and fail
            try
            {
                db.Open();
            }
            catch (Exception e) when (!e.IsFatalError())
            {
                if (Sioux.IsError)
                {
                    Sioux.Error("Could not open PrivilegedWorker jsonDb", e);
                }
                throw;
            }
            
            Clock = clock;
            m_path = (db.Configuration as JsonDbDiskConfiguration)?.DataDirectory ?? String.Empty;

            Database = db;
        }


        public async Task Init(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // A missing Version entry reads as -1, so a database that has never stored a version
            // also produces the warning.
            int storedVersion = await Database.GetAsync<int>("Version", -1, ct);

            if (storedVersion != DbVersion && Sioux.IsWarning)
            {
                Sioux.Warning($"PrivilegedWorker JSDB with version {storedVersion} detected in base when this component uses {DbVersion}...");
            }
        }
        /// <summary>
        /// Example: a Guid whose text starts with "3f" gets the key "3f:" followed by the full
        /// lowercase Guid, so keys sharing their first two characters fall into one shard.
        /// </summary>
        private string ComputeTicketKey(Guid ticketId)
        {
            var key = ticketId.ToString().ToLowerInvariant();

            // on shard les branches avec le radical de la clé, afin de réduire modérements le nombre maximal de document par shards
            // permet aussi facilement de mapper sur un cache disque direct
            return key.Substring(0, 2) + ":" + key;
        }

        public async Task<List<PrivilegedWorkerTicket>> GetAllTickets(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            Sioux.Debug($"Listing all the Tickets for the PrivilegedWorkerManager");

            var directory = new DirectoryInfo(m_path);
            var files = directory.GetFiles("*.json", SearchOption.AllDirectories);

            // Rebuilds each key from the file's folder name and its name without the extension, so
            // a file X.json in folder Y yields "Y:X", the shape ComputeTicketKey produces.
            var allIds = files
                .Select(f => f.Directory.Name + ":" + f.Name.Substring(0, f.Name.Length - f.Extension.Length));

            List<PrivilegedWorkerTicket> tickets = new List<PrivilegedWorkerTicket>();
            foreach (var id in allIds)
            {
                PrivilegedWorkerTicket ticket;
                // Tickets are read one at a time in file order; a null result is skipped rather
                // than added.
                ticket = await Database.GetAsync<PrivilegedWorkerTicket>(id, null, ct);
                
                if (ticket != null)
                {
                    tickets.Add(ticket);
                }
            }

            return tickets;
        }

        public Task<PrivilegedWorkerTicket> GetTicket(Guid id, CancellationToken ct = default)
        {
            Sioux.Debug($"Accessing the Ticket {id} for the PrivilegedWorkerManager");

            return Database.GetAsync<PrivilegedWorkerTicket>(ComputeTicketKey(id), null, ct);
        }

        public Task CreateOrUpdateTicket(PrivilegedWorkerTicket ticket, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Keyed by ticket.Id, so saving a ticket whose Id is already stored replaces the
            // earlier document.
            return Database.SetAsync(ComputeTicketKey(ticket.Id), ticket, ct);
        }

        public Task DeleteTicket(PrivilegedWorkerTicket ticket, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            Sioux.Debug($"Deleting the Ticket {ticket.Id} for the PrivilegedWorkerManager");

            return Database.DeleteAsync(ComputeTicketKey(ticket.Id), ct);
        }

        public Task ClearAll(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            if (Sioux.IsWarning)
            {
                Sioux.Warning($"JsonDbPrivilegedWorkerSerializer.ClearAll called!");
            }

            return Database.DeleteEverythingAsync(true, ct);
        }

        /// <summary>
        /// Disposes the database with either constructor, including one passed in by the caller.
        /// </summary>
        public void Dispose()
        {
            Database.Dispose();
        }

        /// <summary>
        /// These constants hold the same text as the "PrivilegedWorker" database name and "Version"
        /// key written as literals above.
        /// </summary>
        public static class Tokens
        {
            public const string DbName = "PrivilegedWorker";

            public const string Version = "Version";
        }
    }
}
