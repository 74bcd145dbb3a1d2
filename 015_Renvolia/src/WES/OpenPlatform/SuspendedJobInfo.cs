/*
 * Records a job held in a suspended workflow state, with its reason and the time it was last
 * checked, and converts to and from JSON through the Crystal interfaces. A reason in the static
 * whitelist, which holds only WaitNextOriginal, does not call for immediate notification; any
 * other reason does.
 */
using Renvolia.Serialization.Json;
using Renvolia.WES.OpenPlatform.SoapManagement;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.WES.OpenPlatform
{
	public class SuspendedJobInfo : IJsonBindable, IJsonPackable
	{
		public int SuspendedJobId { get; private set; }
		public WorkflowStatusReasons SuspendedWorkflowReason { get; private set; }
		public Instant LastCheckDate { get; private set; }

		public bool ShouldNotifyImmediatly { get { return !SuspendedJobInfo.WhiteList.Contains(SuspendedWorkflowReason); } }

		public SuspendedJobInfo()
		{

		}
		public SuspendedJobInfo(int jobId, WorkflowStatusReasons reason, Instant date)
		{
			SuspendedJobId = jobId;
			SuspendedWorkflowReason = reason;
			LastCheckDate = date;
		}

		/// <summary>
		/// The reason is stored under the key "WorkflowStatusReasons", not the property name;
		/// JsonUnpack reads the same three keys, so any renaming must change both methods together.
		/// </summary>
		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return new JsonObject()
			{
				{ "SuspendedJobId", SuspendedJobId },
				{ "WorkflowStatusReasons", JsonValue.FromValue(SuspendedWorkflowReason) },
				{ "LastCheckDate", JsonValue.FromValue(LastCheckDate) },
			};
		}

		void IJsonBindable.JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var objVal = value.AsObject(true);
			SuspendedJobId = objVal.Get<int>("SuspendedJobId");
			SuspendedWorkflowReason = objVal.Get<WorkflowStatusReasons>("WorkflowStatusReasons");
			LastCheckDate = objVal.Get<Instant>("LastCheckDate");
		}

		/// <summary>
		/// Shared by every instance and changeable at run time; adding a reason here turns off
		/// immediate notification for jobs suspended for that reason.
		/// </summary>
		public static readonly HashSet<WorkflowStatusReasons> WhiteList = new HashSet<WorkflowStatusReasons>
		{
			WorkflowStatusReasons.WaitNextOriginal
		};
	}
}
