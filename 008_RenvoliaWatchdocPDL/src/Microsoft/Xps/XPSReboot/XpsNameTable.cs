/*
 * Builds one System.Xml NameTable when the type is first used and exposes each string it interns
 * as a static readonly field. The strings are XML and packaging namespace URIs, part content
 * types, and the element and attribute local names of XPS markup and print schema documents.
 * NameTable.Add returns the single atomized instance for a given character sequence. Code that
 * parses with Instance as its name table therefore gets these same string objects back for
 * matching names, and can compare them by reference instead of character by character. The static
 * constructor fills each field and publishes Instance last, and XpsXmlNamespaces copies the
 * namespace fields, so touching that class also runs this initialization.
 */
using System;
using System.Xml;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;

/// <summary>
/// Every member is static and readonly, so neither the strings nor the table reference can be
/// reassigned after the static constructor has run; the table object itself remains mutable.
/// </summary>
public static class XpsNameTable
{
	/// <summary>
	/// Holds the table filled by the static constructor. A reader or XmlDocument created with this
	/// table adds any name it has not seen into the same table, so the table grows at run time,
	/// while the fields below keep pointing at the atoms added here.
	/// </summary>
	public static readonly NameTable Instance;

	/// <summary>
	/// Namespaces from the XML standards. NSXml is the namespace bound to the reserved xml prefix,
	/// and NSXmlNamespace is the one bound to xmlns; XpsSerializer.WriteNamespace passes the
	/// latter, through XpsXmlNamespaces.XmlNamespace, when it writes a namespace declaration
	/// attribute.
	/// </summary>
	public static readonly string NSXml;

	public static readonly string NSXmlNamespace;

	/// <summary>
	/// XML Schema and XML Schema instance namespaces, interned so that attributes such as the
	/// instance type attribute can be recognised by reference.
	/// </summary>
	public static readonly string NSXmlSchema;

	public static readonly string NSXmlSchemaInstance;

	/// <summary>
	/// Print schema namespaces for print ticket and print capabilities documents. The keywords
	/// namespace exists in two versions, and both are interned so that a document using either form
	/// matches by reference.
	/// </summary>
	public static readonly string NSPrintSchemaFramework;

	public static readonly string NSPrintSchemaKeywords;

	public static readonly string NSPrintSchemaKeywordsV11;

	/// <summary>
	/// Open Packaging Conventions namespaces for the [Content_Types].xml part and for relationship
	/// parts. The local names Types, Default, Override, Extension, ContentType, PartName,
	/// Relationships, Relationship, Target, TargetMode, Id and Type further down are the names used
	/// inside those parts.
	/// </summary>
	public static readonly string NSContentTypes;

	public static readonly string NSRelationships;

	/// <summary>
	/// Each XPS markup namespace exists in two forms, one per XpsDocumentMode. XpsXmlNamespaces
	/// pairs NSXpsMicrosoft with NSXpsOpenXps in an XpsXmlNamespace, whose indexer returns the one
	/// matching the document's mode; it does the same for the resource dictionary key and document
	/// structure pairs.
	/// </summary>
	public static readonly string NSXpsMicrosoft;

	public static readonly string NSXpsOpenXps;

	/// <summary>
	/// Namespace of the key attribute on resource dictionary entries, again in one form per
	/// document mode.
	/// </summary>
	public static readonly string NSResourceDictionaryKeyMicrosoft;

	public static readonly string NSResourceDictionaryKeyOpenXps;

	/// <summary>
	/// Namespace of the document structure markup that uses names such as DocumentStructure,
	/// StoryFragments and the *Structure elements below, in one form per document mode.
	/// </summary>
	public static readonly string NSDocumentStructureMicrosoft;

	public static readonly string NSDocumentStructureOpenXps;

	/// <summary>
	/// Vendor-specific print schema extension namespaces. None of them is paired with an
	/// XpsDocumentMode or exposed through XpsXmlNamespaces, so code reaches them only through these
	/// fields.
	/// </summary>
	public static readonly string NSKonicaMinolta1;

	public static readonly string NSKonicaMinolta2;

