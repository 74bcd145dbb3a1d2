using System;
using System.Linq.Expressions;
using System.Reflection;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

/// <summary>
/// Turns the body of a lambda over a scan settings model (<c>x => x.FileFormat != "JPEG" &amp;&amp; x.Copies > 1</c>)
/// into a <see cref="ConditionExpression"/>: a member of the lambda's parameter reads the setting of its JSON
/// name, any part that does not read the parameter is evaluated into a constant, and comparisons, logical
/// operators and <see cref="SettingValueExtensions.AnyOf{T}"/> / <see cref="SettingValueExtensions.NoneOf{T}"/>
/// become the matching conditions. Anything else is not supported.
/// </summary>
public sealed class ConditionExpressionVisitor : ExpressionVisitor
{
	public override Expression? Visit(Expression? node)
	{
		if (node == null || node is ConditionExpression) return node;
		if (!ParameterFinder.Reads(node))
		{
			var value = Expression.Lambda<Func<object>>(Expression.Convert(node, typeof(object))).Compile()();
			return new ConditionExpression(Condition.Constant(JsonValue.FromValue(value, value?.GetType() ?? typeof(object))));
		}
		return base.Visit(node);
	}

	protected override Expression VisitMember(MemberExpression node)
	{
		if (node.Expression is not ParameterExpression)
		{
			throw new NotSupportedException($"Member '{node.Member.Name}' must be read on the settings model: {node}");
		}
		return new ConditionExpression(Condition.Setting(node.Member.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName ?? node.Member.Name));
	}

	protected override Expression VisitUnary(UnaryExpression node)
	{
		switch (node.NodeType)
		{
			case ExpressionType.Not: return new ConditionExpression(Condition.Not(AsCondition(Visit(node.Operand))));
			case ExpressionType.Convert:
			case ExpressionType.ConvertChecked: return Visit(node.Operand)!;
			default: throw new NotSupportedException($"Operator {node.NodeType} is not supported in a condition: {node}");
		}
	}

	protected override Expression VisitBinary(BinaryExpression node)
	{
		var left = AsCondition(Visit(node.Left));
		var right = AsCondition(Visit(node.Right));
		return new ConditionExpression(node.NodeType switch
		{
			ExpressionType.Equal => Condition.EqualTo(left, right),
			ExpressionType.NotEqual => Condition.NotEqualTo(left, right),
			ExpressionType.GreaterThan => Condition.GreaterThan(left, right),
			ExpressionType.GreaterThanOrEqual => Condition.GreaterThanOrEqual(left, right),
			ExpressionType.LessThan => Condition.LessThan(left, right),
			ExpressionType.LessThanOrEqual => Condition.LessThanOrEqual(left, right),
			ExpressionType.AndAlso or ExpressionType.And => Condition.And(left, right),
			ExpressionType.OrElse or ExpressionType.Or => Condition.Or(left, right),
			ExpressionType.ExclusiveOr => Condition.Xor(left, right),
			_ => throw new NotSupportedException($"Operator {node.NodeType} is not supported in a condition: {node}"),
		});
	}

	protected override Expression VisitMethodCall(MethodCallExpression node)
	{
		if (node.Method.DeclaringType != typeof(SettingValueExtensions))
		{
			throw new NotSupportedException($"Method '{node.Method.Name}' is not supported in a condition: {node}");
		}
		var setting = AsCondition(Visit(node.Arguments[0]));
		var values = AsCondition(Visit(node.Arguments[1]));
		return new ConditionExpression(node.Method.Name == nameof(SettingValueExtensions.AnyOf) ? Condition.AnyOf(setting, values) : Condition.NoneOf(setting, values));
	}

	private static Condition AsCondition(Expression? node)
	{
		return node is ConditionExpression condition ? condition.Value : throw new NotSupportedException($"Expression is not supported in a condition: {node}");
	}

	/// <summary>Tells whether an expression reads the lambda's parameter</summary>
	private sealed class ParameterFinder : ExpressionVisitor
	{
		private bool Found;

		public static bool Reads(Expression node)
		{
			var finder = new ParameterFinder();
			finder.Visit(node);
			return finder.Found;
		}

		protected override Expression VisitParameter(ParameterExpression node)
		{
			this.Found = true;
			return node;
		}
	}
}
