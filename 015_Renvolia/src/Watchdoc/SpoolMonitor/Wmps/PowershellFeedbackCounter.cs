/*
 * Admits threads one at a time in the order they call Enter. Each thread takes a numbered ticket
 * and waits on the monitor until m_ticketToRide reaches that number, and Exit, called by the same
 * thread, moves the turn on and wakes the waiters.
 */
using System.Management.Automation;
using System.Threading;
using System.Threading.Channels;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public class PowerShellFeedbackCounter
	{
		private readonly object m_innerLock = new object();
		private volatile int m_ticketToRide = 1;
		private int m_index = 1;
		private volatile int m_ticketsCount;

		public int GetIndex()
		{
			return m_index++;
		}

		public void Enter()
		{
			// The first caller gets 1, which matches the starting value of m_ticketToRide.
			var myTicketNumber = Interlocked.Increment(ref m_ticketsCount);
			Monitor.Enter(m_innerLock);
			while (true)
			{
				if (myTicketNumber == m_ticketToRide)
					return;
				Monitor.Wait(m_innerLock);
			}
		}

		public void Exit()
		{
			Interlocked.Increment(ref m_ticketToRide);
			Monitor.PulseAll(m_innerLock);
			Monitor.Exit(m_innerLock);
		}
	}
}
