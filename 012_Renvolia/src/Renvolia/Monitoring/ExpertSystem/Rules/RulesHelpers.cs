/*
 * Shared helpers for the expert-system rules: checks on MAC addresses and SNMP interface types,
 * cleanup of strings read from devices, and discovery of rule sets by reflection.
 * CleanupSerialNumber and EraseFormattingCharacters strip or blank unwanted characters first, then
 * both hand off to CollapseWhitespaces. GetDefaultRules uses FindRuleSets to instantiate rule sets
 * and merges all their rules into one RulesManager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Renvolia.Diagnostics;
using Renvolia.ExpertSystem;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;

	public static class RulesHelpers
	{
		private static readonly SiouxSink Sioux = new("ExpSys", "RulesHelper");

		/// <summary>
		/// Stripped only from both ends of SNMP string data by the GetTrimmedString methods; inner
		/// characters are kept.
		/// </summary>
		public static char[] TrimChars { get; } = [' ', ',', '\r', '\n', '\0', '\t'];

		public static char[] TrimSerialChars { get; } = ['.', ' ', '\0'];

		public static bool IsValidMacAddress(Slice mac)
		{
			// MAC address are supposed to be 6 bytes long
			if (mac.Count != 6) return false;

			// The six bytes are read big-endian, so the first byte is the most significant and
			// all-ones compares as 0xFFFFFFFFFFFF.
			long raw = mac.ToInt64BE();

			// 0 and ffffffffffff are for NULL or BROADCAST
			if (raw == 0 || raw == 0xFFFFFFFFFFFF) return false;

			// 004e4b4e4f57 is a known placeholder mac address
			if (raw == 0x004E4B4E4F57) return false;

			// 7f000001 and 7f0000010000 are mapping of "local"
			if (raw == 0x7f000001 || raw == 0x7f0000010000) return false;

			return true;
		}

		public static bool IsEthernetInterface(int ifType)
		{
			switch (ifType)
			{
				case 6: // ethernetCsmacd(6)
				case 7: // iso88023Csmacd(7)
				case 11: //x25ple(11)
				case 62: //fastEther(62)
				case 69: //fastEtherFX(69)
				case 117: //gigabitEthernet(117)
					return true;
				default:
					return false;
			}
		}

		/// <summary>Cleanup the serial number of a printer</summary>
		public static string? CleanupSerialNumber(this string? serial)
		{
			// Null and empty come back unchanged, but a serial made only of trim characters, such
			// as "..", trims to empty and CollapseWhitespaces then returns null.
			if (string.IsNullOrEmpty(serial))
			{
				return serial;
			}

			return CollapseWhitespaces(serial!.Trim(TrimSerialChars));
		}

		public static string? EraseFormattingCharacters(string? value)
		{
			if (string.IsNullOrEmpty(value))
				return null;

			// Each formatting character becomes one space before collapsing, so "a\r\nb" turns
			// into "a  b" and then "a b"; the ends are not trimmed.
			return CollapseWhitespaces(value!.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Replace('\0', ' '));
		}

		public static string? CollapseWhitespaces(this string? value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}

			while (true)
			{
				// Each pass halves runs of spaces, so a run of four becomes two and then one; the
				// loop stops when a pass leaves the length unchanged.
				string tmp = value!.Replace("  ", " ");
				if (tmp.Length == value.Length)
				{
					return value;
				}
				value = tmp;
			}
		}

		#region DataExtensions...

		public static string? GetTrimmedString(this ISnmpPacket? pkt)
		{
			// Only the first data block of the packet is read; a null packet or null string data
			// gives null.
			return pkt?[0].StringData?.Trim(TrimChars);
		}

		public static string GetTrimmedStringOrEmpty(this ISnmpPacket? pkt)
		{
			return (pkt?[0].StringData?.Trim(TrimChars)) ?? string.Empty;
		}

		public static string? GetTrimmedString(this ISnmpDataBlock? pdu)
		{
			return pdu?.StringData?.Trim(TrimChars);
		}

		public static string GetTrimmedStringOrEmpty(this ISnmpDataBlock? pdu)
		{
			return (pdu?.StringData?.Trim(TrimChars)) ?? string.Empty;
		}
		#endregion

		public static List<IMonitoringRuleSet> FindRuleSets(IEnumerable<Assembly>? assemblies = null, Func<Type, IMonitoringRuleSet>? activator = null)
		{
			assemblies ??= AppDomain.CurrentDomain.GetAssemblies();
			// Null results from the activator are dropped by the filter below.
			activator ??= (type) => (IMonitoringRuleSet)Activator.CreateInstance(type)!;

			var list = new List<IMonitoringRuleSet>();
			foreach (var assembly in assemblies)
			{

				try
				{
					// The query is lazy and runs inside AddRange, so failures from GetTypes and
					// from the activator are both caught below.
					var rulesSets = assembly
						.GetTypes()
						.Where(type => type.IsClass && !type.IsAbstract && typeof(IMonitoringRuleSet).IsAssignableFrom(type))
						.Select(activator)
						.Where(obj => obj != null);

					list.AddRange(rulesSets);
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning) Sioux.Warning("Error while searching for rules in assembly " + assembly.FullName + ", " + ex.Message);
					// Rethrowing means one failing assembly stops the whole search instead of
					// being skipped.
					throw;
				}
			}
			return list;
		}

		public static RulesManager GetDefaultRules(IEnumerable<IMonitoringRuleSet>? ruleSets = null, IEnumerable<Assembly>? assemblies = null)
		{
			if (ruleSets == null)
			{
				// Without explicit rule sets, only this library's own assembly is searched, unlike
				// FindRuleSets, whose default is every assembly loaded in the current domain;
				// assemblies is ignored when ruleSets is given.
				assemblies ??= [typeof(RulesHelpers).Assembly];
				ruleSets = FindRuleSets(assemblies);
			}

			var ed = new List<ExpertSystemRule>();
			foreach (IMonitoringRuleSet ruleSet in ruleSets)
			{
				ed.AddRange(ruleSet.GetRules());
			}
			return new RulesManager(ed);
		}

	}

}
