/*
 * One popup message template from netsends/netsend: its id, name and message.
 */
using System.Web;

namespace Renvolia.Watchdoc.Servers;

public sealed class NotificationNetsends
{
	public string? Id { get; set; }
	public string? Name { get; set; }
	public string? Message { get; set; }
}
