/*
 * Writes the license key, name, serial and update date as a 'license' XML element, preceded by a
 * fixed XML comment; the section is unique, so its item key is its tag name.
 */
using System;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration;

public class LicenseSectionBuilder : IConfigurationBuilder
{
	/// <summary>The XML tag that defines the 'License' section</summary>
	public const string TypeName = "license";

	#region IConfigurationBuilder

	string IConfigurationBuilder.ItemType => TypeName;

	string IConfigurationBuilder.GetItemKey() => TypeName;

	#endregion

	public string Key { get; set; }

	public string Name { get; set; }

	public string Serial { get; set; }

	/// <summary>
	/// A non-nullable DateTime, so an unset value is written as DateTime's default rather than left
	/// out.
	/// </summary>
	public DateTime Updated { get; set; }

	public void AppendXml(CrystalXmlBuilder builder)
	{
		builder.BeginElement(TypeName);
		builder.Write("<!-- note: find the test called Test_Generate_New_Dummy_License_For_Unit_Tests() to generate a new one! -->");

		builder.WriteField("key", this.Key);
		builder.WriteField("name", this.Name);
		builder.WriteField("serial", this.Serial);
		builder.WriteField("updated", this.Updated);
		builder.EndElement(TypeName);
	}
}
