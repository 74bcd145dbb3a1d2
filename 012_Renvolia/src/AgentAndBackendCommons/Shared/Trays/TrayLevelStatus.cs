using System;

namespace AgentAndBackendCommons.Shared.Trays
{
    /// <summary>
    /// Level of the printer input tray
    /// </summary>
    public enum TrayLevelStatus : int
    {
        /// <summary>
        /// level is currently unknown
        /// </summary>
        Unknown = 0,
        
        /// <summary>
        /// level is Ok
        /// </summary>
        Ok,
        
        /// <summary>
        /// Returned if: trays with a capacity of zero, or an unavailable count. Corresponds to 50% or less of the capacity
        /// </summary>
        Low,
        
        /// <summary>
        /// Returned if the device has a supply partition capacity of zero or there is no remaining count. Corresponds to 20% or less of the capacity
        /// </summary>
        Empty,
        
        /// <summary>
        /// Obsolete: Use an Ok Input to indicate an acceptable result 
        /// </summary>
        High,
        
        /// <summary>
        /// Obsolete: Use an Ok Input to indicate an acceptable result 
        /// </summary>
        Full,
    }
}
