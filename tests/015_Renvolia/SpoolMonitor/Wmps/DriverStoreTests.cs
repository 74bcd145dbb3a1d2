/*
 * Each test gets a folder of its own and an empty global configuration, set up in the constructor
 * and torn down in Dispose, since xUnit builds a new instance for each test. Drivers are laid out
 * on disk by WriteDriver as store/category/variant holding package.zip and infos.json before
 * StartStoreAsync initializes the store of a fresh WatchdocContext over that folder, so the store
 * learns of them from the disk at init. The tests then check listing, removal, catalog and driver
 * updates, backup, a refused add and a rolled-back add. WriteDriver is internal and static so that
 * other tests can lay drivers into store folders of their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>The driver store of the server, over a folder that the test writes</summary>
	public class DriverStoreTests : IDisposable
	{
		/// <summary>
		/// A new Guid per instance keeps each test's folder apart from every other's.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-drv-" + Guid.NewGuid().ToString("N"));

		public DriverStoreTests()
		{
			Directory.CreateDirectory(m_folder);
			// An empty configuration is loaded for each test and unloaded in Dispose, so no
			// settings carry from one test into another.
			Config.LoadEmpty();
		}

		public void Dispose()
		{
			Config.Unload();
			// The recursive delete removes the store together with anything the tests or the store
			// left in it.
			Directory.Delete(m_folder, true);
		}

		/// <summary>A variant folder as the store keeps it: the package (an INF and its catalog) and infos.json</summary>
		private void WriteDriver(string category, string variant, string driverName) => WriteDriver(Path.Combine(m_folder, "store"), category, variant, driverName);

		internal static void WriteDriver(string store, string category, string variant, string driverName)
		{
			// The layout is store/category/variant; for example store/Acme/v4, which the store
			// lists with the id acme_v4.
			var path = Path.Combine(store, category, variant);
			Directory.CreateDirectory(path);
			using (var zip = new ZipArchive(File.Create(Path.Combine(path, "package.zip")), ZipArchiveMode.Create))
			{
				using (var inf = new StreamWriter(zip.CreateEntry("x64/laser.inf").Open()))
				{
					inf.Write("[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\nDriverVer=01/02/2024,4.2.0.1\r\nCatalogFile=laser.cat\r\n\r\n[Manufacturer]\r\n\"Acme\"=Acme,NTamd64\r\n\r\n[Acme.NTamd64]\r\n\"" + driverName + "\"=Install,LPT1\r\n");
				}
				// The catalog entry is created empty, with no bytes in it.
				zip.CreateEntry("x64/laser.cat");
			}
			// The inf and cat paths in infos.json are paths inside package.zip, not on disk.
			File.WriteAllText(Path.Combine(path, "infos.json"), "{ \"infpaths\": [ \"x64/laser.inf\" ], \"driverName\": \"" + driverName + "\", \"isSecure\": true, \"cat\": \"x64/laser.cat\" }");
		}

		private async Task<IDriverStore> StartStoreAsync()
		{
			// as the server's start does, on the path of its driver-store-path setting
			var store = new WatchdocContext().DriverStore;
			await store.InitAsync(Path.Combine(m_folder, "store"), CancellationToken.None);
			Assert.True(store.IsInit);
			return store;
		}

		[Fact]
		public async Task A_Driver_Written_In_The_Store_Is_Listed_Then_Removed()
		{
			WriteDriver("Acme", "v4", "Acme Laser 4000");
			var store = await StartStoreAsync();

			var driver = Assert.Single(store.GetDrivers());
			// The id joins category and variant in lower case: Acme and v4 give acme_v4.
			Assert.Equal("acme_v4", driver.Id);
			Assert.Equal("Acme Laser 4000", driver.DriverName);
			Assert.Equal("4.2.0.1", driver.DriverVersion);
			Assert.Equal("x64/laser.inf", driver.PathToInf);

			// The id is given in upper case and still matches; removing the only variant of Acme
			// also removes the Acme folder, as the last assertion checks.
			var (name, version, error) = store.RemoveDriverOnThisServer("ACME_V4");
			Assert.Null(error);
			Assert.Equal(("Acme Laser 4000", "4.2.0.1"), (name, version));
			Assert.Empty(store.GetDrivers());
			Assert.False(Directory.Exists(Path.Combine(m_folder, "store", "Acme")));
		}

		[Fact]
		public async Task A_Driver_Whose_Catalog_Is_Updated_Stays_In_The_Store_With_Its_Inf()
		{
			WriteDriver("Acme", "v4", "Acme Laser 4000");
			var store = await StartStoreAsync();

			// A null result means the catalog update succeeded.
			Assert.Null(await store.UpdateDriverCatOnThisServer("acme_v4", new DriverViewModel { Category = "Acme", UnderCategory = "v4", IsSecure = false }, CancellationToken.None));
			Assert.Equal("x64/laser.inf", Assert.Single(store.GetDrivers()).PathToInf);
		}

		[Fact]
		public async Task The_Backup_Of_A_Driver_Holds_The_Files_Of_Its_Folder()
		{
			WriteDriver("Acme", "v4", "Acme Laser 4000");
			var store = await StartStoreAsync();

			using (var backup = store.GetBackupByPackageId("acme_v4"))
			using (var zip = new ZipArchive(backup, ZipArchiveMode.Read))
			{
				// The ordinal sort fixes the order; entries are named relative to the variant
				// folder, without the category or variant.
				Assert.Equal(new[] { "infos.json", "package.zip" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
				Assert.Equal(new FileInfo(Path.Combine(m_folder, "store", "Acme", "v4", "package.zip")).Length, zip.GetEntry("package.zip").Length);
			}
		}

		[Fact]
		public async Task A_Variant_Goes_Alone_While_Its_Category_Keeps_Another_And_A_Broken_One_Is_Skipped()
		{
			WriteDriver("Acme", "v4", "Acme Laser 4000");
			WriteDriver("Acme", "v3", "Acme Laser 3000");
			// a variant without its infos.json is left out of the store, not the others
			Directory.CreateDirectory(Path.Combine(m_folder, "store", "Acme", "broken"));
			var store = await StartStoreAsync();

			Assert.Equal(new[] { "acme_v3", "acme_v4" }, store.GetDrivers().Select(d => d.Id).OrderBy(id => id));
			// Removing v3 leaves the Acme category in place because v4 is still in it.
			Assert.Null(store.RemoveDriverOnThisServer("acme_v3").error);

			Assert.Equal("acme_v4", Assert.Single(store.GetDrivers()).Id);
			Assert.True(Directory.Exists(Path.Combine(m_folder, "store", "Acme", "v4")));
			Assert.False(Directory.Exists(Path.Combine(m_folder, "store", "Acme", "v3")));
			// A second removal of the same id reports an error string rather than throwing.
			Assert.Equal("Could not find driver 'acme_v3'", store.RemoveDriverOnThisServer("acme_v3").error);
		}

		[Fact]
		public async Task An_Update_That_Keeps_One_Config_Unchanged_Removes_Only_The_Config_It_No_Longer_Names()
		{
			WriteDriver("Acme", "v4", "Acme Laser 4000");
			var variant = Path.Combine(m_folder, "store", "Acme", "v4");
			// The two .dat files beside the package are listed as the driver's configs, named
			// without their extension: office and lobby.
			File.WriteAllText(Path.Combine(variant, "office.dat"), "office");
			File.WriteAllText(Path.Combine(variant, "lobby.dat"), "lobby");
			var store = await StartStoreAsync();

			// as a new printer template updates its driver: the package and the kept config go without their bytes
			var driver = Assert.Single(store.GetDrivers());
			var office = driver.Configs.Single(c => c.FileName == "office");
			// Only office is named, with its checksum and no bytes, so lobby is the config the
			// update no longer names.
			var error = await store.UpdateDriverOnThisServer(driver.Id, new DriverViewModel { Id = driver.Id, Category = driver.Category, UnderCategory = driver.Variant, InfPath = driver.PathToInf, CatPath = driver.CatPath, DriverName = driver.DriverName, Package = new FileViewModel { Id = driver.Id, CheckSum = driver.Checksum, Name = driver.PackageName }, Configurations = new List<FileViewModel> { new FileViewModel { Id = office.Id, Name = "office.dat", CheckSum = office.Checksum } } }, CancellationToken.None);

			Assert.Null(error);
			Assert.Equal(new[] { "infos.json", "office.dat", "package.zip" }, Directory.GetFiles(variant).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
			Assert.Equal(new[] { "office" }, Assert.Single(store.GetDrivers()).Configs.Select(c => c.FileName));
		}

		[Fact]
		public async Task A_Driver_Added_Under_A_Category_And_Variant_That_Exist_Is_Refused()
		{
			WriteDriver("Acme", "v4", "Acme Laser 4000");
			var store = await StartStoreAsync();

			// The one-byte package is not a valid zip; the error checked is the one about the
			// existing Acme/v4 driver.
			var (infos, error) = await store.AddDriverOnThisServer(new DriverViewModel { Category = "Acme", UnderCategory = "v4", Package = new FileViewModel { Name = "package.zip", FileBytes = new byte[] { 1 } } }, CancellationToken.None);

			Assert.Null(infos);
			Assert.StartsWith("Cannot create this driver because a driver already exists", error);
			Assert.Equal("acme_v4", Assert.Single(store.GetDrivers()).Id);
		}

		[Fact]
		public async Task A_Driver_Whose_Catalog_Cannot_Be_Verified_Is_Not_Added_And_Its_Folder_Is_Rolled_Back()
		{
			// The store starts empty; WriteDriver is used only to build a package, which is copied
			// out before its folder is deleted.
			var store = await StartStoreAsync();
			var package = Path.Combine(m_folder, "package.zip");
			WriteDriver("Upload", "v1", "Acme Laser 1000");
			File.Copy(Path.Combine(m_folder, "store", "Upload", "v1", "package.zip"), package);
			Directory.Delete(Path.Combine(m_folder, "store", "Upload"), true);

			// The package's catalog entry is empty, and this add must fail on it.
			var (infos, error) = await store.AddDriverOnThisServer(new DriverViewModel { Category = "Acme", UnderCategory = "v1", InfPath = "x64/laser.inf", CatPath = "x64/laser.cat", DriverName = "Acme Laser 1000", Package = new FileViewModel { Name = "package.zip", FileBytes = File.ReadAllBytes(package) } }, CancellationToken.None);

			Assert.Null(infos);
			Assert.NotNull(error);
			Assert.Empty(store.GetDrivers());
			// No Acme folder is left behind: the add's folder is removed along with the failure.
			Assert.False(Directory.Exists(Path.Combine(m_folder, "store", "Acme")));
		}
	}
}
