using System;
using System.Collections.Generic;
using Renvolia;
using Renvolia.Serialization.Xml;

namespace Renvolia.WES.Brother.BsiModels
{
	/// <summary>
	/// Control-panel link: an element with an href, a required Label and an optional Details list.
	/// </summary>
	public class LinkItem
	{
		/// <summary>Lien du bouton (HREF)</summary>
		public string Address { get; set; }

		/// <summary>Définition d'un bouton custom. Source peut soit être un lien vers une image, soit du texte qui sera affiché à la place de l'image</summary>
		public Label Label { get; set; }

		public List<string> Details { get; set; }

		public void AppendToMessage(CrystalXmlBuilder builder, string tagName, int? indent = null)
		{
			// A null indent stays null for the children. Indent 2 puts Label at 3 and each Detail
			// at 4.
			builder.OpenElement(tagName, indent).WriteAttribute("href", this.Address).EndAttributes();

			// Label must be set here. Unlike in Operation, it is not checked for null.
			this.Label.AppendToMessage(builder, "Label", indent + 1);

			// Details is left out entirely when it is null or empty.
			if (this.Details != null && this.Details.Count > 0)
			{
				builder.BeginElement("Details", indent + 1);
				foreach (var detail in Details)
				{
					builder.WriteField("Detail", detail, indent + 2);
				}
				builder.EndElement("Details", indent + 1);
			}

			builder.EndElement(tagName, indent);
		}
	}
	
	/// <summary>
	/// Button label: text, an image in imgsrc, or both.
	/// </summary>
	public class Label
	{ //<Label>••• Can be the text to show instead.
		//	<Label imgsrc = "http://[WESServer]/cgi-bin/gcf/BSILSNSV2.01.71.0.p/guest/resources/general/exe_print_jobstart_90.gif" >Can be the text to show instead.</Label>
		//	<Label imgsrc = "http://[WESServer]/cgi-bin/gcf/BSILSNSV2.01.71.0.p/guest/resources/general/exe_print_jobstart_90.gif" />
		//	<Label />
		/// <summary>Texte alternatif à l'image affichée</summary>
		public string AltText { get; set; }

		/// <summary>Lien vers l'image du bouton, si vide affichera le texte défini dans AltText. Un attribut HTML sera ajouté si des deux sont définis.</summary>
		public string ImgUrl { get; set; }

		public void AppendToMessage(CrystalXmlBuilder builder, string tagName, int? indent)
		{
			// Both set gives the text with an imgsrc attribute. Text only gives plain text. Image
			// only gives the attribute. Neither writes nothing at all.
			if (!string.IsNullOrEmpty(this.AltText) && !string.IsNullOrEmpty(this.ImgUrl))
			{ // On a les deux, on écrit le texte avec l'attribut image
				builder.WriteFieldWithAttribute(tagName ?? "Label", "imgsrc", this.ImgUrl, this.AltText, indent);
			}
			else if (!string.IsNullOrEmpty(this.AltText))
			{ // On a juste le texte, on l'écrit
				builder.WriteField(tagName ?? "Label", this.AltText);
			}
			else if (!string.IsNullOrEmpty(this.ImgUrl))
			{ // On a juste l'image, on l'écrit dans un attribut
				builder.WriteFieldWithAttribute(tagName ?? "Label", "imgsrc", this.ImgUrl, indent);
			}
		}
	}

	public class Operation
	{
		/// <summary>Type d'opération qui sera effectuée</summary>
		public OperationType Type { get; set; }

		/// <summary>url/adresse sur laquelle Brother enverra la requête lorsque le bouton sera cliqué</summary>
		public string Action { get; set; }

		/// <summary>Définition du custom bouton pour l'afficher.</summary>
		public Label Label { get; set; }

		/// <summary>
		/// Writes an Op element. The type is always written. Action is written only when non-empty,
		/// and Label only when set.
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, int? indent = null)
		{
			//<Op type = "DELETE" action = "http://WESSERVER/cgi-bin/gcf/BSILSNSV2.01.71.0.p/guest/custom?handle=delete" >
			//	<Label imgsrc = "http://[WESServer]/cgi-bin/gcf/BSILSNSV2.01.71.0.p/guest/resources/general/exe_print_jobstart_90.gif" />
			//</Op>

			// < Op type ="NEXT">
			// < Label >NEXT</Label>
			// </ Op >

			builder.OpenElement("Op", indent).WriteAttribute("type", this.Type);
			if (!string.IsNullOrEmpty(this.Action))
			{
				builder.WriteAttribute("action", this.Action);
			}
			builder.EndAttributes();
			if (this.Label != null)
			{
				this.Label.AppendToMessage(builder, "Label", indent + 1);
			}
			builder.EndElement("Op", indent);
		}
	}
}
