/*
 * Converts LDAP search filters between their BER encoding and System.Linq.Expressions trees, and
 * reads and writes the search, search-done and unbind messages. SearchFilter.Parse looks up each
 * element's context tag in FilterChoice. AND and OR become chained binary nodes, NOT becomes a
 * unary node, and leaf tests become AttributeValueAssertion nodes. SerializeBinary walks that tree
 * back into elements. SearchRequest reads and writes its fields in one fixed wire order, with the
 * filter between TypesOnly and the attribute list, and LdapAsn1Extensions writes strings as UTF-8
 * bytes in a primitive element.
 */
using System;
using System.Diagnostics;
using Renvolia.Serialization.Asn1;
using System.Collections;
using System.Linq.Expressions;
using System.Collections.Generic;
using Renvolia.Serialization;

namespace Renvolia.Ldap.Common
{
	public class SearchFilter
	{
		/// <summary>
		/// Context tags 0 through 9 pick the filter alternative, and all of them except PresentTag
		/// are constructed, since a present test holds only the attribute name as its content.
		/// </summary>
		private static readonly Asn1Tag AndTag = Asn1Tag.Context(0, true);
		private static readonly Asn1Tag OrTag = Asn1Tag.Context(1, true);
		private static readonly Asn1Tag NotTag = Asn1Tag.Context(2, true);
		private static readonly Asn1Tag EqualityMatchTag = Asn1Tag.Context(3, true);
		private static readonly Asn1Tag SubstringsTag = Asn1Tag.Context(4, true);
		private static readonly Asn1Tag GreaterOrEqualTag = Asn1Tag.Context(5, true);
		private static readonly Asn1Tag LessOrEqualTag = Asn1Tag.Context(6, true);
		private static readonly Asn1Tag PresentTag = Asn1Tag.Context(7, false);
		private static readonly Asn1Tag ApproxMatchTag = Asn1Tag.Context(8, true);
		private static readonly Asn1Tag ExtensibleMatchTag = Asn1Tag.Context(9, true);

		/// <summary>
		/// Leaf filter node holding one attribute test. It keeps its wire tag so that equality and
		/// approximate matches, which share ExpressionType.Equal, still serialize and print
		/// differently.
		/// </summary>
		internal sealed class AttributeValueAssertion : Expression
		{
			public static AttributeValueAssertion Parse(Asn1Visitor lex, ExpressionType type)
			{
				// Reads the attribute description and then the assertion value. The tag comes from
				// lex.Parent and is kept so the node writes back under the same tag.
				return new AttributeValueAssertion(lex.Parent.Tag, type, lex.ReadString(), lex.ReadOctetString());
			}

			public AttributeValueAssertion(Asn1Tag tag, ExpressionType type, string attributeDescription, Slice assertionValue)
			{
				this.Tag = tag;
				this.MatchType = type;
				this.AttributeDescription = attributeDescription;
				this.AssertionValue = assertionValue;
			}

			public Asn1Tag Tag { get; private set; }

			public ExpressionType MatchType { get; private set; }

			public string AttributeDescription { get; private set; }

			public Slice AssertionValue { get; private set; }

			public override ExpressionType NodeType
			{
				get { return ExpressionType.Extension; }
			}

			/// <summary>
			/// Reporting bool lets Expression.MakeBinary build AndAlso and OrElse nodes over this
			/// leaf, which those node types require of operands that have no user-defined operator.
			/// </summary>
			public override Type Type
			{
				get { return typeof(bool); }
			}