	public static readonly string NSRicoh1;

	public static readonly string NSSamsung1;

	public static readonly string NSToshibaOki1;

	public static readonly string NSKyocera1;

	/// <summary>
	/// MIME content types as they appear in the ContentType attributes of the content types part.
	/// An XmlReader atomizes names but not attribute values. Matching a value that was read against
	/// these fields therefore needs Instance.Get on that value, or an ordinary string comparison.
	/// </summary>
	public static readonly string ContentTypesRelationship;

	public static readonly string ContentTypesFixedDocumentSequence;

	public static readonly string ContentTypesFixedDocument;

	public static readonly string ContentTypesFixedPage;

	public static readonly string ContentTypesPrintTicket;

	public static readonly string ContentTypesImageTiff;

	public static readonly string ContentTypesImageJpeg;

	public static readonly string ContentTypesImagePng;

	public static readonly string ContentTypesResourceDictionary;

	public static readonly string ContentTypesObfuscatedFont;

	public static readonly string ContentTypesIccColorProfile;

	public static readonly string ContentTypesDiscardControl;

	/// <summary>
	/// Element and attribute local names follow. The table stores a local name without any
	/// namespace. A single entry such as Fill therefore serves both as an attribute name and as an
	/// element name, whichever namespace that element is in.
	/// </summary>
	public static readonly string ArcSegment;

	/// <summary>
	/// The stored strings keep the dot, for example AutomationProperties.HelpText; the underscore
	/// appears only in the C# field name.
	/// </summary>
	public static readonly string AutomationProperties_HelpText;

	public static readonly string AutomationProperties_Name;

	public static readonly string BidiLevel;

	public static readonly string BleedBox;

	public static readonly string Canvas;

	/// <summary>
	/// Dotted names such as Canvas.Clip are property element names, the child element form of a
	/// property. They are separate atoms from the plain attribute names Clip, OpacityMask and
	/// RenderTransform, so a parser needs both to handle either spelling.
	/// </summary>
	public static readonly string Canvas_Clip;

	public static readonly string Canvas_OpacityMask;

	public static readonly string Canvas_RenderTransform;

	public static readonly string Canvas_Resources;

	public static readonly string CaretStops;

	public static readonly string Center;

	public static readonly string Clip;

	public static readonly string Color;

	public static readonly string ColorInterpolationMode;

	public static readonly string ColumnSpan;

	public static readonly string ContentBox;

	public static readonly string ContentType;

	/// <summary>
	/// Stored in lowercase exactly as given. NameTable lookups compare ordinally, so this atom
	/// matches only the lowercase spelling.
	/// </summary>
	public static readonly string constrained;

	public static readonly string Data;

	public static readonly string Default;

	public static readonly string Description;

	public static readonly string DeviceFontName;

	public static readonly string DocumentOutline;

	public static readonly string DocumentReference;

	public static readonly string DocumentStructure;

	public static readonly string DocumentStructure_Outline;

	public static readonly string EndPoint;

	public static readonly string Extension;

	public static readonly string Feature;

	public static readonly string FigureStructure;

	public static readonly string Figures;

	public static readonly string Fill;

	public static readonly string FillRule;

	public static readonly string FixedDocument;

	public static readonly string FixedDocumentSequence;

	public static readonly string FixedPage;

	public static readonly string FixedPage_NavigateUri;

	public static readonly string FixedPage_Resources;

	public static readonly string FontRenderingEmSize;

	public static readonly string FontUri;

	public static readonly string FragmentName;

	public static readonly string FragmentType;

	public static readonly string Glyphs;

	public static readonly string Glyphs_Clip;

	public static readonly string Glyphs_Fill;

	public static readonly string Glyphs_OpacityMask;

	public static readonly string Glyphs_RenderTransform;

	public static readonly string GradientOrigin;

	public static readonly string GradientStop;

	public static readonly string Height;

	public static readonly string Id;

	public static readonly string ImageBrush;

	public static readonly string ImageBrush_Transform;

	public static readonly string ImageSource;

	public static readonly string Indices;

	public static readonly string IsClosed;

