/*
 * Condition node kinds: constants, settings, logical operators, comparisons and set tests. Invalid
 * is zero, so an unset value reads as Invalid.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{
	using System.Xml.Serialization;
	using Renvolia.Configuration;
	using Renvolia.Watchdoc.HAL;

	public enum ConditionType
	{
		Invalid = 0,
		Constant,
		Setting,
		Not,
		And,
		Or,
		Xor,
		AnyValue,
		HasNoValue, // isEmpty
		EqualTo,
		Different,
		GreaterThan,
		GreaterThanOrEqual,
		LessThan,
		LessThanOrEqual,
		AnyOf,
		NoneOf,
	}
}
