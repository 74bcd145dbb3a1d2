/*
 * Sealed record describing a printer model configuration. Its second constructor fills it from a
 * ModelInfosLookup, adds one ConfigFileConfig per variant and fills in missing group, pool and
 * tags. As a record it gets value equality, but the two List properties compare by reference, so
 * two otherwise equal configs with separate lists are unequal.
 */
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public sealed record ModelConfig
{
    public string Id
    {
        get;
        set;
    } = null!;
    public ModelConfig()
    {
    }
    /// <summary>
    /// Id comes from the argument, not the lookup. ModelCopyQueueId and ModelCopyQueueName are not
    /// set here and stay null.
    /// </summary>
    public ModelConfig(string id, ModelInfosLookup modelInfosLookup)
    {
        Id = id;
        Name = modelInfosLookup.Name;
        Description = modelInfosLookup.Description;
        DriverName = modelInfosLookup.DriverName;
        DriverVersion = modelInfosLookup.DriverVersion;
        ModelName = modelInfosLookup.ModelName;
        Brand = modelInfosLookup.Brand;
        Configs = new List<ConfigFileConfig>();
        // Copies the lookup's tags into a new list, so later edits to Tags leave the lookup
        // untouched, and null tags give an empty list.
        Tags = new List<string>(modelInfosLookup.Tags ?? Array.Empty<string>());
        // A null group becomes "default", just as a null pool further down becomes "global".
        Group = modelInfosLookup.Group ?? "default";
        InstanceType = modelInfosLookup.InstanceType;
        WesId = modelInfosLookup.WesId;
        IsShared = modelInfosLookup.IsShared;
        IsPublished = modelInfosLookup.IsPublished;
        Pool = modelInfosLookup.Pool ?? "global";
        // Variants must not be null, or this loop throws. An empty set leaves Configs as an empty
        // list.
        foreach (var variant in modelInfosLookup.Variants)
        {
            Configs.Add(new ConfigFileConfig(variant));
        }
    }
    public string Name
    {
        get;
        set;
    } = null!;
    public string Description
    {
        get;
        set;
    } = null!;
    public string DriverName
    {
        get;
        set;
    } = null!;
    public string DriverVersion
    {
        get;
        set;
    } = null!;
    public string ModelName
    {
        get;
        set;
    } = null!;
    public string? Brand
    {
        get;
        set;
    }
    public List<ConfigFileConfig> Configs
    {
        get;
        set;
    } = null!;
    public bool IsShared
    {
        get;
        set;
    }
    public bool IsPublished
    {
        get;
        set;
    }
    public string? Pool
    {
        get;
        set;
    }
    public string? Group
    {
        get;
        set;
    }
    public InstanceType? InstanceType
    {
        get;
        set;
    }
    public string? WesId
    {
        get;
        set;
    }
    public List<string>? Tags
    {
        get;
        set;
    }
    public string? ModelCopyQueueId
    {
        get;
        set;
    }
    public string? ModelCopyQueueName
    {
        get;
        set;
    }
}
