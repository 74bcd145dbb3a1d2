using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.PDL;
	using JetBrains.Annotations;

	public sealed class PreviewCache
	{

		private static readonly SiouxSink Sioux = new SiouxSink("CACHE", "PreviewCache");

		private ConfigNode ConfigPreview;
		private bool m_isActive;
		private string m_path;
		private ImageFormat m_imgFormat = ImageFormat.Png;
		private string m_formatName;
		private string m_ext = ".png";

		public WatchdocContext Context { get; }

		public PreviewCache(WatchdocContext context)
		{
			Contract.NotNull(context);
			this.Context = context;
			this.ConfigPreview = context.GetConfigNode("preview", true);
		}

		public void Init()
		{
			if (m_isActive) return;

			if (!this.ConfigPreview.GetBoolean("preview-enabled", false)) return; // not enabled

			if (!Refresh())
			{ // disabled in config
				Sioux.Info("Thumbnail cache is disabled");
				m_isActive = false;
				return;
			}

			CheckFolder();

			m_isActive = true;

			if (this.ConfigPreview.GetBoolean("cache/cache-delete-onstart", false))
			{
				try
				{
					ClearCache(TimeSpan.Zero);
				}
				catch (Exception e)
				{
					Sioux.Warning("Failed to clear the preview cache: [" + e.GetType().Namespace + "] " + e.Message);
				}
			}

			Sioux.Info("Thumbnail cache is ready for " + m_ext + " files in " + m_path);
		}

		public void Shutdown()
		{
			if (!m_isActive) return;
			if (this.ConfigPreview.GetBoolean("cache/cache-delete-onstop", false))
			{
				try
				{
					ClearCache(TimeSpan.Zero);
				}
				catch (Exception e)
				{
					Sioux.Warning("Failed to clear the preview cache: [" + e.GetType().Namespace + "] " + e.Message);
				}
			}

			m_imgFormat = null; // force failure if user tries to access cache after shutdown
			m_isActive = false;
		}

		public void CheckFolder()
		{
			if (!Directory.Exists(m_path))
			{ // doesn't exists
				try
				{
					// try to create it recursively...
					Directory.CreateDirectory(m_path);
				}
				catch (Exception)
				{
					// we left the creation phase
				}
			}

			if (!Directory.Exists(m_path))
			{ // still doesn't exists!
				Sioux.EventLog("The image cache folder does not exists: " + m_path + ". Please verify the configuration or create the folder! Cache has been disabled.", EventLogEntryType.Warning);
				throw new InvalidOperationException("The preview image cache folder doesn't exists: " + m_path);
			}

			try
			{
				//try create a file
				using (var writer = new StreamWriter(m_path + "test.txt", false))
				{
					writer.WriteLine($"The Job Preview Cache has been correctly initialized at {DateTime.Now}");
					writer.WriteLine($"Service: {PathEnv.ApplicationPath} running .NET {Environment.Version}");
					writer.WriteLine("User: " + Environment.UserDomainName + "\\" + Environment.UserName + " (" + (Environment.UserInteractive ? "interactive user" : "service process") + ")");
					writer.WriteLine($"Host: {Environment.MachineName} (OS:{Environment.OSVersion}, WorkingSet:{Environment.WorkingSet})");
					writer.WriteLine($"Image Format: {m_imgFormat}");
				}
			}
			catch (IOException e)
			{
				Sioux.EventLog(Oem.Watchdoc.Name + " cannot write to the image cache folder in " + m_path + ": " + e.Message + ". Please gives NTFS write access for " + Oem.Watchdoc.Name + " to this folder. Cache has been disabled.", EventLogEntryType.Warning);
				throw new IOException("Failed to create a new file in the preview cache folder: " + e.Message, e);
			}
		}

		public bool Refresh()
		{
			string folderPath = this.ConfigPreview.GetString("cache/cache-path", null);
			if (string.IsNullOrEmpty(folderPath))
			{
				Sioux.Warning("The preview cache folder is not specified. The cache is disabled.");
				return false;
			}
			folderPath = PathEnv.ExpandPath(folderPath);
			string strFormat = this.ConfigPreview.GetString("preview-format", "PNG");

			if (folderPath == null || folderPath.Length < 3)
				throw new SiouxConfigurationException("You must specify the path for the preview cache folder! (/config/preview/cache/cache-path)");

			if (folderPath[folderPath.Length - 1] != '/') folderPath += '/';
			m_path = folderPath;
			m_formatName = strFormat;

			if (string.IsNullOrEmpty(m_formatName))
			{
				m_formatName = "PNG";
				Sioux.Warning("The preview file format is not specified. Will default to PNG format.");
			}
			else
			{
				m_formatName = m_formatName.ToUpper();
			}

			switch (m_formatName)
			{
				case "PNG":
				{
					m_imgFormat = ImageFormat.Png;
					m_ext = ".png";
					break;
				}
				case "JPEG":
				case "JPG":
				{
					m_imgFormat = ImageFormat.Jpeg;
					m_ext = ".jpg";
					break;
				}
				case "GIF":
				{
					m_imgFormat = ImageFormat.Gif;
					m_ext = ".gif";
					break;
				}
				default:
				{
					Sioux.Warning("The file format " + m_formatName + " specified for preview cache is unknown. Will default to PNG format.");
					m_imgFormat = ImageFormat.Png;
					m_ext = ".png";
					break;
				}
			}

			return true;
		}

		#region Exists (Job Preview, fully assembled) ...

		public bool Exists([NotNull] string jobId, string jobKey, PreviewParams prms)
		{
			if (!m_isActive) return false;
			return File.Exists(MakeCacheName(jobId, jobKey, prms));
		}

		#endregion

		#region AddToCache (Job Preview, fully assembled) ...

		public void AddToCache([NotNull] Image image, [NotNull] string jobId, string jobKey, PreviewParams prms)
		{
			Contract.NotNull(jobId);
			Contract.NotNull(image);

			if (!m_isActive) return;

			string path = MakeCacheName(jobId, jobKey, prms);

			try
			{
				image.Save(path, m_imgFormat);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Could not save " + path + " to cache: " + e.Message);
				throw;
			}
		}

		#endregion

		#region GetFromCache (Job preview, fullly assembled) ...

		public Image GetFromCache([NotNull] string jobId, string jobKey, PreviewParams prms)
		{
			Contract.NotNull(jobId);

			if (!m_isActive) return null;

			string path = MakeCacheName(jobId, jobKey, prms);

			if (!File.Exists(path))
			{ // not in cache
				return null;
			}

			try
			{
				//Might raise an exception if the file is not fully written to disk...but let try it like that
				return new Bitmap(path);
			}
			catch (IOException)
			{ // can happen if the file is not fully written yet
				return null;
			}
		}

		/// <summary>Tries to read the content of a cached file as a binary blob</summary>
		/// <param name="jobId">Job to read</param>
		/// <param name="jobKey">Job type (or "preview")</param>
		/// <param name="prms"></param>
		/// <param name="imgfmt">Image format that has been requested by the client</param>
		/// <returns></returns>
		[CanBeNull]
		public byte[] TryGetFromCacheBinary([NotNull] string jobId, string jobKey, PreviewParams prms, ImageFormat imgfmt)
		{
			Contract.NotNull(jobId);

			if (!m_isActive) throw new InvalidOperationException("Preview cache is not active");

			// Binary reads only work for our native format
			if (!imgfmt.Equals(this.CacheFormat)) return null;

			if (prms.HasFilters) return null;

			if (this.Context.License?.IsDemoVersion ?? false) return null;

			string path = MakeCacheName(jobId, jobKey, prms);

			if (!File.Exists(path))
			{ // not in cache
				return null;
			}

			try
			{
				return File.ReadAllBytes(path);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (e is FileNotFoundException)
				{ // the file may have been cleared by another thread
					return null;
				}
				Sioux.Error("Could not read file " + path + " from cache: [" + e.GetType().Name + "] " + e.Message);
				throw;
			}
		}

		#endregion

		#region Clear Cache ...

		public void ClearCache(TimeSpan olderThan)
		{
			if (!m_isActive) return;

			if (!Directory.Exists(m_path))
			{
				if (Sioux.IsProfile) Sioux.Warning("Cannot clear old entries from Preview cache because the directory seems to be missing: " + m_path);
				return;
			}

			int filesDeleted = 0;
			int errorCount = 0;

			if (olderThan == TimeSpan.Zero)
			{ // clear all entries
				if (Sioux.IsVerbose) Sioux.Verbose("Purging preview cache from all entries");
			}
			else
			{ // clear old entries
				if (Sioux.IsVerbose) Sioux.Verbose($"Purging preview cache from entries older than {olderThan} ...");
			}

			var now = DateTime.UtcNow;
			foreach (string path in Directory.EnumerateFiles(m_path, "preview_*" + m_ext))
			{
				if (olderThan > TimeSpan.Zero)
				{ // only delete files older than 'maxAge'
					var duration = now.Subtract(new FileInfo(path).CreationTimeUtc);

					if (duration < olderThan)
					{ // entry is still to young!
						continue;
					}
				}

				try
				{
					File.Delete(path);
					++filesDeleted;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					++errorCount;
					if (errorCount <= 10 && Sioux.IsDebug) Sioux.Warning($"Could not delete '{path}' from preview cache (#{errorCount}): [{e.GetType().Name}] {e.Message}");
				}
			}

			if (Sioux.IsInfo && filesDeleted > 0) Sioux.Info($"Purging preview cache has freed {filesDeleted} file(s)");
			if (Sioux.IsWarning && errorCount > 0) Sioux.Warning($"There has been {errorCount} error(s) while trying delete files from the preview cache !");
		}

		public void DeleteFromCache(string jobId)
		{
			if (!m_isActive) return;

			if (!Directory.Exists(m_path))
			{
				if (Sioux.IsProfile) Sioux.Warning("Cannot clear entries for Job[" + jobId + "] from Preview cache because the directory seems to be missing: " + m_path);
				return;
			}

			int filesDeleted = 0;
			int errorCount = 0;

			foreach (string path in Directory.EnumerateFiles(m_path, "preview_" + jobId + "_*"))
			{
				try
				{
					File.Delete(path);
					++filesDeleted;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					++errorCount;
					if (errorCount < 10) Sioux.Warning($"Could not delete '{path}' from cache (#{errorCount}): [{e.GetType().Name}] {e.Message}");
					else if (errorCount == 10) Sioux.Error($"Could not delete ''{path} from cache (#{errorCount}, GIVE UP): [{e.GetType().Name}] {e.Message}");
				}
			}

			if (Sioux.IsDebug && filesDeleted > 0) Sioux.Debug($"Clearing preview cache for Job[{jobId}] has freed {filesDeleted} file(s)");
			if (Sioux.IsWarning && errorCount > 0) Sioux.Warning($"There has been {errorCount} error(s) while trying delete files from the preview cache !");
		}

		public void PeriodicCleanup()
		{
			try
			{
				if (this.ConfigPreview.GetBoolean("cache/cache-delete-periodic", false))
				{ // we clean everything periodically
					ClearCache(TimeSpan.Zero);
				}
				else
				{ // clear entries older than 24h
					ClearCache(TimeSpan.FromDays(1));
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Periodic preview cache cleanup failed: [" + e.GetType().Name + "] " + e.Message);
			}
		}

		#endregion

		#region Cache Name...

		private string MakeCacheName([NotNull] string jobId, string jobKey, PreviewParams prms)
		{
			return Path.Combine(m_path, MakeCacheSuffix(jobId, jobKey, prms.Page) + "_s" + prms.Width + "x" + prms.Height + "_" + prms.Quality + m_ext);
		}

		private static string MakeCacheSuffix(string jobId, string jobKey, int page)
		{
			//note: the page 0 is actually 1 since we use the page count
			Contract.NotNull(jobId);
			return "preview_" + jobId + "_" + jobKey + "_p" + (page + 1).ToString();
		}

		public static bool ExtractInfos(string path, out PreviewParams prms)
		{
			Contract.NotNull(path);

			prms = new PreviewParams();

			//preview_ID_KEY_PAGE_sWIDTHxHEIGHT_quality.ext
			int p_index = path.LastIndexOf("_p", StringComparison.Ordinal);
			if (p_index < 0) return false;
			p_index += 2;

			int s_index = path.IndexOf("_s", p_index, StringComparison.Ordinal);
			if (s_index < p_index) return false;
			s_index += 2;

			int x_index = path.IndexOf("x", s_index, StringComparison.Ordinal);
			if (x_index < s_index) return false;

			int q_index = path.IndexOf("_", x_index, StringComparison.Ordinal);
			if (q_index < x_index) return false;

			prms.Page = path.Substring(p_index, s_index - p_index - 2).ToInt32(0) - 1;
			prms.Width = path.Substring(s_index, x_index - s_index).ToInt32(0);
			prms.Height = path.Substring(x_index + 1, q_index - x_index - 1).ToInt32(0);
			prms.Quality = (PageRenderingQuality)Enum.Parse(typeof(PageRenderingQuality), path.Substring(q_index + 1), true);

			return prms.Page >= 0 && prms.Width > 0 && prms.Height > 0;
		}

		private string[] GetCandidates([NotNull] string jobId, string jobKey, int page)
		{
			string[] paths = Directory.GetFiles(m_path, MakeCacheSuffix(jobId, jobKey, page) + "_s*" + m_ext);
			for (int i = 0; i < paths.Length; i++) paths[i] = Path.GetFileNameWithoutExtension(paths[i]);

			return paths;
		}

		private static string GetClosestCandidate([NotNull] string[] candidates, [NotNull] PreviewParams prms, bool allowSmaller)
		{
			Contract.NotNull(prms);

			// We need to find:
			// 1) an image with the largest size that is smaller (or same) than requested size
			// 1') with the best requested quality

			// 2) an image with the smallest size that is larger (or same) than requested size

			var exact = PreviewParams.Empty;
			string path1 = null;
			var larger = PreviewParams.Empty;
			string path2 = null;
			var smaller = PreviewParams.Empty;
			string path3 = null;

			foreach (var candidate in candidates)
			{
				//extract from the file name the different infos about the preview in cache
				if (!ExtractInfos(candidate, out var found)) continue;

				if (found.Width == prms.Width && found.Height == prms.Height)
				{
					if (exact.IsEmpty || exact.Quality < found.Quality)
					{
						exact = found;
						path1 = candidate;
					}
				}
				else if (found.Width > prms.Width || found.Height > prms.Height)
				{
					//larger and the quality is better than the best one found so far
					if (larger.IsEmpty || larger.Quality < found.Quality || larger.Width < found.Width)
					{
						larger = found;
						path2 = candidate;
					}
				}
				// else too small
				else if (allowSmaller)
				{
					if (smaller.IsEmpty || smaller.Quality < found.Quality || smaller.Width < found.Width)
					{
						smaller = found;
						path3 = candidate;
					}
				}

				//the result is not satisfactory if there is no image in cache with the same size and quality
				// we have to reopen the image in order to redo a new version of it
			}

			if (exact.IsEmpty)
			{
				if (larger.IsEmpty)
				{ // we may have a smaller picture for that page!
					if (!allowSmaller) return null;
					return path3;
				}

				//we return a larger image  if we can't find smaller
				return path2;
			}

			return path1;
		}

		[CanBeNull]
		public Image CreateFromBestMatch([NotNull] string jobId, string jobKey, PreviewParams prms)
		{
			Contract.NotNull(jobId);

			if (!m_isActive) return null;

			var source = LoadBestMatch(jobId, jobKey, prms);
			if (source == null) return null;

			Image target;
			if (source.Width == prms.Width && source.Height == prms.Height)
			{ // perfect match! No need to resize
				return source;
			}

			target = new Bitmap(prms.Width, prms.Height, source.PixelFormat);
			try
			{
				using (var g = Graphics.FromImage(target))
				{
					// define output quality
					g.PixelOffsetMode = PixelOffsetMode.HighQuality;
					if (prms.Purpose == PageRenderingPurpose.Browse)
					{
						g.InterpolationMode = InterpolationMode.HighQualityBicubic;
						g.SmoothingMode = SmoothingMode.HighQuality;
					}
					else
					{ // fast
						g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					}

					// generate new thumbnail
					var imageAttributes = new ImageAttributes();
					imageAttributes.SetWrapMode(WrapMode.TileFlipXY);
					g.DrawImage(source, new Rectangle(0, 0, target.Width, target.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, imageAttributes);
				}
#if DEBUG
				if (Sioux.IsDebug) Sioux.Debug($"Created a new preview for Job[{jobId}/{jobKey}] resized from {source.Width}x{source.Height} to {target.Width}x{target.Height}");
#endif
				return target;
			}
			catch (Exception)
			{
				target.Dispose();
				throw;
			}
			finally
			{
				source.Dispose();
			}
		}

		/// <summary>Load the most interesting (or most appropriate) preview from the cache</summary>
		/// <param name="jobId">Job id</param>
		/// <param name="jobKey">Job type (or "preview")</param>
		/// <param name="prms">Requested preview params</param>
		/// <returns>Preview Image if found, or null if nothing appropriate is in the cache.</returns>
		[CanBeNull]
		public Image LoadBestMatch([NotNull] string jobId, string jobKey, PreviewParams prms)
		{
			Contract.NotNull(jobId);

			if (!m_isActive) return null;
			if (prms.Purpose == PageRenderingPurpose.Undefined) return null;

			var candidates = GetCandidates(jobId, jobKey, prms.Page);
			if (candidates == null || candidates.Length == 0) return null;

			switch (prms.Purpose)
			{
				case PageRenderingPurpose.Undefined:
				{
					return null;
				}
				case PageRenderingPurpose.Browse:
				{ // chose a smaller but with better quality
					var filename = GetClosestCandidate(candidates, prms, true);
					if (filename == null)
					{ // no satisfactory result.
						return null;
					}

#if DEBUG
					if (Sioux.IsDebug) Sioux.Debug($"Found {filename} preview as a candidate for {jobId}/{jobKey}");
#endif
					//Found one file on which we're gona construct our final image
					return new Bitmap(Path.Combine(m_path, filename + m_ext));
				}
				case PageRenderingPurpose.Review:
				{ // chose closest match only
					var filename = GetClosestCandidate(candidates, prms, false);
					if (filename == null)
					{ // no satisfactory result.
						return null;
					}

					//Found one file on which we're gona construct our final image
					return new Bitmap(Path.Combine(m_path, filename + m_ext));
				}
				default:
				{
					throw new ArgumentException($"Invalid rendering purpose '{prms.Purpose}'", nameof(prms));
				}
			}
		}

		#endregion

		#region Properties...

		public bool IsEnabled
		{
			[DebuggerStepThrough]
			get => m_isActive;
			set
			{
				if (value != false)
				{
					this.ConfigPreview.SetBoolean("preview-enabled", true);
					if (!m_isActive) Init();
				}
				else
				{
					this.ConfigPreview.SetBoolean("preview-enabled", false);
					if (m_isActive) Shutdown();
				}
			}
		}

		/// <summary>Gets this path to the folder that contains the cached preview files</summary>
		public string CachePath => m_path;

		/// <summary>Gets the image format that is write to cache (usually PNG)</summary>
		public ImageFormat CacheFormat => m_imgFormat;

		/// <summary>Gets the extension of the files that are written to cache (usually '.png')</summary>
		public string CacheExt => m_ext;

		public PreviewParams ThumbnailParams(bool landscape, int zoom = 1)
		{
			(long width, long height) = this.ConfigPreview.GetCouple("preview-thumb-size", "96;135");
			width *= zoom;
			height *= zoom;
			if (!landscape)
			{
				return PreviewParams.CreateThumbnail(0, (int) width, (int) height, this.ThumbnailQuality);
			}
			else
			{
				return PreviewParams.CreateThumbnail(0, (int) height, (int) width, this.ThumbnailQuality);
			}
		}

		public PreviewParams LargeParams(bool landscape, int zoom = 1)
		{
			(long width, long height) = this.ConfigPreview.GetCouple("preview-large-size", "480;679");
			width *= zoom;
			height *= zoom;
			if (!landscape)
			{
				return PreviewParams.CreateBrowse(0, (int) width, (int) height, this.BrowseQuality);
			}
			else
			{
				return PreviewParams.CreateBrowse(0, (int) height, (int) width, this.BrowseQuality);
			}
		}

		public PageRenderingQuality ThumbnailQuality
		{
			get { return ConvertQuality(this.ConfigPreview.GetString("preview-thumbnail-quality", "HIGH")); }
		}

		public PageRenderingQuality BrowseQuality
		{
			get { return ConvertQuality(this.ConfigPreview.GetString("preview-browse-quality", "ULTRAHIGH")); }
		}

		public PageRenderingQuality ReviewQuality
		{
			get { return ConvertQuality(this.ConfigPreview.GetString("preview-review-quality", "ULTRAHIGH")); }
		}

		/// <summary>Convertit une chaine de caractère en enum PageRenderingQuality</summary>
		public static PageRenderingQuality ConvertQuality([CanBeNull] string quality)
		{
			if (string.IsNullOrEmpty(quality))
				return PageRenderingQuality.HighQuality; // default value

			switch (quality.ToUpperInvariant())
			{
				case "ULTIMATE":
					return PageRenderingQuality.UltimateQuality;
				case "ULTRAHIGH":
					return PageRenderingQuality.UltraHighQuality;
				case "HIGH":
					return PageRenderingQuality.HighQuality;
				case "MEDIUM":
					return PageRenderingQuality.MediumQuality;
				case "LOW":
					return PageRenderingQuality.LowQuality;
				case "ULTRALOW":
					return PageRenderingQuality.UltraLowQuality;
				case "COVERAGE":
					return PageRenderingQuality.PageCoverage;
				default:
					return PageRenderingQuality.HighQuality; // default value
			}
		}

		#endregion

	}

}