			public override string ToString()
			{
				// Decodes the value as UTF-8. For example, an equality match on cn with the bytes
				// of "Ann" gives "(cn = Ann)", the same under ApproxMatchTag gives "(cn ~= Ann)",
				// and a present test gives "(cn = *)" without reading its default value.
				switch (this.MatchType)
				{
					case ExpressionType.Equal:
						if (this.Tag == EqualityMatchTag)
							return String.Format("({0} = {1})", this.AttributeDescription, System.Text.Encoding.UTF8.GetString(this.AssertionValue.Array, this.AssertionValue.Offset, this.AssertionValue.Count));
						else
							return String.Format("({0} ~= {1})", this.AttributeDescription, System.Text.Encoding.UTF8.GetString(this.AssertionValue.Array, this.AssertionValue.Offset, this.AssertionValue.Count));

					case ExpressionType.GreaterThanOrEqual:
						return String.Format("({0} >= {1})", this.AttributeDescription, System.Text.Encoding.UTF8.GetString(this.AssertionValue.Array, this.AssertionValue.Offset, this.AssertionValue.Count));

					case ExpressionType.LessThanOrEqual:
						return String.Format("({0} <= {1})", this.AttributeDescription, System.Text.Encoding.UTF8.GetString(this.AssertionValue.Array, this.AssertionValue.Offset, this.AssertionValue.Count));

					case ExpressionType.NotEqual:// PRESENT
						return String.Format("({0} = *)", this.AttributeDescription);

					default:
						return String.Format("({0} {1} {2})", this.MatchType.ToString(), this.AttributeDescription, System.Text.Encoding.UTF8.GetString(this.AssertionValue.Array, this.AssertionValue.Offset, this.AssertionValue.Count));
				}
			}

			public void SerializeTo(Asn1Writer writer)
			{
				var cursor = writer.BeginConstructed(this.Tag);
				writer.WriteLdapString(this.AttributeDescription);
				// A present filter has no assertion value, so only the attribute description goes
				// inside its element.
				if (this.Tag != PresentTag)
				{
					writer.WriteOctetString(this.AssertionValue);
				}
				writer.EndConstructed(cursor);
			}
		}

		public static SearchFilter Parse(ref Asn1Visitor lex)
		{
			return new SearchFilter()
			{
				Filter = lex.Choice(FilterChoice)
			};
		}

		/// <summary>
		/// The same table is used recursively by ParseAndOr and ParseNot, so nested filters at any
		/// depth go through it. Equality and approximate matches both become ExpressionType.Equal
		/// and differ only by the tag kept on the node.
		/// </summary>
		static readonly Dictionary<Asn1Tag, Func<Asn1Visitor, Expression>> FilterChoice = new Dictionary<Asn1Tag, Func<Asn1Visitor, Expression>>(Asn1Tag.Comparer.Default)
		{
			{ AndTag, c => ParseAndOr(c, ExpressionType.AndAlso) },
			{ OrTag, c => ParseAndOr(c, ExpressionType.OrElse) },
			{ NotTag, c => ParseNot(c) },
			{ EqualityMatchTag, c => ParseMatch(c, ExpressionType.Equal) },
			{ GreaterOrEqualTag, c => ParseMatch(c, ExpressionType.GreaterThanOrEqual) },
			{ LessOrEqualTag, c => ParseMatch(c, ExpressionType.LessThanOrEqual) },
			{ PresentTag, c => ParsePresent(c) },
			{ ApproxMatchTag, c => ParseMatch(c, ExpressionType.Equal) },
		};

		private Expression Filter { get; set; }

		/// <summary>
		/// Throws NullReferenceException when Filter was never set, as with a SearchFilter made by
		/// its default constructor instead of Parse.
		/// </summary>
		public string Value
		{
			get { return Filter.ToString(); }
		}

		public void SerializeTo(Asn1Writer writer)
		{
			SerializeBinary(writer, this.Filter);
		}

		private static void SerializeBinary(Asn1Writer writer, Expression expr)
		{
			// Dispatches on the runtime node kind. A node not matched below, including a NotEqual
			// whose operands are not a constant and a default, falls through to the
			// ArgumentException.
			BinaryExpression be;
			UnaryExpression ue;
			AttributeValueAssertion ava;
			if ((be = expr as BinaryExpression) != null)
			{
				switch (be.NodeType)
				{
					case ExpressionType.AndAlso:
						{
							// Each binary node becomes a set with exactly two members, so a tree
							// parsed from AND{a,b,c} is written back as AND{AND{a,b},c}.
							var cursor = writer.BeginConstructed(AndTag);
							SerializeBinary(writer, be.Left);
							SerializeBinary(writer, be.Right);
							writer.EndConstructed(cursor);
							return;
						}

					case ExpressionType.OrElse:
						{
							var cursor = writer.BeginConstructed(OrTag);
							SerializeBinary(writer, be.Left);
							SerializeBinary(writer, be.Right);
							writer.EndConstructed(cursor);
							return;
						}

					case ExpressionType.NotEqual:
						// Accepts a hand-built Expression.NotEqual(Constant(name), Default(...))
						// as a presence test. The constant must be a string, or the cast throws
						// InvalidCastException.
						if (be.Left.NodeType == ExpressionType.Constant && be.Right.NodeType == ExpressionType.Default)
						{
							var cursor = writer.BeginConstructed(PresentTag); // primitive!!
							writer.WriteLdapString((string)((ConstantExpression)be.Left).Value);
							writer.EndConstructed(cursor);
							return;
						}
						break;
				}
			}
			else if ((ue = expr as UnaryExpression) != null)
			{
				if (ue.NodeType == ExpressionType.Not)
				{
					var cursor = writer.BeginConstructed(NotTag);
					SerializeBinary(writer, ue.Operand);
					writer.EndConstructed(cursor);
					return;
				}
			}
			else if ((ava = expr as AttributeValueAssertion) != null)
			{
				ava.SerializeTo(writer);
				return;
			}

			throw new ArgumentException(String.Format("Unsupporterd expression type {0} in LDAP Search Filter", expr.Type));
		}

