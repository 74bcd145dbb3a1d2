/*
 * Holds one billing code from a data source as an immutable value: its source, value and label,
 * its verification and selection flags, and its place in a tree. The constructors chain, so each
 * longer one fills only the fields it adds. The base class treats two codes as equal when Value
 * and Source match. The sealed hierarchical subclass adds Left and Right and compares nearly every
 * field. Both types hash on Value alone, which stays consistent with both equality rules.
 */
using System;
using System.Diagnostics;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	[ DebuggerDisplay("Value='{Value}', Label='{Label}', Source={Source}")]
	public class BillingCode : IEquatable<BillingCode>
	{
		/// <summary>
		/// When this shortest constructor is used, Selectable, Deleted and Depth keep their
		/// defaults (false, false, 0) and the five reserved strings stay null.
		/// </summary>
		public BillingCode(string source, string value, string label, bool verified, bool hasChildren = false)
		{
			this.Source = source;
			this.Value = value;
			this.Label = label;
			this.IsVerified = verified;
			this.HasChildren = hasChildren;
		}

		public BillingCode(string source, string value, string label, bool verified, bool hasChildren, bool selectable, bool deleted, int depth)
			: this(source, value, label, verified, hasChildren)
		{
			this.Selectable = selectable;
			this.Deleted = deleted;
			this.Depth = depth;
		}

		public BillingCode(string source, string value, string label, bool verified, bool hasChildren, bool selectable, bool deleted, int depth, string reserved1, string reserved2, string reserved3, string reserved4, string reserved5)
			: this(source, value, label, verified, hasChildren, selectable, deleted, depth)
		{
			this.Reserved1 = reserved1;
			this.Reserved2 = reserved2;
			this.Reserved3 = reserved3;
			this.Reserved4 = reserved4;
			this.Reserved5 = reserved5;
		}

		public string Source { get; }

		public string Value { get; }

		public string Label { get; }

		public bool IsVerified { get; }

		public bool Selectable { get; }

		public bool Deleted { get; }

		public int Depth { get; }

		public bool HasChildren { get; }

		public string Reserved1 { get; }

		public string Reserved2 { get; }

		public string Reserved3 { get; }

		public string Reserved4 { get; }

		public string Reserved5 { get; }

		/// <summary>
		/// This is the only settable member, and it takes no part in equality or hashing, so
		/// changing it leaves dictionary keys stable.
		/// </summary>
		public int NbChildren { get; set; }

		/// <summary>
		/// A code whose Value is null or empty counts as empty, whatever its label or source.
		/// </summary>
		public bool IsEmpty => string.IsNullOrEmpty(this.Value);

		#region IEquatable / GetHashCode / Equals

		public override string ToString()
		{
			return this.Value;
		}

		public override int GetHashCode()
		{
			// Hashing only Value gives equal codes the same hash; codes that differ only in Source
			// share a hash but still compare unequal.
			return this.Value?.GetHashCode() ?? 0;
		}

		public override bool Equals(object obj)
		{
			if (obj == this)
				return true;
			return this.Equals(obj as BillingCode);
		}

		public bool Equals(BillingCode code)
		{
			// Value and Source are compared with ordinal string equality; label, flags and depth
			// are ignored, so two codes that differ only in label are equal.
			return ((object) code != null)
				&& code.Value == this.Value
				&& code.Source == this.Source;
		}

		public static bool operator ==(BillingCode a, BillingCode b)
		{
			// The object casts stop these null checks from calling the overloaded operator again;
			// two nulls are equal, and a null against a non-null is not.
			if ((object) a != null) return a.Equals(b);
			return (object) b == null;
		}

		public static bool operator !=(BillingCode a, BillingCode b)
		{
			if ((object) a != null) return !a.Equals(b);
			return (object) b != null;
		}
		#endregion
	}

	/// <summary>
	/// Left and Right are stored as given and take part in equality; this class neither computes
	/// nor checks them.
	/// </summary>
	public sealed class BillingCodeHierarchical : BillingCode, IEquatable<BillingCodeHierarchical>
	{
		public int Left { get; }

		public int Right { get; }

		public BillingCodeHierarchical(string source, string value, string label, bool verified, bool hasChildren, bool selectable, bool deleted, int depth, int left, int right, string reserved1, string reserved2, string reserved3, string reserved4, string reserved5) :
			base(source, value, label, verified, hasChildren, selectable, deleted, depth, reserved1, reserved2, reserved3, reserved4, reserved5)
		{
			this.Left = left;
			this.Right = right;
		}

		public BillingCodeHierarchical(string source, string value, string label, bool verified, bool hasChildren, bool selectable, bool deleted, int depth, int left, int right) :
			base(source, value, label, verified, hasChildren, selectable, deleted, depth)
		{
			this.Left = left;
			this.Right = right;
		}

		#region IEquatable / GetHashCode / Equals

		public override int GetHashCode()
		{
			return this.Value?.GetHashCode() ?? 0;
		}

		public override bool Equals(object obj)
		{
			if (obj == this)
				return true;
			return this.Equals(obj as BillingCodeHierarchical);
		}

		public bool Equals(BillingCodeHierarchical code)
		{
			// Label, flags, depth, bounds and HasChildren must all match here as well as Value and
			// Source, while NbChildren and the reserved strings are still ignored.
			return ((object) code != null)
				&& code.Value == this.Value
				&& code.Label == this.Label
				&& code.Selectable == this.Selectable
				&& code.Deleted == this.Deleted
				&& code.Depth == this.Depth
				&& code.Left == this.Left
				&& code.Right == this.Right
				&& code.HasChildren == this.HasChildren
				&& code.Source == this.Source;
		}

		public static bool operator ==(BillingCodeHierarchical a, BillingCodeHierarchical b)
		{
			if ((object) a != null) return a.Equals(b);
			return (object) b == null;
		}

		public static bool operator !=(BillingCodeHierarchical a, BillingCodeHierarchical b)
		{
			if ((object) a != null) return !a.Equals(b);
			return (object) b != null;
		}
		#endregion
	}
}
