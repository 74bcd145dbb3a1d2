/*
 * One notification event built by NotificationMetadata.FromXml: optional certificate alert
 * timings, plus the id, enabled flag and target of its mail, netsend and process actions, which
 * are kept as raw attribute strings.
 */
using System.Web;

namespace Renvolia.Watchdoc.Servers;

public sealed class NotificationEvent
{
	public string? Id { get; set; }
	public AlertConfiguration AlertConfiguration { get; set; }
	public string? MailId { get; set; }
	public string? MailEnabled { get; set; }
	public string? MailTarget { get; set; }
	public string? NetsendId { get; set; }
	public string? NetsendEnabled { get; set; }
	public string NetsendTarget { get; set; }
	public string ProcessId { get; set; }
	public string ProcessEnabled { get; set; }
	public string ProcessTarget { get; set; }
}
