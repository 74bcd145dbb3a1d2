/*
 * Mutable record of one printer alert read over SNMP: its id, date, code, MIB alert group with its
 * index, location, texts, training level and severity. The aliases below point to the MIB alert
 * enums.
 */
using System;
using System.Diagnostics;
using SnmpAlertGroup = Renvolia.Networking.Snmp.MIB.PrtAlertGroupTC;
using SnmpAlertSeverityLevel = Renvolia.Networking.Snmp.MIB.PrtAlertSeverityLevelTC;
using SnmpAlertTrainingLevel = Renvolia.Networking.Snmp.MIB.PrtAlertTrainingLevelTC;

namespace Renvolia.Watchdoc.HAL
{
	/// <summary>
	/// The debugger view shows only the id, group:index, code and message.
	/// </summary>
	[DebuggerDisplay("Id={Id}, Group={Group}:{GroupIndex}, Code={Code}, Message={Message}")]
	public sealed class SnmpAlertModel
	{

		public int Id { get; set; }
		public DateTimeOffset Date { get; set; }
		public SnmpAlertCode Code { get; set; }
		public SnmpAlertGroup Group { get; set; }
		public int GroupIndex { get; set; }
		public int Location { get; set; }
		public string Message { get; set; }
		public string Description { get; set; }
		public SnmpAlertTrainingLevel TrainingLevel { get; set; }
		public SnmpAlertSeverityLevel ErrorSeverity { get; set; }
	}
}
