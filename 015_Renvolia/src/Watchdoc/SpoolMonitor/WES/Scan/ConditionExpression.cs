/*
 * Wraps a Condition as a LINQ expression extension node whose static type is Condition, so it can
 * sit in an expression tree. ToString shows the condition's text.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

/// <summary>Represents a condition that depends on one or more scan settings</summary>
[
	DebuggerDisplay("{ToString()}")
]
public sealed class ConditionExpression : Expression
{

	public ConditionExpression(Condition value)
	{
		this.Value = value;
	}

	public Condition Value { [DebuggerStepThrough] get; }

	public override ExpressionType NodeType { [DebuggerStepThrough] get => ExpressionType.Extension; }

	public override Type Type { [DebuggerStepThrough] get => typeof(Condition); }

	public override string ToString()
	{
		return this.Value.ToString();
	}
}
