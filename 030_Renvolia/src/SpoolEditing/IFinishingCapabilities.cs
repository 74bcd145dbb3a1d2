using Renvolia.FinishingEdition;
using Renvolia.Watchdoc.PDL;

namespace Renvolia.SpoolEditing
{
  /// <summary>
  /// Define the functions needed to determine if a finishing is possible or not
  /// </summary>
  public interface IFinishingCapabilities
  {
    /// <summary>
    /// Check if we can force a job to be mono.
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    bool CanForceMono(JobDocument job, string spoolLanguage);

    /// <summary>
    /// Check if we can force a job to be color
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    bool CanForceColor(JobDocument job, string spoolLanguage);

    /// <summary>
    /// Check if we can change the number of copies
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    /// <param name="nbCopies">Is null when no nb of copies finishing has been forced</param>
    bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies);

    /// <summary>
    /// Check if we can change the duplex mode
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    /// <param name="mode"> Null means we just want to know if it is globally possible, not to check it for this particular spool</param>
    bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode);

    /// <summary>
    /// Check if we can change the output tray
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    /// <param name="tray">Print shop tray name. Null means we just want to know if it is globally possible, not to check it for this particular spool</param>
    bool CanChangeTray(JobDocument job, string spoolLanguage, string tray);

    /// <summary>
    /// Check if we can change the computer name
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    /// <param name="computerName"> Null means we just want to know if it is globally possible, not to check it for this particular spool</param>
    bool CanChangeComputerName(JobDocument job, string spoolLanguage, string computerName);

    /// <summary>
    /// Check if we can change the username
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    /// <param name="userName">Null means we just want to know if it is globally possible, not to check it for this particular spool</param>
    bool CanChangeUserName(JobDocument job, string spoolLanguage, string userName);

    /// <summary>
    /// Check if we can add a job token
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    bool CanAddJobToken(JobDocument job, string spoolLanguage);

    /// <summary>
    /// Check if we can modify the billing code
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    /// <param name="billingCode"> Null means we just want to know if it is globally possible, not to check it for this particular spool</param>
    bool CanChangeBillingCode(JobDocument job, string spoolLanguage, string billingCode);

    /// <summary>
    /// Check if pages can be deleted
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    bool CanDeletePages(JobDocument job, string spoolLanguage);

    /// <summary>
    /// Check if the job name can be modified
    /// </summary>
    /// <param name="job"></param>
    /// <param name="spoolLanguage"></param>
    /// <param name="jobName">Null means we just want to know if it is globally possible, not to check it for this particular spool</param>
    bool CanChangeJobName(JobDocument job, string spoolLanguage, string jobName);

  }
}