	public static readonly string IsFilled;

	public static readonly string IsLargeArc;

	public static readonly string IsSideways;

	public static readonly string IsStroked;

	public static readonly string Key;

	public static readonly string LinearGradientBrush;

	public static readonly string LinearGradientBrush_GradientStops;

	public static readonly string LinearGradientBrush_Transform;

	public static readonly string LinkTarget;

	public static readonly string ListItemStructure;

	public static readonly string ListStructure;

	/// <summary>
	/// A reader reports xml:lang as the local name lang in the NSXml namespace, and both strings
	/// are interned here.
	/// </summary>
	public static readonly string lang;

	public static readonly string MappingMode;

	public static readonly string Marker;

	public static readonly string Matrix;

	public static readonly string MatrixTransform;

	public static readonly string Name;

	public static readonly string NameReference;

	public static readonly string NamedElement;

	/// <summary>
	/// This is a separate atom from Name. Because the table compares case-sensitively, name and
	/// Name are two entries with two different references.
	/// </summary>
	public static readonly string name;

	public static readonly string Offset;

	public static readonly string Opacity;

	public static readonly string OpacityMask;

	public static readonly string Option;

	public static readonly string OriginX;

	public static readonly string OriginY;

	public static readonly string OutlineEntry;

	public static readonly string OutlineLevel;

	public static readonly string OutlineTarget;

	public static readonly string Override;

	public static readonly string Page;

	public static readonly string PageContent;

	public static readonly string PageContent_LinkTargets;

	public static readonly string ParagraphStructure;

	public static readonly string ParameterDef;

	public static readonly string ParameterInit;

	public static readonly string ParameterRef;

	public static readonly string PartName;

	public static readonly string Path;

	public static readonly string Path_Clip;

	public static readonly string Path_Data;

	public static readonly string Path_Fill;

	public static readonly string Path_OpacityMask;

	public static readonly string Path_RenderTransform;

	public static readonly string Path_Stroke;

	public static readonly string PathFigure;

	public static readonly string PathGeometry;

	public static readonly string PathGeometry_Transform;

	public static readonly string Point;

	public static readonly string Points;

	public static readonly string PolyBezierSegment;

	public static readonly string PolyLineSegment;

	public static readonly string PolyQuadraticBezierSegment;

	public static readonly string PrintCapabilities;

	public static readonly string PrintTicket;

	public static readonly string Property;

	public static readonly string RadialGradientBrush;

	public static readonly string RadialGradientBrush_GradientStops;

	public static readonly string RadialGradientBrush_Transform;

	public static readonly string RadiusX;

	public static readonly string RadiusY;

	public static readonly string Relationship;

	public static readonly string Relationships;

	public static readonly string RenderOptions_EdgeMode;

	public static readonly string RenderTransform;

	public static readonly string ResourceDictionary;

	public static readonly string RotationAngle;

	public static readonly string RowSpan;

	public static readonly string ScoredProperty;

	public static readonly string SectionStructure;

	public static readonly string Size;

	public static readonly string SnapsToDevicePixels;

	public static readonly string SolidColorBrush;

	public static readonly string Source;

	public static readonly string SpreadMethod;

	public static readonly string StartPoint;

	public static readonly string Story;

	public static readonly string StoryBreak;

	public static readonly string StoryFragment;

	public static readonly string StoryFragmentReference;

	public static readonly string StoryFragments;

	public static readonly string StoryName;

	public static readonly string Stroke;

	public static readonly string StrokeDashArray;

	public static readonly string StrokeDashCap;

	public static readonly string StrokeDashOffset;

	public static readonly string StrokeEndLineCap;

	public static readonly string StrokeLineJoin;

	public static readonly string StrokeMiterLimit;

	public static readonly string StrokeStartLineCap;

	public static readonly string StrokeThickness;

	public static readonly string StyleSimulations;

	public static readonly string SweepDirection;

	public static readonly string TableCellStructure;

	public static readonly string TableRowGroupStructure;

	public static readonly string TableRowStructure;

	public static readonly string TableStructure;

	public static readonly string Target;

