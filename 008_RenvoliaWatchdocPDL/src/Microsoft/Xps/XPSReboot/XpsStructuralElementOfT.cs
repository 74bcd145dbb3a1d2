/*
 * Typed base that parses a package part into a content tree of TContent. It reads the part's
 * characters into a buffer, wraps them in an XML reader that shares XpsNameTable.Instance, and
 * passes that reader to XpsDOMParser along with the element's name and the value-creation
 * strategy.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public abstract class XpsStructuralElement<TContent> : XpsStructuralElement where TContent : XpsContentElement
	{
		protected XpsStructuralElement(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart) : base(name, xpsDocument, xpsPackagePart)
		{ }

		public sealed override bool TryLoadContent(XpsDOMParserValueCreationStrategy valueCreationStrategy, out XpsContentElement xpsContentElement)
		{
			// This always returns true. A root of another type surfaces as a null element rather
			// than as a false result.
			xpsContentElement = LoadContent(valueCreationStrategy);
			return true;
		}

		protected TContent LoadContent(XpsDOMParserValueCreationStrategy valueCreationStrategy)
		{
			Renvolia.Collections.CharBufferSegment buff = PackagePart.GetCharContent();
			var xmlReader = new XmlReaderFromCharArray(buff , XpsNameTable.Instance);
			var parser = new XpsDOMParser(Name, valueCreationStrategy, xmlReader);
			return parser.Parse() as TContent;
		}
	}
}
