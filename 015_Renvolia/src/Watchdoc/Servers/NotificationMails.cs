/*
 * One mail template read from a mails/mail element: the id attribute plus the name, subject, body
 * and priority tags, all stored as text.
 */
using System.Web;

namespace Renvolia.Watchdoc.Servers;

public sealed class NotificationMails
{
	public string? Id { get; set; }
	public string? Name { get; set; }
	public string? Subject { get; set; }
	public string? Body { get; set; }
	public string? Priority { get; set; }
}
