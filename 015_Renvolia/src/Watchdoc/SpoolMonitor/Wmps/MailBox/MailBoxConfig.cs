/*
 * Holds the mailbox tuning values and moves them between XML and objects: a storage mode, three
 * per-minute operation rates (light, drivers, update) and four second-based bounds for waits and
 * increases. FromXml builds an instance from a node, with a fallback for each tag. The two
 * ExportToXml overloads and WriteToXml write the same eight tag names back out, so a written
 * config can be read again by FromXml. Copy gives a separate instance with the same values.
 */
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox;


public class MailBoxConfig
{
	public MailBoxStorageMode StorageMode { get; set; }

	public int OperationsPerMinutesLight { get; set; }

	public int OperationsPerMinutesDrivers { get; set; }

	public int OperationsPerMinutesUpdate { get; set; }

	public int MaxWaitSec { get; set; }

	public int MinWaitSec { get; set; }

	public int MaxIncreaseSec { get; set; }

	public int MinIncreaseSec { get; set; }

	/// <summary>
	/// Every copied member is an enum or an int, so the copy shares no state with the source and
	/// can be changed independently.
	/// </summary>
	public MailBoxConfig Copy()
	{
		return new ()
		{
			StorageMode                = StorageMode,
			OperationsPerMinutesDrivers = OperationsPerMinutesDrivers,
			OperationsPerMinutesLight  = OperationsPerMinutesLight,
			OperationsPerMinutesUpdate = OperationsPerMinutesUpdate,
			MaxWaitSec                 = MaxWaitSec,
			MinWaitSec                 = MinWaitSec,
			MaxIncreaseSec             = MaxIncreaseSec,
			MinIncreaseSec             = MinIncreaseSec,
		};

	}

	public static MailBoxConfig FromXml(System.Xml.XmlNode node)
	{
		// A null node yields null rather than a config filled with defaults, so callers must
		// handle a null result.
		if (node == null)
		{
			return null;
		}

		// The second argument of each reader is the fallback passed in. For example, a node
		// holding only max-wait-sec 60 would give MaxWaitSec 60, MinWaitSec 10, MaxIncreaseSec 15
		// and StorageMode Disk.
		return new ()
		{
			StorageMode                = node.GetTagEnum("storage-mode", MailBoxStorageMode.Disk),
			OperationsPerMinutesLight  = node.GetTagInt("operation-per-minute-light", 24),
			OperationsPerMinutesDrivers = node.GetTagInt("operation-per-minute-driver", 6),
			OperationsPerMinutesUpdate = node.GetTagInt("operation-per-minute-update", 3),
			MaxWaitSec                 = node.GetTagInt("max-wait-sec", 120),
			MinWaitSec                 = node.GetTagInt("min-wait-sec", 10),
			MaxIncreaseSec             = node.GetTagInt("max-increase-sec", 15),
			MinIncreaseSec             = node.GetTagInt("min-increase-sec", 5),
		};
	}
	
	public void ExportToXml(CrystalXmlWriter writer, System.Text.StringBuilder sb)
	{
		Contract.NotNull(writer, nameof(writer));
		Contract.NotNull(sb, nameof(sb));

		// These tag names must stay identical to those FromXml reads; otherwise a reloaded value
		// falls back to its default. The storage mode is written as its enum name.
		writer
			.WriteTextNode(sb, "storage-mode",                     this.StorageMode.ToString())
			.WriteTextNode(sb, "operation-per-minute-light",      this.OperationsPerMinutesLight)
			.WriteTextNode(sb, "operation-per-minute-update",      this.OperationsPerMinutesUpdate)
			.WriteTextNode(sb, "operation-per-minute-driver",      this.OperationsPerMinutesDrivers)
			.WriteTextNode(sb, "max-wait-sec",                     this.MaxWaitSec)
			.WriteTextNode(sb, "min-wait-sec",                     this.MinWaitSec)
			.WriteTextNode(sb, "max-increase-sec",                 this.MaxIncreaseSec)
			.WriteTextNode(sb, "min-increase-sec",                 this.MinIncreaseSec)
			;
	}
	
	public void ExportToXml(CrystalXmlBuilder builder)
	{
		Contract.NotNull(builder, nameof(builder));

		// Same tags and order as the writer overload above, written as fields through the builder.
		builder
			.WriteField("storage-mode",                     this.StorageMode.ToString())
			.WriteField("operation-per-minute-light",      this.OperationsPerMinutesLight)
			.WriteField("operation-per-minute-update",      this.OperationsPerMinutesUpdate)
			.WriteField("operation-per-minute-driver",      this.OperationsPerMinutesDrivers)
			.WriteField("max-wait-sec",                     this.MaxWaitSec)
			.WriteField("min-wait-sec",                     this.MinWaitSec)
			.WriteField("max-increase-sec",                 this.MaxIncreaseSec)
			.WriteField("min-increase-sec",                 this.MinIncreaseSec)
			;
	}

	/// <summary>
	/// Sets the enum directly rather than its string form, using the same eight keys as the other
	/// writers.
	/// </summary>
	public void WriteToXml(ConfigNode config)
	{
		config.SetEnum("storage-mode",                  this.StorageMode);
		config.SetInt("operation-per-minute-light",    this.OperationsPerMinutesLight);
		config.SetInt("operation-per-minute-update",    this.OperationsPerMinutesUpdate);
		config.SetInt("operation-per-minute-driver",    this.OperationsPerMinutesDrivers);
		config.SetInt("max-wait-sec",                   this.MaxWaitSec);
		config.SetInt("min-wait-sec",                   this.MinWaitSec);
		config.SetInt("max-increase-sec",               this.MaxIncreaseSec);
		config.SetInt("min-increase-sec",               this.MinIncreaseSec);
	}
	
	
}
