using System;
using System.Collections.Generic;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Telemetry.Models;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	/// <summary>
	/// Champs concernés par une modification légère d'une file d'impression
	/// </summary>
	/// <remarks>
	/// Pour pouvoir passer par remoting, sans classe partagée, on passe les status des champs:
	/// cet objet contient le status de chaque champ et <see cref="LightQueueModificationValues"/> sa valeur
	/// </remarks>
	public class LightQueueModification
	{
		/// <summary>
		/// Each flag says whether the matching value in LightQueueModificationValues is applied.
		/// Only flagged fields appear in ToString and ToLog.
		/// </summary>
		public bool Location { get; set; }

		public bool WesId { get; set; }

		public bool Group { get; set; }

		public bool Pool { get; set; }

		public bool Tags { get; set; }

		public bool Protocole { get; set; }

		public bool DataType { get; set; }

		public bool LprName { get; set; }

		public bool ClientSideRendering { get; set; }

		/// <summary>
		/// Lists the names of the flagged fields, each followed by a space except the last one.
		/// Example: Location and Tags set give "Location Tags ". With no flag set the result is an
		/// empty string.
		/// </summary>
		public override string ToString()
		{
			return (Location == true ? "Location " : string.Empty)
				+ (WesId == true ? "Wes " : string.Empty)
				+ (Group == true ? "Group " : string.Empty)
				+ (Pool == true ? "Pool " : string.Empty)
				+ (Tags == true ? "Tags " : string.Empty)
				+ (Protocole == true ? "Print protocole " : string.Empty)
				+ (DataType == true ? "Data type " : string.Empty)
				+ (LprName == true ? "Lpr name " : string.Empty)
				+ (ClientSideRendering == true ? "Client Side rendering" : string.Empty)
				;
		}

		/// <summary>
		/// Reads values for every flagged field, so values must be non-null whenever any flag is
		/// set. When Tags is flagged, values.Tags must also be non-null, because string.Join throws
		/// on a null array. Here ClientSideRendering is written before DataType, unlike in
		/// ToString. Example: Location "B2" and Pool "web" give "Location:B2; Pool:web; ".
		/// </summary>
		public string ToLog(LightQueueModificationValues values)
		{
			return (Location == true ? "Location:" + values.Location + "; " : string.Empty)
				+ (WesId == true ? "Wes:" + values.WesId + "; " : string.Empty)
				+ (Group == true ? "Group:" + values.Group + "; " : string.Empty)
				+ (Pool == true ? "Pool:" + values.Pool + "; " : string.Empty)
				+ (Tags == true ? "Tags:" + string.Join(", ", values.Tags) + "; " : string.Empty)
				+ (Protocole == true ? "Print protocole:" + values.Protocole.ToString() + "; " : string.Empty)
				+ (ClientSideRendering == true ? "Client Side rendering:" + values.ClientSideRendering.ToString() + "; " : string.Empty)
				+ (DataType == true ? "Data type:" + values.DataType + "; " : string.Empty)
				+ (LprName == true ? "Lpr name:" + values.LprName : string.Empty)
				;
		}
	}

	/// <summary>
	/// Nouvelles valeurs des champs d'une modification légère d'une file d'impression
	/// </summary>
	public class LightQueueModificationValues
	{
		public string Pool { get; set; }

		public string Group { get; set; }

		public string WesId { get; set; }

		public string Location { get; set; }

		public string[] Tags { get; set; }

		/// <summary>
		/// This value is not nullable, so a protocol is always present. Whether it is used depends
		/// only on the Protocole flag.
		/// </summary>
		public SendSpoolProtocol Protocole { get; set; }

		public string DataType { get; set; }

		public string LprName { get; set; }

		/// <summary>
		/// When this is null, ToLog writes nothing after the "Client Side rendering:" label.
		/// </summary>
		public bool? ClientSideRendering { get; set; }
	}

	/// <summary>
	/// Batch de création de files d'impression
	/// </summary>
	public class CreateQueuesRequest
	{
		/// <summary>Liste des imprimantes à créer</summary>
		public List<CreateQueueRequest> Printers { get; set; }
	}


	/// <summary>
	/// Parameters used to create a print queue
	/// </summary>
	public class CreateQueueParams
	{

		/// <summary>Operation ID</summary>
		public Guid OperationId { get; set; }

		/// <summary>Driver ID</summary>
		public DriverDescription Driver { get; set; }

		/// <summary>Printer Info</summary>
		public PrinterDescription Printer { get; set; }

		/// <summary>Target Server to create the queue into</summary>
		public ServerDescription Server { get; set; }

		/// <summary>Printer model name passed by WPD, nede to determine the BSD details.</summary>
		public string ModelName { get; set; }

		/// <summary>Vendor of this printer (used for legacy creation)</summary>
		public string Vendor { get; set; }

		/// <summary>Mac address of this printer (used for legacy creation)</summary>
		public string MacAddress { get; set; }

		/// <summary>Serial Number of this printer (used for legacy creation)</summary>
		public string SerialNumber { get; set; }

		/// <summary>Test page print mode</summary>
		public PrintTestPageMode PrintTestPageMode { get; set; }

		/// <summary>Flag pour savoir si il s'agit d'une création d'imprimante ou d'une modfication légère <see cref="LightQueueModification"/></summary>
		public bool IsLightQueueModification { get; set; }

		/// <summary>
		/// Contient la liste des changements nécessaire à la création (si IsLightQueueModification est true)
		/// </summary>
		public LightQueueModification LightQueueModification { get; set; }

		/// <summary>
		/// Contient les nouvelles valeurs pour modification légère (si IsLightQueueModification est true) Pool, Group, WesId, Location, Tags, Protocole, DataType, LprName, ClientSideRendering
		/// </summary>
		public LightQueueModificationValues LightQueueModificationValues { get; set; }

		/// <summary>Own Config</summary>
		public byte[] OwnConfig { get; set; }


		/// <inheritdoc />
		public override string ToString()
		{
			// OwnConfig is logged only as its length, and as 0 when it is null. A null Driver,
			// Printer or Server is written as an empty string by string.Format. The light
			// modification fields are not written.
			return string.Format(
				"CreateQueueParams(OperationId:'{0}';PrintTestPageMode:'{1}';Driver:'{2}';Printer:'{3}';Server:'{4}';OwnConfig:{5} bytes)",
				OperationId,
				PrintTestPageMode,
				Driver,
				Printer,
				Server,
				OwnConfig?.Length ?? 0
			);
		}
	}


	/// <summary>
	/// Parameters used to delete a print queue
	/// </summary>
	public class DeleteQueueParams
	{
		/// <summary>Operation ID</summary>
		public Guid OperationId { get; set; }

		/// <summary>Printer Wdoc Id</summary>
		public string Id { get; set; }

		/// <summary>Server Wdoc Id that holds this printer</summary>
		public string ServerId { get; set; }


		/// <inheritdoc />
		public override string ToString()
		{
			return string.Format(
				"DeleteQueueParams(OperationId:'{0}';Id:'{1}';ServerId:'{2}'",
				OperationId,
				Id,
				ServerId
			);
		}
	}

	/// <summary>
	/// Description d'une imprimante à partager sur un serveur
	/// </summary>
	public class PrinterDescription
	{
		/// <summary>Wdoc ID</summary>
		public string Id { get; set; }

		/// <summary>FQDN of the printer, if missing on client side</summary>
		public string Fqdn { get; set; }

		/// <summary>Model name of the printer (as reported by WPD)</summary>
		public string Model { get; set; }

		/// <summary>Nom de la file d'impression</summary>
		public string PrinterName { get; set; }

		/// <summary>Counter to append to the PrinterName to make it unique</summary>
		public int? NameCounter { get; set; }

		/// <summary>Print Processor</summary>
		public string PrintProcessor { get; set; }

		/// <summary>Nom du port LPR (ou IP, si conflit avec un autre nom)</summary>
		public string PortName { get; set; }

		/// <summary>Localisation physique de cette imprimante dans le back-office</summary>
		public string Location { get; set; }

		/// <summary>Pool d'attribution de ce périphérique (serveur vs web)</summary>
		public string Pool { get; set; }

		/// <summary>Localisation applicative pour la mutualisation des imprimantes</summary>
		public string Group { get; set; }

		/// <summary>Type d'instance sur lequel cette imprimante va tourner</summary>
		public InstanceType? InstanceType { get; set; }

		/// <summary>Id du WES autorisé à se connecter (Zero si isPublished = false )</summary>
		public string WesId { get; set; }

		/// <summary>Set to true to ask the Device to NOT push to the WES</summary>
		public bool DisableWesPush { get; set; }

		/// <summary>Indique si le WES a besoin de repush une fois l'imprimante créee</summary>
		public bool WesNeedsConfig { get; set; }

		/// <summary>True pour imprimantes partagées</summary>
		public bool IsShared { get; set; }

		/// <summary>True pour imprimantes publiées</summary>
		public bool IsPublished { get; set; }

		/// <summary>Tags</summary>
		public string[] Tags { get; set; }

		/// <summary>True pour imprimantes virtuelles. Si aucun groupe n'est défini, le groupe de l'imprimante reste inchangé si modification depuis le client. L'imprimante virtuelle n'est pas censée être poussée au WES.</summary>
		public bool IsVirtual { get; set; }


		/// <summary>Protocole lpr / raw ( défini pour wdoc )</summary>
		public SendSpoolProtocol Protocol { get; set; }

		/// <summary>Lpr Name (spécifié depuis ZUIC )</summary>
		public string LprName { get; set; }

		/// <summary>isColor (spécifié depuis ZUIC )</summary>
		public bool? IsColor { get; set; }

		/// <summary>isDuplex (spécifié depuis ZUIC )</summary>
		public bool? IsDuplex { get; set; }

		/// <summary>DataType (spécifié depuis ZUIC )</summary>
		public string DataType { get; set; }

		/// <summary>ClientSideRendering (spécifié depuis ZUIC )</summary>
		public bool? ClientSideRendering { get; set; }

		/// <summary>Commentaire libre</summary>
		public string Comment { get; set; }

		/// <summary>Windows Location</summary>
		public string WindowsLocation { get; set; }


		/// <inheritdoc />
		public override string ToString()
		{
			// Tags are joined with ";", which is also the separator between fields. "NULL ARRAY"
			// tells a null array apart from an empty one, which prints as ''. A null NameCounter
			// also prints as ''. Protocol, LprName, IsColor, IsDuplex, DataType,
			// ClientSideRendering, IsPublished and Comment are not written.
			return string.Format(
				"PrinterDescription(Name:'{0}';Counter:'{1}';Location:'{2}';WindowsLocation:'{3}';Fqdn:'{4}';Model:'{5}';PrintProcessor:'{6}';PortName:'{7}';Pool:'{8}';" +
				"Group:'{9}';InstanceType:'{10}';WesId:'{11}';WesNeedsConfig:'{12}';IsShared:{13};IsVirtual:{14};Tags:'{15}')",
				PrinterName,
				NameCounter,
				Location,
				WindowsLocation,
				Fqdn,
				Model,
				PrintProcessor,
				PortName,
				Pool,
				Group,
				InstanceType,
				WesId,
				WesNeedsConfig,
				IsShared,
				IsVirtual,
				Tags != null ? string.Join(";", Tags) : "NULL ARRAY"
			);
		}
	}

	/// <summary>Description a server to create or update a printer from</summary>
	public class ServerDescription
	{
		/// <summary>WpmsCloud ID of this server</summary>
		public string Id { get; set; }

		/// <summary>Friendly Name of this server</summary>
		public string Name { get; set; }

		/// <summary>URL of this instance</summary>
		public string Uri { get; set; }

		/// <summary>DNS Alias of this instance, if any was set</summary>
		public string DnsAlias { get; set; }

		/// <summary>Site geo auquel le zerver appartient</summary>
		public string GeoSite { get; set; }

		/// <inheritdoc />
		public override string ToString()
		{
			// The Uri value is written under the Fqdn label. Null fields concatenate as empty
			// text.
			return "ServerDescription(Id:'" + Id + "';Name'" + Name + "';Fqdn:'" + Uri + "';DnsAlias:'" + DnsAlias + "';GeoSite:'" + GeoSite + "')";
		}
	}

	/// <summary>
	/// Plug and play configuration of a queue, that can be remote downloaded when needed.
	/// </summary>
	public class QueuePnpConfig
	{
		/// <summary>Protocole lpr / raw ( défini pour wdoc )</summary>
		public SendSpoolProtocol? Protocol { get; set; }

		/// <summary>Lpr Name (spécifié depuis ZUIC )</summary>
		public string LprName { get; set; }

		/// <summary>isColor (spécifié depuis ZUIC )</summary>
		public bool? IsColor { get; set; }

		/// <summary>isDuplex (spécifié depuis ZUIC )</summary>
		public bool? IsDuplex { get; set; }

		/// <summary>DataType (spécifié depuis ZUIC )</summary>
		public string DataType { get; set; }

		/// <summary>ClientSideRendering (spécifié depuis ZUIC )</summary>
		public bool? ClientSideRendering { get; set; }

		/// <summary>Éxpression de calcul du groupe (depuis ZUIC)</summary>
		public string GroupRule { get; set; }

		/// <summary>May be true if the WES expect TCPWire PNP Set=GROUP to be from ZUIC instead of it's own GroupRule (as defined by admin)</summary>
		public bool IsAutoGroup { get; set; }

		/// <summary>May be true if the WES expect TCPWire PNP Set=GROUP to be from ZUIC instead of it's own GroupRule (as defined by admin)</summary>
		public bool CanAutoGroup { get; set; }

		/// <summary>Éxpression de calcul des tags</summary>
		public string CommentRule { get; set; }

		/// <summary>Subnet that should not apply their tags</summary>
		public string[] SubnetTagsBlackList { get; set; }

		/// <summary>Indique si le WES a besoin de repush une fois l'imprimante créee</summary>
		public bool WesNeedsConfig { get; set; }
	}
}
