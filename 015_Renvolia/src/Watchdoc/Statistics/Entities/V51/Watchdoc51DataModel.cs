using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

using Renvolia.Diagnostics.Contracts;

using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
    /// <summary>Définition du modèle pour watchdoc.</summary>
    [GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), Serializable]
    public class Watchdoc51DataModel
    {
        /// <summary>Retourne la définition de l'entité Documents.</summary>
        public Documents51Type Documents { get { return Documents51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité Members.</summary>
        public Members51Type Members { get { return Members51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité Roles.</summary>
        public Roles51Type Roles { get { return Roles51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité Transactions.</summary>
        public Transactions51Type Transactions { get { return Transactions51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité Incidents.</summary>
        public Incidents51Type Incidents { get { return Incidents51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité Queue Counters.</summary>
        public QueuesCounters51Type QueueCounters { get { return QueuesCounters51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité ServerCounters.</summary>
        public ServerCounters51Type ServerCounters { get { return ServerCounters51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité MfpCounters.</summary>
        public MfpCounters51Type MfpCounters { get { return MfpCounters51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité BillingCodes.</summary>
        public BillingCodes51Type BillingCodes { get { return BillingCodes51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité Billing Codes Exceptions.</summary>
        public BillingCodesExceptions51Type BillingCodesExceptions { get { return BillingCodesExceptions51Type.Instance; } }

        /// <summary>Retourne la définition de l'entité DocumentsEvents.</summary>
        public DocumentsEvents51Type DocumentsEvents { get { return DocumentsEvents51Type.Instance; } }
        /// <summary>Default instance.</summary>
        public static readonly Watchdoc51DataModel Instance = new Watchdoc51DataModel();
    }
}
