/*
 * Models security and application environment settings as plain data classes. LDAP server entries
 * form a small hierarchy: the base class carries an ID attribute name, an optional xsi type and an
 * optional attribute name, and each sealed subclass fixes these through the protected constructor.
 * HasXsiType and HasAttribute report whether the optional parts are present. SecuritySetting
 * gathers a list of each server kind, and list properties stay null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Renvolia.Serialization;
using Renvolia.Memory;
using Renvolia.Text;
namespace Renvolia.WES.OpenPlatform.SoapManagement
{
    /// <summary>
    /// The public constructor sets the ID attribute name to "ID" and leaves the xsi type and
    /// attribute name unset, so both Has flags are false.
    /// </summary>
    public class LDAPServerSetting
    {
        /// <summary>
        /// A public field rather than a property; both constructors set it to "displayName", so
        /// every subclass starts with that value.
        /// </summary>
        public string AttributeType;
        public LDAPServerSetting()
        {
            IdAttributeName = "ID";
            AttributeType = "displayName";
        }
        /// <summary>
        /// IdAttributeName and AttributeName are get-only, so this constructor is the only place
        /// where they are set.
        /// </summary>
        protected LDAPServerSetting(string idAttributeName, string xsiType, string attributeName)
        {
            IdAttributeName = idAttributeName;
            XsiType = xsiType;
            AttributeName = attributeName;
            AttributeType = "displayName";
        }
        public string IdAttributeName { get; }
        public int Id { get; set; }
        public LDAPServerTypes ServerType { get; set; }
        public string XsiType { get; set; }
        /// <summary>
        /// An empty string counts as absent, the same as null.
        /// </summary>
        public bool HasXsiType => !string.IsNullOrEmpty(XsiType);
        public string AttributeName { get; }
        public string AttributeValue { get; set; }
        public bool HasAttribute => !string.IsNullOrEmpty(AttributeName);
    }

    /// <summary>
    /// Abstract, so any card server entry must be one of its subclasses, such as the V2 and V3
    /// forms below.
    /// </summary>
    public abstract class CardLDAPServerSetting : LDAPServerSetting
    {
        protected CardLDAPServerSetting(string idAttributeName, string xsiType, string attributeName)
            : base(idAttributeName, xsiType, attributeName)
        {
        }
    }

    public sealed class CardLDAPServerSettingV2 : CardLDAPServerSetting
    {
        /// <summary>
        /// Uses the ID attribute name "LDAPServerID" with no xsi type or attribute name, so
        /// HasXsiType and HasAttribute are both false.
        /// </summary>
        public CardLDAPServerSettingV2()
            : base("LDAPServerID", null, null)
        {
        }
    }

    public sealed class CardLDAPServerSettingV3 : CardLDAPServerSetting
    {
        /// <summary>
        /// Same ID attribute name as V2, but sets an xsi type and an attribute name, so both Has
        /// flags are true.
        /// </summary>
        public CardLDAPServerSettingV3()
            : base("LDAPServerID", "deviceConfiguration:cardAuthenticationSettingType", "CardIDAttributeType")
        {
        }
    }

    public sealed class PinLDAPServerSetting : LDAPServerSetting
    {
        /// <summary>
        /// Keeps the base ID attribute name "ID", but unlike the public base constructor it sets an
        /// xsi type and an attribute name.
        /// </summary>
        public PinLDAPServerSetting()
            : base("ID", "deviceConfiguration:pINAuthenticationSettingType", "PINAttributeType")
        {
        }
    }

    /// <summary>
    /// Groups authentication options; the three server lists and the e-mail settings are null until
    /// assigned.
    /// </summary>
    public sealed class SecuritySetting
    {
        public UserAuthenticationModes UserAuthenticationMode { get; set; }
        public PrintJobModes PrintJob { get; set; }
        public bool EnableGuestUser { get; set; }
        public bool RoleBaseAccess { get; set; }
        public int RoleBaseAccessLDAPServerIndex { get; set; }
        public bool EnableNTDomainServerUsage { get; set; }
        public int WindowsDomainAuthenticationConnectionTimeout { get; set; }
        public int WindowsDomainAuthenticationPrimaryDomainID { get; set; }
        public int LDAPAuthenticationPrimaryLDAPServerID { get; set; }
        public List<LDAPServerSetting> LDAPAuthenticationServers { get; set; }
        public bool UserAuthenticationEnableUserInfoCreation { get; set; }
        public bool DepartmentAuthenticationEnable { get; set; }
        public EMailAuthenticationModes EMailAuthenticationMode { get; set; }
        public bool EnableSingleSignOn { get; set; }
        public bool CardAuthenticationEnableCardID { get; set; }
        public List<CardLDAPServerSetting> CardAuthenticationServers { get; set; }
        public bool CardAuthenticationEnableUserInfoCreation { get; set; }
        public int CardAuthenticationPrimaryCardServerID { get; set; }
        public PinAuthenticationModes PinAuthenticationMode { get; set; }
        public List<PinLDAPServerSetting> PinAuthenticationServers { get; set; }
        public int PinAuthenticationPrimaryServerID { get; set; }
        public int PinAuthenticationMinimumPINLength { get; set; }
        public bool HomeDirectoryEnable { get; set; }
        public HomeDirectoryServerTypes HomeDirectoryServerTypeForUserAuth { get; set; }
        public HomeDirectoryServerTypes HomeDirectoryServerTypeForCardAuth { get; set; }
        public EmailAddressAuthenticationSettings EmailAddressAuthenticationSettings { get; set; }
        public int HomeDirectoryPrimaryServerId { get; set; }
    }

    public sealed class ApplicationEnvironmentSetting
    {
        public string HomePage { get; set; }
        public bool EnableEWBHistory { get; set; }
        public string ProxyHostName { get; set; }
        public int ProxyPort { get; set; }
        public bool ProxyPacEnable { get; set; }
        public string ProxyPacAddress { get; set; }
        public List<ApplicationNameAddress> URLList { get; set; }
        public string BootupURL { get; set; }
        public List<string> TrustedServerList { get; set; }

        public bool HaveURLList
        {
            get
            {
                // Returns false both when URLList is null and when it is empty; the property
                // pattern tests for null before reading Count.
                if (URLList is { Count: > 0 })
                {
                    return true;
                }

                return false;
            }
        }
    }

    public sealed class EmailAddressAuthenticationSettings
    {
        public FromAddressGetMethods FromAddressGetMethod { get; set; }
        public bool FromAddressEditable { get; set; }
        public string DomainName { get; set; }
        public FromNameGetMethod FromNameGetMethod { get; set; }
        public EmailDestRestr EmailAddressRestrictions { get; set; }
        public LDAPServerSetting LDAPServer { get; set; }
    }

    public sealed class ApplicationNameAddress
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Nullable, so an entry can have no hard key at all.
        /// </summary>
        public HardKeys? HardKey { get; set; }
    }

    public class RolePriviliege
    {
    }

    public sealed class RoleSetting
    {
        /// <summary>
        /// A new role starts with the Admin type, a null Id and a null privilege list.
        /// </summary>
        public RoleSetting()
        {
            Type = RoleTypes.Admin;
        }
        public int? Id { get; set; }
        public string Name { get; set; }
        public RoleTypes Type { get; set; }
        public List<Tuple<RolePermissionNames, bool>> Privileges { get; set; }
    }
}
