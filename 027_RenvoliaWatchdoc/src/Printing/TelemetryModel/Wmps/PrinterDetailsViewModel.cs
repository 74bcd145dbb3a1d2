/*
 * Wraps a PrinterModel with display labels, an IP, a status id and four optional dates.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class PrinterDetailsViewModel
{
    public PrinterModel Printer
    {
        get;
        set;
    } = null!;
   
    public string Ip
    {
        get;
        set;
    } = null!;

    public string ModelLabel
    {
        get;
        set;
    } = null!;

    public string DriverLabel
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// The four dates are nullable, so each may be absent independently of the others.
    /// </summary>
    public DateTime? CreationDate
    {
        get;
        set;
    }

    public DateTime? ModificationDate
    {
        get;
        set;
    }

    public DateTime? DeletionDate
    {
        get;
        set;
    }

    public DateTime? SynchronisationDate
    {
        get;
        set;
    }

    public int StatusId
    {
        get;
        set;
    }
    
    /// <summary>
    /// Explicit parameterless constructor, and the class declares no other, so every value is set
    /// through properties.
    /// </summary>
    public PrinterDetailsViewModel() { }
}
