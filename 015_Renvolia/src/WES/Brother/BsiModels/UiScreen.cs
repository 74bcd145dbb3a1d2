/*
 * Writes a screen to XML through a CrystalXmlBuilder: an element named by the caller, an optional
 * infoLevel attribute, then Title, AutoTransition, Operations and at most one nested screen, each
 * child one indent level deeper.
 */
namespace Renvolia.WES.Brother.BsiModels
{
	using System.Collections.Generic;
	using Renvolia.Serialization.Xml;

	public class UiScreen
	{
		public UiInfoLevel? InfoLevel { get; set; }

		public string Title { get; set; }

		public int? AutoTransitionSec { get; set; }

		public List<Operation>? Operations { get; set; }

		public Operation? Operation { get; set; }

		/// <summary> LinkScreen </summary>
		public LinkScreen? LinkScreen { get; set; }

		public IoScreen? IoScreen { get; set; }

		public void AppendToMessage(CrystalXmlBuilder builder, string tagName, int? indent)
		{
			builder.OpenElement(tagName, indent);

			// Attributes must be written before EndAttributes closes the opening tag.
			if (InfoLevel != null) builder.WriteAttribute("infoLevel", InfoLevel);

			builder.EndAttributes();

			if (!string.IsNullOrEmpty(Title))
			{
				builder.WriteField("Title", Title, indent + 1);
			}

			if (AutoTransitionSec != null)
			{
				builder.WriteField("AutoTransition", AutoTransitionSec.Value, indent + 1);
			}

			// A non-empty Operations list wins over the single Operation; either is wrapped in one
			// Operations element.
			if (Operations != null && Operations.Count > 0)
			{
				builder.BeginElement("Operations", indent + 1);
				foreach (var op in Operations)
				{
					op.AppendToMessage(builder, indent + 2);
				}
				builder.EndElement("Operations", indent + 1);
			}
			else if (Operation != null)
			{
				builder.BeginElement("Operations", indent + 1);
				Operation.AppendToMessage(builder, indent + 2);
				builder.EndElement("Operations", indent + 1);
			}

			// IoScreen takes precedence, so LinkScreen is written only when IoScreen is null.
			if (IoScreen != null) IoScreen.AppendToMessage(builder, indent + 1);
			else if (LinkScreen != null) LinkScreen.AppendToMessage(builder, indent + 1);

			builder.EndElement(tagName, indent);
		}
	}
}
