/*
 * Turns a user's rights and device screen definitions into XML through a CrystalXmlBuilder.
 * ActivateLock maps a Persona's rights to a permitted flag and a colour flag for each device
 * function. IoScreen, LinkScreen and their nested types each write their own element and hand
 * children to nested AppendToMessage calls, adding one to the indent per nesting level. Most
 * optional values are written only when set, so an unset nullable property produces no attribute
 * or field. The indent is an int?, so a null indent stays null at every level because null + 1 is
 * null.
 */
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Profiles;

namespace Renvolia.WES.Brother.BsiModels {

	/// <summary>
	/// Lock data for one user: the user id, the URL carried as JobFinAckUrl, and a (Permitted,
	/// ColorEnable) pair for each of six device functions.
	/// </summary>
	public class ActivateLock
	{
		public string UserId { get; set; }

		public string JobFinAckUrl { get; set; }

		/// <summary>
		/// The constructor always gives ColorEnable a value, so its nullability only matters when a
		/// caller assigns the pair directly.
		/// </summary>
		public (bool Permitted, bool? ColorEnable) Copy { get; set; }

		public (bool Permitted, bool? ColorEnable) SendFax { get; set; }

		public (bool Permitted, bool? ColorEnable) ScanAndSend { get; set; }

		public (bool Permitted, bool? ColorEnable) DirectPrint { get; set; }

		public (bool Permitted, bool? ColorEnable) PrintFax { get; set; }

		public (bool Permitted, bool? ColorEnable) PcPrint { get; set; }

		/// <summary>
		/// Each colour flag is true only when both the function's right and Rights.Color are held.
		/// For example, Copy allowed and Color denied gives (true, false), while Copy denied and
		/// Color allowed gives (false, false). UsbPrint feeds DirectPrint and Print feeds PcPrint.
		/// SendFax and PrintFax both come from Rights.Fax, so they always match.
		/// </summary>
		public ActivateLock(string userLogin, Persona rights, string finAckUrl)
		{
			this.UserId = userLogin;
			this.JobFinAckUrl = finAckUrl;

			this.Copy = (rights[Rights.Copy], rights[Rights.Copy] && rights[Rights.Color]);
			this.DirectPrint = (rights[Rights.UsbPrint], rights[Rights.UsbPrint] && rights[Rights.Color]);
			this.PcPrint = (rights[Rights.Print], rights[Rights.Print] && rights[Rights.Color]);
			this.ScanAndSend = (rights[Rights.Scan], rights[Rights.Scan] && rights[Rights.Color]);
			this.SendFax = (rights[Rights.Fax], rights[Rights.Fax] && rights[Rights.Color]);
			this.PrintFax = (rights[Rights.Fax], rights[Rights.Fax] && rights[Rights.Color]);
		}

		/// <summary>
		/// Writes UserId and JobFinAckUrl, then a LockInfo wrapper holding the six functions in the
		/// order of the calls below. The root tag is always the literal "ActivateLock".
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, string tagName, int? indent)
		{
			builder.BeginElement("ActivateLock", indent);
			builder.WriteField("UserId", this.UserId, indent + 1);
			builder.WriteField("JobFinAckUrl", this.JobFinAckUrl, indent + 1);
			builder.BeginElement("LockInfo", indent + 1);
			AppendRight(builder, "Copy", this.Copy, indent + 2);
			AppendRight(builder, "SendFax", this.SendFax, indent + 2);
			AppendRight(builder, "ScanAndSend", this.ScanAndSend, indent + 2);
			AppendRight(builder, "DirectPrint", this.DirectPrint, indent + 2);
			AppendRight(builder, "PrintFax", this.PrintFax, indent + 2);
			AppendRight(builder, "PcPrint", this.PcPrint, indent + 2);
			builder.EndElement("LockInfo", indent + 1);
			builder.EndElement("ActivateLock", indent);
		}

