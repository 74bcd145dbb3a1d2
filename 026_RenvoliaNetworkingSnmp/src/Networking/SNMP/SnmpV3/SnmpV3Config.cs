using System;
using Renvolia.Serialization.Json;

namespace Renvolia.Networking.Snmp.Networking.SNMP.SnmpV3
{
	/// <summary>Represents an SNMPv3 association configuration.</summary>
	public sealed class SnmpV3Config : ISnmpConfig
	{
		/// <inheritdoc cref="ISnmpConfig.Address"/>
		public string Address { get; set; }
		/// <inheritdoc cref="ISnmpConfig.Port"/>
		public int Port { get; set; }
		/// <summary>SNMP authentication user name.</summary>
		public string UserName { set; get; }
		/// <summary>SNMP context name.</summary>
		public string ContextName { set; get; }

		/// <summary>
		/// Defines whether or not the user has passed authentication and what protocol
		/// was used if the authentication was passed. Allowed values are: None, MD5 or SHA.
		/// </summary>
		public string AuthenticationMode { set; get; }

		/// <summary>Authentication password.</summary>
		public string AuthenticationPassword { set; get; }

		/// <summary>
		/// Defines whether or not the user has passed privacy and what protocol was
		/// used if the privacy was passed. Allowed valued are None, DES or AES.
		/// </summary>
		public string PrivacyMode { set; get; }

		/// <summary>Privacy password.</summary>
		public string PrivacyPassword { set; get; }

		/// <inheritdoc cref="ISnmpConfig.ReadCommunity"/>
		public string ReadCommunity { set; get; }
		/// <inheritdoc cref="ISnmpConfig.WriteCommunity"/>
		public string WriteCommunity { set; get; }
		/// <inheritdoc cref="ISnmpConfig.Version"/>
		public SnmpVersion Version { get; } = SnmpVersion.Version3;
		/// <inheritdoc cref="ISnmpConfig.Retries"/>
		public int? Retries { set; get; }
		/// <inheritdoc cref="ISnmpConfig.Timeout"/>
		public TimeSpan? Timeout { set; get; }

		/// <inheritdoc cref="ISnmpConfig.GetSnmpConnection(TimeSpan?, int?)"/>
		public ISnmpConnection GetSnmpConnection(TimeSpan? recvTimeout = null, int? retries = null)
		{
			// Timeout and retry count are each chosen in order: the method argument, then the
			// matching property, then the CommonSnmpConnection default. For example, with
			// recvTimeout null and Timeout set to 5 seconds, the connection waits 5 seconds; if
			// both are null, the default applies. UserName becomes the security name. The mode
			// strings and passwords are handed over as they are, so any check against None, MD5,
			// SHA, DES or AES happens in SnmpV3Connection.
			return new SnmpV3Connection(
				address: Address,
				port: Port,
				readCommunity: ReadCommunity,
				writeCommunity: WriteCommunity,
				recvTimeout: recvTimeout ?? Timeout ?? CommonSnmpConnection.DefaultRecvTimeout,
				retries: retries ?? Retries ?? CommonSnmpConnection.DefaultRetries,
				userName: UserName,
				authPassphrase: AuthenticationPassword,
				contextName: ContextName,
				authentication: AuthenticationMode,
				privacy: PrivacyMode,
				privacyPassphrase: PrivacyPassword
			);

		}

	}

}
