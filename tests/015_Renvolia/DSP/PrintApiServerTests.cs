/*
 * Calls the print API of a started server the way a print client does: each call is a JSON POST
 * over plain HTTP to the server's plain port. Replies hand out the tokens that the next calls
 * need. clientAuthorize gives a client token, userAuthorize a user token for that client, and
 * authorize an access token that later calls send as a Bearer header. The tests cover location
 * listing, including locations migrated from an older configuration, and the hello handshake. They
 * also run a job's start, upload, completion and deletion on a gateway queue, and sign-in through
 * an XML and a SQL directory. Each test starts its own ServerProcess, optionally editing its
 * configuration through a callback, and stops it before disposal.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using Renvolia.Data;
using Renvolia.Serialization.Json;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.DSP
{
	/// <summary>The print API (1.0) of the started server, as a print client calls it</summary>
	public class PrintApiServerTests
	{
		/// <summary>
		/// Post only prefixes the service name with the 1.0 print API path; PostTo is used for
		/// paths the server hands back and for calls that need an access token.
		/// </summary>
		private static (HttpStatusCode Status, JsonObject Body) Post(ServerProcess server, string service, string request)
		{
			return PostTo(server, "/api/print/1.0/" + service, request);
		}

		/// <summary>
		/// Returns the status and parsed body both for successful replies and for error replies, so
		/// tests can assert on refusals without catching exceptions; without an access token no
		/// Authorization header is sent.
		/// </summary>
		internal static (HttpStatusCode Status, JsonObject Body) PostTo(ServerProcess server, string path, string request, string accessToken = null)
		{
			// The plain HTTP port of the started server on loopback; each request waits at most 30
			// seconds.
			var http = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{server.PlainPort}{path}");
			http.Method = "POST";
			if (accessToken != null) http.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
			http.Timeout = 30_000;
			var data = Encoding.UTF8.GetBytes(request);
			// The request body is written and its stream closed before GetResponse sends the
			// request and waits for the answer.
			using (var body = http.GetRequestStream()) body.Write(data, 0, data.Length);
			try
			{
				using (var response = (HttpWebResponse) http.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()!))
				{
					// A successful reply's body is always parsed as a JSON object.
					return (response.StatusCode, CrystalJson.ParseObject(reader.ReadToEnd()));
				}
			}
			catch (WebException e) when (e.Response is HttpWebResponse refused)
			{
				using (var reader = new StreamReader(refused.GetResponseStream()!))
				{
					string body = reader.ReadToEnd();
					// An empty error body gives a null Body, so after a refusal only Status is
					// safe to read.
					return (refused.StatusCode, body.Length > 0 ? CrystalJson.ParseObject(body) : null);
				}
			}
		}

		[Fact]
		public void A_Client_Authorized_By_Its_UUID_Lists_The_Locations_With_Its_Token_And_A_Forged_Token_Is_Refused()
		{
			using (var server = new ServerProcess())
			{
				// The client is identified by its UUID only; the token in the reply is the one
				// locationList takes.
				var authorize = Post(server, "clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }");
				Assert.Equal(HttpStatusCode.OK, authorize.Status);
				string token = authorize.Body.GetObject("clientAuthorize").Get<string>("token");
				Assert.False(string.IsNullOrEmpty(token));

				var list = Post(server, "locationList", "{ \"version\": \"1.0\", \"locationList\": { \"token\": \"" + token + "\" } }");
				Assert.Equal(HttpStatusCode.OK, list.Status);
				Assert.Equal("LOCAL", list.Body.GetObject("locationList").Get<string>("origin"));
				// The server answers with its own id as origin, and its first location has the id
				// "/".
				Assert.Equal("/", list.Body.GetObject("locationList").GetArray("locations").GetObject(0).Get<string>("id"));

				// Prefixing "X" gives a token that differs from the one issued, and it must be
				// refused with 401.
				Assert.Equal(HttpStatusCode.Unauthorized, Post(server, "locationList", "{ \"version\": \"1.0\", \"locationList\": { \"token\": \"X" + token + "\" } }").Status);
				server.Stop();
			}
		}

		[Fact]
		public void The_Locations_Of_An_Older_Configuration_Are_Listed_Under_Their_Parents_Once_Migrated()
		{
			// The callback edits the configuration before the server starts, adding two geosites
			// in the older layout, where each id is a path.
			using (var server = new ServerProcess(config =>
			{
				var extra = config.CreateDocumentFragment();
				extra.InnerXml = "<geosites><geosite id='/emea'><name>EMEA</name></geosite><geosite id='/emea/belgium'><name>Belgium</name></geosite></geosites>";
				config.DocumentElement.AppendChild(extra);
			}))
			{
				string token = Post(server, "clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }").Body.GetObject("clientAuthorize").Get<string>("token");
				var locations = Post(server, "locationList", "{ \"version\": \"1.0\", \"locationList\": { \"token\": \"" + token + "\" } }").Body.GetObject("locationList").GetArray("locations").AsObjects().ToArray();
				var emea = locations.Single(l => l.Get<string>("name") == "EMEA");
				// The top location gets "$world" as parent, and the nested one gets whatever id
				// the top one has after migration rather than its old path.
				Assert.Equal("$world", emea.Get<string>("parent"));
				Assert.Equal(emea.Get<string>("id"), locations.Single(l => l.Get<string>("name") == "Belgium").Get<string>("parent"));
				server.Stop();
			}
		}

		[Fact]
		public void A_Client_Says_Hello_With_Its_Token_And_Learns_The_Versions_And_Services_Served_And_A_Hello_Without_Versions_Or_With_A_Forged_Token_Is_Refused()
		{
			using (var server = new ServerProcess())
			{
				string token = Post(server, "clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }").Body.GetObject("clientAuthorize").Get<string>("token");

				// The client offers the versions it speaks for each API; the server answers one
				// version per API, or "not_supported" for scan 2.0.
				var hello = Post(server, "hello", "{ \"version\": \"1.0\", \"hello\": { \"token\": \"" + token + "\", \"apiVersions\": { \"auth\": [\"1.0\"], \"print\": [\"1.1\"], \"pullPrint\": [\"1.0\"], \"scan\": [\"2.0\"] } } }");
				Assert.Equal(HttpStatusCode.OK, hello.Status);
				var answer = hello.Body.GetObject("hello");
				Assert.Equal("LOCAL", answer.Get<string>("serverId"));
				Assert.Equal("1.0", answer.GetObject("apiVersions").Get<string>("auth"));
				Assert.Equal("1.1", answer.GetObject("apiVersions").Get<string>("print"));
				Assert.Equal("not_supported", answer.GetObject("apiVersions").Get<string>("scan"));
				var services = answer.GetObject("services");
				Assert.Equal("/api/print/1.0/hello", services.GetArray("hello").Get<string>(0));
				Assert.Equal("/api/print/1.0/jobStart", services.GetArray("jobStart").Get<string>(0));
				Assert.Equal("/api/print/1.0/jobList", services.GetArray("jobList").Get<string>(0));
				Assert.Equal("/api/print/1.0/jobsUnblock", services.GetArray("jobsUnblock").Get<string>(0));
				Assert.Equal("/api/print/1.0/jobsDelete", services.GetArray("jobsDelete").Get<string>(0));
				// the status service that it lists answers
				var status = PostTo(server, services.GetArray("status").Get<string>(0), "{ \"version\": \"1.0\", \"status\": { } }");
				Assert.Equal("LOCAL", status.Body.GetObject("status").Get<string>("serverId"));

				// A hello without apiVersions gives 400, while a forged token gives 401 even when
				// an empty apiVersions object is sent.
				Assert.Equal(HttpStatusCode.BadRequest, Post(server, "hello", "{ \"version\": \"1.0\", \"hello\": { \"token\": \"" + token + "\" } }").Status);
				Assert.Equal(HttpStatusCode.Unauthorized, Post(server, "hello", "{ \"version\": \"1.0\", \"hello\": { \"token\": \"X" + token + "\", \"apiVersions\": { } } }").Status);
				server.Stop();
			}
		}

		[Fact]
		public void A_User_Signed_In_On_A_Client_Sends_A_Job_To_A_Device_And_Deletes_It_And_Calls_Without_User_Device_Or_Parameter_Are_Refused()
		{
			// The XMLAUTH directory of the configuration reads its users from this file, written
			// into a new folder from ServerProcess.
			string users = Path.Combine(ServerProcess.NewFolder(), "users.xml");
			File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password></user></users></directory>");
			using (var server = new ServerProcess(config =>
			{
				var extra = config.CreateDocumentFragment();
				// corp is the default directory, and lab1 is a WATCHDOCGATEWAY queue of a remote
				// server, the device that the job calls target.
				extra.InnerXml = "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory></directories>"
					+ "<queues><queue id='lab1' remote-server='REMOTE1'><queue-type>WATCHDOCGATEWAY</queue-type><queue-name>lab1</queue-name></queue></queues>";
				config.DocumentElement.AppendChild(extra);
			}))
			{
				// the client's token, the user's token signed in with his password on that client, then an access token for it
				string clientToken = Post(server, "clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }").Body.GetObject("clientAuthorize").Get<string>("token");
				var user = Post(server, "userAuthorize", "{ \"version\": \"1.0\", \"userAuthorize\": { \"source\": \"PASSWORD\", \"token\": \"" + clientToken + "\", \"user\": { \"account\": \"jdoe\", \"password\": \"s3cret\" } } }").Body.GetObject("userAuthorize");
				// The account comes back qualified by the directory's id.
				Assert.Equal("corp\\jdoe", user.Get<string>("account"));
				string access = Post(server, "authorize", "{ \"version\": \"1.0\", \"authorize\": { \"token\": \"" + user.Get<string>("token") + "\" } }").Body.GetObject("authorize").Get<string>("token");

				// This jobList call carries the access token, and lab1 has no jobs before this
				// test sends one.
				var list = PostTo(server, "/api/print/1.0/jobList", "{ \"version\": \"1.0\", \"jobList\": { \"targetDeviceId\": \"lab1\" } }", access);
				Assert.Equal(HttpStatusCode.OK, list.Status);
				Assert.Empty(list.Body.GetObject("jobList").GetArray("jobs"));

				// the job is started on the device, its document uploaded to the address given, then completed
				var start = PostTo(server, "/api/print/1.0/jobStart", "{ \"version\": \"1.0\", \"jobStart\": { \"printerId\": \"lab1\", \"id\": \"doc-1\", \"title\": \"report.pdf\", \"contentType\": \"application/pdf\", \"contentSize\": 4 } }", access).Body.GetObject("jobStart");
				string id = start.Get<string>("id");
				// The upload address is built from the job's id and the token that jobStart
				// returned, starting at offset 0.
				Assert.Equal("/api/print/1.0/jobs/" + id + "/" + start.Get<string>("token") + "/upload?offset=0", start.Get<string>("uploadUri"));
				var upload = PostTo(server, start.Get<string>("uploadUri"), "%PDF", access).Body.GetObject("jobUpload");
				Assert.Equal(4, upload.Get<int>("cursor"));
				// The completion address is taken from the upload reply.
				var complete = PostTo(server, upload.Get<string>("completeUri"), "{ \"version\": \"1.0\", \"jobComplete\": { } }", access).Body.GetObject("jobComplete");
				Assert.Equal(4, complete.Get<int>("totalReceived"));

				// deleted once, then no more there
				Assert.Equal("LOCAL:" + id, PostTo(server, "/api/print/1.0/jobsDelete", "{ \"version\": \"1.0\", \"jobsDelete\": { \"id\": [\"" + id + "\"] } }", access).Body.GetObject("jobsDelete").GetArray("processedIds").Get<string>(0));
				Assert.Empty(PostTo(server, "/api/print/1.0/jobsDelete", "{ \"version\": \"1.0\", \"jobsDelete\": { \"id\": [\"" + id + "\"] } }", access).Body.GetObject("jobsDelete").GetArray("processedIds"));

				// Without an access token the call gives 401; without targetDeviceId it gives 400;
				// an unknown device gives the error code invalid_device_type; jobsDelete without
				// ids gives 400.
				Assert.Equal(HttpStatusCode.Unauthorized, PostTo(server, "/api/print/1.0/jobList", "{ \"version\": \"1.0\", \"jobList\": { \"targetDeviceId\": \"lab1\" } }").Status);
				Assert.Equal(HttpStatusCode.BadRequest, PostTo(server, "/api/print/1.0/jobList", "{ \"version\": \"1.0\", \"jobList\": { } }", access).Status);
				Assert.Equal("invalid_device_type", PostTo(server, "/api/print/1.0/jobList", "{ \"version\": \"1.0\", \"jobList\": { \"targetDeviceId\": \"nowhere\" } }", access).Body.GetObject("error").Get<string>("code"));
				Assert.Equal(HttpStatusCode.BadRequest, PostTo(server, "/api/print/1.0/jobsDelete", "{ \"version\": \"1.0\", \"jobsDelete\": { } }", access).Status);
				// a release that names no format
				Assert.Equal(HttpStatusCode.BadRequest, PostTo(server, "/api/print/1.0/jobsUnblock", "{ \"version\": \"1.0\", \"jobsUnblock\": { \"deviceId\": \"lab1\", \"commands\": { } } }", access).Status);
				server.Stop();
			}
		}

		[Fact]
		public void Two_Users_Of_A_Sql_Directory_Without_Groups_Query_Sign_In_And_A_Wrong_Password_Is_Refused()
		{
			// the directory's users in a table of this test, on the PostgreSQL of RENVOLIA_PGSQL
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			var proxy = new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, (string) settings["Database"], (string) settings["Username"], (string) settings["Password"]);
			// A Guid in the table name keeps runs apart; the same name goes into the directory's
			// query and into the DROP TABLE at the end.
			string table = "users_" + Guid.NewGuid().ToString("N");
			using (var cnx = proxy.Connect(true))
			using (var command = cnx.CreateCommand())
			{
				// The columns are the ones the directory's query selects; locked is 0 for both
				// users, so the query's locked=0 keeps them.
				command.CommandText = "CREATE TABLE " + table + " (login varchar(64), password varchar(64), fullname varchar(128), email varchar(128), locked int)";
				command.ExecuteNonQuery();
				command.CommandText = "INSERT INTO " + table + " VALUES (@login, @password, @fullname, NULL, 0)";
				foreach (var user in new[] { new[] { "jdoe", "s3cret", "John Doe" }, new[] { "asmith", "pa55", "Ann Smith" } })
				{
					// The command is reused for each insert, so its parameters are cleared before
					// the next user's three are added.
					command.Parameters.Clear();
					foreach (var (name, value) in new[] { ("login", user[0]), ("password", user[1]), ("fullname", user[2]) })
					{
						var parameter = command.CreateParameter();
						parameter.ParameterName = name;
						parameter.Value = value;
						command.Parameters.Add(parameter);
					}
					command.ExecuteNonQuery();
				}
			}
			// The finally drops the table even when the server fails to start or an assertion
			// fails.
			try
			{
				using (var server = new ServerProcess(config =>
				{
					var extra = config.CreateDocumentFragment();
					// Host and password are escaped because they go into XML text; $LOGIN in the
					// query stands for the account that signs in.
					extra.InnerXml = "<directories><default-directory>corp</default-directory><directory id='corp'><authority>SQLGENAUTH</authority><sqlgen><sql>"
						+ "<dbmtype>PGSQL</dbmtype><server>" + SecurityElement.Escape((string) settings["Host"]) + "</server><port>" + settings["Port"] + "</port>"
						+ "<database>" + settings["Database"] + "</database><login>" + settings["Username"] + "</login><password>" + SecurityElement.Escape((string) settings["Password"]) + "</password></sql>"
						+ "<query-user-infos>SELECT login, password, fullname, email FROM " + table + " WHERE login=$LOGIN AND locked=0</query-user-infos></sqlgen></directory></directories>";
					config.DocumentElement.AppendChild(extra);
				}))
				{
					string clientToken = Post(server, "clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }").Body.GetObject("clientAuthorize").Get<string>("token");
					(HttpStatusCode Status, JsonObject Body) SignIn(string account, string password) => Post(server, "userAuthorize", "{ \"version\": \"1.0\", \"userAuthorize\": { \"source\": \"PASSWORD\", \"token\": \"" + clientToken + "\", \"user\": { \"account\": \"" + account + "\", \"password\": \"" + password + "\" } } }");

					var jdoe = SignIn("jdoe", "s3cret").Body.GetObject("userAuthorize");
					Assert.Equal("corp\\jdoe", jdoe.Get<string>("account"));
					// The display name comes from the table's fullname column.
					Assert.Equal("John Doe", jdoe.Get<string>("displayName"));
					Assert.Equal("Ann Smith", SignIn("asmith", "pa55").Body.GetObject("userAuthorize").Get<string>("displayName"));
					// A known account with a wrong password is refused with 401.
					Assert.Equal(HttpStatusCode.Unauthorized, SignIn("asmith", "guess").Status);
					server.Stop();
				}
			}
			finally
			{
				// Drops the table through the same proxy, with a new connection, after the server
				// is gone.
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP TABLE " + table));
			}
		}
	}
}
