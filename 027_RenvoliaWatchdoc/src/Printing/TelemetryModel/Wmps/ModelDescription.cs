/*
 * Base record for a model package: ids, archive and model-file checksums and sizes, INF and
 * catalog paths, config type and a secure flag.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public record ModelDescription
    {
        public string PackageId { get; set; }

        public string Id { get; set; }

        public string ArchiveChecksum { get; set; }

        public string ModelFileCheckSum { get; set; }

        public string PathToInf { get; set; }

        public string ConfigType { get; set; }

        public long PackageSize { get; set; }

        public string CatPath { get; set; }

        public long ModelFileSize { get; set; }

        public bool IsSecure { get; set; }

        /// <summary>
        /// Leaves out both sizes, CatPath and IsSecure, so two descriptions can print alike yet be
        /// unequal.
        /// </summary>
        public override string ToString() =>
            $"ModelDescription(Id:'{Id}';PackageId:'{PackageId}';PathToInf:'{PathToInf}';ArchiveCheckSum:'{ArchiveChecksum}';ModelFileCheckSum:'{ModelFileCheckSum}';ConfigType:'{ConfigType}')"
        ;
    }
}
