using System.Diagnostics;

namespace Renvolia.WES.Models
{
	/// <summary>Description of the user's quota state</summary>
	[DebuggerDisplay("Mode={" + nameof(Mode) + "}, Amount={" + nameof(Amount) + "}")]
	public sealed class WesQuota
    {
        /// <summary>Quota mode</summary>
        public string Mode { get; set; }

        /// <summary>Remaining quota</summary>
        /// <remarks>May be <c>NULL</c> if the user has no quota (mode is "<c>none</c>")</remarks>
        public double? Remaining { get; set; }

        /// <summary>Amount unblocked during a session</summary>
        public double Amount { get; set; }

        /// <summary>Quota limit</summary>
        /// <remarks>May be <c>NULL</c> if the user has no quota (mode is "<c>none</c>")</remarks>
        public double? Limit { get; set; }

        /// <summary>Quota is locked if the balance is under 0 or over limit</summary>
        public bool Locked { get; set; }

        /// <summary>Total unblocked during the quota period</summary>
        /// <remarks>May be <c>NULL</c> if the user has no quota (mode is "<c>none</c>")</remarks>
        public double? Total { get; set; }
    }
}
