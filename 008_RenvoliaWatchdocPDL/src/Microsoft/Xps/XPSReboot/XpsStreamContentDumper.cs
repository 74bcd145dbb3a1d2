using System.ComponentModel;
using System.IO;
using System.Text;
using Renvolia.Configuration;
using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Classe permettant de tracer dans un fichier spcifique, le contenu des fichiers de sortie de transformation XPS.
    /// </summary>
    public static class XpsStreamContentDumper
    {
        /// <summary>
        /// Set only when the dump directory cannot be created. From then on IsEnabled is false
        /// whatever the configuration says.
        /// </summary>
        private static bool m_forceDisabled = false;
        private static readonly string m_logPath;

        static XpsStreamContentDumper()
        {
            // Dumps go to an "XPS" folder next to the SiouxTrace file.
            m_logPath = Path.Combine(Path.GetDirectoryName(SiouxTrace.Instance.Path), @"XPS");
            if (!Directory.Exists(m_logPath))
            {
                try
                {
                    Directory.CreateDirectory(m_logPath);
                }
                catch
                {
                    m_forceDisabled = true;
                }
            }

            // From here on m_logPath is a format string with the date as argument 0, giving one
            // file per local day named by year, month and day digits.
            m_logPath = Path.Combine(m_logPath, @"{0:yyyyMMdd}.log");
        }

        /// <summary>
        /// Gets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is enabled; otherwise, <c>false</c>.</value>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool IsEnabled
        {
            // The configuration is read on every call, so dumping can be toggled without a
            // restart.
            get { return !m_forceDisabled && Config.GetBoolean(@"languages/languages-config/xps/stream-dump-enabled", false); }
        }

        /// <summary>
        /// Enregistre le flux dans le fichier de log.
        /// L'crasement des valeurs des flux est possible avec les paramtres de configuration.
        /// </summary>
        /// <param name="xpsStructuralElement">Element describe</param>
        /// <param name="stream">Flux  enregistrer</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void Dump(XpsStructuralElement xpsStructuralElement, Stream stream)
        {
            if (!IsEnabled)
            {
                return;
            }

            var date = System.DateTime.Now;
            var filenameData = string.Format(m_logPath, date);

            // FileShare.Write lets concurrent dumps append to the same daily file.
            using (var streamWriter = new FileStream(filenameData, FileMode.Append, FileAccess.Write, FileShare.Write, 4096, FileOptions.WriteThrough))
            {
                using (var writer = new StreamWriter(streamWriter, Encoding.UTF8))
                {
                    writer.WriteLine();
                    writer.WriteLine("**********************************************************************************************************************");
                    writer.Write("*** LOG {0} - {1,-84} ***", date, xpsStructuralElement.Name);
                    writer.WriteLine();
                    writer.WriteLine("----------------------------------------------------------------------------------------------------------------------");
                    // The header must be flushed before the raw copy, because CopyTo writes to the
                    // FileStream directly and bypasses the writer.
                    writer.Flush();
                    // Copies from the stream's current position onward, so a stream not at its
                    // start is only partly dumped.
                    stream.CopyTo(streamWriter);
                    writer.WriteLine();
                }
            }

            // Le flux original a t dtrit lors du dump
            stream.Seek(0, SeekOrigin.Begin);
        }
    }
}
