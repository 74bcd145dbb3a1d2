/*
 * Read-only description of one server: its names, tags, port, version, Crystal endpoint, and
 * whether SSL or a password is required.
 */
namespace Renvolia.Watchdoc.Crystal
{
	public interface IWatchdocLocator
	{
		string ServerId { get; }
		string ServerName { get; }
		string ServerDns { get; }
		string ServerAliasDns { get; }
		string[] ServerTags { get; }
		int ServerPort { get; }
		string ServerVersion { get; }
		System.Uri CrystalUri { get; }
		string CrystalObjectName { get; }
		bool IsSslRequired { get; }
		bool IsPasswordRequired { get; }

	}
}
