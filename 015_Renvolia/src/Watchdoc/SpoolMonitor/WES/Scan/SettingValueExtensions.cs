using System;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

/// <summary>
/// Tests of a setting's value against a list, as written in the lambdas of scan constraints
/// (<c>x => x.FileFormat.AnyOf("PDF", "TIFF")</c>), which <see cref="ConditionExpressionVisitor"/>
/// turns into AnyOf and NoneOf conditions.
/// </summary>
public static class SettingValueExtensions
{
	/// <summary>True when the value is one of the values</summary>
	public static bool AnyOf<T>(this T value, params T[] values) => Array.IndexOf(values, value) >= 0;

	/// <summary>True when the value is none of the values</summary>
	public static bool NoneOf<T>(this T value, params T[] values) => !AnyOf(value, values);
}
