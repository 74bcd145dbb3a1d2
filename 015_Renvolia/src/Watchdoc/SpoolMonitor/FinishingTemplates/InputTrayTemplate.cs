/*
 * Describes one printer input tray by id, IPP keyword, optional tags, name and description. It
 * converts trays between forms: it builds one from an IPP media-source keyword, reads one from a
 * tray config node, or writes one back to a node. FromIppValue maps known keywords and numbered
 * trays to fixed ids and falls back to the lowercased keyword.
 */
using System;
using System.Xml;
using Renvolia.Diagnostics;
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates
{
	public class InputTrayTemplate
	{
		private static readonly SiouxSink Sioux = new SiouxSink("CFG", "InputTrayTemplate");

		public string Id { get; }
		public string IppKeyword { get; }
		public List<string> Tags { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }

		/// <summary>Create an instance by explicit values</summary>
		public InputTrayTemplate(string id, string ippKeyword, List<string> tags, string name, string description)
		{
			this.Id = id;
			this.IppKeyword = ippKeyword;
			this.Tags = tags;
			this.Name = name;
			this.Description = description;
		}

		/// <summary>Dump this instance into an existing node</summary>
		public void SerializeTo(XmlNode parentNode)
		{
			// <tray ippKeyword="xx">
			//    <description>fqskdbnvqksdn vqksdnqstyd</description>
			//    <name>fdmsdvDKJn dfvnqtady</name>
			// </tray>

			XmlNode node = parentNode.AddNode("tray");

			// Tags are written as a single space-separated tags element, and only when present;
			// FromNode splits that text back on spaces.
			node.SetAttribute("id", this.Id);
			node.SetAttribute("ippKeyword", this.IppKeyword);
			if (this.Tags != null)
			{
				node.AddNode("tags", string.Join(" ", this.Tags));
			}
			node.AddNode("description", this.Description);
			node.AddNode("name", this.Name);
		}

		public static InputTrayTemplate FromIppValue(string ippValue)
		{
			Contract.NotNullOrEmpty(ippValue);

			string ippValueL = ippValue.ToLowerInvariant();

			// Matching uses the lowercased value, while ippKeyword keeps the original casing, so
			// 'Auto' gives id auto with keyword 'Auto'.
			switch (ippValueL)
			{
				case "auto":
				{
					return new InputTrayTemplate(id: "auto", ippKeyword: ippValue, tags: null, name: "auto", description: "auto");
				}
				case "by-pass-tray":
				{
					return new InputTrayTemplate(id: "by-pass", ippKeyword: ippValue, tags: null, name: "by pass tray", description: "manual by pass tray");
				}
				case "manual":
				{
					return new InputTrayTemplate(id: "manual", ippKeyword: ippValue, tags: null, name: "manual", description: "manual tray");
				}
				case "rear":
				{
					return new InputTrayTemplate(id: "rear", ippKeyword: ippValue, tags: null, name: "rear", description: "rear tray");
				}
			}

			string indexString = null;
			if (ippValueL.StartsWith("tray-", StringComparison.Ordinal))
			{
				// The index is cut from the original string. 'tray-' is tested before 'tray' so
				// that 'Tray-2' yields '2' and not '-2', which would parse as a negative index.
				indexString = ippValue.Substring(5);
			}
			else if (ippValueL.StartsWith("tray", StringComparison.Ordinal))
			{
				indexString = ippValue.Substring(4);
			}

			// A null indexString (no tray prefix) or a non-numeric remainder fails the parse.
			// 'tray3' gives id tray3 and name tray-3, while 'tray-abc' falls through to the
			// default; 'tray-1' and 'tray1' both map to id tray1.
			if (int.TryParse(indexString, out int index))
			{
				// numbered input tray, number found parsing ipp Value
				return new InputTrayTemplate(
					id: $"tray{index}",
					ippKeyword: ippValue,
					tags: null,
					name: $"tray-{index}",
					description: $"tray n°{index}"
				);
			}

			// unknown tray type : we take ipp value as is
			if (Sioux.IsWarning)
			{
				Sioux.Warning($"trying to find input tray from unknown ipp keyword {ippValue}, using default...");
			}
			// An unknown keyword keeps its lowercased text as id, name and description.
			return new InputTrayTemplate(
				id: ippValueL,
				ippKeyword: ippValue,
				tags: null,
				name: ippValueL,
				description: ippValueL
			);
		}

		public static InputTrayTemplate FromNode(XmlNode node)
		{
			Contract.NotNull(node);

			// <tray ippKeyword="xx">
			//    <description>fqskdbnvqksdn vqksdnqstyd</description>
			//    <name>fdmsdvDKJn dfvnqtady</name>
			// </tray>

			string id = node.GetAttribute("id");
			string keyword = node.GetAttribute("ippKeyword");

			if (string.IsNullOrEmpty(id))
			{ // add missing id!
				// The node itself is not updated, so each read of a node without an id yields a
				// different id.
				id = Guid.NewGuid().ToString();
			}

			List<string> tags = null;
			string tagString = node.GetTag("tags");
			if (!string.IsNullOrEmpty(tagString))
			{
				// Repeated spaces leave no empty tags.
				tags = new List<string>(tagString.Split(new []{ ' ' }, StringSplitOptions.RemoveEmptyEntries));
			}

			string description = node.GetTag("description");
			string name = node.GetTag("name");

			return new InputTrayTemplate(id, keyword, tags, name, description);
		}
	}
}
