/*
 * Exercises the Pmv bank's accounts and rules against a real PostgreSQL database. StartBank drops
 * and recreates the tables from the shipped schema, writes a configuration naming that database
 * and rule 1 (initial value 10), loads it into the global Config and initialises a Bank. Each test
 * then creates accounts through bank.Manager and reads them back with GetPmv, so the checked
 * values are the stored ones. It calls Shutdown at the end. Because every test goes through
 * StartBank, each one starts with empty tables.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Security;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Payment.Pmv;
using Xunit;

namespace Renvolia.Tests.Payment
{
	public class BankTests
	{
		/// <summary>Quota database on the PostgreSQL server of RENVOLIA_PGSQL, with the shipped schema, and an e-purse rule</summary>
		private static Bank StartBank()
		{
			// The connection string comes from RENVOLIA_PGSQL and falls back to a local server;
			// its keys are read back below by name.
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			var proxy = new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, (string) settings["Database"], (string) settings["Username"], (string) settings["Password"]);
			var root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Renvolia.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
			// The tables are dropped first so the schema script can recreate them, and so no
			// account left by an earlier test changes the balances.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP TABLE IF EXISTS pmv, preauthorizations"));
			// The script path is relative to the folder holding Renvolia.csproj, which the loop
			// above finds by walking up from the test binaries.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery(File.ReadAllText(Path.Combine(root, "023_RenvoliaPaymentPmv/sql/pmv.pgsql.sql"))));

			var doc = new XmlDocument();
			// Host and password are escaped because they are placed inside XML text, where
			// characters such as '<' or '&' would break LoadXml.
			doc.LoadXml("<config><pmv><pmv-enabled>true</pmv-enabled><pmv-config><pmvsql>"
				+ "<dbmtype>pgsql</dbmtype><server>" + SecurityElement.Escape((string) settings["Host"]) + "</server><port>" + settings["Port"] + "</port>"
				+ "<database>" + settings["Database"] + "</database><login>" + settings["Username"] + "</login><password>" + SecurityElement.Escape((string) settings["Password"]) + "</password>"
				+ "</pmvsql></pmv-config></pmv><checkout><pmv-rules><pmv-rule id='1'><name>Purse</name><initial-value>10</initial-value></pmv-rule></pmv-rules></checkout></config>");
			// A unique file name keeps concurrent runs from loading each other's configuration.
			var path = Path.Combine(Path.GetTempPath(), "pmv-" + Guid.NewGuid().ToString("N") + ".xml");
			doc.Save(path);
			Config.Load(path);

			var bank = new Bank(Config.Provider, null);
			bank.Init();
			// Init must leave the bank ready, or every later Manager call in the tests would have
			// no database behind it.
			Assert.True(bank.IsReady);
			return bank;
		}

		[Fact]
		public void An_Account_Is_Credited_Debited_PreAuthorized_And_Refuses_A_Debit_Past_Its_Balance()
		{
			var bank = StartBank();
			var user = Token.Create();
			user.Domain = "CORP";
			user.Name = "jdoe";
			user.FullName = "John Doe";
			user.IsAnonymous = false;

			// An account under rule 1 opens at the rule's initial value of 10.
			var id = bank.Manager.CreatePmv(user, "7", bank.GetPmvRule("1"), "Purse", false);
			var purse = bank.Manager.GetPmv(id);
			Assert.Equal(10, purse.Value);

			Assert.Equal(TransactionErrorCode.Success, purse.Credit(5));
			Assert.Equal(TransactionErrorCode.Success, purse.Debit(3));
			// 10 + 5 - 3 = 12; it is read through a fresh GetPmv, so the value reflects what
			// Credit and Debit stored.
			Assert.Equal(12, bank.Manager.GetPmv(id).Value);

			Assert.Equal(TransactionErrorCode.Success, purse.PreAuthorize("job-1", 8));
			// The account is fetched again because the hold shows only on the stored account.
			purse = bank.Manager.GetPmv(id);
			Assert.Equal(8, purse.PreAuthorizationValue);
			// With 8 of the 12 held, only 4 remain available, so a second hold of 5 is refused.
			Assert.Equal(TransactionErrorCode.NotEnoughCredits, purse.PreAuthorize("job-2", 5));

			// 13 exceeds the balance of 12, so the debit is refused and the balance stays at 12.
			Assert.Equal(TransactionErrorCode.NotEnoughCredits, purse.Debit(13));
			Assert.Equal(12, bank.Manager.GetPmv(id).Value);

			Assert.Equal(TransactionErrorCode.Success, purse.AbortPreAuthorization("job-1"));
			Assert.Equal(0, bank.Manager.GetPmv(id).PreAuthorizationValue);
			bank.Shutdown();
		}

		[Fact]
		public void A_Yearly_Rule_Resets_On_The_Month_And_Day_Of_Its_Period()
		{
			var bank = StartBank();
			// CreatePmvRule parses the rule XML and returns the id that GetPmvRule looks up.
			var rule = bank.GetPmvRule(bank.CreatePmvRule("<pmv-rule><name>Yearly</name><reset-schedule>Yearly</reset-schedule><reset-period>12/25</reset-period></pmv-rule>"));

			// 1 June comes before the 25 December reset, so the next reset falls in the same year.
			Assert.Equal(new DateTime(2024, 12, 25), rule.NextReset(new DateTime(2024, 6, 1)));
			// 26 December is past that year's reset, so the next reset moves to the following
			// year.
			Assert.Equal(new DateTime(2025, 12, 25), rule.NextReset(new DateTime(2024, 12, 26)));
			bank.Shutdown();
		}

		[Fact]
		public void A_Hold_That_An_Account_Refuses_Leaves_No_Hold_On_Its_Group_Account()
		{
			var bank = StartBank();
			var group = Token.Create();
			group.Domain = "CORP";
			group.Name = "printing";
			group.IsAnonymous = false;
			var user = Token.Create();
			user.Domain = "CORP";
			user.Name = "jdoe";
			user.IsAnonymous = false;

			// The group account opens at 10, and the credit of 90 brings it to 100.
			var masterId = bank.Manager.CreatePmv(group, "7", bank.GetPmvRule("1"), "Group purse", true);
			Assert.Equal(TransactionErrorCode.Success, bank.Manager.GetPmv(masterId).Credit(90));
			var purse = bank.Manager.GetPmv(bank.Manager.CreatePmv(user, "7", bank.GetPmvRule("1"), "Purse", false));
			purse.SetMaster(bank.Manager.GetPmv(masterId));

			// The user's own 10 cannot cover 15. The refused hold must also leave nothing held on
			// the master, even though the master holds 100.
			Assert.Equal(TransactionErrorCode.NotEnoughCredits, purse.PreAuthorize("job-1", 15));
			Assert.Equal(0, bank.Manager.GetPmv(masterId).PreAuthorizationValue);
			bank.Shutdown();
		}
	}
}
