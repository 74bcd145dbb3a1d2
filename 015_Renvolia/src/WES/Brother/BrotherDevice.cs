/*
 * Records which configuration versions of a Brother device's WES instance and queue were last
 * read, so callers can tell when either has changed. The constructor reads once; after that,
 * NeedToReadConfiguration compares the stored versions with the session's current ones, and
 * ReadConfiguration stores them again.
 */
using Renvolia.Configuration;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.WES.Brother
{
	public class BrotherDevice
	{
		public BrotherDevice(BrotherSessionHandler session)
		{
			ReadConfiguration(session);
		}

		private long LastConfigVersionReadFromInstance { get; set; }

		private long LastConfigVersionReadFromQueue { get; set; }

		/// <summary>
		/// True when either source's ItemVersion is above the stored one. For example, if the
		/// stored version is 4 and the instance is now at 5, this returns true.
		/// </summary>
		public bool NeedToReadConfiguration(BrotherSessionHandler session)
		{
			return LastConfigVersionReadFromInstance < session.WesInstance.ItemVersion
			    || LastConfigVersionReadFromQueue < session.Queue.ItemVersion;
		}

		public void ReadConfiguration(BrotherSessionHandler session)
		{
			var cr = new BrotherConfigurationReader(session);

			LastConfigVersionReadFromInstance = session.WesInstance.ItemVersion;
			LastConfigVersionReadFromQueue = session.Queue.ItemVersion;

		}

		public class BrotherConfigurationReader
		{
			readonly PrinterQueue Queue;
			readonly ConfigNode WesConfigNode;
			readonly ConfigNode QueueConfigNode;

			public string QueueId => Queue.Id;

			public string QueueIpAddress => Queue.IpAddress;

			public BrotherConfigurationReader(BrotherSessionHandler session)
			{
				Queue = session.Queue;
				WesConfigNode = session.WesInstance.ConfigNode;
				QueueConfigNode = session.Queue.ConfigNode;
			}
		}
	}
}
