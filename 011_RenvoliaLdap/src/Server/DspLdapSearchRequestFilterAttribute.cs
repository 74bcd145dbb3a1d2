namespace Renvolia.Ldap.Server
{
    /// <summary>
    /// Holds one attribute name and value from a search filter, and the login mode it maps to.
    /// </summary>
    public class DspLdapSearchRequestFilterAttribute
    {
        /// <summary>
        /// Attribute name
        /// </summary>
        public string AttributeDesc { get; set; }

        /// <summary>
        /// Attribute value
        /// </summary>
        public string AssertionValue { get; set; }

        /// <summary>
        /// Indicate if we are searching for login by pin or by card (in case this search attribute is relative to login)
        /// </summary>
        public LdapResponderLoginMode LoginMode { get; set; }
    }
}
