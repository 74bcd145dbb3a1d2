using System;
using System.Collections.Generic;

namespace Renvolia.Monitoring.Common.Models.Subnets
{
    /// <summary>
    /// A scanned subnet as stored. EncodedRange is the text that RangeGenerator parses into address
    /// ranges.
    /// </summary>
    public class SubnetDescription
    {
        public Guid Id { get; set; }

        public Guid AgentId { get; set; }

        /// <summary>
        /// Name of subnet
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }

		/// <summary>
		/// Statut d'activation.
		///	</summary>
        public bool Disabled { get; set; } = false;

		/// <summary>
		/// Contain subnet in string format
		/// </summary>
		public string EncodedRange { get; set; }

		/// <summary>
		/// Stored count. Nothing in this class recomputes it when EncodedRange changes;
		/// RangeGenerator.GetTotalIpAddress derives it from EncodedRange.
		/// </summary>
		public long TotalIpAddress { get; set; }

		/// <summary>
		/// Passed as CustomSnmpKeys to every range built from this subnet. May be null.
		/// </summary>
		public HashSet<string> Communities { get; set; }

        /// <summary>
        /// Tag list (words to combine subnets that are semantically grouped).
        /// </summary>
        public HashSet<string> Tags { get; set; }

		/// <summary>
		/// Identifies partner geosite where device used for pinging should be located
		/// </summary>
		public Guid PartnerGeositeId { get; set; }

		/// <summary>
		/// Identifies partner location where device used for pinging should be located
		/// </summary>
		public Guid PartnerLocationId { get; set; }

		/// <summary>
		/// Identifies configuration context to workaround
		/// </summary>
		public Guid CustomerGeositeId { get; set; }

		/// <summary>
		/// Identifies configuration context to workaround
		/// </summary>
		public Guid CustomerLocationId { get; set; }
	}
}
