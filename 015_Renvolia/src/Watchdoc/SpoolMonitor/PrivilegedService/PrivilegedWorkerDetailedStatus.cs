using System;
using System.Collections.Generic;
using Renvolia.Security.Cryptography;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
    using System.Diagnostics;

    /// <summary>
    /// Progress is shown as sent over total bytes, e.g. [512/2048] once a quarter has been sent.
    /// </summary>
    [DebuggerDisplay("Ticket={Id}, Status={Status} {Details} [{SentBytes}/{TotalSizeByte}]")]
    public sealed class PrivilegedWorkerDetailedStatus
    {
        /// <summary>
        /// Id names the ticket being reported on, as the debugger label shows. Date is a NodaTime
        /// Instant, so it holds no time zone.
        /// </summary>
        public Guid Id { get; set; }

        public PrivilegedWorkerTicketStatus Status { get; set; }

        /// <summary>Détails de l'état actuel.</summary>
        /// <remarks>Si une erreur s'est produite, il peut contenir le message d'erreur</remarks>
        public string Details { get; set; }

        /// <summary>Date de la dernière action sur ce ticket.</summary>
        public Instant Date { get; set; }

        /// <summary>Taille totale du Ticket.</summary>
        public long TotalSizeByte { get; set; }

        /// <summary>Nombre d'octets envoyés.</summary>
        public long SentBytes { get; set; }

        /// <summary>
        /// Des informations additionnelles à transmettre au client. Ne devrait être utilisé que dans des cas extrèmes, si on veut transmettre des informations jugées trop spécifiques pour etre mises dans les statuts.
        /// Peut devenir une liste également
        /// </summary>
        public Dictionary<string, string> Actions { get; set; }
    }
}
