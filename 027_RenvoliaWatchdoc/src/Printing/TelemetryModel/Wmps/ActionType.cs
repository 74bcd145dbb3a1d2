namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    /// <summary>What an operation does to a driver, printer or template</summary>
    public enum ActionType
    {
        Create = 0,
        Modify,
        ModifyName,
        ModifyNamePnP,
        ModifyLightApi,
        Delete,
    }
}
