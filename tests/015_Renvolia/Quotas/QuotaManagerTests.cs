/*
 * Runs the quota manager against a real PostgreSQL database. Each test writes its own
 * configuration to a temporary folder and loads it, recreates the quota tables from the SQL script
 * in the project tree, and starts a context in the server's order. The configuration has a role
 * filter that accepts users of domain CORP, rule 1 worth 10 and rule 2 worth 2, code 7 (staff get
 * rule 1, other users rule 2) and code 8 (any user gets rule 1). Each test stops the bank in its
 * finally block.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Security;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Payment.Pmv;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Quotas
{
	/// <summary>A user's quota, created by the server's quota manager from its code with the rule that the user's role selects, in the quota database (PostgreSQL of RENVOLIA_PGSQL)</summary>
	public class QuotaManagerTests : IDisposable
	{
		/// <summary>
		/// A new folder name for each test class instance, so the config.xml written by one test is
		/// never read by another.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-quotas-" + Guid.NewGuid().ToString("N"));

		public QuotaManagerTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			// The configuration that Start loaded is global, so it is unloaded before the folder
			// holding its file is deleted.
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		/// <summary>Staff (domain CORP) get 10 pages a month, other known users 2, by the code 7</summary>
		private WatchdocContext Start()
		{
			// The cast and int.Parse below need the Host, Port, Database, Username and Password
			// keys, whether they come from RENVOLIA_PGSQL or from the default string.
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			var proxy = new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, (string) settings["Database"], (string) settings["Username"], (string) settings["Password"]);
			var root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Renvolia.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
			// Dropping both tables first lets the script create them empty on every run.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP TABLE IF EXISTS pmv, preauthorizations"));
			proxy.ExecuteNonQuery(proxy.CreateRawQuery(File.ReadAllText(Path.Combine(root, "023_RenvoliaPaymentPmv/sql/pmv.pgsql.sql"))));

			var path = Path.Combine(m_folder, "config.xml");
			// Host and password are escaped because they go inside XML text. Code 7 lists the
			// staff condition before the one for any user, and a CORP user gets rule 1 (10 pages),
			// not rule 2.
			File.WriteAllText(path, "<config><pmv><pmv-enabled>true</pmv-enabled><pmv-config><pmvsql>"
				+ "<dbmtype>pgsql</dbmtype><server>" + SecurityElement.Escape((string) settings["Host"]) + "</server><port>" + settings["Port"] + "</port>"
				+ "<database>" + settings["Database"] + "</database><login>" + settings["Username"] + "</login><password>" + SecurityElement.Escape((string) settings["Password"]) + "</password>"
				+ "</pmvsql></pmv-config></pmv>"
				+ "<filters><filter id='ROLE_STAFF'><rules type='reject'><rule action='userIsInDomain' param='CORP' yes='accept'/></rules></filter></filters>"
				+ "<checkout><pmv-rules><pmv-rule id='1'><name>Staff</name><initial-value>10</initial-value></pmv-rule><pmv-rule id='2'><name>Guests</name><initial-value>2</initial-value></pmv-rule></pmv-rules>"
				+ "<pmv-codes><pmv-code id='7'><code-name>Print</code-name><conditions><condition filter='ROLE_STAFF' type='1'/><condition filter='$ISUSER' type='2'/></conditions></pmv-code><pmv-code id='8'><code-name>Copy</code-name><conditions><condition filter='$ISUSER' type='1'/></conditions></pmv-code></pmv-codes></checkout></config>");
			// The file must be loaded before the context is built, since its setup reads this
			// configuration.
			Config.Load(path);
			// as the server's start does: its configuration nodes, language pack and local server, its roles, then the quota database
			var context = new WatchdocContext();
			context.SetupInternalConfig();
			context.WmlInit();
			context.Server = context.CreateLocalServer();
			context.Filters.Init();
			context.Bank.Init();
			return context;
		}

		/// <summary>
		/// Builds a known, non-anonymous user token whose account joins domain and name. For
		/// example, ("HOME", "guest") gives "HOME\guest". The domain is what the staff filter
		/// tests.
		/// </summary>
		private static Token User(string domain, string name)
		{
			var token = Token.Create();
			token.Domain = domain;
			token.Name = name;
			token.Account = domain + "\\" + name;
			token.IsAnonymous = false;
			return token;
		}

		[Fact]
		public void A_User_Gets_The_Quota_Of_His_Role_Once_Which_Is_Debited_Until_It_Refuses()
		{
			var context = Start();
			try
			{
				var quotas = context.Quotas;
				var code = quotas.GetPmvCode("7", required: true);
				var staff = User("CORP", "jdoe");

				var account = quotas.GetUserAccountByCode(code, staff);
				Assert.Equal(10, account.Value);
				// Debiting 4 from 10 leaves 6.
				Assert.Equal(TransactionErrorCode.Success, account.Debit(4));
				// the same account comes back, debited
				var again = quotas.GetUserAccountByCode(code, staff);
				// Same Id on the second lookup: the account is created once, then found again.
				Assert.Equal(account.Id, again.Id);
				Assert.Equal(6, again.Value);
				// 7 is more than the 6 left, so the debit is refused.
				Assert.Equal(TransactionErrorCode.NotEnoughCredits, again.Debit(7));

				// a user outside the staff gets the rule of the next condition
				Assert.Equal(2, quotas.GetUserAccountByCode(code, User("HOME", "guest")).Value);
				// An unknown code gives null, unless required is set, which makes it throw.
				Assert.Null(quotas.GetPmvCode("99"));
				Assert.Throws<ArgumentException>(() => quotas.GetPmvCode("99", required: true));
			}
			finally
			{
				// The bank is shut down even when an assertion fails.
				context.Bank.Shutdown();
			}
		}

		[Fact]
		public void A_Double_Quota_Whose_First_Account_Is_Locked_Takes_Only_The_Value_From_The_Second_Even_When_A_Wallet_Is_Offered()
		{
			var context = Start();
			try
			{
				// For a CORP user, both code 7 and code 8 select rule 1, so each account starts at
				// 10.
				var pair = context.Quotas.CreateDoublePmv(User("CORP", "jdoe"), "7", "8");
				Assert.Equal(TransactionErrorCode.Success, pair.First.Lock());

				// With the first account locked, all 3 pages come from the second: 10 − 3 = 7. The
				// first stays at 10, whatever wallet amount is passed.
				var result = pair.DebitWithResult(3, false, izlyExtraAmount: 500, izlySupportCode: 1, izlySamDevice: 1);
				Assert.Equal(TransactionErrorCode.Success, result.ErrorCode);
				Assert.Equal(7, pair.Second.Value);
				Assert.Equal(10, pair.First.Value);
			}
			finally
			{
				context.Bank.Shutdown();
			}
		}
	}
}
