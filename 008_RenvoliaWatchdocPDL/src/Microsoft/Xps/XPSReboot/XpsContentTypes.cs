/*
 * Maps package part names to content types using the parsed content-types part of an XPS package.
 * Parsing is deferred to the inherited lazy loader. When the loader runs, AfterContentParsed fills
 * one dictionary keyed by dot-prefixed extension from Default entries and another keyed by
 * absolute part name from Override entries. GetContentType reads both dictionaries through
 * properties that force the load first.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsContentTypes[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
	public class XpsContentTypes : XpsStructuralElementKeepContent<XpsTypesContent>
	{
		public const string DefaultName = "/[Content_Types].xml";

		public XpsContentTypes(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart) : base(name, xpsDocument, xpsPackagePart)
		{ }

		/// <summary>
		/// Reading the lazy value triggers parsing and AfterContentParsed before the field is
		/// returned, so the field is never handed out while it is still null.
		/// </summary>
		private Dictionary<string, string> ContentTypeByExtension { get { bool _ = m_hasLoadedContent.Value; return m_contentTypeByExtension; } }
		private Dictionary<string, string> ContentTypeByOverride { get { bool _ = m_hasLoadedContent.Value; return m_contentyTypeByOverride; } }

		protected sealed override void AfterContentParsed(XpsTypesContent content)
		{
			m_contentTypeByExtension = new Dictionary<string, string>();
			m_contentyTypeByOverride = new Dictionary<string, string>();

			var haveChildren = content as IXpsContentWithChildrenElement;
			// Content without children leaves both dictionaries empty, and every lookup then
			// returns the empty string.
			if (haveChildren == null || !haveChildren.HaveChildren)
				return;

			foreach (var xpsContentElement in haveChildren.EnumerateChildren())
			{
				if (xpsContentElement is XpsDefaultContent)
				{
					var xpsDefault = xpsContentElement as XpsDefaultContent;

					string key = xpsDefault.Extension.GetFullValue();
					// This normalizes keys to match Path.GetExtension output: "png" is stored as
					// ".png". A repeated extension overwrites the earlier entry.
					if (!key.StartsWith("."))
						key = "." + key;

					m_contentTypeByExtension[key] = xpsDefault.ContentType.GetFullValue();
				}
				else if (xpsContentElement is XpsOverrideContent)
				{
					var xpsOverride = xpsContentElement as XpsOverrideContent;
					// The name is resolved with no base part, so the key is the absolute form of
					// the declared part name.
					var key = this.m_xpsDocument.XpsPackage.ComputeAbsolutePartName(xpsOverride.PartName.GetFullValue(), fromPartName: null);
					m_contentyTypeByOverride[key] = xpsOverride.ContentType.GetFullValue();
				}
			}
		}

		public string GetContentType(string partName)
		{
			string contentType;
			// An exact part-name override takes precedence over any extension default. Lookups are
			// case-sensitive because both dictionaries use the default string comparer.
			if (ContentTypeByOverride.TryGetValue(partName, out contentType))
				return contentType;

			// For "/Documents/1/Pages/1.fpage" this yields ".fpage". A name with no extension
			// yields "", which matches no key because every stored key begins with a dot.
			var extension = Path.GetExtension(partName);
			if (ContentTypeByExtension.TryGetValue(extension, out contentType))
				return contentType;

			return string.Empty;
		}

		Dictionary<string, string> m_contentyTypeByOverride;
		Dictionary<string, string> m_contentTypeByExtension;

		public static class KnownValues
		{
			public static readonly string Relationship = XpsNameTable.ContentTypesRelationship;
			public static readonly string FixedDocumentSequence = XpsNameTable.ContentTypesFixedDocumentSequence;
			public static readonly string FixedDocument = XpsNameTable.ContentTypesFixedDocument;
			public static readonly string FixedPage = XpsNameTable.ContentTypesFixedPage;
			public static readonly string PrintTicket = XpsNameTable.ContentTypesPrintTicket;
			public static readonly string ImageTiff = XpsNameTable.ContentTypesImageTiff;
			public static readonly string ImageJpeg = XpsNameTable.ContentTypesImageJpeg;
			public static readonly string ImagePng = XpsNameTable.ContentTypesImagePng;
			public static readonly string ResourceDictionary = XpsNameTable.ContentTypesResourceDictionary;
			public static readonly string ObfuscatedFont = XpsNameTable.ContentTypesObfuscatedFont;
			public static readonly string IccColorProfile = XpsNameTable.ContentTypesIccColorProfile;
			public static readonly string DiscardControl = XpsNameTable.ContentTypesDiscardControl;
		}
	}
}
