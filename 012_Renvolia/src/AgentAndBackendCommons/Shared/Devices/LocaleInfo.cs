namespace AgentAndBackendCommons.Shared.Devices
{
    /// <summary>
    /// As a struct, an unset value has null Language and Country and CharSet 0.
    /// </summary>
    public struct LocaleInfo

    {
        public string Language; // Language code  off printer

        public string Country; // Country code of printer 

        public int CharSet; // CharSet code
    }
}
