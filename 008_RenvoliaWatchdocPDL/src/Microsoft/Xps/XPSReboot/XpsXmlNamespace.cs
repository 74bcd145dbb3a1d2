using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;

/// <summary>
/// Xml namespace
/// </summary>
public class XpsXmlNamespace
{
	/// <summary>
	/// Microsoft xml namespace
	/// </summary>
	private readonly string m_microsoft;

	/// <summary>
	/// OpenXPS xml namespace
	/// </summary>
	private readonly string m_openXps;

	/// <summary>
	/// Gets microsoft xml namespace
	/// </summary>
	public string Microsoft => m_microsoft;

	/// <summary>
	/// Gets OpenXPS xml namespace
	/// </summary>
	public string OpenXps => m_openXps;

	/// <summary>
	/// Gets xml namespace by document mode
	/// </summary>
	public string this[XpsDocumentMode xpsDocumentMode] => xpsDocumentMode switch
	{
		XpsDocumentMode.Microsoft => m_microsoft, 
		XpsDocumentMode.OpenXps => m_openXps, 
		_ => throw new InvalidOperationException(), 
	};

	/// <summary>
	/// Creates new instance of xml namespace
	/// </summary>
	public XpsXmlNamespace(string microsoft, string openXps)
	{
		// Neither value is checked. A null comes back unchanged from Microsoft, OpenXps or the
		// indexer, and any mode other than the two listed makes the indexer throw.
		m_microsoft = microsoft;
		m_openXps = openXps;
	}
}
