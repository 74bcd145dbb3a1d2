/*
 * An input-tray finishing template holding an ordered list of tray descriptions. It is built
 * either from a config node's trays/tray children or from a printer's IPP MediaSourceSupported
 * list. It can write itself into config, export a JSON map from tray id to keyword, and convert
 * its trays to API tray objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Queues;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates
{
	public class InputTraysTemplate : FinishingTemplateBase
	{
		public List<InputTrayTemplate> Trays { get; }

		public InputTraysTemplate(WatchdocContext context, string id, XmlNode node)
			: base(context, id)
		{
			var trayNodes = node.SelectNodes("trays/tray");
			// If SelectNodes returns null, Trays stays null.
			if (trayNodes != null)
			{
				var trays = new List<InputTrayTemplate>(trayNodes.Count);
				foreach (XmlNode trayNode in trayNodes)
				{
					InputTrayTemplate t = InputTrayTemplate.FromNode(trayNode);
					if (t != null)
					{
						trays.Add(t);
					}
				}
				this.Trays = trays;
			}
		}

		/// <summary>Dump this instance into an existing node</summary>
		public void SerializeTo(XmlNode parentNode)
		{
			Contract.NotNull(parentNode);

			// The written node carries a name and a trays wrapper, the same trays/tray path the
			// node constructor reads back.
			XmlNode node = parentNode.AddNode("finishing-template");
			node.SetAttribute("id", this.Id);
			node.SetAttribute("type", this.Type);
			node.SetAttribute("item-guid", this.ItemGUID);

			node.AddNode("name", this.Name);
			var xnTrays = node.AddNode("trays");
			foreach (var tray in this.Trays)
			{
				tray.SerializeTo(xnTrays);
			}
		}

		/// <summary>Create an instance by explicit values</summary>
		internal InputTraysTemplate(WatchdocContext context, string id, string name, List<InputTrayTemplate> trays)
			: base(context, id, name, FinishingType.InputTray)
		{
			this.Trays = trays;
		}

		public static InputTraysTemplate FromIppAttributes(string id, WatchdocContext context, JsonObject ippAttributes, JobQueue queue)
		{
			Contract.NotNullOrEmpty(id);
			Contract.NotNull(context);
			Contract.NotNull(ippAttributes);

			var trayIppList = ippAttributes.Get<List<string>>("MediaSourceSupported");
			// A missing tray list gives null, and the queue's model stands in as the template name
			// when the IPP model is empty.
			if (trayIppList == null)
			{
				return null;
			}

			var printerModel = ippAttributes.Get<string>("Model");
			if (string.IsNullOrEmpty(printerModel))
			{
				printerModel = queue.Model;
			}

			var trays = trayIppList.Select(InputTrayTemplate.FromIppValue).ToList();
			var template = new InputTraysTemplate(context, id, printerModel, trays);

			// NOW, we'll add this to the global finishing template configuration file:
			var xn = context.FinishingTemplates.ConfigFinishingTemplates.Node;
			// The template is appended to the in-memory config node only; this method does not
			// save the file.
			if (xn == null) throw new InvalidOperationException("Cannot create finishing template, parent config node is unavailable");
			template.SerializeTo(xn);

			return template;
		}

		public override JsonObject JsonExport()
		{
			// Tray ids must be distinct, since ToDictionary throws on a duplicate key.
			return JsonObject.FromDictionary(
				this.Trays.ToDictionary(t => t.Id, t => t.IppKeyword),
				s => s // object -> JsonString
			);
		}

		public List<Watchdoc.SpoolMonitor.API.Tray> AsTrays()
		{
			// A null or empty tray list returns null, not an empty list.
			return this.Trays?.Count > 0
				? this.Trays.Select(t => new Watchdoc.SpoolMonitor.API.Tray
				{
					Id = t.Id,
					LocalizedName = t.Name,
					LocalizedDescription = t.Description,
				}).ToList()
				: null;
		}
	}

}
