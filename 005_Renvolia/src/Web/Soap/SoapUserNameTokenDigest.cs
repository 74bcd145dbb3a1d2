using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization.Xml;

namespace Renvolia.Web.Soap
{
	//http://www.oasis-open.org/committees/download.php/16790/wss-v1.1-spec-pr-UsernameTokenProfile-01.htm#_Toc104794107

	/// <summary>Représente un digest pour l'authentification d'une requête SOAP</summary>
	[System.Diagnostics.DebuggerDisplay("UserName={m_userName}, Password={m_password}")]
	public class SoapUserNameTokenDigest
	{

		//external: crypto random number generator used to dynamically generated a nonce
		private static readonly RandomNumberGenerator s_rnd = new RNGCryptoServiceProvider();

		//id: unique identifier for this username token
		private readonly string m_id;

		//username: the user login to submit
		private string m_userName;

		//password: the user password, which will NOT by directly sent to the web service
		private string m_password;

		//timestamp lifespan
		private TimeSpan m_expirationDelay = TimeSpan.FromHours(1);

		/// <summary>
		/// Null values are accepted here. A null password only fails later, in SerializeToXml,
		/// through the check in ComputePasswordDigest. The Id is fixed per instance, while each
		/// serialization gets a fresh nonce and timestamp.
		/// </summary>
		public SoapUserNameTokenDigest(string userName, string password)
		{
			m_userName = userName;
			m_password = password;

			m_id = "SecurityToken-" + Guid.NewGuid().ToString();
		}

		/// <summary>Unique ID for this UserNameToken in the XML Document</summary>
		public string Id { get { return m_id; } }

		/// <summary>Login</summary>
		public string UserName { get { return m_userName; } set { m_userName = value; } }

		/// <summary>Clear-Text Password</summary>
		public string Password { get { return m_password; } set { m_password = value; } }

		/// <summary>Temps après lequel la signature est invalide</summary>
		public TimeSpan ExpirationDelay { get { return m_expirationDelay; } set { m_expirationDelay = value; } }

		/// <summary>Calculate the PasswordDigest</summary>
		/// <param name="nonce"></param>
		/// <param name="created"></param>
		/// <param name="secret"></param>
		private static byte[] ComputePasswordDigest(byte[] nonce, DateTime created, string secret)
		{
			if (nonce == null || nonce.Length == 0) throw new ArgumentNullException(nameof(nonce));
			Contract.NotNull(secret, nameof(secret));

			//note: le timestamp est formaté à la maniere xsd:timestamp
			byte[] wsuCreated = Encoding.UTF8.GetBytes(FormatUtcTime(created));
			byte[] pw = Encoding.UTF8.GetBytes(secret);

			// The input is nonce + created + password. For example, 16 nonce bytes + 20 timestamp
			// bytes + the password "abc" (3 bytes) gives 39 bytes, hashed with SHA-1 to 20 bytes.
			byte[] preHash = new byte[nonce.Length + wsuCreated.Length + pw.Length];
			Array.Copy(nonce, preHash, nonce.Length);
			Array.Copy(wsuCreated, 0, preHash, nonce.Length, wsuCreated.Length);
			Array.Copy(pw, 0, preHash, nonce.Length + wsuCreated.Length, pw.Length);

			using (var hash = HashAlgorithmHelper.CreateSha1())
			{
				return hash.ComputeHash(preHash);
			}
		}

		private static string FormatUtcTime(DateTime timeUtc)
		{
			// The Z is written literally and there are no fractional seconds, so callers must pass
			// a UTC time.
			return XmlConvert.ToString(timeUtc, "yyyy-MM-ddTHH:mm:ssZ");
		}

		/// <summary>Retourne l'XML décrivant l'objet</summary>
		public string SerializeToXml(SoapProtocolVersion soapVersion)
		{
			// Expires is ts plus the delay. With the default one hour, the token stays valid until
			// 58 minutes after now.
			var ts = DateTime.UtcNow.AddMinutes(-2); // -2 minutes pour compenser une horloge incompatible et éviter que la signature soit trop vieille ou non encore valide...

			//génère de manière psuedo random une séquence d'octets
			byte[] nonce = new byte[16];
			s_rnd.GetBytes(nonce);

			//calcule la signature à partir de cette séquence
			byte[] passWordDigest = ComputePasswordDigest(nonce, ts, m_password);

			//présentation XML
			StringBuilder sb = new StringBuilder();
			// The SOAP-ENV or SOAP-ENV2 prefix and the wsse prefix must be declared by the
			// enclosing envelope.
			sb.Append(
				"<wsse:Security SOAP-ENV" +
				(soapVersion == SoapProtocolVersion.Soap12 ? "2" : "") +
				":mustUnderstand=\"1\">"
			);

			sb.Append("<wsu:Timestamp wsu:Id=\"Timestamp-").Append(Guid.NewGuid().ToString()).Append("\">");
			sb.Append("<wsu:Created>")
				.Append(FormatUtcTime(ts))
				.Append("</wsu:Created>");
			sb.Append("<wsu:Expires>")
				.Append(FormatUtcTime(ts.Add(m_expirationDelay)))
				.Append("</wsu:Expires>");
			sb.Append("</wsu:Timestamp>");

			sb.Append(
				"<wsse:UsernameToken " +
				"xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" " +
				"wsu:Id=\"" + m_id + "\">");
			// The user name is XML-encoded, so characters such as < or & cannot break the element.
			XmlEncoder.AppendXmlEncoded(
				sb.Append("<wsse:Username>"),
				m_userName
			).Append("</wsse:Username>");
			sb.Append("<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">").Append(Convert.ToBase64String(passWordDigest)).Append("</wsse:Password>");
			sb.Append("<wsse:Nonce>").Append(Convert.ToBase64String(nonce)).Append("</wsse:Nonce>");

			sb.Append("<wsu:Created>")
				.Append(FormatUtcTime(ts))
				.Append("</wsu:Created>");

			sb.Append("</wsse:UsernameToken>");
			sb.Append("</wsse:Security>");

			return sb.ToString();
		}
	}
}