	public static readonly string TargetMode;

	public static readonly string TileMode;

	public static readonly string Transform;

	public static readonly string Type;

	public static readonly string Types;

	/// <summary>
	/// This is a separate atom from Type, for the same reason as name and Name. Code has to pick
	/// the field whose case matches the markup.
	/// </summary>
	public static readonly string type;

	public static readonly string UnicodeString;

	public static readonly string Value;

	public static readonly string Viewbox;

	public static readonly string ViewboxUnits;

	public static readonly string Viewport;

	public static readonly string ViewportUnits;

	public static readonly string Visual;

	public static readonly string VisualBrush;

	public static readonly string VisualBrush_Transform;

	public static readonly string VisualBrush_Visual;

	/// <summary>
	/// Lowercase, so it matches only an attribute spelled exactly version.
	/// </summary>
	public static readonly string version;

	public static readonly string Width;

	/// <summary>
	/// Runs once, before the first access to any member of XpsNameTable, including the reads made
	/// by the field initializers of XpsXmlNamespaces. Every value comes from one local table, so
	/// every field and Instance share a single pool of atoms.
	/// </summary>
	static XpsNameTable()
	{
		// Kept in a local until the end, so that Instance is assigned only after every Add below
		// has run.
		NameTable nameTable = new NameTable();
		// Add returns the table's own instance for a string. On first insertion that is the given
		// literal; if the same characters were added before, it is the earlier instance. Storing
		// the return value, not the literal, is what makes a field reference-equal to a name later
		// read through Instance.
		NSXml = nameTable.Add("http://www.w3.org/XML/1998/namespace");
		NSXmlNamespace = nameTable.Add("http://www.w3.org/2000/xmlns/");
		NSXmlSchema = nameTable.Add("http://www.w3.org/2001/XMLSchema");
		NSXmlSchemaInstance = nameTable.Add("http://www.w3.org/2001/XMLSchema-instance");
		NSPrintSchemaFramework = nameTable.Add("http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework");
		NSPrintSchemaKeywords = nameTable.Add("http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords");
		// Adding a string that is already present only returns the existing atom, so an accidental
		// repeat here would create no second entry. The field would simply share its reference
		// with the earlier one.
		NSPrintSchemaKeywordsV11 = nameTable.Add("http://schemas.microsoft.com/windows/2013/05/printing/printschemakeywordsv11");
		NSContentTypes = nameTable.Add("http://schemas.openxmlformats.org/package/2006/content-types");
		NSRelationships = nameTable.Add("http://schemas.openxmlformats.org/package/2006/relationships");
		NSXpsMicrosoft = nameTable.Add("http://schemas.microsoft.com/xps/2005/06");
		NSXpsOpenXps = nameTable.Add("http://schemas.openxps.org/oxps/v1.0");
		NSResourceDictionaryKeyMicrosoft = nameTable.Add("http://schemas.microsoft.com/xps/2005/06/resourcedictionary-key");
		NSResourceDictionaryKeyOpenXps = nameTable.Add("http://schemas.openxps.org/oxps/v1.0/resourcedictionary-key");
		NSDocumentStructureMicrosoft = nameTable.Add("http://schemas.microsoft.com/xps/2005/06/documentstructure");
		NSDocumentStructureOpenXps = nameTable.Add("http://schemas.openxps.org/oxps/v1.0/documentstructure");
		NSKonicaMinolta1 = nameTable.Add("http://schemas.konicaminolta.jp/windows/printing/printschema/Devmode");
		NSKonicaMinolta2 = nameTable.Add("http://schemas.konicaminolta.jp/windows/printing/printschema/Emperor");
		NSRicoh1 = nameTable.Add("http://schemas.ricoh.com/printing/2006/02/plugin");
		NSSamsung1 = nameTable.Add("http://schemas.microsoft.com/windows/2003/08/printing/SAMSUNGPRINTER");
		NSToshibaOki1 = nameTable.Add("http://www.toshibamfp.net/xps/e-BRIDGE/2006/06/print");
		NSKyocera1 = nameTable.Add("http://schemas.kyocera.com/printers/KxDriver/v_1_0_");
		// Content types are stored verbatim, including suffixes such as +xml. A value that differs
		// in case, or that carries parameters, is a different string and will not equal these.
		ContentTypesRelationship = nameTable.Add("application/vnd.openxmlformats-package.relationships+xml");
		ContentTypesFixedDocumentSequence = nameTable.Add("application/vnd.ms-package.xps-fixeddocumentsequence+xml");
		ContentTypesFixedDocument = nameTable.Add("application/vnd.ms-package.xps-fixeddocument+xml");
		ContentTypesFixedPage = nameTable.Add("application/vnd.ms-package.xps-fixedpage+xml");
		ContentTypesPrintTicket = nameTable.Add("application/vnd.ms-printing.printticket+xml");
		ContentTypesImageTiff = nameTable.Add("image/tiff");
		ContentTypesImageJpeg = nameTable.Add("image/jpeg");
		ContentTypesImagePng = nameTable.Add("image/png");
		ContentTypesResourceDictionary = nameTable.Add("application/vnd.ms-package.xps-resourcedictionary+xml");
		ContentTypesObfuscatedFont = nameTable.Add("application/vnd.ms-package.obfuscated-opentype");
		ContentTypesIccColorProfile = nameTable.Add("application/vnd.ms-color.iccprofile");
		ContentTypesDiscardControl = nameTable.Add("application/vnd.ms-package.xps-discard-control+xml");
		// From here on, each argument is spelled exactly like its field name, except that a dot in
		// the XML name becomes an underscore in the field name. For example, Path_Data holds
		// "Path.Data".
		ArcSegment = nameTable.Add("ArcSegment");
		AutomationProperties_HelpText = nameTable.Add("AutomationProperties.HelpText");
		AutomationProperties_Name = nameTable.Add("AutomationProperties.Name");
		BidiLevel = nameTable.Add("BidiLevel");
		BleedBox = nameTable.Add("BleedBox");
		Canvas = nameTable.Add("Canvas");
		Canvas_Clip = nameTable.Add("Canvas.Clip");
		Canvas_OpacityMask = nameTable.Add("Canvas.OpacityMask");
		Canvas_RenderTransform = nameTable.Add("Canvas.RenderTransform");
		Canvas_Resources = nameTable.Add("Canvas.Resources");
		CaretStops = nameTable.Add("CaretStops");
		Center = nameTable.Add("Center");
		Clip = nameTable.Add("Clip");
		Color = nameTable.Add("Color");
		ColorInterpolationMode = nameTable.Add("ColorInterpolationMode");
		ColumnSpan = nameTable.Add("ColumnSpan");
		ContentBox = nameTable.Add("ContentBox");
		ContentType = nameTable.Add("ContentType");
		constrained = nameTable.Add("constrained");
		Data = nameTable.Add("Data");
		Default = nameTable.Add("Default");
		Description = nameTable.Add("Description");
		DeviceFontName = nameTable.Add("DeviceFontName");
		DocumentOutline = nameTable.Add("DocumentOutline");
		DocumentReference = nameTable.Add("DocumentReference");
		DocumentStructure = nameTable.Add("DocumentStructure");
		DocumentStructure_Outline = nameTable.Add("DocumentStructure.Outline");
		EndPoint = nameTable.Add("EndPoint");
		Extension = nameTable.Add("Extension");
		Feature = nameTable.Add("Feature");
		FigureStructure = nameTable.Add("FigureStructure");
		Figures = nameTable.Add("Figures");
		Fill = nameTable.Add("Fill");
		FillRule = nameTable.Add("FillRule");
		FixedDocument = nameTable.Add("FixedDocument");
		FixedDocumentSequence = nameTable.Add("FixedDocumentSequence");
		FixedPage = nameTable.Add("FixedPage");
		FixedPage_NavigateUri = nameTable.Add("FixedPage.NavigateUri");
		FixedPage_Resources = nameTable.Add("FixedPage.Resources");
		FontRenderingEmSize = nameTable.Add("FontRenderingEmSize");
		FontUri = nameTable.Add("FontUri");
		FragmentName = nameTable.Add("FragmentName");
		FragmentType = nameTable.Add("FragmentType");
		Glyphs = nameTable.Add("Glyphs");
		Glyphs_Clip = nameTable.Add("Glyphs.Clip");
		Glyphs_Fill = nameTable.Add("Glyphs.Fill");
		Glyphs_OpacityMask = nameTable.Add("Glyphs.OpacityMask");
		Glyphs_RenderTransform = nameTable.Add("Glyphs.RenderTransform");
		GradientOrigin = nameTable.Add("GradientOrigin");
		GradientStop = nameTable.Add("GradientStop");
		Height = nameTable.Add("Height");
		Id = nameTable.Add("Id");
		ImageBrush = nameTable.Add("ImageBrush");
		ImageBrush_Transform = nameTable.Add("ImageBrush.Transform");
		ImageSource = nameTable.Add("ImageSource");
		Indices = nameTable.Add("Indices");
		IsClosed = nameTable.Add("IsClosed");
		IsFilled = nameTable.Add("IsFilled");
		IsLargeArc = nameTable.Add("IsLargeArc");
		IsSideways = nameTable.Add("IsSideways");
		IsStroked = nameTable.Add("IsStroked");
		Key = nameTable.Add("Key");
		LinearGradientBrush = nameTable.Add("LinearGradientBrush");
		LinearGradientBrush_GradientStops = nameTable.Add("LinearGradientBrush.GradientStops");
		LinearGradientBrush_Transform = nameTable.Add("LinearGradientBrush.Transform");
		LinkTarget = nameTable.Add("LinkTarget");
		ListItemStructure = nameTable.Add("ListItemStructure");
		ListStructure = nameTable.Add("ListStructure");
		lang = nameTable.Add("lang");
		MappingMode = nameTable.Add("MappingMode");
		Marker = nameTable.Add("Marker");
		Matrix = nameTable.Add("Matrix");
		MatrixTransform = nameTable.Add("MatrixTransform");
		Name = nameTable.Add("Name");
		NameReference = nameTable.Add("NameReference");
		NamedElement = nameTable.Add("NamedElement");
		name = nameTable.Add("name");
		Offset = nameTable.Add("Offset");
		Opacity = nameTable.Add("Opacity");
		OpacityMask = nameTable.Add("OpacityMask");
		Option = nameTable.Add("Option");
		OriginX = nameTable.Add("OriginX");
		OriginY = nameTable.Add("OriginY");
		OutlineEntry = nameTable.Add("OutlineEntry");
		OutlineLevel = nameTable.Add("OutlineLevel");
		OutlineTarget = nameTable.Add("OutlineTarget");
		Override = nameTable.Add("Override");
		Page = nameTable.Add("Page");
		PageContent = nameTable.Add("PageContent");
		PageContent_LinkTargets = nameTable.Add("PageContent.LinkTargets");
		ParagraphStructure = nameTable.Add("ParagraphStructure");
		ParameterDef = nameTable.Add("ParameterDef");
		ParameterInit = nameTable.Add("ParameterInit");
		ParameterRef = nameTable.Add("ParameterRef");
		PartName = nameTable.Add("PartName");
		Path = nameTable.Add("Path");
		Path_Clip = nameTable.Add("Path.Clip");
		Path_Data = nameTable.Add("Path.Data");
		Path_Fill = nameTable.Add("Path.Fill");
		Path_OpacityMask = nameTable.Add("Path.OpacityMask");
		Path_RenderTransform = nameTable.Add("Path.RenderTransform");
		Path_Stroke = nameTable.Add("Path.Stroke");
		PathFigure = nameTable.Add("PathFigure");
		PathGeometry = nameTable.Add("PathGeometry");
		PathGeometry_Transform = nameTable.Add("PathGeometry.Transform");
		Point = nameTable.Add("Point");
		Points = nameTable.Add("Points");
		PolyBezierSegment = nameTable.Add("PolyBezierSegment");
		PolyLineSegment = nameTable.Add("PolyLineSegment");
		PolyQuadraticBezierSegment = nameTable.Add("PolyQuadraticBezierSegment");
		PrintCapabilities = nameTable.Add("PrintCapabilities");
		PrintTicket = nameTable.Add("PrintTicket");
		Property = nameTable.Add("Property");
		RadialGradientBrush = nameTable.Add("RadialGradientBrush");
		RadialGradientBrush_GradientStops = nameTable.Add("RadialGradientBrush.GradientStops");
		RadialGradientBrush_Transform = nameTable.Add("RadialGradientBrush.Transform");
		RadiusX = nameTable.Add("RadiusX");
		RadiusY = nameTable.Add("RadiusY");
		Relationship = nameTable.Add("Relationship");
		Relationships = nameTable.Add("Relationships");
		RenderOptions_EdgeMode = nameTable.Add("RenderOptions.EdgeMode");
		RenderTransform = nameTable.Add("RenderTransform");
		ResourceDictionary = nameTable.Add("ResourceDictionary");
		RotationAngle = nameTable.Add("RotationAngle");
		RowSpan = nameTable.Add("RowSpan");
		ScoredProperty = nameTable.Add("ScoredProperty");
		SectionStructure = nameTable.Add("SectionStructure");
		Size = nameTable.Add("Size");
		SnapsToDevicePixels = nameTable.Add("SnapsToDevicePixels");
		SolidColorBrush = nameTable.Add("SolidColorBrush");
		Source = nameTable.Add("Source");
		SpreadMethod = nameTable.Add("SpreadMethod");
		StartPoint = nameTable.Add("StartPoint");
		Story = nameTable.Add("Story");
		StoryBreak = nameTable.Add("StoryBreak");
		StoryFragment = nameTable.Add("StoryFragment");
		StoryFragmentReference = nameTable.Add("StoryFragmentReference");
		StoryFragments = nameTable.Add("StoryFragments");
		StoryName = nameTable.Add("StoryName");
		Stroke = nameTable.Add("Stroke");
		StrokeDashArray = nameTable.Add("StrokeDashArray");
		StrokeDashCap = nameTable.Add("StrokeDashCap");
		StrokeDashOffset = nameTable.Add("StrokeDashOffset");
		StrokeEndLineCap = nameTable.Add("StrokeEndLineCap");
		StrokeLineJoin = nameTable.Add("StrokeLineJoin");
		StrokeMiterLimit = nameTable.Add("StrokeMiterLimit");
		StrokeStartLineCap = nameTable.Add("StrokeStartLineCap");
		StrokeThickness = nameTable.Add("StrokeThickness");
		StyleSimulations = nameTable.Add("StyleSimulations");
		SweepDirection = nameTable.Add("SweepDirection");
		TableCellStructure = nameTable.Add("TableCellStructure");
		TableRowGroupStructure = nameTable.Add("TableRowGroupStructure");
		TableRowStructure = nameTable.Add("TableRowStructure");
		TableStructure = nameTable.Add("TableStructure");
		Target = nameTable.Add("Target");
		TargetMode = nameTable.Add("TargetMode");
		TileMode = nameTable.Add("TileMode");
		Transform = nameTable.Add("Transform");
		Type = nameTable.Add("Type");
		Types = nameTable.Add("Types");
		type = nameTable.Add("type");
		UnicodeString = nameTable.Add("UnicodeString");
		Value = nameTable.Add("Value");
		Viewbox = nameTable.Add("Viewbox");
		ViewboxUnits = nameTable.Add("ViewboxUnits");
		Viewport = nameTable.Add("Viewport");
		ViewportUnits = nameTable.Add("ViewportUnits");
		Visual = nameTable.Add("Visual");
		VisualBrush = nameTable.Add("VisualBrush");
		VisualBrush_Transform = nameTable.Add("VisualBrush.Transform");
		VisualBrush_Visual = nameTable.Add("VisualBrush.Visual");
		version = nameTable.Add("version");
		Width = nameTable.Add("Width");
		// Published last, after every atom has been added, so code reading Instance receives a
		// table that already holds all the names above.
		Instance = nameTable;
	}
}
