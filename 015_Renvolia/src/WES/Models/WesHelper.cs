/*
 * Converts domain objects into WES models. A persona's rights become a name-to-flag map, and jobs
 * become a WesJobsList whose entries an optional per-job callback can adjust; the priced overload
 * uses that callback to fill Price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.WES.Models
{
	public static class WesHelper
    {
	    public static Dictionary<string, bool> WesRightsFromPersona(Persona persona)
	    {
		    Contract.NotNull(persona, nameof(persona));

		    var res = new Dictionary<string, bool>(StringComparer.Ordinal);
		    foreach (var right in persona.Rights)
		    {
			    // Add throws if a right is listed twice, and the ordinal comparer keeps names that
			    // differ only in case apart.
			    res.Add(right, persona.HasRight(right, false));
		    }

		    return res;
	    }

        public static WesJobsList WesJobList(IEnumerable<Job> jobs, PrinterQueue queue, System.Action<Job, WesJob> customize = null)
        {
	        Contract.NotNull(jobs, nameof(jobs));

	        // ToList runs the projection at once, so customize is called once per job, in order,
	        // before the method returns.
	        return new WesJobsList
	        {
		        Jobs = jobs.Select(job =>
		        {
			        var wesJob = new WesJob(job, queue, true);
			        customize?.Invoke(job, wesJob);
			        return wesJob;
		        }).ToList()
	        };
        }

	    public static WesJobsList WesJobList(IEnumerable<Job> jobs, Token token, PrinterQueue queue, bool computePrice)
	    {
		    Contract.NotNull(token, nameof(token));
		    Contract.NotNull(queue, nameof(queue));

		    // When computePrice is false, no callback is passed and Price is left unset.
		    var action = computePrice
			    ? (System.Action<Job, WesJob>) ((job, wesJob) => { wesJob.Price = (decimal) job.Cost(token, queue); })
			    : null;
		    return WesJobList(jobs, queue, action);
	    }

	    public enum WesRights
        {
	        access = 0,
	        color = 1,
	        print = 2,
	        copy = 3,
	        scan = 4,
	        fax = 5,
	        admin = 6
        }
    }
}
