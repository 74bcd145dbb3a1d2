/*
 * Converts rendered report HTML into PDF bytes by running an external wkhtmltopdf executable. Each
 * non-empty part (body, header, footer) goes to a GUID-named temp file. The tool reads those files
 * and writes the PDF to standard output, which is captured into a Slice. The temp files are
 * deleted whatever the outcome.
 */
namespace Renvolia.Monitoring.PdfConverter
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Injection;
	using Renvolia.IO;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Templating.Razor;
	using NodaTime;
	using SysPath = System.IO.Path;

	public class PdfConverter
	{

		private static readonly SiouxSink Sioux = new SiouxSink("RPT", "PdfConverter");
		private readonly RazorEngine m_engine;
		private readonly IDspContentProvider m_provider;

		/// <summary>Chemin vers l'exécutable wkhtmltopdf. </summary>
		/// <remarks>Par défaut, recherché dans les librairies du serveur</remarks>
		public string ToolPath { get; set; } = "%lib%";

		/// <summary>Encoding utf 8 avec BOM.</summary>
		/// <returns>UTF8 encoding.</returns>
		private static Encoding Utf8WithBom { get; } = new UTF8Encoding(true);

		public PdfConverter(RazorEngine engine, IDspContentProvider provider)
		{
			this.m_provider = provider;
			this.m_engine = engine;
		}

		/// <summary>
		/// Creates or overwrites tmpPath as UTF-8 with a byte order mark; disposing the writer
		/// flushes the file before the task completes.
		/// </summary>
		private async Task SaveTemporaryFile(string tmpPath, string text)
		{
			// We have to save the ressult as html
			using (var sw = new StreamWriter(tmpPath, false, Utf8WithBom))
			{
				await sw.WriteAsync(text).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Renders view + "/Main.cshtml" with a fresh resolver holding only the content provider,
		/// then copies the main, header and footer parts into a UrlProcess. Rendering errors throw
		/// from this call itself, not through the returned task.
		/// </summary>
		public Task<Slice> GenerateScheduledPdfFromRequest<TModel>(string urlBase, string view, string applicationWml, string oemCode, DateTimeZone dateTimeZone, TModel resultView, string idReport, string culture, bool isLandscape, CancellationToken ct)
		{
			var services = new DependencyResolver();
			services.Register(this.m_provider);

			var rep = this.m_engine.RenderReport(view + "/Main.cshtml", resultView, services, culture, applicationWml, oemCode, dateTimeZone, urlBase, ct);

			var urlProcess = new UrlProcess
			{
				Content = rep.Main,
				Header = rep.Header,
				Footer = rep.Footer,
				Id = idReport,
				IsLandscape = isLandscape,
			};

			return GenerateScheduledPdfFromHtml(urlProcess, ct);
		}

		public async Task<Slice> GenerateScheduledPdfFromHtml(UrlProcess urlProcess, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			// The files become <guid>.html, <guid>_header.html and <guid>_footer.html, so
			// concurrent conversions use distinct names.
			var guidFileTmp = Guid.NewGuid();
			var tempOutputFolder = SysPath.GetTempPath();

			if (SiouxLog.IsInfo)
				Sioux.Info($"PdfConverter -- {guidFileTmp} is processing");

			var pathBody = SysPath.Combine(tempOutputFolder, $"{guidFileTmp}.html");
			// These stay null unless their part is written, and DeleteTemporaryFile skips null.
			string? pathHeader = null;
			string? pathFooter = null;

			try
			{
				if (!string.IsNullOrEmpty(urlProcess.Content))
				{
					await SaveTemporaryFile(pathBody, urlProcess.Content!).ConfigureAwait(false);
				}
				if (!string.IsNullOrEmpty(urlProcess.Header))
				{
					pathHeader = SysPath.Combine(tempOutputFolder, $"{guidFileTmp}_header.html");
					await SaveTemporaryFile(pathHeader, urlProcess.Header!).ConfigureAwait(false);
				}
				if (!string.IsNullOrEmpty(urlProcess.Footer))
				{
					pathFooter = SysPath.Combine(tempOutputFolder, $"{guidFileTmp}_footer.html");
					await SaveTemporaryFile(pathFooter, urlProcess.Footer!).ConfigureAwait(false);
				}

				var buffer = await RenderPdf(urlProcess, guidFileTmp, pathBody, pathHeader, pathFooter, ct);

				if (SiouxLog.IsInfo)
					Sioux.Info($"PdfConverter -- {urlProcess.Id} is generated and saved");

				return buffer;
			}
			finally
			{
				// Runs on success, failure and cancellation; File.Delete does not throw for a body
				// file that was never written.
				DeleteTemporaryFile(pathBody);
				DeleteTemporaryFile(pathHeader);
				DeleteTemporaryFile(pathFooter);
			}
		}

		/// <summary>
		/// Only IO and access errors are swallowed, so cleanup cannot replace the result or
		/// exception leaving the caller.
		/// </summary>
		private static void DeleteTemporaryFile(string? path)
		{
			if (path == null) return;
			try
			{
				File.Delete(path);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		private async Task<Slice> RenderPdf(UrlProcess urlProcess, Guid guidFileTmp, string pathBody, string? pathHeader, string? pathFooter, CancellationToken ct)
		{
			// ToolPath names a folder; wkhtmltopdf.exe is appended before PathEnv.MapPath resolves
			// it.
			var toolPath = PathEnv.MapPath(SysPath.Combine(this.ToolPath, "wkhtmltopdf.exe"));
			if (!File.Exists(toolPath))
			{ // Si l'outil n'est pas trouvé, on peut quand même lever une exception pour avoir plus de détails
				throw new FileNotFoundException("Could not find PDF generator in the specified path", toolPath);
			}

			var args = new List<string>();
			args.Add("-q");
			// Option and value share one entry because the list is joined with spaces, e.g. "-q -O
			// Portrait --header-html <header> <body> -".
			args.Add(urlProcess.IsLandscape ? "-O Landscape" : "-O Portrait");
			if (!string.IsNullOrEmpty(urlProcess.Header))
			{
				args.Add("--header-html " + Win32.KTL32.EncodeCommandLineArgument(pathHeader));
			}
			if (!string.IsNullOrEmpty(urlProcess.Footer))
			{
				args.Add("--footer-html " + Win32.KTL32.EncodeCommandLineArgument(pathFooter));
			}

			args.Add(Win32.KTL32.EncodeCommandLineArgument(pathBody));
			// dump to STDOUT
			args.Add("-");

			var cmdLine = string.Join(" ", args);

			if (Sioux.IsVerbose)
				Sioux.Verbose($"PdfConverter -- {guidFileTmp} launch with : {toolPath} {cmdLine}");

			var psi = new ProcessStartInfo(toolPath, cmdLine);
			psi.WindowStyle = ProcessWindowStyle.Hidden;
			psi.CreateNoWindow = true;
			// Shell execution must be off for standard output and error to be redirected.
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;

			using (var proc = Process.Start(psi))
			{
				// Standard error is drained while standard output is copied, so a full error pipe
				// cannot stall the tool; its text is discarded.
				var stderrTask = proc.StandardError.ReadToEndAsync();
				using (var ms = new MemoryStream())
				{
					// ReSharper disable once UseAwaitUsing
					await proc.StandardOutput.BaseStream.CopyToAsync(ms).ConfigureAwait(false);
					await stderrTask.ConfigureAwait(false);
					return ms.ToSlice();
				}
			}
		}
	}

}
