namespace AgentAndBackendCommons.Shared.Enums
{
    /// <summary>
    /// Represents the state of the output tray.
    /// </summary>
    public enum OutputTrayState : int
    {
        Unknown = 0,
        /// <summary>
        /// Implicit values are OutputFull 1, OutputNearFull 2 and OutputTrayMissing 3. Inserting a
        /// member shifts every later number.
        /// </summary>
        OutputFull,
        OutputNearFull,
        OutputTrayMissing,
    }
}
