/*
 * Holds pull-print settings for a device application and writes them as an XML fragment into a
 * caller's StringBuilder. Instances come from the constructor, which rejects a function version of
 * another application type, or from CreateSimple, which also fills the primary server, job notify
 * flag and authentication type. SerializeToXml requires a non-empty primary server, and repeats
 * the server block inside the job notify section when JobNotify is set.
 */
using System;
using System.Text;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.PullPrint
{
	public class KmPullPrintDetailSettings : IKmDetailSettings
	{
		/// <summary>
		/// SerializeToXml writes the numeric value as the AuthenticationType field; for example,
		/// Custom is written as 3.
		/// </summary>
		public enum AuthenticationType { Invalid = 0, Silent = 1, None = 2, Custom = 3 };

		private KmFunctionVersion m_pullVersion;
		public KmServerSetting PrimaryServer;
		/// <summary>
		/// Optional: CreateSimple leaves it unset, and each serialization point skips it while
		/// IsEmpty is true.
		/// </summary>
		public KmServerSetting SecondaryServer;
		public bool JobNotify;
		public AuthenticationType AuthType;

		public KmApplicationType Type
		{
			get { return KmApplicationType.PullPrint; }
		}

		public KmPullPrintDetailSettings(KmFunctionVersion version)
		{
			if (version.Type != KmApplicationType.PullPrint)
				throw new ArgumentException("Invalid function version type", "version");

			m_pullVersion = version;
		}

		public static KmPullPrintDetailSettings CreateSimple(KmFunctionVersion version, string server, int port, bool sslEnabled, int timeout,
													bool jobNotify, AuthenticationType authType)
		{
			KmPullPrintDetailSettings result = new KmPullPrintDetailSettings(version);

			// Server setting
			result.PrimaryServer = new KmServerSetting(server, port, sslEnabled, timeout);

			// Job notify
			result.JobNotify = jobNotify;

			// Authentication type
			result.AuthType = authType;

			return result;
		}

		public void SerializeToXml(StringBuilder sb)
		{
			Contract.NotNull(sb, "sb");

			// Checked before anything is appended, so a missing primary server throws without
			// leaving a partial fragment in sb.
			if (PrimaryServer.IsEmpty)
				throw new InvalidOperationException("PrimaryServer property was not specified");

			sb.Append("<PullPrint>");

			// Server
			sb.Append("<OpenAPIProtocolSetting>");
			PrimaryServer.SerializeTo(sb, "PrimarySetting");

			if (!SecondaryServer.IsEmpty)
				SecondaryServer.SerializeTo(sb, "SecondarySetting");
			sb.Append("</OpenAPIProtocolSetting>");

			// Pull print function
			sb.Append("<PullFunction>");

			// App node
			KmOpenApiHelper.AppendField(sb, "AppNode", "ABCD11");

			// Job notify setting
			if (JobNotify)
			{
				sb.Append("<JobNotifySetting>");
				KmOpenApiHelper.AppendField(sb, "Entry", 2); // 2 = use settings of "Control panel connection setting"

				// Server
				sb.Append("<OpenAPIProtocolSetting>");
				PrimaryServer.SerializeTo(sb, "PrimarySetting");

				if (!SecondaryServer.IsEmpty)
					SecondaryServer.SerializeTo(sb, "SecondarySetting");

				sb.Append("</OpenAPIProtocolSetting>");
				sb.Append("</JobNotifySetting>");
			}

			// Authentication type
			KmOpenApiHelper.AppendField(sb, "AuthenticationType", (int)AuthType);

			sb.Append("</PullFunction>");

			sb.Append("</PullPrint>");
		}
	}
}
