namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	using System.Collections.Generic;

	/// <summary>
	/// Access entry attached to a billing code, naming the object it applies to and whether access
	/// is granted.
	/// </summary>
	public sealed class BillingCodeSecurityObject
	{
		public SecurityObjectType ObjectType { get; set; }
		public string ObjectName { get; set; }
		public string InheritedFromCode { get; set; }
		public List<string> GroupInheritance { get; set; }
		public bool Allowed { get; set; } //Insure a Code has at least a security object allowed
	}
}
