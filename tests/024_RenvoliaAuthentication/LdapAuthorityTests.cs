/*
 * Tests the LDAP-backed directory against a real slapd that is started as a child process on a
 * free loopback port. StartDirectory writes a slapd.conf and an LDIF file into a fresh temporary
 * folder, loads them offline with slapadd, then starts slapd and waits until it accepts TCP
 * connections. Each test writes a configuration with a GENERICLDAPAUTH directory, registers the
 * secure configuration reader in a ServiceContainer and initialises an AuthManager. It then logs
 * in or lists groups. The finally block shuts down the manager, stops slapd and deletes the
 * folder, in that order.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Security;
using Xunit;

namespace Renvolia.Tests.Authentication
{
	/// <summary>A directory of the server that looks its users up in an LDAP directory: OpenLDAP's slapd (Debian's package, that .ci/run installs), started by the test on loopback</summary>
	public class LdapAuthorityTests
	{
		private static int FreePort()
		{
			// Binding to port 0 lets the system pick an unused port. It is released again at once
			// so that slapd can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Runs a tool to completion and fails the test with its error output if the exit code is
		/// not zero.
		/// </summary>
		private static void Run(string file, string arguments)
		{
			using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
			{
				// Standard error is read to the end before WaitForExit, so the child cannot stall
				// on a full pipe while the test waits for it.
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, file + " failed: " + error);
			}
		}

		/// <summary>Starts slapd on a loopback port, over a database in <paramref name="folder"/> that holds dc=corp, the user jdoe and the entries of <paramref name="more"/> (LDIF)</summary>
		private static Process StartDirectory(string folder, int port, string more = "")
		{
			// The mdb directory must exist before slapadd writes the database into it.
			Directory.CreateDirectory(Path.Combine(folder, "db"));
			var conf = Path.Combine(folder, "slapd.conf");
			// The three schemas define the object classes used by the entries (dcObject,
			// organization, inetOrgPerson and groupOfNames). The rootdn and rootpw lines set up
			// the admin identity.
			File.WriteAllText(conf, string.Join("\n",
				"include /etc/ldap/schema/core.schema",
				"include /etc/ldap/schema/cosine.schema",
				"include /etc/ldap/schema/inetorgperson.schema",
				"modulepath /usr/lib/ldap",
				"moduleload back_mdb",
				"pidfile " + Path.Combine(folder, "slapd.pid"),
				"database mdb",
				"suffix \"dc=corp\"",
				"rootdn \"cn=admin,dc=corp\"",
				"rootpw admin",
				"directory " + Path.Combine(folder, "db"),
				""));
			var ldif = Path.Combine(folder, "corp.ldif");
			// The joined text ends with a newline after the last attribute, so any extra entries
			// in more must begin with "\n" to leave the blank line that separates LDIF entries.
			File.WriteAllText(ldif, string.Join("\n",
				"dn: dc=corp", "objectClass: dcObject", "objectClass: organization", "o: corp", "dc: corp", "",
				"dn: uid=jdoe,dc=corp", "objectClass: inetOrgPerson", "uid: jdoe", "cn: John Doe", "sn: Doe", "mail: jdoe@corp.example", "userPassword: s3cret", "") + more);
			// slapadd loads the entries straight into the database while no server is running.
			Run("/usr/sbin/slapadd", "-f " + conf + " -l " + ldif);

			// The "-d 0" option keeps slapd in the foreground, so this Process is the server
			// itself and Kill stops it. The "-h" option restricts it to the chosen loopback port.
			var slapd = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", "-d 0 -f " + conf + " -h ldap://127.0.0.1:" + port + "/") { UseShellExecute = false, RedirectStandardError = true });
			// The redirected error stream is drained asynchronously, so slapd never blocks on a
			// full pipe during the test.
			slapd.ErrorDataReceived += (s, e) => { };
			slapd.BeginErrorReadLine();
			// Polls up to 100 times, 100 ms apart, which is about 10 seconds. It returns as soon
			// as a TCP connection succeeds.
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return slapd; }
				}
				catch (SocketException) { Thread.Sleep(100); }
			}
			// The process is killed before throwing, so a server that started late is not left
			// running.
			slapd.Kill();
			throw new InvalidOperationException("slapd did not start");
		}

		[Fact]
		public void Ldap_Directory_Finds_A_User_And_Checks_The_Password_By_Binding()
		{
			var folder = Path.Combine(Path.GetTempPath(), "ldap-" + Guid.NewGuid().ToString("N"));
			int port = FreePort();
			var slapd = StartDirectory(folder, port);
			// auth stays null if setup fails before construction, which is why Shutdown below is
			// guarded.
			AuthManager auth = null;
			try
			{
				var config = new XmlDocument();
				config.LoadXml("<config><directories><directory id=\"corp\"><authority>GENERICLDAPAUTH</authority>"
					+ "<ldap><ldap-server>127.0.0.1</ldap-server><ldap-port>" + port + "</ldap-port><ldap-server-dn>dc=corp</ldap-server-dn></ldap>"
					+ "</directory></directories></config>");
				var path = Path.Combine(folder, "config.xml");
				config.Save(path);
				Config.Load(path);
				// as the server's context hands it to the authorities: the reader of the configuration's protected values
				var services = new ServiceContainer();
				services.AddService(typeof(IXmlSecureConfigReader), new SecureConfigurationHelper(Config.Provider.GetConfigNode("/config")));
				auth = new AuthManager(services);
				auth.Init();

				var token = Token.Create();
				// The password is checked by binding to the directory, so success means slapd
				// accepted "s3cret" for uid=jdoe.
				Assert.True(auth.Login(token, LoginOptions.MustValidatePassword, "jdoe", "corp", "s3cret"));
				Assert.Equal("jdoe", token.Name);

				// A wrong password and an unknown user must both raise SecurityException rather
				// than return false.
				Assert.Throws<SecurityException>(() => auth.Login(Token.Create(), LoginOptions.MustValidatePassword, "jdoe", "corp", "guess"));
				Assert.Throws<SecurityException>(() => auth.Login(Token.Create(), LoginOptions.MustValidatePassword, "nobody", "corp", "s3cret"));
			}
			finally
			{
				auth?.Shutdown();
				slapd.Kill();
				// The test waits for slapd to exit so that its files are released before the
				// folder is deleted.
				slapd.WaitForExit();
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void Ldap_Directory_Lists_All_Its_Groups()
		{
			var folder = Path.Combine(Path.GetTempPath(), "ldap-" + Guid.NewGuid().ToString("N"));
			int port = FreePort();
			// enough groups that the server's answer comes in several reads
			var names = Enumerable.Range(1, 300).Select(i => "group" + i).ToArray();
			// Each generated entry starts with a newline, which gives the blank line that must
			// follow the base LDIF.
			var slapd = StartDirectory(folder, port, string.Concat(names.Select(name => "\ndn: cn=" + name + ",dc=corp\nobjectClass: groupOfNames\ncn: " + name + "\nmember: uid=jdoe,dc=corp\n")));
			AuthManager auth = null;
			try
			{
				var config = new XmlDocument();
				config.LoadXml("<config><directories><directory id=\"corp\"><authority>GENERICLDAPAUTH</authority>"
					+ "<ldap><ldap-server>127.0.0.1</ldap-server><ldap-port>" + port + "</ldap-port><ldap-server-dn>dc=corp</ldap-server-dn><ldap-group-class>groupOfNames</ldap-group-class></ldap>"
					+ "</directory></directories></config>");
				var path = Path.Combine(folder, "config.xml");
				config.Save(path);
				Config.Load(path);
				var services = new ServiceContainer();
				services.AddService(typeof(IXmlSecureConfigReader), new SecureConfigurationHelper(Config.Provider.GetConfigNode("/config")));
				auth = new AuthManager(services);
				auth.Init();

				var groups = auth.GetDirectory("corp").ListGroups(null, 0, -1);
				// Both sides are sorted, so the test does not depend on the order in which the
				// server returns entries.
				Assert.Equal(names.Select(name => "cn=" + name + ",dc=corp").OrderBy(dn => dn), groups.Select(group => group.Id).OrderBy(dn => dn));
			}
			finally
			{
				auth?.Shutdown();
				slapd.Kill();
				slapd.WaitForExit();
				Directory.Delete(folder, true);
			}
		}
	}
}
