/*
 * Sealed record holding the four identifying strings of a variant, copied field by field from a
 * VariantInfos.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public sealed record ConfigFileConfig
{
    public string CompleteId
    {
        get;
        set;
    } = null!;
    public string Id
    {
        get;
        set;
    } = null!;
    public string Name
    {
        get;
        set;
    } = null!;
    public string Type
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// Leaves all four strings null despite their non-nullable types, so callers must set them.
    /// </summary>
    public ConfigFileConfig()
    {
    }
    public ConfigFileConfig(VariantInfos variantInfos)
    {
        CompleteId = variantInfos.CompleteId;
        Id = variantInfos.Id;
        Name = variantInfos.Name;
        Type = variantInfos.Type;
    }
}
