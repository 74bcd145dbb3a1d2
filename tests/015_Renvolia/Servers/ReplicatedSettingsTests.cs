/*
 * Round-trips cluster and notification settings in process. Each test parses literal XML with
 * FromXml, writes it back with ItemGetData, parses that output again and compares the fields, all
 * through one shared SecureConfigurationHelper.
 */
using System.Linq;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Security;
using Renvolia.Watchdoc.Servers;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Servers
{
	/// <summary>The settings that a master replicates to its slaves are sent as the XML of ItemGetData and read back by FromXml</summary>
	public class ReplicatedSettingsTests
	{
		/// <summary>
		/// Built on a default ConfigNode, so no loaded configuration is needed to read plain or
		/// base64 passwords.
		/// </summary>
		private static readonly SecureConfigurationHelper SecureConfig = new SecureConfigurationHelper(default(ConfigNode));

		private static XmlNode Parse(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		[Fact]
		public void Cluster_Settings_Keep_Their_Database_Password()
		{
			var cluster = ClusterMetadata.FromXml(Parse(
				"<cluster id='cluster'><is-global>true</is-global><sql><password type='password' algo='plain'>s3cret</password><server>127.0.0.1</server><database>renvolia</database></sql>"
				+ "<cache><fuse-duration-min>60</fuse-duration-min></cache></cluster>"), SecureConfig);
			Assert.Equal("s3cret", cluster.PasswordPlainText);

			// ItemGetData reports its format through the out parameter, and its output parses back
			// as the same settings.
			var copy = ClusterMetadata.FromXml(Parse(cluster.ItemGetData(out var format)), SecureConfig);

			Assert.Equal("xml", format);
			Assert.Equal("s3cret", copy.PasswordPlainText);
			Assert.Equal("127.0.0.1", copy.Server);
			Assert.Equal(60, copy.FuseDuration);
			// This value is absent from the source XML, so 20 is what FromXml gives when the
			// element is missing; is-global true reads back as a scope that is not local.
			Assert.Equal(20, copy.DelayBeforeBackOnline);
			Assert.False(copy.ItemScopeIsLocal);
		}

		[Fact]
		public void Notification_Settings_Keep_The_Smtp_Password_And_The_Channels_That_Have_An_Id()
		{
			var notifications = NotificationMetadata.FromXml(Parse(
				"<notifications id='notifications'><config><smtp-server>127.0.0.1</smtp-server><smtp-password>pw</smtp-password></config><events>"
				+ "<event id='job-printed'><mail id='m1' enabled='true' target='admin@example.org'/><process id='p1' enabled='false' target='run.sh'/></event>"
				+ "<event id='queue-error'><mail id='' enabled='true' target='lost@example.org'/></event>"
				+ "</events></notifications>"), SecureConfig);

			var copy = NotificationMetadata.FromXml(Parse(notifications.ItemGetData(out _)), SecureConfig);

			Assert.Equal("pw", copy.SmtpPassword);
			Assert.Equal("127.0.0.1", copy.SmtpServer);
			var printed = copy.Events.Single(e => e.Id == "job-printed");
			// A channel with an id keeps its id, enabled flag and target, whether it is enabled or
			// not.
			Assert.Equal(("m1", "true", "admin@example.org"), (printed.MailId, printed.MailEnabled, printed.MailTarget));
			Assert.Equal(("p1", "false", "run.sh"), (printed.ProcessId, printed.ProcessEnabled, printed.ProcessTarget));
			// a channel without id is not written, so its target is lost
			Assert.Null(copy.Events.Single(e => e.Id == "queue-error").MailTarget);
		}

		[Fact]
		public void Replicated_Settings_Send_Their_Passwords_As_The_Configuration_Stores_Them()
		{
			// The password is stored with algo base64, and FromXml decodes it to the plain text
			// that is checked below.
			var cluster = ClusterMetadata.FromXml(Parse("<cluster id='cluster'><sql><password type='password' algo='base64'>czNjcmV0</password></sql></cluster>"), SecureConfig);
			string clusterData = cluster.ItemGetData(out _);
			// The serialized cluster keeps the password encoded as stored, yet it parses back to
			// the same plain text.
			Assert.DoesNotContain("s3cret", clusterData);
			Assert.Equal("s3cret", ClusterMetadata.FromXml(Parse(clusterData), SecureConfig).PasswordPlainText);

			var notifications = NotificationMetadata.FromXml(Parse(
				"<notifications id='notifications'><config><smtp-password type='password' algo='base64'>czNjcmV0</smtp-password></config></notifications>"), SecureConfig);
			Assert.Equal("s3cret", notifications.SmtpPassword);

			string data = notifications.ItemGetData(out _);

			// The SMTP password follows the same rule as the cluster one.
			Assert.DoesNotContain("s3cret", data);
			Assert.Equal("s3cret", NotificationMetadata.FromXml(Parse(data), SecureConfig).SmtpPassword);
		}
	}
}
