/*
 * Holds network settings as plain data. A NetworkSetting bundles one ODCAService entry and a list
 * of DirectoryService entries, each with connection details and an AuthAttributes record.
 * HaveDirectoryServices lets callers test for entries without a separate null check.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Renvolia.Serialization;
using Renvolia.Memory;
using Renvolia.Text;
namespace Renvolia.WES.OpenPlatform.SoapManagement
{
    /// <summary>
    /// Describes one directory server: address, two port numbers, credentials, search settings and
    /// its AuthAttributes.
    /// </summary>
    public sealed class DirectoryService
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public int PortSsl { get; set; }
        public DirectoryServiceAuthenticationType Authentication { get; set; }
        public string SearchBase { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int SearchTimeout { get; set; }
        public bool EnableSsl { get; set; }
        public bool Default { get; set; }
        public bool Enable { get; set; }
        public AuthAttributes AuthAttribute { get; set; }
    }

    /// <summary>
    /// Holds string values for user name, PIN code, card information, card issuing times, e-mail
    /// address and from name.
    /// </summary>
    public sealed class AuthAttributes
    {
        public string UserName { get; set; }
        public string PINcode { get; set; }
        public string CardInformation { get; set; }
        public string CardIssuingTimes { get; set; }
        public string EmailAddress { get; set; }
        public string FromName { get; set; }
    }

    public sealed class ODCAService
    {
        public bool Enable { get; set; }
        public int SessionTimeout { get; set; }
        public bool EnableHttpPort { get; set; }
        public int HttpPort { get; set; }
        public bool EnableSslPort { get; set; }
        public int SslPort { get; set; }
        public string SupportVersion { get; set; }
    }

    public sealed class NetworkSetting
    {
        public ODCAService ODCAService { get; set; }
        public List<DirectoryService> DirectoryServices { get; set; }

        public bool HaveDirectoryServices
        {
            get
            {
                // Returns false when DirectoryServices is null or empty; the pattern tests for
                // null before reading Count.
                return DirectoryServices is { Count: > 0 };
            }
        }
    }
}