		private static Expression ParseAndOr(Asn1Visitor lex, ExpressionType type)
		{
			// Parses each member with the same table and then folds left, so members a, b, c give
			// type(type(a, b), c). A single member is returned unwrapped, and an empty set throws
			// IndexOutOfRangeException at expressions[0].
			Expression[] expressions = lex.ForEach(c => c.Choice(FilterChoice));

			Expression result = expressions[0];
			for (int i = 1; i < expressions.Length; i++)
			{
				result = Expression.MakeBinary(type, result, expressions[i]);
			}

			return result;
		}

		private static Expression ParseNot(Asn1Visitor lex)
		{
			return Expression.Not(lex.Choice(FilterChoice));
		}

		private static Expression ParseMatch(Asn1Visitor lex, ExpressionType type)
		{
			return AttributeValueAssertion.Parse(lex, type);
		}

		private static Expression ParsePresent(Asn1Visitor lex)
		{
			return new AttributeValueAssertion(PresentTag, ExpressionType.NotEqual, lex.ReadString(), default(Slice));
		}

	}

	[DebuggerDisplay("SearchRequest, BaseObject={BaseObject}, Scope={Scope}, Filter={Filter}")]
	public sealed class SearchRequest : ILdapProtocolRequest
	{
		internal static readonly Asn1Tag Tag = Asn1Tag.Application(3, true);

		/// <summary>
		/// Members take the values 0, 1 and 2 in declaration order. Reordering them changes the
		/// numbers that ReadEnumerated and WriteEnumerated exchange.
		/// </summary>
		public enum ScopeEnum
		{
			BaseObject,
			SingleLevel,
			WholeSubtree
		}

		public enum DerefAliasesEnum
		{
			NeverDerefAliases,
			DerefInSearching,
			DerefFindingBaseObj,
			DerefAlways
		}

		public static SearchRequest Parse(Asn1Visitor lex)
		{
			// Initializer assignments run top to bottom, so each read takes the next element in
			// wire order, and reordering these lines would put values into the wrong properties.
			// The ref argument keeps the visitor's progress through the filter for the Attributes
			// read that follows.
			return new SearchRequest()
			{
				BaseObject = lex.ReadString(),
				Scope = lex.ReadEnumerated<ScopeEnum>(),
				DerefAliases = lex.ReadEnumerated<DerefAliasesEnum>(),
				SizeLimit = lex.ReadInt32(),
				TimeLimit = lex.ReadInt32(),
				TypesOnly = lex.ReadBoolean(),
				Filter = SearchFilter.Parse(ref lex),
				Attributes = lex.ReadArray(c => c.ReadString())
			};
		}

		public string OperationName
		{
			get { return "SearchRequest"; }
		}

		public string BaseObject
		{
			get;
			set;
		}

		public ScopeEnum Scope
		{
			get;
			set;
		}

		public DerefAliasesEnum DerefAliases
		{
			get;
			set;
		}

		public int SizeLimit
		{
			get;
			set;
		}

		public int TimeLimit
		{
			get;
			set;
		}

		public bool TypesOnly
		{
			get;
			set;
		}

		public SearchFilter Filter
		{
			get;
			set;
		}

		public string[] Attributes
		{
			get;
			set;
		}

