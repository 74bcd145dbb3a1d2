/*
 * Pairs each ExportQueueEntity property with a verdict: every member wraps the value, an IsValid
 * flag and an optional reason, and one row-level Error closes the class. The wrapper types follow
 * the entity's nullability, except DriverVersion, which is non-nullable here.
 */
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class ExportQueueEntityValidity
{
    /// <summary>
    /// Each wrapper starts null through null!, so all must be assigned before a reader dereferences
    /// them.
    /// </summary>
    public ExportQueuePropertyValidity<string> Name
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Fqdn stands where ExportQueueEntity has Address.
    /// </summary>
    public ExportQueuePropertyValidity<string> Fqdn
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<string?> ServerId
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<bool> DisableTransfert
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<string> ModelName
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<string> DriverName
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Wrapped as string, not string?, although the entity's DriverVersion is nullable.
    /// </summary>
    public ExportQueuePropertyValidity<string> DriverVersion
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<string?> Location
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<string?> CustomLocation
    {
        get;
        set;
    } = null!;
    
    public ExportQueuePropertyValidity<string?> ConfigDat
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<bool> IsShared
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<bool> IsPublished
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<string?> Pool
    {
        get;
        set;
    } = null!;

    public ExportQueuePropertyValidity<string?> Group
    {
        get;
        set;
    } = null!;
    
    public ExportQueuePropertyValidity<string?> Wes
    {
        get;
        set;
    } = null!;
    
    public ExportQueuePropertyValidity<bool> DisableWesPush
    {
        get;
        set;
    } = null!;
    
    public ExportQueuePropertyValidity<string?> Tags
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Declared nullable yet initialised with null!, so it simply starts null. It is a row-level
    /// reason, kept apart from the per-property Reason values.
    /// </summary>
    public ParseQueueError? Error
    {
        get;
        set;
    } = null!;
}
