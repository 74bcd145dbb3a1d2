using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Epson.Hello
{
	/// <summary>
	/// A WES instance whose session handlers drive Epson devices through EpsonHelloDevice.
	/// </summary>
	public sealed class EpsonWesInstance : WesInstance
	{
		#region Properties ...

		/// <summary>Password to login on restricted devices</summary>
		public string DevicePassword => m_config.GetEncryptedString(Context.SecureConfig, "device/password", string.Empty);

		/// <summary>If device has custom Hello App installed on it</summary>
		public bool HelloApp => m_config.GetBoolean("pod/hello-application", false);

		#endregion

		public EpsonWesInstance(WatchdocContext context, string id)
			:base(context, id)
		{
		}

		/// <summary>
		/// Builds a new handler on each call, using the queue id as the net pod id.
		/// </summary>
		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			return EpsonSessionHandler.CreateFromQueue(queue, this);
		}
	}
}
