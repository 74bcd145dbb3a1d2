namespace Renvolia.WES
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Web;

	/// <summary>
	/// Manager for the images that are used in the WES applications.
	/// This class loads the names of the images for a selected device model name once.
	/// It can then return the path/image of an image according to its key using the
	/// name table that was loaded for a specific device and/or a specific screen type.
	/// If no path or folder is given during the instantiation of this class,
	/// this path is assumed to be : ./images/Embedded/Brands/(device)/(screenType)
	/// </summary>
	public class WesImagesManager
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(WesImagesManager));

		/// <summary>
		/// Default name of the folder containing all the images. If the path is not set, this folder will be used.
		/// </summary>
		public const string DEFAULT_FOLDER_NAME = "Embedded";

		/// <summary>
		/// Name of the file containing the table names for the images.
		/// </summary>
		public const string IMAGE_NAMES_FILE = "ImagesNames.json";

		public Renvolia.Watchdoc.SpoolMonitor.WatchdocContext Watchdoc { get; }

		public string BasePath { get; }

		public string CustomPath { get; }

		public Dictionary<string, string> ImageNames { get; }

		public WesImagesManager(Renvolia.Watchdoc.SpoolMonitor.WatchdocContext watchdoc, string deviceBrand, string screenType, string customPath)
		{
			Contract.NotNullOrEmpty(deviceBrand);
			Contract.NotNull(screenType);
			Contract.NotNull(watchdoc);

			this.Watchdoc = watchdoc;

			this.CustomPath = customPath;

			// Create the path and verify that the directory exists
			var customBasePath = customPath;
			if (string.IsNullOrEmpty(customBasePath))
			{
				// With the defaults this gives ./images/Embedded/Brands/<brand>/<screenType>, under the
				// application folder. A custom path replaces everything up to and including the brand.
				var tempBasePath = Path.Combine(PathEnv.MapPath(this.Watchdoc.ConfigGeneral.GetString("images-path", "./images/")), DEFAULT_FOLDER_NAME, "Brands");
				customBasePath = Path.Combine(tempBasePath, deviceBrand);
			}
			// An empty screenType adds nothing, so the images then sit directly under the brand
			// folder.
			this.BasePath = Path.Combine(customBasePath, screenType);
			// A missing folder, a missing name file or an empty table all throw here, so a manager
			// that gets constructed always has a non-empty name table.
			if (!Directory.Exists(this.BasePath))
				throw new DirectoryNotFoundException($"The directory does not exist in the following path: {Path.GetFullPath(this.BasePath)}.");

			// Path for name file and verify that the file exists
			var namesFilePath = Path.Combine(this.BasePath, IMAGE_NAMES_FILE);
			if (!File.Exists(namesFilePath))
				throw new FileNotFoundException($"Could not find the name table file ('{IMAGE_NAMES_FILE}') with path: {namesFilePath}");

			// Load the name file and verify its contents
			var imageNames = CrystalJson.LoadFrom<Dictionary<string, string>>(namesFilePath);
			if (imageNames == null || imageNames.Count == 0)
				throw new InvalidOperationException($"Invalid {IMAGE_NAMES_FILE} file at {namesFilePath}");

			this.ImageNames = imageNames;
		}

		/// <summary>
		/// Get the path for the image with that key.
		/// Note that if we can't find an image with that key in
		/// ImageNames, or if the file doesn't exist, we return null
		/// </summary>
		public string GetImagePath(string imageKey)
		{
			Contract.NotNull(imageKey);

			// Keys are the ImageTokens values, looked up in ImagesNames.json.
			if (!this.ImageNames.TryGetValue(imageKey, out var imageName))
			{
				if (Sioux.IsWarning) Sioux.Warning($"basePath[{this.BasePath}] cannot find image name for key {imageKey}");
				return null;
			}

			// Verify that the file exists
			var path = Path.Combine(this.BasePath, imageName);
			// The file is checked on every call, so images removed after construction come back as
			// null rather than throwing.
			if (!File.Exists(path))
			{ // Not existing
				if (Sioux.IsWarning) Sioux.Warning($"basePath[{this.BasePath}] cannot find image name for key {imageKey}");
				return null;
			}

			return path;
		}

		/// <summary>
		/// Get the image and its mime type for that image key.
		/// If the file doesn't exists, (and the key exists), we return a
		/// null array and null mime type.
		/// </summary>
		public async Task<(byte[] Data, string MimeType)> GetImage(string imageKey, CancellationToken ct)
		{
			Contract.NotNull(imageKey);

			var path = this.GetImagePath(imageKey);
			if (string.IsNullOrEmpty(path))
				return (null, null);

			using (var stream = File.OpenRead(path))
			{
				// A byte array is indexed by int, so larger files are refused before any
				// allocation.
				if (stream.Length > int.MaxValue)
				{ // Error: Too large
					if (Sioux.IsWarning) Sioux.Warning($"Cannot send image[{path}], file is too large: size is {stream.Length} bytes...");
					throw new InvalidOperationException($"Image file[{path}] is too large : {stream.Length} bytes...");
				}

				var img = new byte[stream.Length];
				await stream.ReadAsync(img, 0, (int)stream.Length, ct);
				// The MIME type is guessed from the file path, not from the file contents.
				return (img, MimeType.GuessFromUri(path));
			}
		}
	}

	/// <summary>
	/// These are the keys expected in each device's ImagesNames.json.
	/// </summary>
	public static class ImageTokens
	{
		public const string LargeBanner = "banner_large"; // displayed at the top of the panel
		public const string SmallBanner = "banner_small"; // displayed at the top of the panel during AuthRelease
		public const string Logo = "logo"; // displayed next to the banner during AuthRelease		
		public const string PullPrintBanner = "logo_small"; // displayed next to the programming button in PRINT_LIST state

		public const string PanelIcon = "icon"; // icon used next to the title in some views
		public const string LogoutIcon = "logout_icon"; //icon that is displayed in the top left to the user when he is authenticated
		public const string IconPack = "icon_pack"; //icon pack for the application

		public const string Spinner = "spinner"; //icon that is spinning and is displayed while we are doing a computational work

		public const string FavIcon = "favicon"; // For Web interface...
		public const string AppleTouchIcon = "apple_touch_icon"; // For Web interface (iPhone / iPad)...

		public const string Background = "background";

		/// <summary>
		/// For example, Icon(32) gives "icon_size_32".
		/// </summary>
		public static string Icon(ushort size) => $"icon_size_{size}";
	}
}
