/*
 * Plain data holder that pairs an id and key with a Prerequisite and a section number; ToString
 * and the debugger display print everything except the prerequisites.
 */
using System;
using System.Diagnostics;

namespace Renvolia.ExpertSystem
{
	[DebuggerDisplay("Id={Id}, Key={Key}, Section={GraphSection}")]
    public sealed class ExpertSystemGraphElement
    {
		public string Id { get; set; }
		public string Key { get; set; }
		public Prerequisite Prerequisites { get; set; }
		public int GraphSection { get; set; }

		public override string ToString()
		{
			return String.Format("Id={0}, Key={1}, Section={2}", this.Id, this.Key, this.GraphSection);
		}
    }
}
