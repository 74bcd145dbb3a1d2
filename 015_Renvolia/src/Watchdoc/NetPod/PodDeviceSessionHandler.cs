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

	}
}
