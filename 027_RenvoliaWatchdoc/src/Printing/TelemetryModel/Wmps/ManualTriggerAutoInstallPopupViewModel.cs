/*
 * Pairs a printer's queue settings with the option lists offered for them. Chosen values such as
 * ServerId, Model, Config, PoolId, GroupId and WesId sit beside lists of available servers,
 * models, configs, pools, groups and Wes entries, so a choice can be checked against its list. The
 * same kinds of option lists and default PNP config appear in QueuesConfigs. Nullable booleans and
 * Seed can stay unset, and Errors gathers messages.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class ManualTriggerAutoInstallPopupViewModel
    {
        public string Id { get; set; }
        public string Fqdn { get; set; }
        public string PrinterName { get; set; }
        public string Location { get; set; }
        public string LocationFullPath { get; set; }
        public string Brand { get; set; }
        public string Model { get; set; }
        public string Config { get; set; }
        public SendSpoolProtocol Protocol { get; set; }
        public string LprName { get; set; }
        public bool? IsColor { get; set; }
        public bool? IsDuplex { get; set; }
        public string DataType { get; set; }
        public bool? ClientSideRendering { get; set; }
        public string Comment { get; set; }
        public string ServerId { get; set; }
        public int? Seed { get; set; }
        public List<GeoSiteModel> GeoSites { get; set; }
        public List<WmpsServerModel> AvailableServers { get; set; }
        public List<string> AvailableBrands { get; set; }
        public List<PrinterModelViewModel> AvailableModels { get; set; }
        public List<PrinterConfigViewModel> AvailableConfigs { get; set; }
        public List<string> Tags { get; set; }
        public bool IsShared { get; set; }
        public bool IsPublished { get; set; }
        public string WindowsLocation { get; set; }
        public bool IsVirtual { get; set; }
        /// <summary>
        /// Pool and group are held as ids here, while CreateQueueRequest carries Pool and Group
        /// strings. The lists that offer them are Item entries, each with an Id and a Name.
        /// </summary>
        public string PoolId { get; set; }
        public string GroupId { get; set; }
        public string WesId { get; set; }
        public List<string> SuggestedTags { get; set; }
        public List<Item> AvailablePools { get; set; }
        public List<Item> AvailableGroups { get; set; }
        public WesInstanceType[] AvailableWesInstanceTypes { get; set; }
        public List<WesLight> AvailableWeses { get; set; }
        public QueuePnpConfig DefaultPnpConfig { get; set; }
        public List<string> Errors { get; set; }
    }
}
