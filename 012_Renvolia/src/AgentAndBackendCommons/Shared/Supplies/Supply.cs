/*
 * A concrete supply that can be built empty or as a copy of any ISupply.
 */
using AgentAndBackendCommons.Shared.Interfaces;

namespace AgentAndBackendCommons.Shared.Supplies
{
    public sealed class Supply : SupplyBase
    {
        public Supply() { }

        /// <summary>
        /// Copies each of the 21 properties that SupplyBase declares, one by one. ValuePercent is
        /// taken as stored rather than recomputed. A null argument fails on the first read.
        /// </summary>
        public Supply(ISupply supply)
        {
            Type = supply.Type;
            Level = supply.Level;
            State = supply.State;
            Index = supply.Index;
            Id = supply.Id;
            Color = supply.Color;
            SerialNumber = supply.SerialNumber;
            Model = supply.Model;
            Description = supply.Description;
            MaxCapacity = supply.MaxCapacity;
            Unit = supply.Unit;
            Family = supply.Family;
            Finish = supply.Finish;
            InstallDate = supply.InstallDate;
            Kind = supply.Kind;
            PageCountAtInstall = supply.PageCountAtInstall;
            ValuePercent = supply.ValuePercent;
            MaybeState = supply.MaybeState;
            IsMissing = supply.IsMissing;
            RemainingPages = supply.RemainingPages;
            Yield = supply.Yield;
        }
    }
}