		/// <summary>
		/// Writes one function as an element with only the permitted and colorEnable attributes and
		/// no child content.
		/// </summary>
		private void AppendRight(CrystalXmlBuilder builder, string tagName, (bool Permitted, bool? ColorEnable) right, int? indent)
		{
			builder.OpenElement(tagName, indent)
				.WriteAttribute("permitted", right.Permitted)
				.WriteAttribute("colorEnable", right.ColorEnable)
				.EndAttributes()
				.EndElement(tagName);
		}

	}

	/// <summary>
	/// Wraps either a list of IoObjects or a single IoObject. The list wins whenever it has
	/// entries.
	/// </summary>
	public class IoScreen
	{
		public IoScreen()
		{
			this.IoObjects = new List<IoObject>();
		}

		public List<IoObject> IoObjects { get; set; }
		/// <summary>
		/// Written only when IoObjects is empty. If this is also null, the IoScreen element is
		/// written with nothing inside.
		/// </summary>
		public IoObject IoObject { get; set; }

		public void AppendToMessage(CrystalXmlBuilder builder, int? indent)
		{
			builder.BeginElement("IoScreen", indent);
			if (this.IoObjects.Count > 0)
			{
				foreach (var ioObject in this.IoObjects)
				{
					ioObject.AppendToMessage(builder, indent + 1);
				}
			}
			else if (this.IoObject != null)
			{
				this.IoObject.AppendToMessage(builder, indent + 1);
			}
			builder.EndElement("IoScreen", indent);
		}
	}

	public class IoObject
	{
		public string Title { get; set; }

		public string Description { get; set; }

		public string Message { get; set; }

		public Label Img { get; set; }

		public TextArea TextArea { get; set; }

		public NumericalArea NumericalArea { get; set; }

		public Selection Selection { get; set; }

		/// <summary>
		/// Title and Description are written independently of each other. After them, at most one
		/// body is written: the first present of Message, Img, TextArea, NumericalArea and
		/// Selection, in that order. For example, with both Message and Selection set, only Message
		/// appears.
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, int? indent)
		{
			builder.BeginElement("IoObject", indent);
			if (!string.IsNullOrEmpty(this.Title))
			{
				builder.WriteField("Title", this.Title, indent + 1);
			}
			if (!string.IsNullOrEmpty(this.Description))
			{
				builder.WriteField("Description", this.Description, indent + 1);
			}
			if (!string.IsNullOrEmpty(this.Message))
			{
				builder.WriteField("Message", this.Message, indent + 1);
			}
			else if (this.Img != null)
			{
				this.Img.AppendToMessage(builder, "Img", indent + 1);
			}
			else if (this.TextArea != null)
			{
				this.TextArea.AppendToMessage(builder, indent + 1);
			}
			else if (this.NumericalArea != null)
			{
				this.NumericalArea.AppendToMessage(builder, indent + 1);
			}
			else if (this.Selection != null)
			{
				this.Selection.AppendToMessage(builder, indent + 1);
			}
			builder.EndElement("IoObject", indent);
		}
	}

	public class Selection
	{
		public Selection()
		{
			this.Items = new List<Item>();
		}

		public string Id { get; set; }

		public bool Multiple { get; set; }

		public int? MinSelectNum { get; set; }

		public int? MaxSelectNum { get; set; }

		public SelectionDisplay Display { get; set; }

		public bool? HasQty { get; set; }

		public PageInfo PageInfo { get; set; }

		public List<Item> Items { get; set; }

		/// <summary>
		/// The id, multiple and display attributes are always written. minSelectNum, maxSelectNum
		/// and hasQty are written only when set. Child content follows EndAttributes: PageInfo
		/// first when present, then every item in list order.
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, int? indent)
		{
			builder.OpenElement("Selection", indent)
				.WriteAttribute("id", Id)
				.WriteAttribute("multiple", this.Multiple);
			if (MinSelectNum.HasValue) builder.WriteAttribute("minSelectNum", MinSelectNum);
			if (MaxSelectNum.HasValue) builder.WriteAttribute("maxSelectNum", MaxSelectNum);
			builder.WriteAttribute("display", this.Display);
			if (this.HasQty.HasValue) builder.WriteAttribute("hasQty", this.HasQty);
			builder.EndAttributes();

			if (this.PageInfo != null) this.PageInfo.AppendToMessage(builder, "PageInfo", indent + 1);
			// Items starts as an empty list from the constructor, so by default the loop writes
			// nothing.
			foreach (var item in this.Items)
			{
				item.AppendToMessage(builder, indent + 1);
			}
			builder.EndElement("Selection", indent);
		}
	}

	public class TextArea
	{
		public string Id { get; set; }

		/// <summary>
		/// CPos is not nullable here, unlike on NumericalArea, so the cpos attribute is always
		/// written.
		/// </summary>
		public CursorPos CPos { get; set; }

		public LetterType? PriorInput { get; set; }

		public string InitValue { get; set; }

		public int? MinLength { get; set; }

		public int? MaxLength { get; set; }

		public bool? Mask { get; set; }

		public List<LetterType> LetterTypes { get; set; }

		/// <summary>
		/// The id and cpos attributes are always written, and priorInput only when set. Each child
		/// field is skipped when unset; InitValue is also skipped when it is an empty string.
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, int? indent)
		{
			builder.OpenElement("TextArea", indent)
				.WriteAttribute("id", Id)
				.WriteAttribute("cpos", this.CPos);
			if (this.PriorInput.HasValue) builder.WriteAttribute("priorInput", this.PriorInput);
			builder.EndAttributes();

			if (!string.IsNullOrEmpty(InitValue)) builder.WriteField("InitValue", InitValue, indent + 1);
			if (this.MinLength != null) builder.WriteField("MinLength", this.MinLength.Value, indent + 1);
			if (this.MaxLength != null) builder.WriteField("MaxLength", this.MaxLength.Value, indent + 1);
			if (this.Mask != null) builder.WriteField("Mask", this.Mask.Value, indent + 1);
			// The LetterTypes wrapper is written only for a non-empty list. Each entry becomes a
			// LetterType field holding its ToString text.
			if (LetterTypes != null && LetterTypes.Count > 0)
			{
				builder.BeginElement("LetterTypes", indent + 1);
				foreach (var letterType in LetterTypes)
				{
					builder.WriteField("LetterType", letterType.ToString(), indent + 2);
				}
				builder.EndElement("LetterTypes", indent + 1);
			}
			builder.EndElement("TextArea", indent);
		}
	}

	public class NumericalArea
	{
		public string Id { get; set; }

		public CursorPos? CPos { get; set; }

		public int? InitValue { get; set; }

		public int? MinValue { get; set; }

		public int? MaxValue { get; set; }

		public bool? Mask { get; set; }

		/// <summary>
		/// Only the id attribute is always written; cpos is added only when set. InitValue,
		/// MinValue, MaxValue and Mask each appear only when they have a value.
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, int? indent)
		{
			builder.OpenElement("NumericalArea", indent)
				.WriteAttribute("id", Id);
			if (this.CPos != null) builder.WriteAttribute("cpos", this.CPos.Value);

			builder.EndAttributes();

			if (this.InitValue != null) builder.WriteField("InitValue", this.InitValue.Value, indent + 1);
			if (this.MinValue != null) builder.WriteField("MinValue", this.MinValue.Value, indent + 1);
			if (this.MaxValue != null) builder.WriteField("MaxValue", this.MaxValue.Value, indent + 1);
			if (this.Mask != null) builder.WriteField("Mask", this.Mask.Value, indent + 1);
			builder.EndElement("NumericalArea", indent);
		}
	}

	public class PageInfo
	{
		public int LastPageNum { get; set; }

		public int ThisPageNum { get; set; }

		/// <summary>
		/// A null tagName falls back to "PageInfo". Both page numbers are always written, including
		/// zero. The element closes straight after its attributes through the parameterless
		/// EndElement, so it has no children.
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, string tagName, int? indent)
		{
			builder.OpenElement(tagName ?? "PageInfo", indent)
				.WriteAttribute("lastPageNum", this.LastPageNum)
				.WriteAttribute("thisPageNum", this.ThisPageNum)
				.EndElement();
		}
	}

	public class Item
	{
		public bool? Selected { get; set; }

		public string Value { get; set; }

		public int? InitQty { get; set; }

		public int? MaxQty { get; set; }

		public Label Label { get; set; }

		public List<string> Details { get; set; }

		/// <summary>
		/// Label is checked with Contract.NotNull before OpenElement, so the check runs before any
		/// part of the Item element is written.
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, int? indent)
		{
			Contract.NotNull(this.Label, "this.Label");
			builder.OpenElement("Item", indent);
			if (this.Selected != null) builder.WriteAttribute("selected", this.Selected);
			// The value attribute is always written, whereas selected, initQty and maxQty are
			// added only when set.
			builder.WriteAttribute("value", this.Value);
			if (this.InitQty != null) builder.WriteAttribute("initQty", this.InitQty);
			if (this.MaxQty != null) builder.WriteAttribute("maxQty", this.MaxQty);
			builder.EndAttributes();

			this.Label.AppendToMessage(builder, "Label", indent + 1);

			// The Details wrapper is written only for a non-empty list, with one Detail field per
			// string in list order.
			if (Details != null && Details.Count > 0)
			{
				builder.BeginElement("Details", indent + 1);
				foreach (var detail in Details)
				{
					builder.WriteField("Detail", detail, indent + 2);
				}
				builder.EndElement("Details", indent + 1);
			}
			builder.EndElement("Item", indent);
		}
	}

	/// <summary>
	/// Holds either a list of link items or a yes/no pair.
	/// </summary>
	public class LinkScreen
	{
		public string Description { get; set; }
		public List<LinkItem> LinkControl { get; set; }
		public LinkItem ItemY { get; set; }
		public LinkItem ItemN { get; set; }

		/// <summary>
		/// When LinkControl has entries, they are written inside a LinkControl wrapper and ItemY
		/// and ItemN are ignored. Otherwise an EitherOrControl is written with ItemY before ItemN.
		/// Both must then be non-null, because their methods are called without a check.
		/// </summary>
		public void AppendToMessage(CrystalXmlBuilder builder, int? indent = null)
		{
			builder.BeginElement("LinkScreen", indent);

			// The Description field is left out when it is null or empty.
			if (!string.IsNullOrEmpty(Description)) builder.WriteField("Description", Description, indent + 1);
			if (LinkControl != null && LinkControl.Count > 0)
			{
				builder.BeginElement("LinkControl", indent + 1);
				foreach (var linkItem in LinkControl)
				{
					linkItem.AppendToMessage(builder, "LinkItem", indent + 2);
				}
				builder.EndElement("LinkControl", indent + 1);
			}
			else
			{
				builder.BeginElement("EitherOrControl", indent + 1);
				this.ItemY.AppendToMessage(builder, "ItemY", indent + 2);
				this.ItemN.AppendToMessage(builder, "ItemN", indent + 2);
				builder.EndElement("EitherOrControl", indent + 1);
			}
			builder.EndElement("LinkScreen", indent);
		}
	}
}
