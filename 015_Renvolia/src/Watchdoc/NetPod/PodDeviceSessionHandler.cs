using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES;

namespace Renvolia.Watchdoc.NetPod
{
	/// <summary>Session handler of a queue whose device is driven by a NetPod terminal, through the PodClient connected for it</summary>
	public sealed class PodDeviceSessionHandler : WesDeviceSessionHandler
	{
		private PodClient? m_client;

		public PodDeviceSessionHandler(JobQueue queue, string netPodId, NetPodInstance instance, string deviceType)
			: base(queue, netPodId, instance)
		{
			this.DeviceType = deviceType;
		}

		public static PodDeviceSessionHandler CreateFromQueue(JobQueue queue, NetPodInstance instance, string deviceType)
		{
			return new PodDeviceSessionHandler(queue, queue.NetPodBoxId, instance, deviceType);
		}

		/// <summary>Type of terminal declared by the instance</summary>
		public string DeviceType { get; }

		public override InstanceType Type => InstanceType.NetPod;

		/// <summary>The terminal is connected while its PodClient runs</summary>
		public override bool IsDeviceConnected => m_client is { IsConnected: true };

		public override bool CanInitiateLogin => false;

		public override bool CanLimitFeatures => false;

		/// <summary>The terminal now talks through this client</summary>
		public void RegisterAsActiveClient(PodClient client)
		{
			m_client = client;
		}

		/// <summary>The client that drove the terminal has gone: the session no longer has one</summary>
		public void OnDisconnect()
		{
			m_client = null;
		}

		/// <summary>The client stops driving the terminal, unless another client has taken its place</summary>
		public void UnRegisterClient(PodClient client)
		{
			if (m_client == client) m_client = null;
		}

		/// <summary>The terminal is reached through a proxy: a queue's box-proxy setting makes its profile a CapService one (PrinterQueue.MigrateCustomNetpodConfig)</summary>
		public bool IsProxied => this.WesInstance.Type == InstanceType.WesCapService;

	}
}
