/*
 * Holds an XML namespace declaration as a prefix/value pair. Equality and the hash code depend
 * only on the namespace value, so two declarations that bind different prefixes to the same value
 * compare equal.
 */
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public sealed class XmlNamespaceDeclaration : IEquatable<XmlNamespaceDeclaration>
	{
		public string Prefix { get; set; }

		public string Value { get; set; }

		public override bool Equals(object other)
		{
			if (other == null)
				return false;

			if (object.ReferenceEquals(other, this))
				return true;

			if (!(other is XmlNamespaceDeclaration))
				return false;

			return Equals((XmlNamespaceDeclaration)other);
		}

		public bool Equals(XmlNamespaceDeclaration other)
		{
			if (other == null)
				return false;

			if (object.ReferenceEquals(other, this))
				return true;

			if (other == null) return false;

			// The comparison is ordinal, so values that differ only in case are distinct, and two
			// null values are equal.
			return string.Equals(Value, other.Value, StringComparison.Ordinal);
		}

		public override int GetHashCode()
		{
			return (this.Value == null) ? 0 : this.Value.GetHashCode();
		}
	}
}
