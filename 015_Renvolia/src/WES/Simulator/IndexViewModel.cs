/*
 * A view model holding a list of job queues for an index page.
 */
namespace Renvolia.WES.Simulator
{
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.Queues;

	public class IndexViewModel
	{
		public IList<JobQueue> Queues;
	}
}