		public void SerializeTo(Asn1Writer writer)
		{
			var cursor = writer.BeginConstructed(Tag);

			writer.WriteLdapString(this.BaseObject);
			writer.WriteEnumerated(this.Scope);
			writer.WriteEnumerated(this.DerefAliases);
			writer.WriteInteger(this.SizeLimit);
			writer.WriteInteger(this.TimeLimit);
			writer.WriteBoolean(this.TypesOnly);
			// Filter and Attributes must be set before this call, since a null for either throws
			// NullReferenceException. An empty Attributes array still writes an empty sequence.
			this.Filter.SerializeTo(writer);
			{
				var attributesCursor = writer.BeginSequence();
				foreach (var item in this.Attributes)
				{
					writer.WriteLdapString(item);
				}
				writer.EndSequence(attributesCursor);
			}

			writer.EndConstructed(cursor);
		}
	}

	[DebuggerDisplay("SearchResultDone, ResultCode={Result.ResultCode}")]
	public class SearchResultDone : ILdapProtocolResponse
	{
		internal static readonly Asn1Tag Tag = Asn1Tag.Application(5, true);

		public SearchResultDone() { }

		public SearchResultDone(LdapResultInfos result)
		{
			this.Result = result;
		}

		public static SearchResultDone Parse(Asn1Visitor lex)
		{
			return new SearchResultDone()
			{
				Result = LdapResultInfos.ParsePartial(ref lex)
			};
		}

		private LdapResultInfos Result { get; set; }

		public string OperationName
		{
			get { return "SearchResultDone"; }
		}

		/// <summary>
		/// The public accessors all read through the private Result, so an instance from the
		/// parameterless constructor throws NullReferenceException on them.
		/// </summary>
		public LdapResultCode ResultCode
		{
			get { return this.Result.ResultCode; }
		}

		public string MatchedDN
		{
			get { return this.Result.MatchedDN; }
		}

		public string ErrorMessage
		{
			get { return this.Result.ErrorMessage; }
		}

		public string[] Referral
		{
			get { return this.Result.Referral; }
		}

		public void SerializeTo(Asn1Writer writer)
		{
			var cursor = writer.BeginConstructed(Tag);
			this.Result.SerializeTo(writer);

			writer.EndSequence(cursor);
		}
	}

	public sealed class UnbindRequest : ILdapProtocolRequest
	{

		internal static readonly Asn1Tag Tag = Asn1Tag.Application(2, false);

		/// <summary>
		/// An unbind has no content, so Parse reads nothing and SerializeTo writes an empty element
		/// under primitive application tag 2.
		/// </summary>
		public static UnbindRequest Parse(Asn1Visitor lex)
		{
			return new UnbindRequest();
		}

		public string OperationName
		{
			get { return "UnbindRequest"; }
		}

		public void SerializeTo(Asn1Writer writer)
		{
			var cursor = writer.BeginConstructed(Tag);
			writer.EndConstructed(cursor);
		}
	}

	public static class LdapAsn1Extensions
	{
		/// <summary>
		/// Every overload encodes with this UTF-8 instance and writes one primitive element. The Dn
		/// and Oid variants give the same bytes as WriteLdapString, and a null string throws
		/// ArgumentNullException from GetBytes.
		/// </summary>
		private static readonly System.Text.Encoding s_utf8Encoding = System.Text.Encoding.UTF8;

		public static void WriteLdapString(this Asn1Writer writer, string text)
		{
			writer.WritePrimitive(Asn1Tag.OctetString, s_utf8Encoding.GetBytes(text));
		}

		public static void WriteLdapString(this Asn1Writer writer, Asn1Tag tag, string text)
		{
			writer.WritePrimitive(tag, s_utf8Encoding.GetBytes(text));
		}

		public static void WriteLdapDn(this Asn1Writer writer, string dn)
		{
			writer.WritePrimitive(Asn1Tag.OctetString, s_utf8Encoding.GetBytes(dn));
		}

		public static void WriteLdapDn(this Asn1Writer writer, Asn1Tag tag, string dn)
		{
			writer.WritePrimitive(tag, s_utf8Encoding.GetBytes(dn));
		}

		public static void WriteLdapOid(this Asn1Writer writer, string oid)
		{
			writer.WritePrimitive(Asn1Tag.OctetString, s_utf8Encoding.GetBytes(oid));
		}

		public static void WriteLdapOid(this Asn1Writer writer, Asn1Tag tag, string oid)
		{
			writer.WritePrimitive(tag, s_utf8Encoding.GetBytes(oid));
		}
	}
}
