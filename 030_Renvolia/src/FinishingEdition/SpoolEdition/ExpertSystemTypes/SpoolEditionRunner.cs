/*
 * Adds to the expert-system runner a spool file reference that can be replaced at any time and
 * read from other threads without a lock.
 */
using System;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.ExpertSystem;
using Renvolia.HAL.FileAccess;
using NodaTime;

namespace Renvolia.FinishingEdition.SpoolEdition.ExpertSystemTypes
{
	public class SpoolEditionRunner : ExpertSystemRunner
	{
		public NoWriteEditableFile SpoolFile { get { return Volatile.Read(ref m_spoolFile); } }

		private NoWriteEditableFile m_spoolFile;

		public SpoolEditionRunner(string id, Func<string, ExpertSystemRule> getRule, IClock clock = null)
			: base(id, getRule, clock)
		{

		}

		public void SetSpoolFile(NoWriteEditableFile spoolFile)
		{
			Contract.NotNull(spoolFile, "spoolFile");
			// The atomic swap pairs with the Volatile.Read in SpoolFile, so readers see the most
			// recently set reference.
			Interlocked.Exchange(ref m_spoolFile, spoolFile);
		}
	}
}
