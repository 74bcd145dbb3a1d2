/*
 * Models a package relationships part whose parsed content is kept after loading. Once the content
 * is parsed, every relationship target is rewritten to an absolute part name. Later lookups use
 * those rewritten targets: by index through the document, or by relationship type to find the
 * start part or print ticket. Static helpers convert between an owner part name and its
 * relationships part name. A private table maps each relationship type to its type string for each
 * document mode, so lookups pick the string matching the content's mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsRelationshipDescriptor[Name={Name} / HaveRelationshipDescriptor={HaveRelationshipDescriptor}]")]
	public class XpsRelationshipDescriptor : XpsStructuralElementKeepContent<XpsRelationshipsContent>
	{
		public XpsRelationshipDescriptor(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart)
			: base(name, xpsDocument, xpsPackagePart)
		{
		}

		/// <summary>
		/// Reads m_hasLoadedContent.Value and discards the result, keeping the read only for its
		/// effect before Content is consulted. Returns 0 when there is no content.
		/// </summary>
		public int RelationshipsCount
		{
			get
			{
				_ = m_hasLoadedContent.Value;

				return Content?.RelationshipsCount ?? 0;
			}
		}

		/// <summary>
		/// Rewrites each target in place, so later callers of GetFullValue, such as
		/// TryGetRelationship, receive the absolute name instead of the raw value. Nothing happens
		/// for null content or content without relationships.
		/// </summary>
		protected sealed override void AfterContentParsed(XpsRelationshipsContent content)
		{
			if (content != null && content.HaveRelationships)
				foreach (var relationship in content.Relationships)
					relationship.Target.SetOverrideFullValue(m_xpsDocument.XpsPackage.ComputeAbsolutePartName(relationship.Target.GetFullValue(), null));
		}

		/// <summary>
		/// Derives the owner's part name from this descriptor's own name, then asks the document
		/// for an element of the requested type, passing this descriptor as the second argument.
		/// </summary>
		public bool TryGetOwner<TXpsElement>(out TXpsElement xpsElement) where TXpsElement : XpsStructuralElement
		{
			var ownerPartName = XpsRelationshipDescriptor.ComputeOwnerPartName(Name);

			if (string.IsNullOrWhiteSpace(ownerPartName))
			{
				xpsElement = default(TXpsElement);
				return false;
			}

			var filenameWithoutExtension = Path.GetFileNameWithoutExtension(ownerPartName);
			var extension = Path.GetExtension(ownerPartName);

			// A descriptor whose filename is just ".rels" yields an owner name ending in a
			// separator. Its file name and its extension are then both empty, so no lookup is
			// attempted.
			if (string.IsNullOrWhiteSpace(filenameWithoutExtension) && string.IsNullOrWhiteSpace(extension))
			{
				xpsElement = default(TXpsElement);
				return false;
			}

			return m_xpsDocument.TryGet(ownerPartName, this, out xpsElement);
		}

		/// <summary>
		/// Reading RelationshipsCount first performs its load step and returns 0 without content,
		/// so any index fails before Content is dereferenced.
		/// </summary>
		public bool TryGetRelationship(int index, out XpsStructuralElement xpsStructuralElement)
		{
			xpsStructuralElement = null;

			if (index < 0 || index >= RelationshipsCount)
				return false;

			var relationship = Content.Relationships[index];
			if (relationship == null)
				return false;

			var fullValue = relationship.Target.GetFullValue();
			// The target was already made absolute by AfterContentParsed, so it is passed to the
			// document unchanged with a null second argument.
			return m_xpsDocument.TryGet(fullValue, null, out xpsStructuralElement);
		}

		public string GetNamePartOfStartPart()
		{
			return GetNamePartOfRelationshipType(RelationshipType.StartPart);
		}

		public string GetNamePartOfPrintTicket()
		{
			return GetNamePartOfRelationshipType(RelationshipType.PrintTicket);
		}

		/// <summary>
		/// Chooses the type string for the content's document mode and returns the first
		/// relationship whose type equals it. A relationship written with the other mode's string
		/// does not match. Returns null when there is no content, no relationships or no match.
		/// </summary>
		private string GetNamePartOfRelationshipType(RelationshipType relationshipType)
		{
			if (Content?.HaveRelationships != true)
				return null;

			var relationshipTypeValue = RelationshipTypeValues.Converter.GetValueOrDefault(relationshipType, Content.DocumentMode);
			var relationship = Content.Relationships.FirstOrDefault(r => r.Type.FullValueEqualsTo(relationshipTypeValue));

			if (relationship == null)
				return null;

			return m_xpsDocument.XpsPackage.ComputeAbsolutePartName(relationship.Target.GetFullValue(), null);
		}

		/// <summary>
		/// Inverts the owner computation. If the directory is "/Documents/1" and the filename is
		/// "FixedDocument.fdoc", the result is "/Documents/1/_rels/FixedDocument.fdoc.rels".
		/// </summary>
		public static string ComputeRelationshipDescriptorPartName(string partName)
		{
			string result;

			XpsPackagePart.ExtractDirectoryAndFilename(partName, out var directory, out var filename);
			result = $@"{directory}/_rels/{filename}.rels";

			return result;
		}

		/// <summary>
		/// Reverses ComputeRelationshipDescriptorPartName. If the descriptor's directory is D/_rels
		/// and its filename is F.rels, the last directory segment and the final extension are
		/// dropped to give D/F.
		/// </summary>
		private static string ComputeOwnerPartName(string relationshipDescriptorPartName)
		{
			string result;

			XpsPackagePart.ExtractDirectoryAndFilename(relationshipDescriptorPartName, out var directory, out var filename);
			directory = Path.GetDirectoryName(directory);
			filename = Path.GetFileNameWithoutExtension(filename);
			result = $@"{directory}/{filename}";

			return result;
		}

		/// <summary>
		/// One entry per relationship type, 13 in all, covering every enum value except Unknown.
		/// </summary>
		private static class RelationshipTypeValues
		{
			public static readonly XpsXmlRelationshipNamespace CoreProperties;
			public static readonly XpsXmlRelationshipNamespace DigitalSignature;
			public static readonly XpsXmlRelationshipNamespace DigitalSignatureCertificate;
			public static readonly XpsXmlRelationshipNamespace DigitalSignatureDefinitions;
			public static readonly XpsXmlRelationshipNamespace DigitalSignatureOrigin;
			public static readonly XpsXmlRelationshipNamespace DiscardControl;
			public static readonly XpsXmlRelationshipNamespace DocumentStructure;
			public static readonly XpsXmlRelationshipNamespace PrintTicket;
			public static readonly XpsXmlRelationshipNamespace RequiredResource;
			public static readonly XpsXmlRelationshipNamespace RestrictedFont;
			public static readonly XpsXmlRelationshipNamespace StartPart;
			public static readonly XpsXmlRelationshipNamespace StoryFragments;
			public static readonly XpsXmlRelationshipNamespace Thumbnail;
			public static readonly RelationshipTypeAndXpsXmlNamespaceConverter Converter;

			/// <summary>
			/// The converter is created last because it reads every field, and fields not yet
			/// assigned would still be null.
			/// </summary>
			static RelationshipTypeValues()
			{
				CoreProperties = new XpsXmlRelationshipNamespace(
					RelationshipType.CoreProperties,
					"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties",
					"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties");
				DigitalSignature = new XpsXmlRelationshipNamespace(
					RelationshipType.DigitalSignature,
					"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature",
					"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature");
				DigitalSignatureCertificate = new XpsXmlRelationshipNamespace(
					RelationshipType.DigitalSignatureCertificate,
					"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/certificate",
					"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/certificate");
				DigitalSignatureDefinitions = new XpsXmlRelationshipNamespace(
					RelationshipType.DigitalSignatureDefinitions,
					"http://schemas.openxps.org/oxps/v1.0/signature-definitions",
					"http://schemas.openxps.org/oxps/v1.0/signature-definitions");
				DigitalSignatureOrigin = new XpsXmlRelationshipNamespace(
					RelationshipType.DigitalSignatureOrigin,
					"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin",
					"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin");
				DiscardControl = new XpsXmlRelationshipNamespace(
					RelationshipType.DiscardControl,
					"http://schemas.openxps.org/oxps/v1.0/discard-control",
					"http://schemas.openxps.org/oxps/v1.0/discard-control");
				DocumentStructure = new XpsXmlRelationshipNamespace(
					RelationshipType.DocumentStructure,
					"http://schemas.microsoft.com/xps/2005/06/documentstructure",
					"http://schemas.openxps.org/oxps/v1.0/documentstructure");
				PrintTicket = new XpsXmlRelationshipNamespace(
					RelationshipType.PrintTicket,
					"http://schemas.microsoft.com/xps/2005/06/printticket",
					"http://schemas.openxps.org/oxps/v1.0/printticket");
				RequiredResource = new XpsXmlRelationshipNamespace(
					RelationshipType.RequiredResource,
					"http://schemas.microsoft.com/xps/2005/06/required-resource",
					"http://schemas.openxps.org/oxps/v1.0/required-resource");
				// Several entries use the same string for both modes. The converter tolerates this
				// because it stores entries through the indexer, which overwrites instead of
				// throwing on a duplicate key.
				RestrictedFont = new XpsXmlRelationshipNamespace(
					RelationshipType.RestrictedFont,
					"http://schemas.openxps.org/oxps/v1.0/restricted-font",
					"http://schemas.openxps.org/oxps/v1.0/restricted-font");
				StartPart = new XpsXmlRelationshipNamespace(
					RelationshipType.StartPart,
					"http://schemas.microsoft.com/xps/2005/06/fixedrepresentation",
					"http://schemas.openxps.org/oxps/v1.0/fixedrepresentation");
				StoryFragments = new XpsXmlRelationshipNamespace(
					RelationshipType.StoryFragments,
					"http://schemas.openxps.org/oxps/v1.0/storyfragments",
					"http://schemas.openxps.org/oxps/v1.0/storyfragments");
				Thumbnail = new XpsXmlRelationshipNamespace(
					RelationshipType.Thumbnail,
					"http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail",
					"http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail");
				Converter = new RelationshipTypeAndXpsXmlNamespaceConverter(CoreProperties, DigitalSignature, DigitalSignatureCertificate, DigitalSignatureDefinitions, DigitalSignatureOrigin, DiscardControl, DocumentStructure, PrintTicket, RequiredResource, RestrictedFont, StartPart, StoryFragments, Thumbnail);
			}
		}

		/// <summary>
		/// Pairs the two mode-specific strings held by the base namespace type with the
		/// relationship type they stand for.
		/// </summary>
		private class XpsXmlRelationshipNamespace : XpsXmlNamespace
		{
			private readonly RelationshipType m_relationshipType;

			public XpsXmlRelationshipNamespace(RelationshipType relationshipType, string microsoft, string openXps)
				: base(microsoft, openXps)
			{
				m_relationshipType = relationshipType;
			}

			public RelationshipType RelationshipType { get { return m_relationshipType; } }
		}

		/// <summary>
		/// Holds two lookups: type to namespace entry, and either mode's string back to type.
		/// </summary>
		private class RelationshipTypeAndXpsXmlNamespaceConverter
		{
			private readonly Dictionary<RelationshipType, XpsXmlRelationshipNamespace> XpsXmlRelationshipNamespaceByRelationshipType = new Dictionary<RelationshipType, XpsXmlRelationshipNamespace>();

			private readonly Dictionary<string, RelationshipType> RelationshipTypeByXpsXmlRelationshipNamespace = new Dictionary<string, RelationshipType>();

			public RelationshipTypeAndXpsXmlNamespaceConverter(params XpsXmlRelationshipNamespace[] xpsXmlRelationshipNamespaces)
			{
				// A null or empty argument leaves both lookups empty, so every query returns the
				// default.
				if (xpsXmlRelationshipNamespaces != null && xpsXmlRelationshipNamespaces.Length > 0)
					foreach (var xpsXmlRelationshipNamespace in xpsXmlRelationshipNamespaces)
					{
						XpsXmlRelationshipNamespaceByRelationshipType[xpsXmlRelationshipNamespace.RelationshipType] = xpsXmlRelationshipNamespace;
						RelationshipTypeByXpsXmlRelationshipNamespace[xpsXmlRelationshipNamespace.Microsoft] = xpsXmlRelationshipNamespace.RelationshipType;
						RelationshipTypeByXpsXmlRelationshipNamespace[xpsXmlRelationshipNamespace.OpenXps] = xpsXmlRelationshipNamespace.RelationshipType;
					}
			}

			public RelationshipType GetValueOrDefault(string ns)
			{
				// A null string is mapped to the empty string because Dictionary rejects null
				// keys. Unmatched input gives Unknown.
				if (RelationshipTypeByXpsXmlRelationshipNamespace.TryGetValue(ns ?? string.Empty, out var result))
					return result;

				return RelationshipType.Unknown;
			}

			/// <summary>
			/// Uses the base indexer keyed by document mode to pick the string. An unregistered
			/// type gives string.Empty, which the search by type then compares against relationship
			/// types.
			/// </summary>
			public string GetValueOrDefault(RelationshipType relationshipType, XpsDocumentMode documentMode = XpsDocumentMode.Microsoft)
			{
				if (XpsXmlRelationshipNamespaceByRelationshipType.TryGetValue(relationshipType, out var xpsXmlRelationshipNamespace))
					return xpsXmlRelationshipNamespace[documentMode];

				return string.Empty;
			}
		}

		/// <summary>
		/// Values are implicit and follow this declaration order, not the order of the table above.
		/// Unknown is 0 and therefore the default value.
		/// </summary>
		private enum RelationshipType
		{
			Unknown,
			CoreProperties,
			DigitalSignature,
			DigitalSignatureCertificate,
			DigitalSignatureOrigin,
			Thumbnail,
			DigitalSignatureDefinitions,
			DiscardControl,
			DocumentStructure,
			PrintTicket,
			RequiredResource,
			RestrictedFont,
			StartPart,
			StoryFragments
		}
	}
}
